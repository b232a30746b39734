/*
 * Collects trigger words, a reply message and an optional group URL, and lets the window close
 * only through Save or Cancel. Words pass between a multiline text box and WordInfo objects, where
 * surrounding double quotes mark an exact match. Save checks each entry, sets _CanClose and then
 * closes, while FormClosing cancels any other close. On load and on every resize, the layout is
 * rebuilt by stacking the controls from top to bottom, each one placed under the bottom edge of
 * the one above it.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ReplySettings
{
    /// <summary>
    /// Popup for setting the words that need to be listened therefore the reply will be generated
    /// </summary>
    public partial class WordMessageForm : Form
    {
        /// <summary>
        /// It will be replaced by group/channel/user
        /// </summary>
        private const string PLACEHOLDER_FOR_TYPE = "{TARGET}";

        /// <summary>
        /// Margin from one control size to another
        /// </summary>
        private const int MARGIN = 15;

        /// <summary>
        /// Padding length from one control size to another
        /// </summary>
        private const int PADDING = 5;

        /// <summary>
        /// Padding for groups
        /// </summary>
        private const int GROUP_PADDING = 25;
        
        /// <summary>
        /// If the form can be closed
        /// </summary>
        bool _CanClose = false;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="targetType">Type of target, who will be listened for providing words</param>
        /// <param name="askForSearchWord">Whether to ask for words that need to be searched</param>
        public WordMessageForm(string targetType, bool askForSearchWord)
        {
            InitializeComponent();
            // The title text holds the {TARGET} placeholder, which is replaced here with
            // targetType.
            WordTitleLabel.Text = WordTitleLabel.Text.Replace(PLACEHOLDER_FOR_TYPE, targetType);
            WordTipsLabel.Text = "Wrap your word with quotation mark if you want to search a word by full match, eg. \"hello\"";
            // When the word panel is hidden, DoResizeMessagePanel moves the message panel up to
            // the top margin, and Save skips the word check.
            WordPanel.Visible = askForSearchWord;
            // Matches the enabled state of the URL box to the checkbox's starting state.
            UpdateTagGroupState();
        }

        private void WordMessageForm_Load(object sender, EventArgs e)
        {
            DoResize();
        }

        private void WordMessageForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The close is cancelled unless a button handler has already set _CanClose, so any
            // other way of closing is blocked.
            e.Cancel = !_CanClose;
        }

        /// <summary>
        /// Words to listen, only if the message contains a word from the array, reply will be generated
        /// </summary>
        public WordInfo[] Words
        {
            get
            {
                // Example: the lines `  "hi" `, `` and `hello` are trimmed and the blank line is
                // dropped. `"hi"` becomes Text hi with ExactMatch true, and `hello` becomes Text
                // hello with ExactMatch false.
                return WordTextBox.Lines
                    .Select(w => w.Trim())
                    .Where(l => l.Length > 0)
                    .Select(w =>
                    {
                        // The length check keeps a lone `"` as plain text. `""` has length 2, so
                        // it gives an empty Text with ExactMatch true.
                        if (w.Length > 1 && w.StartsWith("\"") && w.EndsWith("\"")) return new WordInfo() { Text = w.Substring(1, w.Length - 2), ExactMatch = true };
                        else return new WordInfo() { Text = w, ExactMatch = false };
                    })
                    .ToArray();
            }
            set
            {
                // Wraps exact-match words in quotes, so the getter reads back the same words. Null
                // clears the box.
                if (value != null) { WordTextBox.Lines = value.Select(w => w.ExactMatch ? "\"" + w.Text + "\"" : w.Text).ToArray(); }
                else { WordTextBox.Clear(); } 
            }
        }

        /// <summary>
        /// Message for reply in group
        /// </summary>
        public string Message
        {
            // Trims on read but stores the value unchanged on write.
            get { return MessageTextBox.Text.Trim(); }
            set { MessageTextBox.Text = value; }
        }

        /// <summary>
        /// URL of group to tag. Empty/Null means no need to tag a group.
        /// </summary>
        public string UrlOfGroupToTag
        {
            // Returns null whenever the checkbox is unchecked, even if the box holds text.
            get { return TagGroupCheckBox.Checked ? TagGroupUrlTextBox.Text.Trim() : null; }
            set
            {
                // A null or empty value unchecks the box and clears the URL. Any other value
                // checks the box and fills in the URL.
                if (string.IsNullOrEmpty(value))
                {
                    TagGroupCheckBox.Checked = false;
                    TagGroupUrlTextBox.Text = "";
                } else
                {
                    TagGroupCheckBox.Checked = true;
                    TagGroupUrlTextBox.Text = value;
                }
                // Called directly because CheckedChanged fires only when Checked actually changes,
                // so the enabled state could otherwise drift.
                UpdateTagGroupState();
            }
        }



        private void SaveButton_Click(object sender, EventArgs e)
        {
            // Uses the same trim-and-drop-blank filter as the Words getter. With the panel shown,
            // a box holding only spaces is rejected.
            if (WordPanel.Visible && WordTextBox.Lines.Select(w => w.Trim()).Where(l => l.Length > 0).Count() == 0)
            {
                MessageBox.Show("Words cannot be empty");
                return;
            }
            // Message is already trimmed, so this check only catches empty text.
            if (string.IsNullOrWhiteSpace(Message))
            {
                MessageBox.Show("Message cannot be empty");
                return;
            }
            // The URL is required only while the checkbox is checked.
            if (TagGroupCheckBox.Checked && string.IsNullOrWhiteSpace(TagGroupUrlTextBox.Text))
            {
                MessageBox.Show("URL of group to tag cannot be empty");
                return;

            }
            // This flag must be set before Close, or FormClosing would cancel the close.
            _CanClose = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            _CanClose = true;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void TagGroupCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            UpdateTagGroupState();
        }

        /// <summary>
        /// Update state of controls related to GroupTag
        /// </summary>
        private void UpdateTagGroupState()
        {
            TagGroupUrlTextBox.Enabled = TagGroupCheckBox.Checked;
        }

        private void WordMessageForm_Resize(object sender, EventArgs e)
        {
            DoResize();
        }

        /// <summary>
        /// Update size and position of all controls in form
        /// </summary>
        private void DoResize()
        {
            // The order matters: MessagePanel.Top depends on WordPanel.Bottom, and the checkbox
            // depends on MessagePanel.Bottom.
            DoResizeWordPanel();
            DoResizeMessagePanel();

            TagGroupCheckBox.Left = MARGIN;
            TagGroupCheckBox.Top = MessagePanel.Bottom + GROUP_PADDING;

            TagGroupUrlTextBox.Left = MARGIN;
            TagGroupUrlTextBox.Top = TagGroupCheckBox.Bottom + PADDING;
            // Example: a display width of 394 gives 394 - 30 = 364.
            TagGroupUrlTextBox.Width = DisplayRectangle.Width - MARGIN * 2;

            SaveButton.Left = MARGIN;
            SaveButton.Top = TagGroupUrlTextBox.Bottom + GROUP_PADDING;

            CancelButton.Left = SaveButton.Right + PADDING;
            CancelButton.Top = SaveButton.Top;
        }

        /// <summary>
        /// Listening words panel
        /// </summary>
        private void DoResizeWordPanel()
        {
            WordPanel.Left = MARGIN;
            WordPanel.Top = MARGIN;
            WordPanel.Width = DisplayRectangle.Width - MARGIN * 2;

            WordTitleLabel.Left = 0;
            WordTitleLabel.Top = 0;
            // AutoSize is turned off, the maximum width is set to the panel width, and AutoSize is
            // turned back on. A maximum height of 0 means no height limit, so the label wraps at
            // that width and grows downward.
            WordTitleLabel.AutoSize = false;
            WordTitleLabel.MaximumSize = new System.Drawing.Size(WordPanel.DisplayRectangle.Width, 0);
            WordTitleLabel.AutoSize = true;

            WordTextBox.Left = 0;
            WordTextBox.Top = WordTitleLabel.Bottom + PADDING;
            WordTextBox.Width = WordPanel.DisplayRectangle.Width;

            WordTipsLabel.Left = 0;
            WordTipsLabel.Top = WordTextBox.Bottom + PADDING;
            WordTipsLabel.AutoSize = false;
            WordTipsLabel.MaximumSize = new System.Drawing.Size(WordPanel.DisplayRectangle.Width, 0);
            WordTipsLabel.AutoSize = true;

            // The panel height ends at the tips label, so the message panel sits just below the
            // real content.
            WordPanel.Height = WordTipsLabel.Bottom;
        }

        /// <summary>
        /// Reply message panel
        /// </summary>
        private void DoResizeMessagePanel()
        {
            MessagePanel.Left = MARGIN;
            // With the word panel hidden, its old position is ignored and the message panel starts
            // at MARGIN.
            MessagePanel.Top = WordPanel.Visible ? WordPanel.Bottom + GROUP_PADDING :MARGIN;
            MessagePanel.Width = DisplayRectangle.Width - MARGIN * 2;

            MessageTitleLabel.Left = 0;
            MessageTitleLabel.Top = 0;
            MessageTitleLabel.AutoSize = false;
            MessageTitleLabel.MaximumSize = new System.Drawing.Size(MessagePanel.DisplayRectangle.Width, 0);
            MessageTitleLabel.AutoSize = true;

            MessageTextBox.Left = 0;
            MessageTextBox.Top = MessageTitleLabel.Bottom + PADDING;
            MessageTextBox.Width = MessagePanel.DisplayRectangle.Width;

            // Sizing the panel to end at the text box gives the tag checkbox a true bottom edge to
            // line up with.
            MessagePanel.Height = MessageTextBox.Bottom;
        }
    }
}
