using System;
using System.Globalization;
using System.Windows.Forms;

namespace HttpBotFramework.GUI.Inputs
{
    /// <summary>
    /// A date or time typed in the given format, e.g. "HH:mm". Parts the format lacks read as
    /// today's date.
    /// </summary>
    public class DateTimeInput : Base
    {
        private System.Windows.Forms.TextBox _TextBox = new System.Windows.Forms.TextBox();
        private string _Format;

        public DateTimeInput(string name, string title, string format) : base(name, title)
        {
            _Format = format;
            Field = _TextBox;
            FieldWidth = 100;
        }

        /// <summary>
        /// Get expects the format, so validate first.
        /// </summary>
        public DateTime Value
        {
            get { return DateTime.ParseExact(_TextBox.Text.Trim(), _Format, CultureInfo.InvariantCulture); }
            set { _TextBox.Text = value.ToString(_Format, CultureInfo.InvariantCulture); }
        }

        public override void ValidateInput()
        {
            DateTime t;
            if (!DateTime.TryParseExact(_TextBox.Text.Trim(), _Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
                throw new Exception(DisplayName + " must be in the format of " + _Format);
        }
    }
}
