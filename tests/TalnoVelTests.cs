using System;
using System.Reflection;
using TalnoVelCore;
using Xunit;

namespace Tests
{
    public class TalnoVelTests
    {
        static Request Req(string group, string user, params string[] qa)
        {
            var pairs = new Request.QuestionAndAnswer[qa.Length / 2];
            for (int i = 0; i < pairs.Length; i++) pairs[i] = new Request.QuestionAndAnswer { Question = qa[2 * i], Answer = qa[2 * i + 1] };
            return new Request { GroupName = group, UserId = user, UserName = "name of " + user, QuestionAndAnswers = pairs };
        }

        [Fact]
        public void RequestsAreEqualByGroupUserAndAnswersInAnyOrder()
        {
            Assert.True(Req("g", "1", "q1", "a1", "q2", "a2").EqualsTo(Req("g", "1", "q2", "a2", "q1", "a1")));
            Assert.False(Req("g", "1").EqualsTo(Req("h", "1")));
            Assert.False(Req("g", "1").EqualsTo(Req("g", "2")));
            Assert.False(Req("g", "1", "q1", "a1").EqualsTo(Req("g", "1", "q1", "other")));
            Assert.False(Req("g", "1", "q1", "a1").EqualsTo(Req("g", "1")));
            var noList = Req("g", "1");
            noList.QuestionAndAnswers = null;
            Assert.False(noList.EqualsTo(Req("g", "1")));
            Assert.True(noList.EqualsTo(noList));
        }

        static void SetInput(MainForm form, string field, string property, object value)
        {
            var input = typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            input.GetType().GetProperty(property).SetValue(input, value);
        }

        static string Validate(MainForm form)
        {
            var validate = typeof(MainForm).GetMethod("ValidateInput", BindingFlags.NonPublic | BindingFlags.Instance);
            try { validate.Invoke(form, null); return null; }
            catch (TargetInvocationException ex) { return ex.InnerException.Message; }
        }

        [Fact]
        public void FormRefusesEmptyIdEmptyGroupsAndNonNumericSleep()
        {
            using (var form = new MainForm())
            {
                SetInput(form, "_LoginIdInput", "Value", "  ");
                Assert.Equal("Facebook ID cannot be empty", Validate(form));
                SetInput(form, "_LoginIdInput", "Value", "100001");
                SetInput(form, "_GroupUrlsInput", "Lines", new[] { " ", "" });
                Assert.Equal("URL of group cannot be all empty", Validate(form));
                SetInput(form, "_GroupUrlsNoApproveInput", "Lines", new[] { " https://www.facebook.com/groups/a " });
                SetInput(form, "_GoogleSheetUrlInput", "Value", "https://docs.google.com/spreadsheets/d/x");
                SetInput(form, "_SleepInput", "Value", "abc");
                SetInput(form, "_SleepBetweenRoundsInput", "Value", "1");
                Assert.Equal("Sleep must be a number larger than or equal to 0", Validate(form));
                SetInput(form, "_SleepInput", "Value", "2");
                Assert.Null(Validate(form));
            }
        }
    }
}
