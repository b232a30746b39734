using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GroupsMonitorXCore;
using HttpBotFramework.Configuration;
using HttpBotFramework.Engine;
using HttpBotFramework.FacebookModels;
using HttpBotFramework.GUI.Inputs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// GroupsMonitorX: its window up to the licence refusal, and behind the check the engine's
    /// steps in the order RunAsync joins them, on the Facebook, Sheets and SMTP stand-ins.
    /// </summary>
    public class GroupsMonitorXTests
    {
        /// <summary>
        /// Base Unix time of the fixture: post 70n is stamped T0 + 3600·n, so 701 is an hour after
        /// T0 and each higher id is newer.
        /// </summary>
        const long T0 = 1699999980;
        const string Watched = "https://www.facebook.com/groups/watched";
        /// <summary>
        /// Columns of the results sheet; rows read back hold the matched word at index 1 and the
        /// post URL at index 4.
        /// </summary>
        static readonly string[] Header = { "Time", "Word", "Author", "Content", "URL" };
        static readonly string MailFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "data", "mail");

        public GroupsMonitorXTests()
        {
            var settings = (System.Configuration.ApplicationSettingsBase)typeof(Engine).Assembly.GetType("GroupsMonitorCore.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["LicenseUrl"] = "http://127.0.0.1:8091/";
            // Index i becomes post 70(i+1) by Bob at T0 + 3600·(i+1): 703 holds only the plural
            // pears, 705 an address followed by a period, 706 links the Spring Picnic event and
            // 707 carries the marker.
            var texts = new[] { "Fresh pineapple today", "A pear and a plum", "pears only", "red fast car", "write to bob@example.com.", "picnic time", "apple ##### hidden" };
            StandIns.LoadFacebook(new
            {
                users = new[] { new { id = "100001", name = "Alice Smith", email = "alice@example.com", password = "secret" }, new { id = "100002", name = "Bob Jones", email = (string)null, password = (string)null } },
                groups = new[] { new { id = "watched", numericId = "6001", name = "Watched Group", members = new[] { "100001" } }, new { id = "other", numericId = "6002", name = "Other Group", members = new[] { "100001" } } },
                posts = texts.Select((text, i) => new { id = "70" + (i + 1), groupId = "watched", authorId = "100002", time = T0 + 3600 * (i + 1), text, eventId = i == 5 ? "777" : null }),
                events = new[] { new { id = "777", name = "Spring Picnic" } }
            });
        }

        /// <summary>
        /// Looks the method up on the given declaring type, since private members of a base class
        /// are not found through a derived type; a name with more than one non-public overload
        /// there makes GetMethod throw.
        /// </summary>
        static object Call(object target, Type type, string name, params object[] args)
        {
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>
        /// Reads a non-public instance field declared on the given type; a wrong name or type gives
        /// null from GetField and so a NullReferenceException here.
        /// </summary>
        static object Field(object target, Type type, string name)
        {
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// ProcessUrlAsync is declared on CoreEngine&lt;Configuration&gt;, every other step name on
        /// Engine; callers await the returned Task to see the step's exceptions.
        /// </summary>
        static Task Step(Engine engine, string name, params object[] args)
        {
            return (Task)Call(engine, name == "ProcessUrlAsync" ? typeof(CoreEngine<Configuration>) : typeof(Engine), name, args);
        }

        /// <summary>
        /// Opens the watched group and the post through the logged-in control, then hands both to
        /// ProcessPostAsync with a search action holding only the conditions; the tests read true
        /// as a recorded match and false as a skipped or unmatched post.
        /// </summary>
        static async Task<bool> ProcessPost(Engine engine, Control control, string postUrl, IEnumerable<MatchCondition> conditions)
        {
            var group = await control.OpenGroupAsync(Watched);
            return await (Task<bool>)Call(engine, typeof(Engine), "ProcessPostAsync", control, group, await control.OpenPostAsync(postUrl), new GroupSearchAction { MatchConditions = conditions });
        }

        static string PostUrl(int id)
        {
            // The mbasic permalink, the form the row assertions expect in the URL column.
            return "https://mbasic.facebook.com/groups/watched/permalink/" + id + "/";
        }

        /// <summary>
        /// A configuration in a fresh folder that holds the client secret files, with no pauses.
        /// </summary>
        static Configuration NewConfig(string words)
        {
            // File.Copy without overwrite throws when the file already exists, so NewConfig can
            // run only once per working directory.
            foreach (var file in new[] { "ClientSecret.json", "restriction.json" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), file);
            return TempDirectory.Saving(new Configuration
            {
                LicenseKey = "any-key", NumberOfPostsToProcess = 2, Sleep = TimeSpan.Zero, SleepBetweenPages = TimeSpan.Zero,
                GoogleSheetUrl = StandIns.NewSheet(Header),
                SearchConditionsGoogleSheetUrl = StandIns.NewSheet(new[] { "Name", "URL", "Words" }, new[] { "Watched", Watched, words })
            });
        }

        /// <summary>
        /// Starts the engine, which the licence stand-in refuses, so the test goes on behind the check.
        /// </summary>
        static Engine Behind(Configuration config, List<string> log)
        {
            var engine = new Engine();
            // Each callback appends under the log's lock; failures get a 'Failed: ' prefix, job
            // reports become 'job ' plus the label, one per recorded match in the tests below, and
            // the fourth callback's values are dropped.
            engine.Start(config, s => { lock (log) log.Add(s); }, e => { lock (log) log.Add("Failed: " + e); }, _ => { }, (ok, label, _) => { lock (log) log.Add("job " + label); });
            ((Task)Field(engine, typeof(BotEngineWithCombinedProfile<Configuration>), "_RunTask")).Wait();
            // Exactly these two entries prove nothing after the licence check ran, so every later
            // entry comes from the steps the tests call.
            Assert.Equal(new[] { "Validating License...", "Failed: license key is not valid" }, log);
            return engine;
        }

        static string[][] Rows(string sheetUrl)
        {
            return StandIns.OpenSheet(sheetUrl).ReadRange<string>("A1:Z100");
        }

        static void Pump(Func<bool> done)
        {
            // Polls for up to 10 seconds, pumping the message loop so work queued on the window's
            // thread can run, then asserts the condition so a timeout fails the test.
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < end)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        [Fact]
        public void WindowKeepsItsSettingsMasksThePasswordWhileRunningAndStopsAtTheLicenceRefusal()
        {
            using (new TempDirectory())
            {
                // The window's fields and Config property are declared on this generic base form,
                // so lookups use it rather than MainForm.
                var formType = typeof(HttpBotFramework.GUI.MainFormWithCombinedProfile<Engine, Configuration>);
                var sheet = "https://docs.google.com/spreadsheets/d/results/edit";
                using (var form = new MainForm())
                {
                    form.Show();
                    Assert.Equal("GroupsMonitorX", form.Text);
                    // The expected names are compared as they stand, odd spellings included, in
                    // the order the window lays the inputs out.
                    var inputs = (Base[])Field(form, formType, "_InputGroupsAboveStartButton");
                    Assert.Equal(new[] { "Profile", "LicenseKey", "NumberOfPostToProcess", "RunForever", "Sleep", "SleepBetweenPages", "SleepBetweenGroupss", "SleepBetweenRounds", "SleepDailyFrom", "SleepDailyTo", "ConditionAndActionSetting" }, inputs.Select(i => i.Name));
                    ((ProfileInput)inputs[0]).SelectedProfileNames = new[] { Profiles.NoLoginName };
                    ((HttpBotFramework.GUI.Inputs.TextBox)inputs[1]).TextValue = "any-key";
                    var conditions = (ConditionAndActionSettingInput)inputs.Last();
                    conditions.Gmail = "sender@gmail.com";
                    conditions.GmailPassword = "app-pass";
                    conditions.SendEmailTo = "me@example.com";
                    conditions.GoogleSheetUrl = sheet;
                    conditions.SearchConditionsGoogleSheetUrl = sheet;
                    // Kept to compare the text shown while running with the text restored after
                    // stopping.
                    var passwordBox = (HttpBotFramework.GUI.Inputs.TextBox)Field(conditions, typeof(ConditionAndActionSettingInput), "_GmailPasswordInput");

                    // Calling the start handler by reflection takes the place of a click.
                    var start = (Task)Call(form, typeof(MainForm), "OnStartAsync");
                    var statuses = (System.Windows.Forms.ListView)form.Controls.Find("StatusList", true).Single();
                    // Two status rows mean the licence step has reported both its start and its
                    // refusal.
                    Pump(() => start.IsCompleted && statuses.Items.Count == 2);
                    // While running, the box shows a fixed mask instead of the password.
                    Assert.Equal("********", passwordBox.TextValue);
                    // A second later, with the queue pumped again, the list must still hold just
                    // those two rows, so no step ran after the refusal; column 1 of each row is
                    // the status text.
                    Thread.Sleep(1000);
                    System.Windows.Forms.Application.DoEvents();
                    Assert.Equal(new[] { "Validating License...", "Failed: license key is not valid" }, statuses.Items.Cast<System.Windows.Forms.ListViewItem>().Select(i => i.SubItems[1].Text));
                    Assert.Empty(((System.Windows.Forms.ListView)form.Controls.Find("JobList", true).Single()).Items);

                    var stop = (Task)Call(form, typeof(MainForm), "OnStopAsync");
                    Pump(() => stop.IsCompleted);
                    // Stopping puts the real password back into the box.
                    Assert.Equal("app-pass", passwordBox.TextValue);
                    var config = formType.GetProperty("Config", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    // Saving writes config.ini in the working directory, which the second window
                    // reads; the password must not appear there as plain text.
                    Call(config, typeof(Utilities.Configuration), "SaveKeyValuesToXml");
                }
                Assert.DoesNotContain("app-pass", File.ReadAllText("config.ini"));

                // A new window in the same directory must load every value saved above, the
                // password readable again.
                using (var form = new MainForm())
                {
                    form.Show();
                    var inputs = (Base[])Field(form, formType, "_InputGroupsAboveStartButton");
                    var conditions = (ConditionAndActionSettingInput)inputs.Last();
                    Assert.Equal(new[] { Profiles.NoLoginName }, ((ProfileInput)inputs[0]).SelectedProfileNames);
                    Assert.Equal(new[] { "any-key", "sender@gmail.com", "app-pass", "me@example.com", sheet, sheet },
                        new[] { ((HttpBotFramework.GUI.Inputs.TextBox)inputs[1]).TextValue, conditions.Gmail, conditions.GmailPassword, conditions.SendEmailTo, conditions.GoogleSheetUrl, conditions.SearchConditionsGoogleSheetUrl });
                }
            }
        }

        [Fact]
        public async Task ConditionsSheetGivesTheSearchActionsAndBadOnesAreRefusedWithTheirMessage()
        {
            using (new TempDirectory())
            {
                var log = new List<string>();
                // The words cell uses the sheet syntax: a plain word and a quoted phrase, giving
                // two conditions.
                var config = NewConfig("apple, \"big car\"");
                var engine = Behind(config, log);
                // BeforeRoundAsync reads the conditions sheet into GroupsSearchActions.
                await Step(engine, "BeforeRoundAsync");
                var action = config.GroupsSearchActions.Single();
                Assert.Equal(new[] { "Watched", Watched }, new[] { action.Name, action.Url });
                Assert.Equal(new[] { "apple", "big car" }, action.MatchConditions.Select(c => ((Word)c.Entities.Single()).Text));

                // An unquoted phrase with a space passes BeforeRoundAsync and throws only once
                // GroupsSearchActions is enumerated, which ToList does.
                config.SearchConditionsGoogleSheetUrl = StandIns.NewSheet(new[] { "Name", "URL", "Words" }, new[] { "Watched", Watched, "big car" });
                await Step(engine, "BeforeRoundAsync");
                Assert.Contains("there should be no whitespaces", Assert.Throws<ArgumentException>(() => config.GroupsSearchActions.ToList()).Message);

                // Without a URL column the sheet itself is refused by BeforeRoundAsync.
                config.SearchConditionsGoogleSheetUrl = StandIns.NewSheet(new[] { "Name", "Words" }, new[] { "Watched", "apple" });
                Assert.Equal("Invalid search conditions spreadsheet provided", (await Assert.ThrowsAsync<ArgumentException>(() => Step(engine, "BeforeRoundAsync"))).Message);
            }
        }

        [Fact]
        public async Task GroupIsReadPageByPageUpToTheLimitAndEachMatchIsWrittenOnceAtTheRoundsEnd()
        {
            using (new TempDirectory())
            using (var control = await Control.LoginAsync("alice@example.com", "secret"))
            {
                var log = new List<string>();
                // This entry always matches, so every post read is recorded unless it holds the
                // marker.
                var config = NewConfig("*****");
                var engine = Behind(config, log);

                await Step(engine, "BeforeRoundAsync");
                // ProcessUrlAsync records matches but writes nothing: the sheet still holds only
                // the header until AfterRoundAsync.
                await Step(engine, "ProcessUrlAsync", control, config.GroupsSearchActions.Single());
                Assert.Equal(new[] { Header }, Rows(config.GoogleSheetUrl));
                // A write that fails keeps the rows for the next one.
                var sheet = Field(engine, typeof(Engine), "_GoogleSheet");
                var spreadsheet = sheet.GetType().GetField("_spreadsheet", BindingFlags.NonPublic | BindingFlags.Instance);
                var working = spreadsheet.GetValue(sheet);
                spreadsheet.SetValue(sheet, StandIns.OpenSheet("missing!"));
                await Step(engine, "AfterRoundAsync");
                spreadsheet.SetValue(sheet, working);
                await Step(engine, "AfterRoundAsync");

                // Two pages of three, newest first; 707 holds the marker and 701 is on page three.
                Assert.Contains("skip the post because ##### is found", log);
                // Five jobs: 707, 706 and 705 on the first page and 704, 703 and 702 on the
                // second, less 707 for its marker.
                Assert.Equal(5, log.Count(s => s.StartsWith("job ")));
                var rows = Rows(config.GoogleSheetUrl);
                // Newest first, in the order the pages were read.
                Assert.Equal(new[] { 706, 705, 704, 703, 702 }.Select(PostUrl), rows.Skip(1).Select(r => r[4]));
                // Row 4 is post 703, index 2 of the fixture texts, with its author and content in
                // columns 2 and 3.
                Assert.Equal(new[] { "Bob Jones", "pears only" }, rows[4].Skip(2).Take(2));

                // In a new round the same post is refused as already processed, so the record
                // outlives AfterRoundAsync.
                await Step(engine, "BeforeRoundAsync");
                Assert.False(await ProcessPost(engine, control, PostUrl(706), config.GroupsSearchActions.Single().MatchConditions));
                Assert.Equal("the post is already processed, skip", log.Last());
            }
        }

        [Fact]
        public async Task PostMatchesByPartOfAWordExactWordAllWordsAnEmailOrItsEventsName()
        {
            using (new TempDirectory())
            using (var control = await Control.LoginAsync("alice@example.com", "secret"))
            {
                var config = NewConfig("apple");
                var engine = Behind(config, new List<string>());
                await Step(engine, "BeforeRoundAsync");
                // Partial word, exact word, an And of two words, and a hand-built Or that matches
                // any address or linked event.
                var conditions = MatchConditionsSerializer.Deserialize("apple, \"pear\", red+car")
                    .Concat(new[] { new MatchCondition { Operator = MatchCondition.Operators.Or, Entities = new MatchEntity[] { new Email(), new Event() } } }).ToList();

                var found = new List<bool>();
                // Posts 701 to 706; 707 is left out.
                foreach (var id in Enumerable.Range(701, 6))
                    found.Add(await ProcessPost(engine, control, PostUrl(id), conditions));
                await Step(engine, "AfterRoundAsync");

                // Trace: 701 has pineapple, 702 the exact word pear, 703 only pears, which exact
                // pear refuses, 704 both red and car, 705 an address, 706 the picnic event.
                Assert.Equal(new[] { true, true, false, true, true, true }, found);
                var rows = Rows(config.GoogleSheetUrl).Skip(1).ToList();
                // The Word column holds the first matched text: the whole word around a partial
                // match, the address without the period after it, and the event's name.
                Assert.Equal(new[] { "pineapple", "pear", "red", "bob@example.com", "Spring Picnic" }, rows.Select(r => r[1]));
                // Time is the post's Unix time in local time as yyyy-MM-dd HH:mm:ss; 701's is T0 +
                // 3600.
                Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(T0 + 3600).UtcDateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), rows[0][0]);
            }
        }

        [Fact]
        public async Task RecipientIsMailedThePostAndWithoutSenderCredentialsOnlyTheRowIsWritten()
        {
            using (new TempDirectory())
            using (var control = await Control.LoginAsync("alice@example.com", "secret"))
            {
                var log = new List<string>();
                var config = NewConfig("apple");
                // A fresh recipient picks this test's message out of the shared mail folder.
                var recipient = "r" + Guid.NewGuid().ToString("N") + "@example.com";
                config.SenderGmail = "sender@gmail.com";
                config.SenderGmailPassword = "app-pass";
                config.SendEmailToGmail = recipient;
                var engine = Behind(config, log);
                await Step(engine, "BeforeRoundAsync");
                var conditions = config.GroupsSearchActions.Single().MatchConditions;

                // The message is sent during ProcessPostAsync itself, before any AfterRoundAsync.
                Assert.True(await ProcessPost(engine, control, PostUrl(701), conditions));
                var mail = Directory.GetFiles(MailFolder).Select(File.ReadAllText).Single(m => m.Contains("To: " + recipient));
                Assert.Contains("Subject: GroupsMonitorX: found a post for words pineapple", mail);
                var time = DateTimeOffset.FromUnixTimeSeconds(T0 + 3600).UtcDateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                Assert.Contains(string.Join("\r\n", "Group Name:", "Watched Group", "", "URL:", "https://www.facebook.com/groups/watched/permalink/701/", "", "Time:", time, "",
                    "Author:", "Bob Jones (https://mbasic.facebook.com/profile.php?id=100002)", "", "Content:", "Fresh pineapple today"), mail);

                // An empty sender address counts as missing credentials although the password is
                // still set.
                config.SenderGmail = "";
                var mails = Directory.GetFiles(MailFolder).Length;
                Assert.True(await ProcessPost(engine, control, PostUrl(702), MatchConditionsSerializer.Deserialize("pear")));
                Assert.Contains("gmail credentials not provided, email will not be sent", log);
                Assert.Equal(mails, Directory.GetFiles(MailFolder).Length);
                await Step(engine, "AfterRoundAsync");
                // Both matches reach the sheet at the round's end, the mailed one and the unmailed
                // one alike.
                Assert.Equal(new[] { PostUrl(701), PostUrl(702) }, Rows(config.GoogleSheetUrl).Skip(1).Select(r => r[4]));
            }
        }

        [Fact]
        public async Task GroupMissingFromTheRestrictionSheetIsRefused()
        {
            using (new TempDirectory())
            using (var control = await Control.LoginAsync("alice@example.com", "secret"))
            {
                var log = new List<string>();
                var config = NewConfig("*****");
                // One page: 707, 706 and 705, with 707 skipped for its marker, leaves two jobs for
                // the allowed group.
                config.NumberOfPostsToProcess = 1;
                // The restriction sheet lists only the watched group's URL.
                config.GroupRestrictionSheetUrl = StandIns.NewSheet(new[] { Watched });
                var engine = Behind(config, log);
                await Step(engine, "BeforeRoundAsync");

                // A group absent from that sheet is reported as a failure naming its id and
                // records nothing.
                await Step(engine, "ProcessUrlAsync", control, new GroupSearchAction { Name = "Other", Url = "https://www.facebook.com/groups/other", MatchConditions = config.GroupsSearchActions.Single().MatchConditions });
                Assert.Contains(log, s => s.StartsWith("Failed: System.Exception: The bot is not allowed to run on the group other"));
                Assert.DoesNotContain(log, s => s.StartsWith("job "));

                await Step(engine, "ProcessUrlAsync", control, config.GroupsSearchActions.Single());
                Assert.Equal(2, log.Count(s => s.StartsWith("job ")));
            }
        }

        [Fact]
        public void SerializerGivesEachFormAndRefusesMalformedEntries()
        {
            // Entries are split on commas and trimmed; quotes set ExactMatch, + joins words into
            // one And condition, and this entry sets AlwaysMatch; each prints as Operator then
            // Text:ExactMatch:AlwaysMatch.
            var conditions = MatchConditionsSerializer.Deserialize(" apple, \"big car\", red + \"fast car\", ***** ").ToList();
            Assert.Equal(new[] { "Or apple:False:False", "Or big car:True:False", "And red:False:False|fast car:True:False", "Or *****:False:True" },
                conditions.Select(c => c.Operator + " " + string.Join("|", c.Entities.Cast<Word>().Select(w => w.Text + ":" + w.ExactMatch + ":" + w.AlwaysMatch))));
            // An unquoted space, an empty part between pluses, a trailing comma and empty quotes
            // each throw.
            foreach (var bad in new[] { "big car", "a++b", "apple,", "\"\"+b" })
                Assert.Throws<ArgumentException>(() => MatchConditionsSerializer.Deserialize(bad));
        }

        [Fact]
        public async Task ConditionsCombineWordsAndEmailsWithAndOrOr()
        {
            // Only the text argument is given; the other two are null.
            Func<MatchCondition.Operators, MatchEntity[], Task<string[]>> match = (op, entities) =>
                new MatchCondition { Operator = op, Entities = entities }.MatchAsync(null, "Big sale: Pineapple, pineapple and PEAR. Ask ann@shop", null);
            var pine = new Word { Text = "apple" };
            var pear = new Word { Text = "pear", ExactMatch = true };
            var plum = new Word { Text = "plum" };
            // Partial apple takes both pineapple words in their own case, exact pear takes PEAR,
            // and And returns the matches only when every entity matches.
            Assert.Equal(new[] { "Pineapple", "pineapple", "PEAR" }, await match(MatchCondition.Operators.And, new MatchEntity[] { pine, pear }));
            Assert.Empty(await match(MatchCondition.Operators.And, new MatchEntity[] { pine, plum }));
            // Or keeps matches in entity order, and an address whose domain has no dot still
            // counts.
            Assert.Equal(new[] { "PEAR", "ann@shop" }, await match(MatchCondition.Operators.Or, new MatchEntity[] { plum, pear, new Email() }));
            // Exact pea does not match inside PEAR.
            Assert.Empty(await match(MatchCondition.Operators.Or, new MatchEntity[] { plum, new Word { Text = "pea", ExactMatch = true } }));
            // An always-matching word gives 8, as many as the text has space-separated words.
            Assert.Equal(8, (await match(MatchCondition.Operators.Or, new MatchEntity[] { new Word { Text = "*****", AlwaysMatch = true } })).Length);
        }

        [Fact]
        public async Task QuotedPhraseMatchesAsWholeWordsAndAnAddressKeepsItsDomain()
        {
            var phrase = MatchConditionsSerializer.Deserialize("\"red car\"").Single();
            // A quoted phrase matches regardless of case and returns the text's own casing.
            Assert.Equal(new[] { "Red car" }, await phrase.MatchAsync(null, "Red car for sale", null));
            // Neither scarred carpet nor red cars match, since each word of the phrase must stand
            // whole.
            Assert.Empty(await phrase.MatchAsync(null, "scarred carpet, red cars", null));
            var address = new MatchCondition { Operator = MatchCondition.Operators.Or, Entities = new MatchEntity[] { new Email() } };
            // Addresses keep their full domain and lose the sentence's final period.
            Assert.Equal(new[] { "seller@example.com", "ann@shop.org" }, await address.MatchAsync(null, "contact seller@example.com or ann@shop.org.", null));
        }

        [Fact]
        public void DailyBreakLastsUntilTheWindowsEndOnAnyDayAndLeavesTheSettingsAlone()
        {
            using (new TempDirectory())
            {
                var log = new List<string>();
                var config = NewConfig("apple");
                var engine = Behind(config, log);
                // Saving dates two days back keeps them from matching today, so the break has to
                // go by time of day alone.
                var earlier = DateTime.Now.AddDays(-2);
                // A window within one day and one across midnight, saved two days ago, both end in 30 minutes.
                foreach (var from in new[] { earlier.AddMinutes(-60), earlier.AddMinutes(31) })
                {
                    // The first window runs from an hour before to 30 minutes after that time; the
                    // second starts a minute after its end, so it spans midnight and covers almost
                    // the whole day.
                    config.SleepDailyFrom = from;
                    config.SleepDailyTo = earlier.AddMinutes(30);
                    // The pause Task stays pending for the break, so only its log line and the
                    // settings are checked.
                    var pause = (Task)Call(engine, typeof(CoreEngine<Configuration>), "CheckPauseForDailyBreakAsync");
                    Assert.Equal("entering daily break, sleeping for 30 minutes", log.Last());
                    Assert.False(pause.IsCompleted);
                    // The configured end is left as saved, date included.
                    Assert.Equal(earlier.AddMinutes(30), config.SleepDailyTo);
                }
            }
        }

        [Fact]
        public void PasswordRoundTripsEncryptedAndIsEmptyBeforeOneIsSaved()
        {
            using (new TempDirectory())
            {
                var config = new Configuration();
                // A fresh configuration with nothing stored gives an empty password.
                Assert.Equal("", config.SenderGmailPassword);
                config.SenderGmailPassword = "app-pass";
                // ReadString returns the raw stored value under the key GmailPassword, which must
                // differ from the plain text while the property still gives it back.
                var stored = (string)Call(config, typeof(Utilities.Configuration), "ReadString", "GmailPassword", "");
                Assert.NotEqual("app-pass", stored);
                Assert.Equal("app-pass", config.SenderGmailPassword);
            }
        }
    }
}
