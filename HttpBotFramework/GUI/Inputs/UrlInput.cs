/*
 * A single URL text box that can be read-only. Validation trims the text in place and allows empty
 * only when permitted. Otherwise the text must be an absolute URI.
 */
using System;
using System.Windows.Forms;

namespace HttpBotFramework.GUI.Inputs
{
    public class UrlInput : Base
    {
        private System.Windows.Forms.TextBox _TextBox;
        private bool _CanBeEmpty;

        public UrlInput(string name, string title, bool canBeEmpty, bool readOnly) : base(name, title)
        {
            _TextBox = new System.Windows.Forms.TextBox() { ReadOnly = readOnly };
            _CanBeEmpty = canBeEmpty;
            Field = _TextBox;
        }

        public string TextValue { get { return _TextBox.Text; } set { _TextBox.Text = value ?? ""; } }

        /// <summary>
        /// The trimmed text is written back. Only absolute URLs pass.
        /// </summary>
        public override void ValidateInput()
        {
            TextValue = TextValue.Trim();
            if (TextValue.Length == 0)
            {
                // When empty is allowed, an empty value skips the URL check entirely.
                if (_CanBeEmpty) return;
                throw new Exception(DisplayName + " cannot be empty");
            }
            if (!MultipleUrlInput.IsUrl(TextValue))
                throw new Exception(DisplayName + ": " + TextValue + " is not a correct format of url");
        }
    }
}
