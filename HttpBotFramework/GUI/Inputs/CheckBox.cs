using System;
using System.Drawing;
using System.Windows.Forms;

namespace HttpBotFramework.GUI.Inputs
{
    /// <summary>
    /// The title is the check box's own text.
    /// </summary>
    public class CheckBox : Base
    {
        private System.Windows.Forms.CheckBox _CheckBox = new System.Windows.Forms.CheckBox() { Cursor = Cursors.Hand };

        /// <summary>
        /// changed is called whenever the box is ticked or cleared, also when IsChecked is set.
        /// </summary>
        public CheckBox(string name, string title, EventHandler changed = null) : base(name)
        {
            _CheckBox.Text = title;
            _CheckBox.Font = new Font(DefaultFont, FontStyle.Bold);
            if (changed != null) _CheckBox.CheckedChanged += changed;
        }

        public bool IsChecked { get { return _CheckBox.Checked; } set { _CheckBox.Checked = value; } }

        protected override void PutInputFieldControls(Panel inputFieldPanel)
        {
            inputFieldPanel.Controls.Add(_CheckBox);
        }

        protected override void RelayoutInputFieldControls(int maxWidth)
        {
            _CheckBox.Left = _CheckBox.Top = 0;
            _CheckBox.MaximumSize = new Size(maxWidth, 0);
            _CheckBox.AutoSize = true;
        }

        public override void SetEnabled(bool enabled)
        {
            _CheckBox.Enabled = enabled;
        }
    }
}
