using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HttpBotFramework.Configuration;
using HttpBotFramework.Engine;
using HttpBotFramework.GUI;
using HttpBotFramework.GUI.Inputs;
using Xunit;

namespace Tests
{
    public class HttpBotFrameworkPart2Tests
    {
        /// <summary>
        /// Each property get calls the base class's Read helper for the "Url" or "Limit" key, and
        /// each set calls the matching Write helper, so no value is cached in a field.
        /// </summary>
        public class Config : BotConfigurationWithCombinedProfile
        {
            protected override string AppName => "HttpBotFrameworkTests";
            public string[] Urls { get { return ReadStringArray("Url"); } set { WriteStringArray("Url", value); } }
            public int? Limit { get { return ReadNullableInt("Limit", null); } set { WriteNullableInt("Limit", value); } }
        }

        /// <summary>
        /// Runs what the test gives it and records what reaches the form's callbacks.
        /// </summary>
        public class TestEngine : BotEngineWithCombinedProfile<Config>
        {
            /// <summary>
            /// Run is static, so every TestEngine instance shares it. Each test must assign it
            /// before Start, and a null Run makes RunAsync throw NullReferenceException.
            /// </summary>
            public static Func<TestEngine, Task> Run;
            /// <summary>
            /// Start passes Statuses.Enqueue and Errors.Enqueue as the status and error callbacks.
            /// Concurrent queues let those callbacks and the test thread use them without locks.
            /// </summary>
            public readonly ConcurrentQueue<string> Statuses = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();

            protected override Task RunAsync() { return Run(this); }
            public Task Sleep(TimeSpan span) { return SleepAsync(span); }
            public Task Check() { return CheckPauseAndExitAsync(); }
            /// <summary>
            /// Job exposes the protected AddJob to run bodies. AddJobReachesTheJobList runs the
            /// queued action by double-clicking its row in the job list.
            /// </summary>
            public void Job(string description, Action action) { AddJob(true, description, action); }
            public Task<HttpBotFramework.FacebookModels.Control> OpenFirstProfile() { return OpenFirstSelectedProfileAsync(); }
            /// <summary>
            /// The third callback ignores its argument, and the last argument is passed as null.
            /// </summary>
            public void Start(Config config) { Start(config, Statuses.Enqueue, Errors.Enqueue, _ => { }, null); }
        }

        public class TestForm : MainFormWithCombinedProfile<TestEngine, Config>
        {
            public TestForm() : base(false, true) { }
            public override string Title => "test";
            /// <summary>
            /// The only input placed above the start button is the profile input, so a profile
            /// selection is the only thing the form asks for before starting.
            /// </summary>
            protected override Base[] CreateInputGroupsAboveStartButton() { return new Base[] { GetProfileInput() }; }
            /// <summary>
            /// Loading and saving do nothing, so the form neither fills its inputs from a stored
            /// configuration nor writes one back.
            /// </summary>
            protected override async Task LoadFromConfigAsync() { }
            protected override async Task SaveToConfigAsync() { }
            public Task Start() { return OnStartAsync(); }
            public Task Stop() { return OnStopAsync(); }
            public ProfileInput Profile { get { return GetProfileInput(); } }
        }

        /// <summary>
        /// Polls done every 20 ms for at most 10 seconds. Application.DoEvents processes pending
        /// window messages on this thread in between, so UI updates can land. The final Assert
        /// fails the test on timeout; for example, if done turns true on the third poll, Pump
        /// returns after about 60 ms.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        [Fact]
        public void ConfigKeepsArraysNullableIntsAndProfileNames()
        {
            using (new TempDirectory())
            {
                var config = new Config();
                config.Urls = new[] { "a", "b", "c" };
                // Writing a two-item array after a three-item one must read back only "d" and "e",
                // with no leftover "c".
                config.Urls = new[] { "d", "e" };
                config.Limit = 5;
                config.SelectedProfileNames = new[] { "p1", "p2" };
                Assert.Equal(new[] { "d", "e" }, config.Urls);
                Assert.Equal(5, config.Limit);
                Assert.Equal(new[] { "p1", "p2" }, config.SelectedProfileNames);
                // Clearing Limit must read back as null rather than 0.
                config.Limit = null;
                Assert.Null(config.Limit);
            }
        }

