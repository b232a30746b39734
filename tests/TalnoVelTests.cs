using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TalnoVelCore;
using Xunit;

namespace Tests
{
    public class TalnoVelTests
    {
        /// <summary>
        /// qa alternates question and answer. A trailing odd item is dropped because qa.Length / 2
        /// rounds down. The user name is derived from the id.
        /// </summary>
        static Request Req(string group, string user, params string[] qa)
        {
            var pairs = new Request.QuestionAndAnswer[qa.Length / 2];
            for (int i = 0; i < pairs.Length; i++) pairs[i] = new Request.QuestionAndAnswer { Question = qa[2 * i], Answer = qa[2 * i + 1] };
            return new Request { GroupName = group, UserId = user, UserName = "name of " + user, QuestionAndAnswers = pairs };
        }

        [Fact]
        public void RequestsAreEqualByGroupUserAndAnswersInAnyOrder()
        {
            // The same pairs in a different order still count as equal.
            Assert.True(Req("g", "1", "q1", "a1", "q2", "a2").EqualsTo(Req("g", "1", "q2", "a2", "q1", "a1")));
            Assert.False(Req("g", "1").EqualsTo(Req("h", "1")));
            Assert.False(Req("g", "1").EqualsTo(Req("g", "2")));
            Assert.False(Req("g", "1", "q1", "a1").EqualsTo(Req("g", "1", "q1", "other")));
            // One pair against none is unequal.
            Assert.False(Req("g", "1", "q1", "a1").EqualsTo(Req("g", "1")));
            var noList = Req("g", "1");
            noList.QuestionAndAnswers = null;
            // A null pair list is unequal to an empty one, yet the next line shows that the same
            // request still equals itself.
            Assert.False(noList.EqualsTo(Req("g", "1")));
            Assert.True(noList.EqualsTo(noList));
        }

        static void SetInput(MainForm form, string field, string property, object value)
        {
            // Takes the private instance field of that name and sets a public property on its
            // value. A wrong field name makes GetField return null, and the call then throws.
            var input = typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            input.GetType().GetProperty(property).SetValue(input, value);
        }

        static string Validate(MainForm form)
        {
            // ValidateInput reports a problem by throwing, and reflection wraps that in
            // TargetInvocationException, so the inner message is returned; null means the input
            // passed.
            var validate = typeof(MainForm).GetMethod("ValidateInput", BindingFlags.NonPublic | BindingFlags.Instance);
            try { validate.Invoke(form, null); return null; }
            catch (TargetInvocationException ex) { return ex.InnerException.Message; }
        }

        [Fact]
        public void FormRefusesEmptyIdEmptyGroupsAndNonNumericSleep()
        {
            using (var form = new MainForm())
            {
                // An id of only whitespace counts as empty. Each later step fixes the error just
                // asserted before expecting the next one.
                SetInput(form, "_LoginIdInput", "Value", "  ");
                Assert.Equal("Facebook ID cannot be empty", Validate(form));
                SetInput(form, "_LoginIdInput", "Value", "100001");
                SetInput(form, "_GroupUrlsInput", "Lines", new[] { " ", "" });
                Assert.Equal("URL of group cannot be all empty", Validate(form));
                // A padded URL in the no-approve list alone gets past the group check, since the
                // next error is about Sleep.
                SetInput(form, "_GroupUrlsNoApproveInput", "Lines", new[] { " https://www.facebook.com/groups/a " });
                SetInput(form, "_GoogleSheetUrlInput", "Value", "https://docs.google.com/spreadsheets/d/x");
                SetInput(form, "_SleepInput", "Value", "abc");
                // The pause between rounds is valid, so only Sleep's "abc" fails.
                SetInput(form, "_SleepBetweenRoundsInput", "Value", "1");
                Assert.Equal("Sleep must be a number larger than or equal to 0", Validate(form));
                SetInput(form, "_SleepInput", "Value", "2");
                Assert.Null(Validate(form));
            }
        }

