/*
 * Holds reply settings: ReplyInfo records with WordInfo triggers, a list-view editor for them, and
 * helpers used when replying. ReplySettingInput wraps ReplyListInput, which keeps each reply
 * inside its ListViewItem and rebuilds ReplyInfo arrays from those items on every read. The word
 * array and full message sit in sub-item tags, and the group URL is kept as sub-item text. Replies
 * are saved as one XML string each through ToConfigXmls and restored by FromConfigXmls, and the
 * list can be exchanged with CSV files from the context menu. Helpers matches trigger words
 * against post text and turns a group URL into cached TagData.
 */
using HttpBotFramework.FacebookModels;
using HttpBotFramework.GUI;
using HttpBotFramework.GUI.Inputs;
using HttpBotFramework.Utilities;
using Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ReplySettings
{
    public static class Helpers
    {
        /// <summary>
        /// Splits the content into tokens and tests each one: exact words must equal a whole token
        /// ignoring case, loose words only need to appear inside a token. For "Hello, world!" the
        /// tokens are "Hello" and "world", so loose "wor" matches and exact "wor" does not.
        /// </summary>
        public static bool IsWordFoundInPostContent(string content, WordInfo wordToFind)
        {
            // Separators include spaces, so no token ever contains a space, and RemoveEmptyEntries
            // drops the empty pieces between adjacent separators.
            var ws = content.Split(" \t.,!?:()\r\n\"'/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // With a loose word whose Text is empty, Contains("") is true for every token, so any
            // content with at least one token matches.
            return Array.Exists(ws, w => wordToFind.ExactMatch ? String.Compare(w, wordToFind.Text, true) == 0 : w.ToLower().Contains(wordToFind.Text.ToLower()));
        }

        /// <summary>
        /// Static cache keyed by the exact URL string, shared by every call for the life of the
        /// process.
        /// </summary>
        private static Dictionary<string, TagData> _TagDataCache = new Dictionary<string, TagData>();
        public static async Task<TagData> GetTagDataAsync(HttpBotFramework.FacebookModels.Control control, string url)
        {            
            // Only a miss opens the group; later calls with the same URL return the stored TagData
            // without any network work.
            if (!_TagDataCache.ContainsKey(url))
            {
                var group = await control.OpenGroupAsync(url);                
                var numericId = await group.GetNumericIdAsync();
                var groupName = await group.GetNameAsync();
                // A group without a numeric id throws before anything is cached, so the next call
                // for that URL tries again.
                if (String.IsNullOrEmpty(numericId))
                {
                    throw new Exception("cant get numeric id of the group " + groupName);
                }
                _TagDataCache.Add(url, new TagData(numericId, groupName));
            }
            return _TagDataCache[url];
        }
    }

    /// <summary>
    /// A reply record: trigger words, the text to send and an optional group URL to tag.
    /// </summary>
    public class ReplyInfo
    {
        public WordInfo[] Words = null;
        public string Message = null;        
        public string UrlOfGroupToTag = null;
        /// <summary>
        /// A null or empty word array makes the reply the default, shown as ANY in the list.
        /// </summary>
        public bool IsDefault { get { return Words == null || Words.Length == 0; } }

        /// <summary>
        /// Builds a standalone Reply element with one Word element per trigger, then Message, then
        /// TagUrl only when a URL is set.
        /// </summary>
        private string ToXml()
        {
            var xml = new System.Xml.XmlDocument();
            var elmtReply = xml.CreateElement("Reply");
            xml.AppendChild(elmtReply);

            if (Words != null)
            {
                foreach (var wd in Words)
                {
                    // An exact-match word is stored wrapped in double quotes, so exact "hi"
                    // becomes "\"hi\"", and FromXml strips the quotes off again.
                    var txt = wd.ExactMatch ? "\"" + wd.Text + "\"" : wd.Text;
                    var elmtWord = xml.CreateElement("Word");
                    elmtWord.InnerText = txt;
                    elmtReply.AppendChild(elmtWord);
                }
            }

            var elmtMsg = xml.CreateElement("Message");
            elmtMsg.InnerText = Message;
            elmtReply.AppendChild(elmtMsg);

            if (!String.IsNullOrEmpty(UrlOfGroupToTag))
            {
                var elmtUrl = xml.CreateElement("TagUrl");
                elmtUrl.InnerText = UrlOfGroupToTag;
                elmtReply.AppendChild(elmtUrl);
            }

            return xml.OuterXml;
        }

        /// <summary>
        /// Reverses ToXml: reads the Word elements in order, then Message and the optional TagUrl.
        /// </summary>
        private static ReplyInfo FromXml(string xml)
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);
            var elmtReply = doc.SelectSingleNode("Reply");

            WordInfo[] wds;
            string msg;
            List<WordInfo> words = new List<WordInfo>();

            var wdnodes = elmtReply.SelectNodes("Word");
            foreach (System.Xml.XmlNode n in wdnodes)
            {
                var wd = n.InnerText;
                // A word counts as exact only when it both starts and ends with a double quote;
                // the quotes are removed from the stored Text.
                bool exactMatch = wd.StartsWith("\"") && wd.EndsWith("\"");
                words.Add(new WordInfo() { Text = exactMatch ? wd.Substring(1, wd.Length - 2) : wd, ExactMatch = exactMatch });
            }
            wds = words.ToArray();
            msg = elmtReply.SelectSingleNode("Message").InnerText;
            var url = elmtReply.SelectSingleNode("TagUrl")?.InnerText;
            // No Word elements gives null Words, so the reply comes back as a default; a missing
            // TagUrl gives a null URL.
            return new ReplyInfo() { Words = wds.Length == 0 ? null : wds, Message = msg, UrlOfGroupToTag = url };
        }

        /// <summary>
        /// One XML string per reply, in the same order as the input array; FromConfigXmls restores
        /// them in that order.
        /// </summary>
        public static string[] ToConfigXmls(ReplyInfo[] infos)
        {
            return infos.Select(info => info.ToXml()).ToArray();
        }

        public static ReplyInfo[] FromConfigXmls(string[] xmls)
        {
            return xmls.Select(xml => FromXml(xml)).ToArray();
        }

    }

    /// <summary>
    /// List-view editor whose items are the only store for the replies; add, edit, delete and CSV
    /// export and import all work on those items directly.
    /// </summary>
    class ReplyListInput : Base
    {
        /// <summary>
        /// Text shown in the word column for a default reply whose word array is null.
        /// </summary>
        private const string ANY = "<Other>";
        private string _TargetType = null;
        private bool _AskForSearchWord = false;
        private bool _CanBeEmpty = false;

        private ListView _ListView;
        private ContextMenuStrip _ContextMenu;
        private ToolStripItem _AddMenu;
        private ToolStripItem _EditMenu;
        private ToolStripItem _DeleteMenu;
        private ToolStripItem _ExportMenu;
        private ToolStripItem _ImportMenu;

        public ReplyListInput(string name, string title, string targetType, bool askForSearchWord, bool canBeEmpty) : base(name, title)
        {
            _TargetType = targetType;
            _AskForSearchWord = askForSearchWord;
            _CanBeEmpty = canBeEmpty;

            _ContextMenu = new ContextMenuStrip();
            _ContextMenu.Opening += ContextMenu_Opening;
            _AddMenu = _ContextMenu.Items.Add("Add");
            _AddMenu.Click += AddMenu_Click;
            _EditMenu = _ContextMenu.Items.Add("Edit");
            _EditMenu.Click += EditMenu_Click;
            _DeleteMenu = _ContextMenu.Items.Add("Delete");
            _DeleteMenu.Click += DeleteMenu_Click;
            _ExportMenu = _ContextMenu.Items.Add("Export to csv");
            _ExportMenu.Click += ExportMenu_Click;
            _ImportMenu = _ContextMenu.Items.Add("Import from csv");
            _ImportMenu.Click += ImportMenu_Click;

            _ListView = new ListView()
            {                
                View = View.Details, FullRowSelect = true, GridLines = true,
                ContextMenuStrip = _ContextMenu
            };
            // When search words are not asked for, the word column gets width 0 and is hidden, and
            // the other two columns widen to fill the space.
            _ListView.Columns.Add("Word", _AskForSearchWord ? 100 : 0);            
            _ListView.Columns.Add("Message", _AskForSearchWord ? 175 : 225);
            _ListView.Columns.Add("Group to tag", _AskForSearchWord ? 75 : 125);
        }

        protected override void PutInputFieldControls(Panel inputFieldPanel)
        {
            inputFieldPanel.Controls.Add(_ListView);
        }

        protected override void RelayoutInputFieldControls(int maxWidth)
        {
            _ListView.Left = _ListView.Top = 0;
            _ListView.Width = maxWidth;
            _ListView.Height = 200;            
        }

        public override void SetEnabled(bool enabled)
        {
            _ListView.Enabled = enabled;
        }
        
        /// <summary>
        /// Sub-item 0 keeps the WordInfo array in its Tag, so the displayed text never has to be
        /// parsed back.
        /// </summary>
        private static WordInfo[] GetWords(ListViewItem itm) => (WordInfo[])itm.SubItems[0].Tag;
        private static void SetWords(ListViewItem itm, WordInfo[] words)
        {
            if (words == null)
            {
                itm.SubItems[0].Text = ANY;
            } else
            {
                itm.SubItems[0].Text = String.Join(", ", words.Select(w=>w.ExactMatch? "\"" + w.Text + "\"" : w.Text));
            }
            itm.SubItems[0].Tag = words;
        }
        
        /// <summary>
        /// Sub-item 1 keeps the full message in its Tag, while its Text shows only the first line.
        /// </summary>
        private static string GetMessage(ListViewItem itm) => (string)itm.SubItems[1].Tag;
        private static void SetMessage(ListViewItem itm, string msg)
        {
            itm.SubItems[1].Tag = msg;
            // Splits on each newline character separately, so "a\r\nb" gives "a", "" and "b":
            // three parts, shown as "a ...".
            var lines = msg.Split(Environment.NewLine.ToCharArray());            
            itm.SubItems[1].Text = lines.First() + (lines.Length > 1 ? " ..." : "");
        }
        
        /// <summary>
        /// The group URL has no Tag copy; the sub-item text is the stored value.
        /// </summary>
        private static string GetUrlOfGroupToTag(ListViewItem itm) => itm.SubItems[2].Text;
        private static void SetUrlOfGroupToTag(ListViewItem itm, string url) => itm.SubItems[2].Text = url;

        /// <summary>
        /// Reading builds fresh ReplyInfo objects from the items; writing replaces every item with
        /// the given replies.
        /// </summary>
        public ReplyInfo[] ReplyInfos
        {
            get
            {
                List<ReplyInfo> infos = new List<ReplyInfo>();
                foreach (ListViewItem itm in _ListView.Items)
                {
                    var words = GetWords(itm);
                    var msg = GetMessage(itm);
                    var url = GetUrlOfGroupToTag(itm);
                    infos.Add(new ReplyInfo()
                    {
                        Words = words, Message = msg, UrlOfGroupToTag = url
                    });
                }
                return infos.ToArray();
            }
            set
            {
                _ListView.Items.Clear();
                foreach (var info in value)
                {
                    // An item created with one empty string per column already has sub-items 1 and
                    // 2, which the setters index directly.
                    var itm = _ListView.Items.Add(new ListViewItem(new string[_ListView.Columns.Count]));
                    SetWords(itm, info.Words);
                    SetMessage(itm, info.Message);
                    SetUrlOfGroupToTag(itm, info.UrlOfGroupToTag);
                }
            }
        }

        private void ContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Editing works on a single item, while deleting can handle several.
            _EditMenu.Enabled = _ListView.SelectedItems.Count == 1;
            _DeleteMenu.Enabled = _ListView.SelectedItems.Count > 0;
        }

        private void DeleteMenu_Click(object sender, EventArgs e)
        {
            // Removes from the highest selected index down, so each removal leaves the lower
            // indices still to be removed unchanged.
            for (int i = _ListView.SelectedIndices.Count - 1; i >= 0; i--)
            {
                _ListView.Items.RemoveAt(_ListView.SelectedIndices[i]);
            }
        }

        private void EditMenu_Click(object sender, EventArgs e)
        {
            if (_ListView.SelectedItems.Count == 0)
            {
                return;
            }
            // Only the first selected item is edited; the dialog starts with that item's current
            // words, message and URL.
            var itm = _ListView.SelectedItems[0];
            using var dlg = new WordMessageForm(_TargetType, _AskForSearchWord) { Words = GetWords(itm), Message = GetMessage(itm), UrlOfGroupToTag = GetUrlOfGroupToTag(itm) };
            if (dlg.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            SetWords(itm, dlg.Words);
            SetMessage(itm, dlg.Message);
            SetUrlOfGroupToTag(itm, dlg.UrlOfGroupToTag);
        }

        private void AddMenu_Click(object sender, EventArgs e)
        {
            using var dlg = new WordMessageForm(_TargetType, _AskForSearchWord);
            if (dlg.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            // The item is added only after the dialog returns OK, so cancelling leaves the list
            // untouched.
            var itm = _ListView.Items.Add(new ListViewItem(new string[_ListView.Columns.Count]));
            SetWords(itm, dlg.Words);
            SetMessage(itm, dlg.Message);
            SetUrlOfGroupToTag(itm, dlg.UrlOfGroupToTag);
        }

        public override void ValidateInput()
        {
            // Only an empty list fails, and only when the input was created with canBeEmpty false.
            if (!_CanBeEmpty && ReplyInfos.Length == 0)
            {
                throw new Exception("Message cannot be empty");
            }
        }

        private void ExportMenu_Click(object sender, EventArgs e)
        {
            var dlg = new SaveFileDialog()
            {
                Title = "Where do you want to save?",
                AddExtension = true,
                DefaultExt = "csv",
                Filter = "CSV|*.csv",
                FilterIndex = 0,
                OverwritePrompt = true
            };
            if (dlg.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            var file = dlg.FileName;
            // Every row below is written through Append, so an existing file is removed first to
            // make the header the first row.
            if (System.IO.File.Exists(file))
            {
                System.IO.File.Delete(file);
            }
            CsvWriter.Append(file, "Words", "Message", "Url of group to tag");
            foreach (ListViewItem itm in _ListView.Items)
            {
                var words = GetWords(itm);
                var msg = GetMessage(itm);
                var url = GetUrlOfGroupToTag(itm);
                // Words are joined with commas and exact words are wrapped in single quotes; a
                // default reply writes an empty words field and a null URL becomes "".
                CsvWriter.Append(file,
                    String.Join(",", 
                    (words ?? new WordInfo[0]).Select(w=> w.ExactMatch ? "'" + w.Text + "'" : w.Text)
                    ),
                    msg, url ?? "");
            }
            MessageBox.Show("Exported!");
        }

        private void ImportMenu_Click(object sender, EventArgs e)
        {
            var dlg = new OpenFileDialog()
            {
                Title = "Where is the csv file?",
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = "csv",
                Filter = "CSV|*.csv",
                FilterIndex = 0,
                Multiselect = false,
            };
            if (dlg.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            var file = dlg.FileName;
            var lines = CsvReader.Read(file);
            
            // The current list is cleared only after a file is chosen, and the imported rows
            // replace it entirely.
            _ListView.Items.Clear();
            // The first row is treated as the header and skipped.
            foreach (var line in lines.Skip(1))
            {
                // Rows with fewer than three fields are ignored, while extra fields beyond the
                // third are not read.
                if (line.Length < 3)
                {
                    continue;
                }
                // The words field is split on commas and trimmed, and empty pieces are dropped;
                // for cat, "dog" (or 'dog', as Export writes it) this gives loose cat and exact
                // dog, with the quotes removed.
                var words = line[0].Split(',').Select(w => w.Trim()).Where(w => w.Length > 0).Select(w => 
                    (w.StartsWith("\"") && w.EndsWith("\"") || w.StartsWith("'") && w.EndsWith("'"))?
                    new WordInfo() { ExactMatch = true, Text = w.Substring(1, w.Length - 2)}
                    : new WordInfo() { ExactMatch = false, Text = w }
                    ).ToArray();
                var msg = line[1].Trim();
                var url = line[2].Trim();
                // Rows with no message are skipped, and so are rows with no words in a list that
                // asks for search words; a list of default messages imports rows without words.
                if (words.Length == 0 && _AskForSearchWord || msg.Length == 0)
                {
                    continue;
                }
                var itm = _ListView.Items.Add(new ListViewItem(new string[_ListView.Columns.Count]));
                SetWords(itm, words);
                SetMessage(itm, msg);
                SetUrlOfGroupToTag(itm, url);
            }
            MessageBox.Show("Imported!");
        }
    }

    /// <summary>
    /// Wraps a single ReplyListInput and passes layout, enabling, validation and ReplyInfos through
    /// to it.
    /// </summary>
    public class ReplySettingInput : Base
    {
        private ReplyListInput _ReplyListInput;

        public ReplySettingInput(string name, string title, string targetType, bool askForSearchWord, bool canBeEmpty)
            : base(name)
        {
            // Name and title go to the inner list input, while this wrapper passes only the name
            // to its own base.
            _ReplyListInput = new ReplyListInput(name, title, targetType, askForSearchWord, canBeEmpty);
        }

        protected override void PutInputFieldControls(Panel inputFieldPanel)
        {
            inputFieldPanel.Controls.Add(_ReplyListInput.GetPanel());
        }

        protected override void RelayoutInputFieldControls(int maxWidth)
        {
            var top = 0;
            Func<Base, bool> setupInput = (Base input) =>
            {
                input.Relayout(maxWidth);
                input.GetPanel().Left = 0;
                input.GetPanel().Top = top;

                top = input.GetPanel().Bottom + 15;

                return true;
            };
            setupInput(_ReplyListInput);
        }
        public override void SetEnabled(bool enabled)
        {
            _ReplyListInput.SetEnabled(enabled);
        }
        public override void ValidateInput()
        {
            _ReplyListInput.ValidateInput();
        }

        public ReplyInfo[] ReplyInfos
        {
            get => _ReplyListInput.ReplyInfos;
            set => _ReplyListInput.ReplyInfos = value;
        }
    }


    /// <summary>
    /// One trigger word: its text and whether it must equal a whole token instead of appearing
    /// inside one.
    /// </summary>
    public class WordInfo
    {
        public string Text;
        public bool ExactMatch;
    }
}
