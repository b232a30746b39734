/*
 * Takes several URLs in a multi-line box, one per line. Validation cleans the list and writes it
 * back. It then throws on an empty list unless that is allowed, or on the first line that is not
 * an absolute URI.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace HttpBotFramework.GUI.Inputs
{
    /// <summary>
    /// One URL a line.
    /// </summary>
    public class MultipleUrlInput : Base
    {
        /// <summary>
        /// Word wrap is off, so each line of the box is one URL and long ones scroll sideways.
        /// </summary>
        private System.Windows.Forms.TextBox _TextBox = new System.Windows.Forms.TextBox() { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Height = 100 };
        private bool _CanBeEmpty;

        public MultipleUrlInput(string name, string title, bool canBeEmpty = false) : base(name, title)
        {
            _CanBeEmpty = canBeEmpty;
            Field = _TextBox;
        }

        /// <summary>
        /// Lines are trimmed and blank ones dropped.
        /// </summary>
        public string[] Urls
        {
            get { return _TextBox.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToArray(); }
            // A null array clears the box.
            set { _TextBox.Lines = value ?? new string[0]; }
        }

        /// <summary>
        /// Another name for Urls: reading cleans the same way, and writing replaces the text.
        /// </summary>
        public string[] Lines { get { return Urls; } set { Urls = value; } }

        internal static bool IsUrl(string text)
        {
            Uri uri;
            // Only absolute URIs pass, so a relative path such as "page/1" fails. UrlInput uses
            // this same check.
            return Uri.TryCreate(text, UriKind.Absolute, out uri);
        }

        /// <summary>
        /// The cleaned list is written back.
        /// </summary>
        public override void ValidateInput()
        {
            // Writing the cleaned list back removes blank lines and outer spaces from the box, so
            // the user sees exactly what was checked.
            Urls = Urls;
            if (!_CanBeEmpty && Urls.Length == 0)
                throw new Exception(DisplayName + " cannot be empty");
            foreach (var url in Urls)
            {
                if (!IsUrl(url))
                    throw new Exception(DisplayName + ": " + url + " is not a correct format of url");
            }
        }
    }
}
