/*
 * Takes a duration typed as a whole count of the chosen unit and converts it to and from a
 * TimeSpan. Validation enforces a lower bound.
 */
using System;
using System.Windows.Forms;

namespace HttpBotFramework.GUI.Inputs
{
    /// <summary>
    /// A whole number of seconds or hours.
    /// </summary>
    public class TimeSpanInput : Base
    {
        public enum Units
        {
            Second,
            Hour
        }

        private System.Windows.Forms.TextBox _TextBox = new System.Windows.Forms.TextBox();
        private int _Min;
        private Units _Unit;

        public TimeSpanInput(string name, string title, int min = 0, Units unit = Units.Second) : base(name, title)
        {
            _Min = min;
            _Unit = unit;
            Field = _TextBox;
            FieldWidth = 100;
        }

        /// <summary>
        /// Set rounds to whole units. Get expects a number, so validate first.
        /// </summary>
        public TimeSpan TimeSpanValue
        {
            get
            {
                int n = int.Parse(_TextBox.Text.Trim());
                // With Hour, 2 becomes a span of 2 hours; otherwise 2 is 2 seconds.
                return _Unit == Units.Hour ? TimeSpan.FromHours(n) : TimeSpan.FromSeconds(n);
            }
            set
            {
                // Math.Round rounds halves to even: 90 minutes with Hour is 1.5 hours and shows 2,
                // and 2.5 hours also shows 2.
                _TextBox.Text = ((int)Math.Round(_Unit == Units.Hour ? value.TotalHours : value.TotalSeconds)).ToString();
            }
        }

        public override void ValidateInput()
        {
            int n;
            // With the default min of 0, "-1" throws. A negative min lets negative counts pass.
            if (!int.TryParse(_TextBox.Text.Trim(), out n) || n < _Min)
                throw new Exception(DisplayName + " must be a number larger than or equal to " + _Min.ToString());
        }
    }
}