        [Fact]
        public async Task StopEndsTheRunInSleepAndInCheck()
        {
            using (new TempDirectory())
            {
                // There are two run bodies: one sleeps ten minutes through SleepAsync, and the
                // other loops on CheckPauseAndExitAsync every 50 ms. StopAsync has to end both
                // well before their natural finish.
                foreach (var wait in new Func<TestEngine, Task>[] { e => e.Sleep(TimeSpan.FromMinutes(10)), async e => { while (true) { await e.Check(); await Task.Delay(50); } } })
                {
                    bool passed = false;
                    // passed turns true only if wait returns normally. A stop that ends the run
                    // without resuming past the wait leaves it false.
                    TestEngine.Run = async e => { await wait(e); passed = true; };
                    var engine = new TestEngine();
                    engine.Start(new Config());
                    // The 300 ms delay gives the run time to enter its wait before the stop is
                    // requested.
                    await Task.Delay(300);
                    var stop = engine.StopAsync();
                    // WhenAny returns stop only if it finishes within 5 s; otherwise it returns
                    // the delay task, and Same fails.
                    Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(5000)));
                    Assert.False(passed);
                    // Stopping has to be reported as the "stopped" status and never through the
                    // error callback.
                    Assert.Contains("stopped", engine.Statuses);
                    Assert.Empty(engine.Errors);
                }
            }
        }

        [Fact]
        public async Task ExceptionOfTheRunReachesOnError()
        {
            using (new TempDirectory())
            {
                // Task.Yield moves the throw past the first await, so the exception surfaces from
                // the running task instead of synchronously from Run.
                TestEngine.Run = async e => { await Task.Yield(); throw new InvalidOperationException("broken run"); };
                var engine = new TestEngine();
                engine.Start(new Config());
                await engine.StopAsync();
                // Exactly one error must be reported, and its message has to carry the run's
                // exception text.
                Assert.Contains("broken run", Assert.Single(engine.Errors));
            }
        }

        [Fact]
        public void AddJobReachesTheJobList()
        {
            using (new TempDirectory())
            using (var form = new TestForm())
            {
                bool ran = false;
                // The lambda has no await, so it completes right after queuing one job.
                TestEngine.Run = async e => e.Job("job one", () => ran = true);
                form.Show();
                // Gives the profile input a selection (the no-login name) before Start.
                form.Profile.SelectedProfileNames = new[] { Profiles.NoLoginName };
                form.Start().Wait();
                // Find searches all nested child controls for the name "JobList", and Single fails
                // unless exactly one matches.
                var jobs = (ListView)form.Controls.Find("JobList", true).Single();
                // The row only appears after the form processes its messages, so the test pumps
                // until the count reaches one.
                Pump(() => jobs.Items.Count == 1);
                // The job description is expected in the third column, at SubItems[2].
                Assert.Equal("job one", jobs.Items[0].SubItems[2].Text);
                jobs.Items[0].Selected = true;
                // OnDoubleClick is protected on Control, so reflection calls it to stand in for a
                // user double-clicking the selected row. The next assert expects the job's action
                // to have run by the time the call returns.
                typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(jobs, new object[] { EventArgs.Empty });
                Assert.True(ran);
                var stop = form.Stop();
                // The test pumps until stop completes, so the run ends before the form is
                // disposed.
                Pump(() => stop.IsCompleted);
            }
        }

        /// <summary>
        /// Types into the first text box of the input, as a user would.
        /// </summary>
        static T Typed<T>(T input, string text) where T : Base
        {
            // find starts as null so that the lambda can call itself. It searches depth-first and
            // returns the control itself if that control is a TextBox, else the first TextBox
            // among its descendants. If none is found it returns null, and setting Text then
            // throws.
            Func<Control, System.Windows.Forms.TextBox> find = null;
            find = c => c as System.Windows.Forms.TextBox ?? c.Controls.Cast<Control>().Select(find).FirstOrDefault(t => t != null);
            find(input.GetPanel()).Text = text;
            return input;
        }

        [Fact]
        public void InputsGiveBackWhatWasEntered()
        {
            // Surrounding spaces are trimmed and the blank line is dropped, so the three typed
            // lines give two URLs.
            var urls = Typed(new MultipleUrlInput("u", "URLs"), " https://a.test/x \r\n\r\nhttps://b.test/ ");
            Assert.Equal(new[] { "https://a.test/x", "https://b.test/" }, urls.Urls);
            Assert.Equal(urls.Urls, urls.Lines);
            var seconds = new TimeSpanInput("s", "Seconds");
            seconds.TimeSpanValue = TimeSpan.FromSeconds(90);
            Assert.Equal(TimeSpan.FromSeconds(90), seconds.TimeSpanValue);
            // With the Hours unit, typing "3" reads back as three hours.
            var hours = Typed(new TimeSpanInput("h", "Hours", 1, TimeSpanInput.Units.Hour), "3");
            Assert.Equal(TimeSpan.FromHours(3), hours.TimeSpanValue);
            // Only TimeOfDay is compared, so the date part of the parsed value plays no role.
            var time = Typed(new DateTimeInput("t", "Time", "HH:mm"), "13:45");
            Assert.Equal(new TimeSpan(13, 45, 0), time.Value.TimeOfDay);
            time.Value = new DateTime(2020, 1, 1, 7, 5, 0);
            Assert.Equal(new TimeSpan(7, 5, 0), time.Value.TimeOfDay);
            // The surrounding spaces in " 7 " are accepted and the value reads back as 7.
            var number = Typed(new IntTextBox("i", "Number", 1, null), " 7 ");
            Assert.Equal(7, number.Value);
            var text = new HttpBotFramework.GUI.Inputs.TextBox("x", "Text");
            text.TextValue = "abc";
            var url = new UrlInput("g", "Sheet", false, false);
            url.TextValue = "https://docs.google.com/spreadsheets/d/x";
            var check = new HttpBotFramework.GUI.Inputs.CheckBox("c", "Check");
            check.IsChecked = true;
            Assert.Equal(new object[] { "abc", "https://docs.google.com/spreadsheets/d/x", true }, new object[] { text.TextValue, url.TextValue, check.IsChecked });
            var posts = new NumberOfPostToProcessInput();
            posts.IsChecked = false;
            posts.Number = 4;
            Assert.False(posts.IsChecked);
            Assert.Equal(4, posts.Number);
            // An input built with true stays checked even when IsChecked is set to false. The
            // default input at 176 keeps the false.
            var alwaysOn = new NumberOfPostToProcessInput(true);
            alwaysOn.IsChecked = false;
            Assert.True(alwaysOn.IsChecked);
        }

        [Fact]
        public void InputsRefuseBadValuesNamingTheInput()
        {
            // Every entry must fail validation. The cases are blank text, a malformed URL, no URL
            // lines, one bad line among several, zero where the minimum passed is 1, an impossible
            // HH:mm time, zero posts, and a profile input with nothing selected.
            var bad = new Base[]
            {
                Typed(new HttpBotFramework.GUI.Inputs.TextBox("s", "Send email to", int.MaxValue, false, false, false), "  "),
                Typed(new UrlInput("g", "URL of google spreadsheet", false, false), "not a url"),
                Typed(new MultipleUrlInput("u", "URL of posts"), " \r\n "),
                Typed(new MultipleUrlInput("n", "URL of group", true), "https://a.test/\r\nnot a url"),
                Typed(new TimeSpanInput("w", "Waiting time", 1, TimeSpanInput.Units.Hour), "0"),
                Typed(new IntTextBox("m", "Maximum number of replies", 1, null), "0"),
                Typed(new DateTimeInput("d", "Sleep daily from", "HH:mm"), "25:99"),
                Typed(new NumberOfPostToProcessInput(true), "0"),
                new ProfileInput(false, true),
            };
            foreach (var input in bad)
            {
                var ex = Assert.ThrowsAny<Exception>(() => input.ValidateInput());
                // When an input's Title is null, the message must instead start with "Number of
                // posts".
                Assert.StartsWith(input.Title ?? "Number of posts", ex.Message);
            }
            // An empty multi-URL input built with true, and a text box built with default
            // arguments, both pass validation on empty text, unlike the refused cases above.
            Typed(new MultipleUrlInput("n", "URL of group", true), "").ValidateInput();
            Typed(new HttpBotFramework.GUI.Inputs.TextBox("l", "License"), "").ValidateInput();
        }

        [Fact]
        public async Task ProfileAddedByLoginOpensASessionThatReadsAGroup()
        {
            // Loads one user with login credentials, a second user without them, and a group whose
            // only member is the first user and which holds one pending request from the second.
            StandIns.LoadFacebook(new {
                users = new object[] { new { id = "100001", name = "Alice", email = "alice@example.com", password = "secret" }, new { id = "100002", name = "Bob" } },
                groups = new[] { new { id = "cookingclub", name = "Cooking Club", members = new[] { "100001" }, requests = new[] { new { userId = "100002", time = 1700000000 } } } }
            });
            using (new TempDirectory())
            {
                await Profiles.AddByLoginAsync("test alice", "alice@example.com", "secret");
                try
                {
                    Assert.Contains("test alice", Profiles.GetNames());
                    var config = new Config() { SelectedProfileNames = new[] { "test alice" } };
                    TestEngine.Run = async e =>
                    {
                        // Opens a session for the first selected profile, which is the one just
                        // added by login; using disposes it when the block ends.
                        using (var control = await e.OpenFirstProfile())
                        {
                            var group = await control.OpenGroupAsync("https://www.facebook.com/groups/cookingclub");
                            e.Statuses.Enqueue(await group.GetNameAsync());
                            // Only a logged-in admin sees the member requests.
                            var reader = await group.GetMemberRequestsAsync();
                            e.Statuses.Enqueue((await reader.GetNextAsync()).Count().ToString());
                        }
                    };
                    var engine = new TestEngine();
                    engine.Start(config);
                    await engine.StopAsync();
                    Assert.Empty(engine.Errors);
                    Assert.Equal(new[] { "Cooking Club", "1" }, engine.Statuses.ToArray());
                }
                finally
                {
                    // The profile file lives under the application base directory, so finally
                    // removes it even when an assertion fails.
                    File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles", "test alice.json"));
                }
            }
        }
    }
}
