/*
 * Checks Utilities helpers that need no browser: TalnoVelCore settings saved to config.ini and
 * read back, group and post URL parsing, a radio button clicked through its label, spreadsheet
 * ids, and CSV writing. File tests run inside a TempDirectory scope and use relative file names.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Utilities;
using Utilities.Facebook;
using Utilities.GoogleSheet;
using Xunit;

namespace Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void TalnoVelSettingsAreSavedToConfigIniAndReadBack()
        {
            using (new TempDirectory())
            {
                var config = new TalnoVelCore.Configuration();
                config.LoginId = "alice@example.com";
                config.GroupUrls = new[] { "https://www.facebook.com/groups/a", "https://www.facebook.com/groups/b" };
                // Both are set to 2.6 seconds but read back differently: Sleep as 3 and
                // SleepBetweenRounds as 2.
                config.Sleep = TimeSpan.FromSeconds(2.6);
                config.SleepBetweenRounds = TimeSpan.FromSeconds(2.6);
                config.IsRunForever = true;
                // The file is written once five seconds pass without another write.
                System.Threading.Thread.Sleep(6500);
                Assert.Contains("<LoginId>alice@example.com</LoginId>", File.ReadAllText("config.ini"));

                // A new Configuration reads its values back from config.ini. Values never set come
                // back as false and "".
                var read = new TalnoVelCore.Configuration();
                Assert.Equal("alice@example.com", read.LoginId);
                Assert.Equal(new[] { "https://www.facebook.com/groups/a", "https://www.facebook.com/groups/b" }, read.GroupUrls);
                Assert.Equal(3, read.Sleep.TotalSeconds);
                Assert.Equal(2, read.SleepBetweenRounds.TotalSeconds);
                Assert.True(read.IsRunForever);
                Assert.False(read.IsAnsweredQuestionsOnly);
                Assert.Equal("", read.GoogleSheetUrl);
            }
        }

        [Fact]
        public void GroupIdsAndPostIdsAreTakenFromTheirUrlForms()
        {
            Assert.Equal("cookingclub", UrlHelper.GetIdOfGroupFromUrl("https://www.facebook.com/groups/cookingclub/"));
            // The scheme may be missing and any path after the group id is ignored.
            Assert.Equal("5001", UrlHelper.GetIdOfGroupFromUrl("www.facebook.com/groups/5001/requests"));
            Assert.True(UrlHelper.IsUrlOfOneGroup("https://www.facebook.com/groups/cookingclub"));
            Assert.False(UrlHelper.IsUrlOfOneGroup("https://www.facebook.com/groups/"));
            Assert.False(UrlHelper.IsUrlOfOneGroup("https://www.facebook.com/cookingclub"));
            Assert.Equal("456", UrlHelper.GetIdOfPostFromUrl("https://www.facebook.com/groups/123/permalink/456/"));
            // The host becomes mbasic and the whole URL is lowercased, so ABC becomes abc.
            Assert.Equal("https://mbasic.facebook.com/groups/abc", UrlHelper.GetUrlOfBasicView("https://www.facebook.com/groups/ABC"));
            // A group URL with no post id throws exactly Exception, since Assert.Throws checks the
            // exact type.
            Assert.Throws<Exception>(() => UrlHelper.GetIdOfPostFromUrl("https://www.facebook.com/groups/123"));
            // The search word is escaped: space to %20, & to %26, # to %23.
            Assert.EndsWith("/groups/soupclub/search?query=fish%20%26%20chips%23", UrlHelper.GetUrlOfPostsOfGroupMatchingToWord("soupclub", "fish & chips#"));
        }

        [Fact]
        public void RadioButtonSelectedByItsLabelCallsBack()
        {
            Utilities.UI.InputGroups.RadioButton selected = null;
            var radio = new Utilities.UI.InputGroups.RadioButton("choice", "Choice", r => selected = r);
            // Single() requires exactly one label in the panel's first child control.
            var label = radio.GetPanel().Controls[0].Controls.OfType<System.Windows.Forms.Label>().Single();
            // OnClick is protected, so it is called through reflection to simulate a click on the
            // label.
            typeof(System.Windows.Forms.Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(label, new object[] { EventArgs.Empty });
            Assert.True(radio.IsChecked);
            Assert.Same(radio, selected);
        }

        [Fact]
        public void SpreadsheetIdIsTheSegmentAfterSpreadsheetsD()
        {
            // The id runs from after /d/ to the next "/" or the end, and keeps "-" and "_".
            Assert.Equal("abc-123_X", SpreadSheet.GetIdFromUrl("https://docs.google.com/spreadsheets/d/abc-123_X/edit#gid=0"));
            Assert.Equal("abc", SpreadSheet.GetIdFromUrl("https://docs.google.com/spreadsheets/d/abc"));
        }

        [Fact]
        public void CsvWriterQuotesEveryFieldAndWritesOneBom()
        {
            using (var dir = new TempDirectory())
            {
                // Every field is quoted, and double quotes inside a field are written as single
                // quotes.
                CsvWriter.Append("a.csv", "word, with comma", "say \"hi\"");
                CsvWriter.Append("a.csv", "", "line");
                var bytes = File.ReadAllBytes("a.csv");
                // Only the first three bytes are the UTF-8 BOM. A second BOM from the second
                // Append would show up as a leading character on line two and fail the next check.
                Assert.Equal(Encoding.UTF8.GetPreamble(), new[] { bytes[0], bytes[1], bytes[2] });
                Assert.Equal(new[] { "\"word, with comma\",\"say 'hi'\"", "\"\",\"line\"" },
                    File.ReadAllLines("a.csv", Encoding.UTF8));
            }
        }
    }
}
