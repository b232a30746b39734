using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using TalnoVelCore;
using Xunit;

namespace Tests
{
    /// <summary>
    /// TalnoVel's engine as its form starts it, with Chromium on the Facebook stand-in and the
    /// sheet on the Sheets stand-in.
    /// </summary>
    public class TalnoVelEndToEndTests
    {
        /// <summary>
        /// Nineteen titles in the order the engine's rows are compared against, so index 2 is User
        /// Id, the column every test uses to pick rows out, and index 13 is Friends.
        /// </summary>
        static readonly string[] Header = { "Time", "Group", "User Id", "Name", "Profile", "Count", "Q1", "A1", "Q2", "A2", "Q3", "A3", "Request Time", "Friends", "Friends in Group", "Groups in Common", "Other Groups", "Lives in", "Inviter" };

        /// <summary>
        /// Builds one pending request with fixed counts: 10 friends unless given, 2 friends in the
        /// group, 3 groups in common unless given, and 4 other groups. A null answer gives an empty
        /// answers list; otherwise there is one answer to "Why join?".
        /// </summary>
        static object Request(string userId, int friends = 10, string answer = "yes", bool cannotApprove = false, string inviterId = null, int inCommon = 3, params string[] info)
        {
            return new {
                userId, inviterId, time = 1700000000, friendCount = friends, friendsInGroup = 2, groupsInCommon = inCommon, otherGroups = 4,
                info, answers = answer == null ? new object[0] : new[] { new { question = "Why join?", answer } }, cannotApprove
            };
        }

        static void Load(params object[] groups)
        {
            var users = new List<object> { new { id = "100001", name = "Alice Admin", email = "alice@example.com", password = "secret" } };
            for (int i = 2; i <= 9; i++) users.Add(new { id = "10000" + i, name = "User " + i });
            StandIns.LoadFacebook(new { users, groups });
        }

        /// <summary>
        /// The name "Group " + id is what the sheet's Group column is expected to show, for example
        /// "Group approve"; Alice is the group's only member.
        /// </summary>
        static object Group(string id, params object[] requests)
        {
            return new { id, name = "Group " + id, members = new[] { "100001" }, requests };
        }

        /// <summary>
        /// Collects what the engine reports. Statuses and Errors are appended under a lock on the
        /// Run, and Progress keeps only the last value.
        /// </summary>
        class Run
        {
            public List<string> Statuses = new List<string>();
            public List<string> Errors = new List<string>();
            public string Progress;
        }

        /// <summary>
        /// Both group lists start empty so each test sets only the ones it uses. Sleep is zero, and
        /// the one-second pause between rounds keeps the run-forever test short.
        /// </summary>
        static Options NewOptions(string sheetUrl)
        {
            return new Options {
                LoginId = "alice@example.com", LoginPassword = "secret", GroupUrls = new string[0], GroupUrlsNoApprove = new string[0],
                GoogleSheetUrl = sheetUrl, Sleep = TimeSpan.Zero, SleepBetweenRounds = TimeSpan.FromSeconds(1)
            };
        }

        /// <summary>
        /// Starts the engine and waits for the status that until accepts ("done!" by default); then
        /// stops it.
        /// </summary>
        static Run RunEngine(Options options, Func<string, bool> until = null, Action<Engine> stop = null)
        {
            var run = new Run();
            var reached = new ManualResetEventSlim();
            // By default the wait ends on the status "done!".
            until = until ?? (s => s == "done!");
            // Each status is recorded before until sees it, so the matching status is already in
            // the list when the wait ends.
            options.OnStatus = s => { lock (run) run.Statuses.Add(s); if (until(s)) reached.Set(); };
            options.OnError = e => { lock (run) run.Errors.Add(e); };
            options.OnProgress = p => run.Progress = p;
            // Relative paths are resolved against the test output directory, not a directory that
            // TempDirectory may have left current.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var engine = new Engine();
            try
            {
                engine.Start(options);
                // The wait is capped at three minutes. On timeout the failure message lists every
                // status and then every error, joined by " | ".
                Assert.True(reached.Wait(TimeSpan.FromMinutes(3)), string.Join(" | ", run.Statuses.Concat(run.Errors)));
                (stop ?? (e => e.Stop()))(engine);
            }
            finally
            {
                // Runs even when the wait assertion fails, so no engine is left running into the
                // next test.
                engine.Dispose();
            }
            return run;
        }

        static string[][] Rows(string sheetUrl)
        {
            // A1:Z100 covers the header and the handful of requests these tests write.
            return StandIns.OpenSheet(sheetUrl).ReadRange<string>("A1:Z100");
        }

        static JToken[] Pending(string groupId)
        {
            return StandIns.FacebookState()["groups"].First(g => (string)g["id"] == groupId)["requests"].ToArray();
        }

