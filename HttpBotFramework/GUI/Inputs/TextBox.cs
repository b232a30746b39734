/*
 * A single text input that can be multi-line, length-capped or masked. Validation trims the text
 * in place and can require it to be non-empty.
 */
using System;
using System.Windows.Forms;

namespace HttpBotFramework.GUI.Inputs
{
    public class TextBox : Base
    {
        private System.Windows.Forms.TextBox _TextBox;
        private bool _CanBeEmpty;

        /// <summary>
        /// isPassword masks the text.
        /// </summary>
        public TextBox(string name, string title, int maxLength = int.MaxValue, bool multiline = false, bool canBeEmpty = true, bool isPassword = false) : base(name, title)
        {
            // MaxLength limits what can be typed; the default int.MaxValue sets no real cap.
            _TextBox = new System.Windows.Forms.TextBox() { MaxLength = maxLength, Multiline = multiline };
            if (multiline) _TextBox.Height = 80;
            if (isPassword) _TextBox.PasswordChar = '*';
            _CanBeEmpty = canBeEmpty;
            Field = _TextBox;
        }

        /// <summary>
        /// Setting null leaves the box empty.
        /// </summary>
        public string TextValue { get { return _TextBox.Text; } set { _TextBox.Text = value ?? ""; } }

        /// <summary>
        /// The trimmed text is written back.
        /// </summary>
        public override void ValidateInput()
        {
            // Trimming comes before the emptiness test, so text of only spaces counts as empty.
            TextValue = TextValue.Trim();
            if (!_CanBeEmpty && TextValue.Length == 0)
                throw new Exception(DisplayName + " cannot be empty");
        }
    }
}
