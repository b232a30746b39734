/*
 * Drives the PelmeVo engine against Facebook and Google Sheets data seeded through StandIns, then
 * reads that state back to see which join requests were approved, declined or left pending and
 * which rows reached the sheet. Most tests start the engine and let the licence check end its run.
 * They then call the private ProcessGroupAsync and ReportProgress by reflection, in the order
 * RunAsync uses. One test drives GroupStatusSpreadsheet directly, one takes the licence refusal as
 * the whole run, and one checks the main form's messages for empty required inputs. Every test
 * that builds a configuration works in a fresh TempDirectory holding copies of the client secret
 * files.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using HttpBotFramework.Engine;
using HttpBotFramework.GUI.Inputs;
using Newtonsoft.Json.Linq;
using PelmeVo;
using Xunit;
using Control = HttpBotFramework.FacebookModels.Control;

namespace Tests
{
    /// <summary>
    /// TalnoVel X's engine as its form starts it. The licence server refuses every key, so the group
    /// work behind the check is called as RunAsync calls it, with a logged-in Control on the
    /// Facebook stand-in and the sheet on the Sheets stand-in.
    /// </summary>
    public class PelmeVoTests
    {
        /// <summary>
        /// Column order of the request sheet. The tests index rows by it: index 2 is the user id,
        /// and the cells from index 13 on run from Friends to Inviter.
        /// </summary>
        static readonly string[] Header = { "Time", "Group", "User Id", "Name", "Profile", "Count", "Q1", "A1", "Q2", "A2", "Q3", "A3", "Request Time", "Friends", "Friends in Group", "Groups in Common", "Other Groups", "Lives in", "Inviter" };
        /// <summary>
        /// Taken once for the test run, so every request's time counts back from the same instant.
        /// </summary>
        static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Builds one join request whose time is hoursAgo hours before Now; hoursAgo 10 gives Now -
        /// 36000. A null answer gives an empty answers array, not a question without an answer. The
        /// first test expects approval of a request with cannotApprove set to fail.
        /// </summary>
        static object Request(string userId, string answer = "yes", bool cannotApprove = false, string inviterId = null, double hoursAgo = 1)
        {
            return new {
                userId, inviterId, time = Now - (long)(hoursAgo * 3600), friendCount = 10, friendsInGroup = 2, groupsInCommon = 3, otherGroups = 4,
                answers = answer == null ? new object[0] : new[] { new { question = "Why join?", answer } }, cannotApprove
            };
        }

        /// <summary>
        /// Each group lists 100001, the account the tests log in with, as its only member, and
        /// keeps its requests in the order given.
        /// </summary>
        static object Group(string id, params object[] requests)
        {
            return new { id, name = "Group " + id, members = new[] { "100001" }, requests };
        }

        /// <summary>
        /// Seeds one user with login details plus users 100002 to 100009, named "User 2" to "User
        /// 9". The sheet's Name column then shows these names.
        /// </summary>
        static void Load(params object[] groups)
        {
            var users = new List<object> { new { id = "100001", name = "Alice Admin", email = "alice@example.com", password = "secret" } };
            for (int i = 2; i <= 9; i++) users.Add(new { id = "10000" + i, name = "User " + i });
            StandIns.LoadFacebook(new { users, groups });
        }

        /// <summary>
        /// Gathers what the engine reports during a run; Progress keeps only the last message.
        /// </summary>
        class Run
        {
            public List<string> Statuses = new List<string>();
            public List<string> Errors = new List<string>();
            public string Progress;
        }

        /// <summary>
        /// Finds a private instance method by name on the target's runtime type and invokes it with
        /// the given arguments.
        /// </summary>
        static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>
        /// Starts the engine as the form does and waits until the run ends.
        /// </summary>
        static Engine Start(PelmeVo.Configuration config, Run run)
        {
            var engine = new Engine();
            // The status and error callbacks lock the Run because the engine may call them from
            // another thread. The fifth callback is null because these tests record no jobs.
            engine.Start(config, s => { lock (run) run.Statuses.Add(s); }, e => { lock (run) run.Errors.Add(e); }, p => run.Progress = p, null);
            ((Task)typeof(BotEngineWithCombinedProfile<PelmeVo.Configuration>).GetField("_RunTask", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine)).Wait();
            return engine;
        }

        /// <summary>
        /// One round of RunAsync after the licence check: the no-approve groups, then the approve
        /// groups, a failed group logged and the next one run, progress after each.
        /// </summary>
        static Run RunGroups(PelmeVo.Configuration config)
        {
            var run = new Run();
            // The run ends at the licence check; the engine keeps the option and callbacks the group work uses.
            var engine = Start(config, run);
            // Drops the licence check's messages so the assertions see only the group work.
            run.Statuses.Clear();
            run.Errors.Clear();
            // Stays null when no allowed-groups sheet is configured, and is passed on to
            // ProcessGroupAsync as null.
            var allowed = config.GoogleSheetOfAllowedGroupUrls == null ? null : engine.ReadAllowedGroups(config.GoogleSheetOfAllowedGroupUrls);
            // Logs in as the one seeded user with credentials; the Control is disposed once every
            // group has run.
            using (var control = Control.LoginAsync("alice@example.com", "secret").Result)
            {
                // The result sheet is opened once and shared by all groups; WithDetailFields comes
                // from the configuration.
                var sheet = Call(engine, "OpenGoogleSheet", config.WithDetailFields);
                // Each tuple is (URL, approve flag, answered-only flag). No-approve groups come
                // first with approve false, then approve groups with true, each with its own
                // answered-only setting.
                var groups = config.GroupUrlsNoApprove.Select(u => Tuple.Create(u, false, config.IsAnsweredQuestionsOnlyNoApprove))
                    .Concat(config.GroupUrls.Select(u => Tuple.Create(u, true, config.IsAnsweredQuestionsOnly)));
                foreach (var g in groups)
                {
                    // A refused or failed group does not end the loop, so the next group still
                    // runs. The waiting time goes in as a double of total hours.
                    try
                    {
                        ((Task)Call(engine, "ProcessGroupAsync", control, g.Item1, sheet, g.Item2, g.Item3, allowed, null, config.WaitingHoursForNonAnsweredRequest.TotalHours)).Wait();
                    }
                    catch (AggregateException ex)
                    {
                        // Wait wraps the task's fault in an AggregateException, and its inner
                        // exception holds the engine's message, such as the not-allowed text one
                        // test expects.
                        run.Errors.Add(ex.InnerException.Message);
                    }
                    // Runs after failed groups too. In the allowed-sheet test the refused group
                    // still leaves the count at "group 1, request 1".
                    Call(engine, "ReportProgress");
                }
            }
            return run;
        }

        /// <summary>
        /// A configuration in a fresh current directory, beside the client secret files.
        /// </summary>
        static PelmeVo.Configuration NewConfig(TempDirectory dir, string sheetUrl)
        {
            // Copies the two secret files from the test binaries' folder into the fresh directory,
            // which is the configuration's current directory.
            foreach (var file in new[] { "ClientSecret.json", "restriction.json" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir.Path, file));
            // Both URL lists start empty and Sleep is zero, so each test sets only the groups it
            // needs and runs without pauses.
            return TempDirectory.Saving(new PelmeVo.Configuration {
                GroupUrls = new string[0], GroupUrlsNoApprove = new string[0], GoogleSheetUrl = sheetUrl, Sleep = TimeSpan.Zero, LicenseKey = "any-key"
            });
        }

        static string[][] Rows(string sheetUrl)
        {
            // A1:Z100 covers these small sheets. Row 0 is the header, which is why the tests
            // Skip(1).
            return StandIns.OpenSheet(sheetUrl).ReadRange<string>("A1:Z100");
        }

        static JToken GroupState(string groupId)
        {
            // First throws when no group has that id.
            return StandIns.FacebookState()["groups"].First(g => (string)g["id"] == groupId);
        }

        static string[] Pending(string groupId)
        {
            // Sorted, so comparisons do not depend on the order in which the engine leaves
            // requests.
            return GroupState(groupId)["requests"].Select(r => (string)r["userId"]).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void RequestsGoToTheSheetWithInviterLastAndOnlyTheApproveGroupIsApprovedOrDeclined()
        {
            // Group keep holds an invited request and an unanswered one, and is only recorded.
            // Group approve holds one request that approves and one whose approval fails and is
            // then declined, so that request leaves the pending list without joining.
            Load(Group("keep", Request("100004", inviterId: "100001"), Request("100005", answer: null)),
                 Group("approve", Request("100002"), Request("100003", cannotApprove: true)));
            var sheetUrl = StandIns.NewSheet(Header);
            using (var dir = new TempDirectory())
            {
                var config = NewConfig(dir, sheetUrl);
                config.GroupUrlsNoApprove = new[] { "https://www.facebook.com/groups/keep/" };
                config.GroupUrls = new[] { "https://www.facebook.com/groups/approve/" };

                var run = RunGroups(config);

                Assert.Contains("Failed to approve, declining", run.Statuses);
                // Two groups and four requests in all.
                Assert.Equal("group 2, request 4", run.Progress);
                Assert.Equal(new[] { "100004", "100005" }, Pending("keep"));
                Assert.Empty(Pending("approve"));
                // Only 100002 joined; the declined request did not.
                Assert.Equal(new[] { "100001", "100002" }, GroupState("approve")["members"].Select(m => (string)m));

                var rows = Rows(sheetUrl);
                // All four requests reach the sheet, from both groups, whatever their outcome.
                Assert.Equal(new[] { "100002", "100003", "100004", "100005" }, rows.Skip(1).Select(r => r[2]).OrderBy(s => s));
                var invited = rows.Single(r => r[2] == "100004");
                // Columns 1 to 3 hold group name, user id and user name; the Profile column at
                // index 4 is passed over here.
                Assert.Equal(new[] { "Group keep", "100004", "User 4" }, invited.Skip(1).Take(3));
                Assert.Equal(new[] { "1", "Why join?", "yes" }, invited.Skip(5).Take(3));
                // Friends through Other Groups, an empty Lives in, then the inviter's name rather
                // than the inviter's id.
                Assert.Equal(new[] { "10", "2", "3", "4", "", "Alice Admin" }, invited.Skip(13));
                // The uninvited, unanswered request's row reads back 17 cells long and ends at
                // Other Groups.
                Assert.Equal(17, rows.Single(r => r[2] == "100005").Length);
            }
        }

        [Fact]
        public void GroupStatusRowIsFoundPastARowWithoutUrlAndANewGroupGoesBelowTheLastRow()
        {
            var a = "https://www.facebook.com/groups/a/";
            // The sheet holds a header, a row with no URL, then two identical rows for group a.
            var sheetUrl = StandIns.NewSheet(new[] { "Name", "URL", "Posts", "Requests" }, new[] { "note" }, new[] { "Group a", a, "", "1" }, new[] { "Group a", a, "", "1" });
            using (var dir = new TempDirectory())
            {
                NewConfig(dir, sheetUrl);
                // Built by type name with the sheet URL as its constructor argument; NewConfig
                // above only prepared the directory and its secret files.
                var status = Activator.CreateInstance(typeof(Engine).Assembly.GetType("PelmeVo.GroupStatusSpreadsheet"), sheetUrl);
                // Save takes name, URL, an empty Posts cell and the Requests count. Saving a
                // updates the first matching row. The first b is appended below the last row, and
                // the second b updates that new row.
                foreach (var save in new[] { new[] { "a", "5" }, new[] { "b", "2" }, new[] { "b", "3" } })
                    status.GetType().GetMethod("Save").Invoke(status, new object[] { "Group " + save[0], "https://www.facebook.com/groups/" + save[0] + "/", "", save[1] });
                // So the second group a row keeps its 1, the note row stays as it was, and b ends
                // with 3.
                Assert.Equal(new[] { "note", "Group a," + a + ",,5", "Group a," + a + ",,1", "Group b,https://www.facebook.com/groups/b/,,3" },
                    Rows(sheetUrl).Skip(1).Select(r => string.Join(",", r)));
            }
        }

        [Fact]
        public void AnsweredOnlySkipsUnansweredRequestsYoungerThanTheWaitingHours()
        {
            // 100002 answered; 100003 is unanswered from 10 hours ago; 100004 is unanswered from
            // 50 hours ago.
            Load(Group("approve", Request("100002"), Request("100003", answer: null, hoursAgo: 10), Request("100004", answer: null, hoursAgo: 50)));
            var sheetUrl = StandIns.NewSheet(Header);
            using (var dir = new TempDirectory())
            {
                var config = NewConfig(dir, sheetUrl);
                // Unlike the first test, this URL has no trailing slash.
                config.GroupUrls = new[] { "https://www.facebook.com/groups/approve" };
                config.IsAnsweredQuestionsOnly = true;
                config.WaitingHoursForNonAnsweredRequest = TimeSpan.FromHours(48);

                var run = RunGroups(config);

                Assert.Empty(run.Errors);
                // With 48 waiting hours only the 10-hour unanswered request is skipped: it stays
                // pending and is never written. The 50-hour one is approved and written like the
                // answered one.
                Assert.Equal(new[] { "100003" }, Pending("approve"));
                Assert.Equal(new[] { "100002", "100004" }, Rows(sheetUrl).Skip(1).Select(r => r[2]).OrderBy(s => s));
            }
        }

        [Fact]
        public void AGroupMissingFromTheAllowedSheetIsRefusedAndTheNextRuns()
        {
            Load(Group("other", Request("100002")), Group("allowed", Request("100003")));
            var sheetUrl = StandIns.NewSheet(Header);
            using (var dir = new TempDirectory())
            {
                var config = NewConfig(dir, sheetUrl);
                config.GroupUrlsNoApprove = new[] { "https://www.facebook.com/groups/other", "https://www.facebook.com/groups/allowed" };
                // The allowed sheet lists only the second URL.
                config.GoogleSheetOfAllowedGroupUrls = StandIns.NewSheet(new[] { "https://www.facebook.com/groups/allowed" });

                var run = RunGroups(config);

                Assert.Equal(new[] { "You are not allowed to run this bot on the group https://www.facebook.com/groups/other" }, run.Errors);
                Assert.Equal("group 1, request 1", run.Progress);
                // Only the allowed group's request reaches the sheet.
                Assert.Equal(new[] { "100003" }, Rows(sheetUrl).Skip(1).Select(r => r[2]));
            }
        }

        [Fact]
        public void TheLicenceServersRefusalEndsTheRunBeforeAnythingElse()
        {
            Load(Group("keep", Request("100002")));
            var sheetUrl = StandIns.NewSheet(Header);
            using (var dir = new TempDirectory())
            {
                var config = NewConfig(dir, sheetUrl);
                config.GroupUrlsNoApprove = new[] { "https://www.facebook.com/groups/keep" };
                config.SelectedProfileNames = new[] { "someone" };
                // Mono reads application settings from the config file of the entry program, not of Tests.dll.
                var settings = (ApplicationSettingsBase)typeof(Engine).Assembly.GetType("PelmeVo.Properties.Settings").GetProperty("Default").GetValue(null);
                // Points the licence check at the local server that refuses keys. Unlike
                // RunGroups, nothing runs after the refusal here.
                settings["LicenseUrl"] = "http://127.0.0.1:8091/";
                var run = new Run();

                Start(config, run);

                // Only the validation status and the refusal are reported, progress stays at zero,
                // and the sheet keeps just its header, so no group work took place.
                Assert.Equal(new[] { "Validating License..." }, run.Statuses);
                Assert.Equal(new[] { "license key is not valid" }, run.Errors);
                Assert.Equal("group 0, request 0", run.Progress);
                Assert.Single(Rows(sheetUrl));
            }
        }

        [Fact]
        public void EmptyRequiredInputsAreRefusedWithTheirMessage()
        {
            // No secret files are copied; the form starts in an empty directory.
            using (new TempDirectory())
            using (var form = new MainForm())
            {
                form.Show();
                // Calls the form's private builder of input groups; each result is a Base with
                // ValidateInput.
                var inputs = (Base[])Call(form, "CreateInputGroupsAboveStartButton");
                // Record.Exception returns null when ValidateInput passes, so only failing inputs
                // leave a message, kept in input order.
                var messages = inputs.Select(i => Record.Exception(() => i.ValidateInput())?.Message).Where(m => m != null);

                Assert.IsType<ProfileInput>(inputs[0]);
                // Only the profile and sheet URL inputs refuse their empty values; the other
                // inputs pass.
                Assert.Equal(new[] { "Profile: tick a profile, or add one first", "URL of google spreadsheet cannot be empty" }, messages);
            }
        }
    }
}