        [Fact]
        public void RequestsOfBothGroupsGoToTheSheetAndOnlyTheApproveGroupIsApproved()
        {
            // The approve group holds 100002, with 1234 friends and a "Lives in" line, and 100003,
            // which cannot be approved. The keep group holds 100004, invited by Alice, and 100005,
            // with no answer, no groups in common and an unrelated info line.
            Load(Group("approve", Request("100002", friends: 1234, info: new[] { "Lives in Paris" }), Request("100003", cannotApprove: true)),
                 Group("keep", Request("100004", inviterId: "100001"), Request("100005", answer: null, inCommon: 0, info: new[] { "Works at Acme" })));
            var sheet = StandIns.NewSheet(Header);
            var options = NewOptions(sheet);
            options.GroupUrls = new[] { "https://www.facebook.com/groups/approve/" };
            options.GroupUrlsNoApprove = new[] { "https://www.facebook.com/groups/keep/" };

            var run = RunEngine(options);

            Assert.Empty(run.Errors);
            // Progress counts requests across both groups, so the fourth request of the second
            // group is the last one reported.
            Assert.Equal("group 2, request 4", run.Progress);
            Assert.Contains("cant approve User 3, decline his request after reload", run.Statuses);
            // Nothing is left in the approve group: 100002 became a member, and 100003 was
            // declined after the reported failure.
            Assert.Empty(Pending("approve"));
            // Requests in a no-approve group stay pending.
            Assert.Equal(new[] { "100004", "100005" }, Pending("keep").Select(r => (string)r["userId"]).OrderBy(s => s));
            var members = StandIns.FacebookState()["groups"].First(g => (string)g["id"] == "approve")["members"].Select(m => (string)m).ToArray();
            Assert.Contains("100002", members);
            Assert.DoesNotContain("100003", members);

            var rows = Rows(sheet);
            Assert.Equal(Header, rows[0]);
            // Every request from both groups is written once, including the declined 100003.
            Assert.Equal(new[] { "100002", "100003", "100004", "100005" }, rows.Skip(1).Select(r => r[2]).OrderBy(s => s));
            var bob = rows.Single(r => r[2] == "100002");
            // Group and name come from the Group and Load helpers: "Group approve" and "User 2".
            Assert.Equal(new[] { "Group approve", "100002", "User 2" }, bob.Skip(1).Take(3));
            // Count is 1 for a first appearance, followed by the one question and its answer.
            Assert.Equal(new[] { "1", "Why join?", "yes" }, bob.Skip(5).Take(3));
            // Request time, the four counts from the info lines, the "Lives in" column.
            Assert.Equal(new[] { "1234", "2", "3", "4", "Paris" }, bob.Skip(13).Take(5));
            // "4 Groups" alone gives the other groups and leaves groups in common empty.
            Assert.Equal(new[] { "10", "2", "", "4" }, rows.Single(r => r[2] == "100005").Skip(13).Take(4));
        }

        [Fact]
        public void AnsweredQuestionsOnlyLeavesUnansweredRequestsPendingAndUnsaved()
        {
            // 100003 has no answered questions, so with IsAnsweredQuestionsOnly it is expected to
            // be neither approved nor written.
            Load(Group("approve", Request("100002"), Request("100003", answer: null)));
            var sheet = StandIns.NewSheet(Header);
            var options = NewOptions(sheet);
            options.GroupUrls = new[] { "https://www.facebook.com/groups/approve" };
            options.IsAnsweredQuestionsOnly = true;

            var run = RunEngine(options);

            Assert.Empty(run.Errors);
            Assert.Equal(new[] { "100003" }, Pending("approve").Select(r => (string)r["userId"]));
            Assert.Equal(new[] { "100002" }, Rows(sheet).Skip(1).Select(r => r[2]));
        }

        [Fact]
        public void AGroupMissingFromTheAllowedSheetIsRefusedAndTheNextRuns()
        {
            Load(Group("other", Request("100002")), Group("allowed", Request("100003")));
            var sheet = StandIns.NewSheet(Header);
            var options = NewOptions(sheet);
            options.GroupUrlsNoApprove = new[] { "https://www.facebook.com/groups/other", "https://www.facebook.com/groups/allowed" };
            // NewSheet writes each array as one row, so the allowed-groups sheet has the allowed
            // group's URL in A1 and a non-group URL in A2.
            options.GoogleSheetOfAllowedGroupUrls = StandIns.NewSheet(new[] { "https://www.facebook.com/groups/allowed" }, new[] { "https://www.facebook.com/somepage" });

            var run = RunEngine(options);

            // The refused group is reported as an error, and the run still reaches "done!" and
            // writes the allowed group's request.
            Assert.Contains(run.Errors, e => e.Contains("You are not allowed to run this bot on the group https://www.facebook.com/groups/other"));
            Assert.Equal(new[] { "100003" }, Rows(sheet).Skip(1).Select(r => r[2]));
        }

        [Fact]
        public void RunForeverSleepsBetweenRoundsAddsNoDuplicatesAndStopsWithinASecond()
        {
            Load(Group("keep", Request("100002"), Request("100003")));
            var sheet = StandIns.NewSheet(Header);
            var options = NewOptions(sheet);
            options.GroupUrlsNoApprove = new[] { "https://www.facebook.com/groups/keep" };
            options.IsRunForever = true;
            // Starts at MaxValue so the timing assertion fails if the stop action never ran.
            var stopTook = TimeSpan.MaxValue;

            // Once round 2 has begun, the next sleep is a long one, and Stop comes in it.
            var run = RunEngine(options, s => {
                // Changes the shared Options object from inside the status callback; the test
                // expects the engine to use the new value for the next pause.
                if (s == "round 2") options.SleepBetweenRounds = TimeSpan.FromSeconds(60);
                // The first round's one-second sleep doesn't match, because the value is still 1
                // then; only a sleep reported after round 2 begins ends the wait.
                return s.StartsWith("sleep ") && options.SleepBetweenRounds.TotalSeconds == 60;
            }, engine => {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Stop is called while the 60-second sleep is under way and must return within 1.5
                // s.
                engine.Stop();
                stopTook = watch.Elapsed;
            });

            Assert.Empty(run.Errors);
            // Exactly two rounds began before the stop.
            Assert.Equal(2, run.Statuses.Count(s => s.StartsWith("round ")));
            Assert.True(stopTook < TimeSpan.FromSeconds(1.5), "Stop took " + stopTook);
            Assert.Equal("stopped", run.Statuses.Last());
            // Both rounds saw both requests, yet each appears only once in the sheet.
            Assert.Equal(new[] { "100002", "100003" }, Rows(sheet).Skip(1).Select(r => r[2]).OrderBy(s => s));
        }
    }
}
