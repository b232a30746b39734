/*
 * Drives the Search Post X main window, its condition dialog and the condition setting input by
 * reflection and by pumping Windows Forms events, and checks what they show, refuse and save. A
 * second group of tests starts the engine so that it stops at the licence check, then calls the
 * engine's private round steps directly on a shared Facebook dataset, Google Sheet and mail
 * folder. The constructor loads that dataset and points the licence check at a local listener
 * before each test. Helper methods answer modal dialogs on a timer, so tests that open a dialog
 * can still run to their end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using HttpBotFramework.Configuration;
using HttpBotFramework.GUI.Inputs;
using SearchPostXCore;
using Xunit;
using Control = HttpBotFramework.FacebookModels.Control;
using Email = GroupsMonitorXCore.Email;
using Event = GroupsMonitorXCore.Event;
using MatchCondition = GroupsMonitorXCore.MatchCondition;
using MatchEntity = GroupsMonitorXCore.MatchEntity;
using WinForms = System.Windows.Forms;
using Word = GroupsMonitorXCore.Word;

namespace Tests
{
    /// <summary>
    /// Search Post X: its window, condition list and dialog under Xvfb, the licence refusal, the
    /// conditions' Notification XML, and behind the check the engine's steps in the order RunAsync
    /// joins them, on the Facebook, Sheets and SMTP stand-ins.
    /// </summary>
    public class SearchPostXTests
    {
        /// <summary>
        /// Non-public instance members only; every reflective lookup in this class uses these
        /// flags.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Base Unix time for the posts. Watched posts 701 to 704 are one to four hours after it,
        /// so 704 is newest; the other group's 801 and 802 are 10 and 20 minutes after it.
        /// </summary>
        const long T0 = 1699999980;
        const string Watched = "https://www.facebook.com/groups/watched";
        const string Other = "https://www.facebook.com/groups/other";
        /// <summary>
        /// The sheet's header row; Rows skips it, and column index 4 holds the post URL that tests
        /// compare.
        /// </summary>
        static readonly string[] Header = { "Time", "Word", "Author", "Content", "URL", "Email" };
        /// <summary>
        /// Four levels up from the test output folder, where the mail files the engine sends are
        /// read back as text.
        /// </summary>
        static readonly string MailFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "data", "mail");

        public SearchPostXTests()
        {
            // Mono reads application settings from the config file of the entry program, not of Tests.dll.
            var settings = (System.Configuration.ApplicationSettingsBase)typeof(Engine).Assembly.GetType("SearchPostXCore.Properties.Settings").GetProperty("Default").GetValue(null);
            // Every test that presses Start or calls Behind expects the listener at this setting
            // to refuse the key.
            settings["LicenseUrl"] = "http://127.0.0.1:8091/";
            // Post 701 holds "apple" inside a longer word, 702 holds the marker text the engine
            // skips, 703 is written to the sheet beforehand in one test, and 704 holds neither
            // apple nor fresh.
            var texts = new[] { "Fresh pineapple today", "apple ##### hidden", "old apple news", "pear and plum" };
            // Only the first user has login details and is a member of both groups; the posts'
            // author is the second user.
            StandIns.LoadFacebook(new
            {
                users = new[] { new { id = "100001", name = "Alice Smith", email = "alice@example.com", password = "secret" }, new { id = "100002", name = "Bob Jones", email = (string)null, password = (string)null } },
                groups = new[] { new { id = "watched", numericId = "6001", name = "Watched Group", members = new[] { "100001" } }, new { id = "other", numericId = "6002", name = "Other Group", members = new[] { "100001" } } },
                posts = texts.Select((text, i) => new { id = "70" + (i + 1), groupId = "watched", authorId = "100002", time = T0 + 3600 * (i + 1), text })
                    .Concat(new[] { 1, 2 }.Select(i => new { id = "80" + i, groupId = "other", authorId = "100002", time = T0 + 600 * i, text = "apple pie " + i }))
            });
        }

        /// <summary>
        /// Walks up the base types because a private field declared on a base class is not returned
        /// when looking it up on the derived type.
        /// </summary>
        static T Field<T>(object owner, string name)
        {
            var type = owner.GetType();
            while (type.GetField(name, Private) == null) type = type.BaseType;
            return (T)type.GetField(name, Private).GetValue(owner);
        }

        static IEnumerable<WinForms.Control> All(WinForms.Control control)
        {
            // Pre-order: the control itself first, then each child's whole subtree in turn.
            return new[] { control }.Concat(control.Controls.Cast<WinForms.Control>().SelectMany(All));
        }

        static T Find<T>(WinForms.Control root, string name) where T : WinForms.Control
        {
            // Searches all descendants and fails unless exactly one control has that name.
            return (T)root.Controls.Find(name, true).Single();
        }

        static ConditionAndAction Condition(string word, string email)
        {
            // One non-exact word joined by And; a null email means the condition notifies no one.
            return new ConditionAndAction { Condition = new MatchCondition { Operator = MatchCondition.Operators.And, Entities = new MatchEntity[] { new Word { Text = word } } }, Email = email };
        }

        static string Describe(IEnumerable<ConditionAndAction> conditions)
        {
            return string.Join(" | ", conditions.Select(c => c.Condition.Operator + " " + string.Join(",", c.Condition.Entities.Select(e =>
                e is Word ? (((Word)e).ExactMatch ? "=" : "") + ((Word)e).Text : e.GetType().Name)) + " " + c.Email));
        }

        // The window and its dialog, under Xvfb.

        static ConditionAndActionSettingInput Setting(MainForm form)
        {
            // The condition setting is the last input above the Start button, as the first window
            // test asserts.
            return (ConditionAndActionSettingInput)Field<Base[]>(form, "_InputGroupsAboveStartButton").Last();
        }

        static void Menu(ConditionAndActionSettingInput setting, string text)
        {
            // Clicks the named item of the context menu on the setting's only list view, which
            // opens the dialog for Add and Edit.
            All(setting.GetPanel()).OfType<WinForms.ListView>().Single().ContextMenuStrip.Items.Cast<WinForms.ToolStripItem>().Single(i => i.Text == text).PerformClick();
        }

        /// <summary>
        /// Runs the action and answers each window it opens modally, in turn, with the next answer.
        /// Message boxes are not answered but closed; their texts are returned.
        /// </summary>
        static List<string> Answering(Action action, params Action<WinForms.Form>[] answers)
        {
            // Texts of the message boxes met while the action runs.
            var messages = new List<string>();
            // A modal form stays open across several ticks, so this set keeps it from being
            // answered twice.
            var seen = new HashSet<WinForms.Form>();
            int next = 0;
            // A forms timer ticks on the UI thread, so it fires only while the action pumps
            // messages, such as inside a modal window's loop.
            using (var timer = new WinForms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var form in WinForms.Application.OpenForms.Cast<WinForms.Form>().Where(f => f.Modal && f.Visible && seen.Add(f)).ToList())
                    {
                        // Forms that carry a private msgbox_text field are taken as message boxes;
                        // any other modal form takes the next answer.
                        var message = form.GetType().GetField("msgbox_text", Private)?.GetValue(form) as string;
                        // A modal window with no answer left indexes past the array and throws.
                        if (message == null) answers[next++](form);
                        else
                        {
                            messages.Add(message);
                            // Setting DialogResult on a modal form ends its modal loop and closes
                            // it.
                            form.DialogResult = WinForms.DialogResult.OK;
                        }
                    }
                };
                timer.Start();
                action();
            }
            // Each answer must have been used, so a dialog that never opened fails the test.
            Assert.Equal(answers.Length, next);
            return messages;
        }

        /// <summary>
        /// Fills the condition dialog and presses the button.
        /// </summary>
        static Action<WinForms.Form> Fill(string words, bool or = false, bool email = false, bool ev = false, string notify = "", string button = "SaveButton")
        {
            // Every field is set before the click, so each call overwrites whatever an Edit
            // prefilled.
            return dialog =>
            {
                Find<WinForms.TextBox>(dialog, "WordTextBox").Text = words;
                Find<WinForms.RadioButton>(dialog, or ? "OrRadioButton" : "AndRadioButton").Checked = true;
                Find<WinForms.CheckBox>(dialog, "EmailCheckBox").Checked = email;
                Find<WinForms.CheckBox>(dialog, "EventCheckBox").Checked = ev;
                Find<WinForms.TextBox>(dialog, "NotifyTextBox").Text = notify;
                Find<WinForms.Button>(dialog, button).PerformClick();
            };
        }

        [Fact]
        public void WindowShowsItsInputsAndStartStopsAtTheLicenceRefusal()
        {
            using (new TempDirectory())
            using (var form = new MainForm())
            {
                // The form must be shown so its controls and inputs exist before they are read.
                form.Show();
                Assert.Equal("Search Post X", form.Text);
                var inputs = Field<Base[]>(form, "_InputGroupsAboveStartButton");
                Assert.Equal(new[] { "Profile", "LicenseKey", "GroupUrl", "NumberOfPostToProcess", "RunForever", "Sleep", "SleepBetweenPages", "SleepBetweenGroupss", "SleepBetweenRounds", "ConditionAndActionSetting" }, inputs.Select(i => i.Name));
                Assert.Equal(new[] { "URL of Google Sheet", "Gmail of sender", "Password of gmail", "Conditions (right-click to add, edit or delete)" },
                    All(inputs.Last().GetPanel()).OfType<WinForms.Label>().Select(l => l.Text).Where(t => t != null && t != ""));
                Assert.Single(All(inputs.Last().GetPanel()).OfType<WinForms.ListView>());

                ((ProfileInput)inputs[0]).SelectedProfileNames = new[] { Profiles.NoLoginName };
                ((TextBox)inputs[1]).TextValue = "any-key";
                ((MultipleUrlInput)inputs[2]).Lines = new[] { Watched };
                var setting = Setting(form);
                setting.GoogleSheetUrl = StandIns.NewSheet(Header);
                setting.Conditions = new[] { Condition("apple", null) };
                var start = All(form).OfType<WinForms.Button>().Single(b => b.Text == "Start");
                // Start must raise no message box, meaning the inputs passed validation before the
                // engine started.
                Assert.Empty(Answering(() => start.PerformClick()));
                // The run task ends by itself, because the licence is refused.
                Assert.True(Field<Task>(Field<Engine>(form, "_Engine"), "_RunTask").Wait(TimeSpan.FromSeconds(30)));
                // Status updates reach the list through the message queue, so events are pumped
                // about 400 ms before reading it.
                for (int i = 0; i < 20; i++, Thread.Sleep(20)) WinForms.Application.DoEvents();

                var statuses = Find<WinForms.ListView>(form, "StatusList");
                // The second column of each status row holds the message text.
                Assert.Equal(new[] { "Validating License...", "Failed: license key is not valid" }, statuses.Items.Cast<WinForms.ListViewItem>().Select(i => i.SubItems[1].Text));
                Assert.Empty(Find<WinForms.ListView>(form, "JobList").Items);
                // The sheet still holds only the header: nothing was written before the refusal.
                Assert.Equal(new[] { Header }, StandIns.OpenSheet(setting.GoogleSheetUrl).ReadRange<string>("A1:Z100"));
                // A second press of the same button after the run has ended.
                start.PerformClick();
            }
        }

        [Fact]
        public void ConditionsAreAddedEditedAndDeletedThroughTheDialogAndSavedAndLoaded()
        {
            using (new TempDirectory())
            {
                string saved;
                using (var form = new MainForm())
                {
                    form.Show();
                    var setting = Setting(form);
                    // Three Adds; the first dialog's blank line is dropped and the quoted, padded
                    // "car" becomes an exact word, and the third is cancelled so it adds nothing.
                    Answering(() => { Menu(setting, "Add"); Menu(setting, "Add"); Menu(setting, "Add"); },
                        Fill("sale\n \"car\" \n", or: true, email: true, notify: "me@example.com"), Fill("apple"), Fill("plum", button: "CancelButton"));
                    Assert.Equal("Or sale,=car,Email me@example.com | And apple ", Describe(setting.Conditions));
                    var list = All(setting.GetPanel()).OfType<WinForms.ListView>().Single();
                    // The list row joins the words with OR, puts quotes back on exact words and
                    // shows the Email entity as EMAIL; the recipient sits in a second column.
                    Assert.Equal(new[] { "sale OR \"car\" OR EMAIL", "me@example.com" }, list.Items[0].SubItems.Cast<WinForms.ListViewItem.ListViewSubItem>().Select(s => s.Text));

                    list.Items[0].Selected = true;
                    Answering(() => Menu(setting, "Edit"),
                        dialog =>
                        {
                            // Edit prefills the word box with one line per word, quoting exact
                            // ones, so the blank line is gone.
                            Assert.Equal(new[] { "sale", "\"car\"" }, Find<WinForms.TextBox>(dialog, "WordTextBox").Lines);
                            Assert.True(Find<WinForms.CheckBox>(dialog, "EmailCheckBox").Checked);
                            Fill("\"sale\"", ev: true, notify: "you@example.com")(dialog);
                        });
                    Assert.Equal("And =sale,Event you@example.com | And apple ", Describe(setting.Conditions));

                    list.Items[0].Selected = false;
                    // Only the second row is selected, so Delete removes the apple condition
                    // alone.
                    list.Items[1].Selected = true;
                    Menu(setting, "Delete");
                    saved = Describe(setting.Conditions);
                    Assert.Equal("And =sale,Event you@example.com", saved);

                    ((Task)typeof(MainForm).GetMethod("SaveToConfigAsync", Private).Invoke(form, null)).Wait();
                    var config = form.GetType().BaseType.GetProperty("Config", Private).GetValue(form);
                    typeof(Utilities.Configuration).GetMethod("SaveKeyValuesToXml", Private).Invoke(config, null);
                }
                using (var form = new MainForm())
                {
                    form.Show();
                    // A new form loads the same conditions it was closed with.
                    Assert.Equal(saved, Describe(Setting(form).Conditions));
                }
            }
        }

        [Fact]
        public void DialogSaveRefusesAnEmptyCondition()
        {
            // The dialog type is looked up by name and built through its non-public constructor.
            var type = typeof(MainForm).Assembly.GetType("SearchPostXCore.ConditionAndActionForm");
            using (var dialog = (WinForms.Form)Activator.CreateInstance(type, true))
            {
                dialog.Show();
                // Words that are only whitespace, with neither Email nor Event checked, give this
                // message and leave the dialog open.
                Assert.Equal(new[] { "Condition cannot be empty" }, Answering(() => Fill(" \n", notify: "me@example.com")(dialog)));
                Assert.Equal(WinForms.DialogResult.None, dialog.DialogResult);

                // An empty word box is accepted once the Email entity is checked.
                Fill("", email: true)(dialog);
                Assert.Equal(WinForms.DialogResult.OK, dialog.DialogResult);
            }
        }

        [Fact]
        public void WithOneAddressAllowedTwoAddressesAndAnEmptyListAreRefused()
        {
            var setting = new ConditionAndActionSettingInput(false);
            setting.GoogleSheetUrl = "https://docs.google.com/spreadsheets/d/results/edit";
            // One address repeated, plus a condition with no address, passes without a message.
            setting.Conditions = new[] { Condition("a", "x@example.com"), Condition("b", null), Condition("c", "x@example.com") };
            Assert.Empty(Answering(setting.ValidateInput));
            setting.Conditions = new[] { Condition("a", "x@example.com"), Condition("b", "y@example.com") };
            Assert.Equal("You are not allowed to send notification to multiple email addresses", Assert.Throws<Exception>(() => setting.ValidateInput()).Message);

            setting.Conditions = new ConditionAndAction[0];
            Assert.Equal("Condition and Action cannot be empty", Assert.Throws<Exception>(() => setting.ValidateInput()).Message);
        }

        [Fact]
        public void NotificationXmlRoundTripsAndTheOldSingleWordFormLoads()
        {
            using (new TempDirectory())
            {
                var conditions = new[]
                {
                    new ConditionAndAction { Condition = new MatchCondition { Operator = MatchCondition.Operators.Or, Entities = new MatchEntity[] { new Word { Text = "a <b> & c" }, new Word { Text = "car", ExactMatch = true }, new Email(), new Event() } }, Email = "me@example.com" },
                    Condition("apple", null)
                };
                // Assigning ConditionList and saving writes the XML; a fresh Configuration reads
                // it back from the file.
                var config = new Configuration { ConditionList = conditions };
                typeof(Utilities.Configuration).GetMethod("SaveKeyValuesToXml", Private).Invoke(config, null);
                // The angle brackets and ampersand in the word, the exact flag and the Email and
                // Event entities all survive the round trip.
                Assert.Equal(Describe(conditions), Describe(new Configuration().ConditionList));

                // The older layout stores one escaped Notification document per key, each with a
                // single Word and an optional Email.
                File.WriteAllText("config.ini", "<SearchPostX><Notification1>&lt;Notification&gt;&lt;Word&gt;sale&lt;/Word&gt;&lt;Email&gt;me@example.com&lt;/Email&gt;&lt;/Notification&gt;</Notification1>" +
                    "<Notification2>&lt;Notification&gt;&lt;Word&gt;&lt;/Word&gt;&lt;/Notification&gt;</Notification2><Notification3>&lt;Notification&gt;&lt;Word&gt;pear&lt;/Word&gt;&lt;/Notification&gt;</Notification3></SearchPostX>");
                // Each old entry becomes an And condition with one word, and the entry with an
                // empty Word is dropped.
                Assert.Equal("And sale me@example.com | And pear ", Describe(new Configuration().ConditionList));
            }
        }

        // Behind the licence check.

        static object Call(object target, Type type, string name, params object[] args)
        {
            // An exception thrown by the invoked method reaches the caller wrapped in a
            // TargetInvocationException.
            return type.GetMethod(name, Private).Invoke(target, args);
        }

        static Task Step(Engine engine, string name, params object[] args)
        {
            // ProcessUrlAsync is declared on the base engine class, and its non-public members are
            // not found through Engine.
            return (Task)Call(engine, name == "ProcessUrlAsync" ? typeof(CoreEngine<Configuration>) : typeof(Engine), name, args);
        }

        static async Task<bool> ProcessPost(Engine engine, Control control, int id)
        {
            // The group page is opened first because ProcessPostAsync takes the group together
            // with the post.
            var group = await control.OpenGroupAsync(Watched);
            return await (Task<bool>)Call(engine, typeof(Engine), "ProcessPostAsync", control, group, await control.OpenPostAsync(PostUrl(id)));
        }

        static string PostUrl(int id)
        {
            // Ids below 800 belong to the watched group: 703 gives
            // ".../groups/watched/permalink/703/", 802 gives ".../groups/other/permalink/802/".
            return "https://mbasic.facebook.com/groups/" + (id < 800 ? "watched" : "other") + "/permalink/" + id + "/";
        }

        /// <summary>
        /// A configuration in the current folder, which gets the client secret file, with no pauses
        /// and a sender for the SMTP stand-in.
        /// </summary>
        static Configuration NewConfig(params ConditionAndAction[] conditions)
        {
            // File.Copy throws if the file exists, so this runs once per test folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientSecret.json"), "ClientSecret.json");
            return TempDirectory.Saving(new Configuration
            {
                LicenseKey = "any-key", Urls = new[] { Watched, Other }, Sleep = TimeSpan.Zero, SleepBetweenPages = TimeSpan.Zero,
                SenderGmail = "sender@gmail.com", SenderGmailPassword = "app-pass", GoogleSheetUrl = StandIns.NewSheet(Header), ConditionList = conditions
            });
        }

        /// <summary>
        /// Starts the engine, which the licence stand-in refuses, so the test goes on behind the check.
        /// </summary>
        static Engine Behind(Configuration config, List<string> log)
        {
            var engine = new Engine();
            // Each callback takes the lock because the engine may report from another thread; the
            // job callback logs "job " and its label.
            engine.Start(config, s => { lock (log) log.Add(s); }, e => { lock (log) log.Add("Failed: " + e); }, _ => { }, (ok, label, _) => { lock (log) log.Add("job " + label); });
            Field<Task>(engine, "_RunTask").Wait();
            // Only these two lines mean the run stopped at the licence check, yet the engine keeps
            // its configuration for the direct step calls.
            Assert.Equal(new[] { "Validating License...", "Failed: license key is not valid" }, log);
            return engine;
        }

        static string[][] Rows(string sheetUrl)
        {
            // Skips the header row, so index 0 is the first data row.
            return StandIns.OpenSheet(sheetUrl).ReadRange<string>("A1:Z100").Skip(1).ToArray();
        }

        [Fact]
        public async Task EachGroupsPostsAreReadUntilThePostLimitStopsTheRun()
        {
            using (new TempDirectory())
            using (var control = await Control.LoginAsync("alice@example.com", "secret"))
            {
                var log = new List<string>();
                // Every post text holds an "e", so each one read matches unless another rule skips
                // it.
                var config = NewConfig(Condition("e", null));
                config.NumberOfPostsToProcess = 5;
                var engine = Behind(config, log);

                await Step(engine, "BeforeRoundAsync");
                // Reads the watched group, then the other one, as a round does.
                foreach (var url in config.Urls) await Step(engine, "ProcessUrlAsync", control, url);
                await Step(engine, "AfterRoundAsync");

                // The watched group's four posts come on two pages, newest first; the limit stops
                // the other group after its newest post.
                Assert.Equal(5, log.Count(s => s.StartsWith("found a post ")));
                Assert.Equal("number of posts limit reached, skip all remaing posts in this group", log.Last(s => s.StartsWith("number of posts")));
                // 702 is found but not written because of its marker, so only four rows follow the
                // header.
                Assert.Equal(new[] { 704, 703, 701, 802 }.Select(PostUrl), Rows(config.GoogleSheetUrl).Select(r => r[4]));

                // A later group reads no post once the limit is reached.
                await Step(engine, "ProcessUrlAsync", control, Other);
                // The count is unchanged: no post is read once the limit is reached.
                Assert.Equal(5, log.Count(s => s.StartsWith("found a post ")));
            }
        }

        [Fact]
        public async Task MatchingPostIsWrittenOnceWithItsFirstWordAndRecipientAndMarkedOrKnownPostsAreSkipped()
        {
            using (new TempDirectory())
            using (var control = await Control.LoginAsync("alice@example.com", "secret"))
            {
                var log = new List<string>();
                var config = NewConfig(Condition("apple", "r1@example.com"), Condition("fresh", null));
                // Writing 703's URL beforehand makes the engine treat that post as already
                // processed.
                StandIns.OpenSheet(config.GoogleSheetUrl).AppendRange("A2:F2", new[] { new[] { "", "apple", "Bob Jones", "old apple news", PostUrl(703), "" } });
                var engine = Behind(config, log);

                await Step(engine, "BeforeRoundAsync");
                await Step(engine, "ProcessUrlAsync", control, Watched);
                await Step(engine, "AfterRoundAsync");

                Assert.Contains("skip the post because ##### is found", log);
                Assert.Contains("the post is already processed, skip", log);
                // Only 701 matches and is new, so one job is reported.
                Assert.Single(log, s => s.StartsWith("job "));
                var rows = Rows(config.GoogleSheetUrl);
                Assert.Equal(new[] { PostUrl(703), PostUrl(701) }, rows.Select(r => r[4]));
                // Post 701 meets both conditions but is written once, with the word "pineapple"
                // that contains apple and the first condition's recipient.
                Assert.Equal(new[] { "pineapple", "Bob Jones", "Fresh pineapple today", PostUrl(701), "r1@example.com" }, rows[1].Skip(1));
                // The time column is the post's Unix time converted to local time in this format.
                Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(T0 + 3600).UtcDateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), rows[1][0]);
            }
        }

        [Fact]
        public async Task EachRecipientGetsAMailWithItsWordsOfThePost()
        {
            using (new TempDirectory())
            using (var control = await Control.LoginAsync("alice@example.com", "secret"))
            {
                // New addresses each run keep these mails apart from others in the shared mail
                // folder.
                var r1 = "r" + Guid.NewGuid().ToString("N") + "@example.com";
                var r2 = "r" + Guid.NewGuid().ToString("N") + "@example.com";
                var config = NewConfig(Condition("apple", r1), Condition("fresh", r2), Condition("today", r1));
                var engine = Behind(config, new List<string>());
                await Step(engine, "BeforeRoundAsync");

                // Post 701 contains "pineapple", "Fresh" and "today", so all three conditions
                // match.
                Assert.True(await ProcessPost(engine, control, 701));
                var mails = Directory.GetFiles(MailFolder).Select(File.ReadAllText).ToList();
                var mail = mails.Single(m => m.Contains("To: " + r1));
                // The first recipient's two conditions are merged into one mail that lists both
                // matched words.
                Assert.Contains("Subject: SearchPostX: found a post for words pineapple, today", mail);
                // Body lines are joined with CRLF, so the expected blocks are built the same way.
                Assert.Contains(string.Join("\r\n", "Group Name:", "Watched Group", "", "URL:", PostUrl(701)), mail);
                Assert.Contains(string.Join("\r\n", "Author:", "Bob Jones (https://mbasic.facebook.com/profile.php?id=100002)", "", "Content:", "Fresh pineapple today"), mail);
                // The second recipient's mail names only the word of its own condition, with its
                // capital kept.
                Assert.Contains("Subject: SearchPostX: found a post for words Fresh", mails.Single(m => m.Contains("To: " + r2)));
            }
        }
    }
}
