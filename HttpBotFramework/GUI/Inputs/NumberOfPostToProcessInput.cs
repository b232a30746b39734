/*
 * Pairs a check box that turns on a limit of posts with a number box under it, indented 20 pixels,
 * that starts at "10". The number is checked only while the box is ticked, and it must then be a
 * whole number of at least 1. With alwaysOn the check box is ticked and disabled at construction.
 * IsChecked and SetEnabled keep it that way afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HttpBotFramework.GUI.Inputs
{
    /// <summary>
    /// A tick that turns the limit on and the limit itself. With alwaysOn the tick stays set and
    /// cannot be cleared, for engines that always read the limit.
    /// </summary>
    public class NumberOfPostToProcessInput : Base
    {
        private const string TITLE = "Limit the number of posts to process";

        private System.Windows.Forms.CheckBox _CheckBox = new System.Windows.Forms.CheckBox() { Text = TITLE, Cursor = Cursors.Hand };
        private System.Windows.Forms.TextBox _TextBox = new System.Windows.Forms.TextBox() { Text = "10" };
        private bool _AlwaysOn;

        public NumberOfPostToProcessInput(bool alwaysOn = false) : base("NumberOfPostToProcess")
        {
            _AlwaysOn = alwaysOn;
            _CheckBox.Font = new Font(DefaultFont, FontStyle.Bold);
            _CheckBox.Checked = alwaysOn;
            _CheckBox.Enabled = !alwaysOn;
        }

        /// <summary>
        /// With alwaysOn, setting false is ignored and the box stays ticked.
        /// </summary>
        public bool IsChecked { get { return _CheckBox.Checked; } set { _CheckBox.Checked = value || _AlwaysOn; } }

        /// <summary>
        /// Get expects a number, so validate first.
        /// </summary>
        public int Number { get { return int.Parse(_TextBox.Text.Trim()); } set { _TextBox.Text = value.ToString(); } }

        protected override void PutInputFieldControls(Panel inputFieldPanel)
        {
            inputFieldPanel.Controls.Add(_CheckBox);
            inputFieldPanel.Controls.Add(_TextBox);
        }

        protected override void RelayoutInputFieldControls(int maxWidth)
        {
            _CheckBox.Left = _CheckBox.Top = 0;
            _CheckBox.MaximumSize = new Size(maxWidth, 0);
            _CheckBox.AutoSize = true;
            _TextBox.Left = 20;
            // Placed 3 pixels under the check box, whose height AutoSize sets from its text as
            // wrapped by MaximumSize.
            _TextBox.Top = _CheckBox.Bottom + 3;
            // The 20-pixel indent is subtracted so the box never passes maxWidth: with maxWidth
            // 100 it is 80 wide, with 400 it stays 100.
            _TextBox.Width = Math.Min(100, maxWidth - 20);
        }

        public override void SetEnabled(bool enabled)
        {
            // Re-enabling leaves the check box disabled when the limit is always on.
            _CheckBox.Enabled = enabled && !_AlwaysOn;
            _TextBox.Enabled = enabled;
        }

        public override void ValidateInput()
        {
            int n;
            // When unticked, any text passes; when ticked, "0", "-3" or "abc" throws.
            if (IsChecked && (!int.TryParse(_TextBox.Text.Trim(), out n) || n < 1))
                throw new Exception("Number of posts to process must be a number larger than or equal to 1");
        }
    }
}
