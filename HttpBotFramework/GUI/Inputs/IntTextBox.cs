using System;
using System.Windows.Forms;

namespace HttpBotFramework.GUI.Inputs
{
    public class IntTextBox : Base
    {
        private System.Windows.Forms.TextBox _TextBox = new System.Windows.Forms.TextBox();
        private int? _Min;
        private int? _Max;

        /// <summary>
        /// A null bound is no bound.
        /// </summary>
        public IntTextBox(string name, string title, int? min, int? max) : base(name, title)
        {
            _Min = min;
            _Max = max;
            Field = _TextBox;
            FieldWidth = 100;
        }

        /// <summary>
        /// Get expects a number, so validate first.
        /// </summary>
        public int Value { get { return int.Parse(_TextBox.Text.Trim()); } set { _TextBox.Text = value.ToString(); } }

        /// <summary>
        /// The message names only the bounds given, as MainForm.ValidateIsInteger of Utilities does.
        /// </summary>
        public override void ValidateInput()
        {
            int n;
            if (!int.TryParse(_TextBox.Text.Trim(), out n) || (_Min.HasValue && n < _Min.Value) || (_Max.HasValue && n > _Max.Value))
            {
                string msg = DisplayName + " must be a number";
                if (_Min.HasValue && _Max.HasValue)
                    msg += " within the range of " + _Min.Value.ToString() + " - " + _Max.Value.ToString();
                else if (_Min.HasValue)
                    msg += " larger than or equal to " + _Min.Value.ToString();
                else if (_Max.HasValue)
                    msg += " smaller than or equal to " + _Max.Value.ToString();
                throw new Exception(msg);
            }
        }
    }
}