        static GoogleSheet OpenSheet(string url, bool withDetailFields = true)
        {
            // The detail flag selects the layout with the user-id and count columns; without it,
            // name and profile sit in columns 2 and 3, and pairs start at column 4.
            var sheet = new GoogleSheet("Tests", SpreadSheetId(url), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientSecret.json"), withDetailFields);
            sheet.Open();
            return sheet;
        }

        static Request[] ReadBack(bool withDetailFields, params string[][] rows)
        {
            // Sorting by sheet row keeps the results in sheet order, whatever order ReadAll
            // returns.
            return OpenSheet(StandIns.NewSheet(rows), withDetailFields).ReadAll().OrderBy(r => r.RowNumberInSpreadSheet).ToArray();
        }

        static string SpreadSheetId(string url)
        {
            return Utilities.GoogleSheet.SpreadSheet.GetIdFromUrl(url);
        }

        [Fact]
        public void SheetRowsAreReadBackWithAndWithoutDetailFields()
        {
            var detailed = ReadBack(true, new[] { "header" },
                new[] { "2024-01-02 03:04:05", "Cooking", "100002", "Bob", "https://x/bob", "2", "Why?", "Food", "", "ignored" },
                new[] { "", "Cooking", "" },
                new[] { "", "Hiking", "100003", "Carol" });
            // The row shorter than three cells is left out.
            Assert.Equal(2, detailed.Length);
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), detailed[0].ScrapeTimeUTC);
            // "2" in the Count column parses to 2, and the first data row is row 2 because the
            // header takes row 1.
            Assert.Equal(new object[] { "Cooking", "100002", "Bob", "https://x/bob", 2, 2 },
                new object[] { detailed[0].GroupName, detailed[0].UserId, detailed[0].UserName, detailed[0].UserProfileUrl, detailed[0].CountOfUserAppearanceInSpreadsheet, detailed[0].RowNumberInSpreadSheet });
            // The pair with an empty question is not kept, nor is its "ignored" answer.
            Assert.Equal(new[] { "Why?", "Food" }, detailed[0].QuestionAndAnswersPair);
            // Missing cells give defaults: an empty time gives DateTime.MinValue, a missing
            // profile gives "", and a missing count gives 0.
            Assert.Equal(new object[] { DateTime.MinValue, "100003", "Carol", "", 0 },
                new object[] { detailed[1].ScrapeTimeUTC, detailed[1].UserId, detailed[1].UserName, detailed[1].UserProfileUrl, detailed[1].CountOfUserAppearanceInSpreadsheet });

            // In the plain layout there is no user id, so UserId is ""; a pair with an empty
            // answer is still kept, and the one-cell row ["", "x"] is dropped.
            var plain = ReadBack(false, new[] { "header" }, new[] { "", "Cooking", "Bob", "https://x/bob", "Why?", "Food", "How?", "" }, new[] { "", "x" });
            Assert.Single(plain);
            Assert.Equal(new[] { "", "Bob", "https://x/bob" }, new[] { plain[0].UserId, plain[0].UserName, plain[0].UserProfileUrl });
            Assert.Equal(new[] { "Why?", "Food", "How?", "" }, plain[0].QuestionAndAnswersPair);
        }

        [Fact]
        public void AppendGoesBelowTheLastRowAndSkipsARequestWithoutUserIdAlreadyThere()
        {
            // The first block read, rows 2 to 5001, holds a short row and a row without user id.
            var rows = new[] { new[] { "header" }, new[] { "", "Cooking", "" }, new[] { "", "Cooking", "", "Bob" } }
                .Concat(Enumerable.Range(4, 4998).Select(i => new[] { "", "Cooking", i.ToString(), "User" }))
                .Concat(new[] { new[] { "", "Hiking", "100003", "Carol" } }).ToArray();
            // Header in row 1, the two odd rows in 2 and 3, ids 4 to 5001 in rows 4 to 5001, and
            // Carol in row 5002.
            var url = StandIns.NewSheet(rows);
            // The sheet shows local times; here the local zone is nine hours ahead of UTC.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // Clears .NET's cached local zone so the changed TZ takes effect; the finally block
            // does the same after restoring it.
            TimeZoneInfo.ClearCachedData();
            try
            {
                var first = OpenSheet(url);
                // Carol sits beyond the first block of rows, so ReadAll must read past row 5001.
                Assert.Equal("Carol", first.ReadAll().Single(r => r.RowNumberInSpreadSheet == 5002).UserName);
                // Bob matches row 3 by group and name and has no user id, so Append is expected to
                // skip him.
                var bob = Req("Cooking", null);
                bob.UserName = "Bob";
                var dan = Req("Hiking", "100004");
                dan.ScrapeTimeUTC = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                first.Append(new[] { bob, dan });

                // Dan goes directly below Carol, in 5003, and no row was used for the skipped Bob.
                Assert.Equal(5003, dan.RowNumberInSpreadSheet);
                // The UTC time 03:04:05 is written in local time, nine hours later: 12:04:05. The
                // range reads back only one row, so nothing else was written below it.
                Assert.Equal(new[] { new[] { "2024-01-02 12:04:05", "Hiking", "100004" } }, StandIns.OpenSheet(url).ReadRange<string>("A5003:C5010"));
                // Reading converts the local text back to the same UTC time.
                Assert.Equal(dan.ScrapeTimeUTC, OpenSheet(url).ReadAll().Single(r => r.UserId == "100004").ScrapeTimeUTC);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", null);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
