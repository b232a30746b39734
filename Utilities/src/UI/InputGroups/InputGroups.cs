/*
 * Wraps WinForms controls as InputGroup subclasses: a push button, and a radio button with a
 * separate wrapping label. Each overrides the base hooks that add its controls to a supplied
 * panel, lay them out for a given maximum width, and enable or disable them. Each reports user
 * actions through a delegate that receives the wrapper itself rather than the WinForms control.
 */
using System.Windows.Forms;
using System;
using System.Drawing;


namespace Utilities.UI.InputGroups
{
    public class Button : InputGroup
    {
        public delegate void OnClickDelegate(Button button);

        private System.Windows.Forms.Button _Button;

        private OnClickDelegate _OnClickCallback;

        /// <summary>
        /// The size is fixed here, which is why the relayout hook below does nothing.
        /// </summary>
        public Button(string name, string title, int width, int height, OnClickDelegate onClickCallback) : base(name)
        {
            _Button = new System.Windows.Forms.Button()
            {
                Text = title,
                Width = width,
                Height = height,
                Cursor = Cursors.Hand
            };

            _Button.Click += Button_Click;
            _OnClickCallback = onClickCallback;
        }

        private void Button_Click(object sender, EventArgs e)
        {
            _OnClickCallback(this);
        }

        protected override void PutInputFieldControls(Panel inputFieldPanel)
        {
            inputFieldPanel.Controls.Add(_Button);
        }

        protected override void RelayoutInputFieldControls(int maxWidth)
        {
        }

        public override void SetEnabled(bool enabled)
        {
            _Button.Enabled = enabled;
        }
    }

    public class RadioButton : InputGroup
    {
        public delegate void OnSelectedDelegate(RadioButton radioButton);

        private System.Windows.Forms.RadioButton _RadioButton;

        private System.Windows.Forms.Label _Label;

        private OnSelectedDelegate _OnSelectedCallback;

        /// <summary>
        /// The radio gets no text of its own. The title sits in the label so it can wrap within the
        /// width given to relayout. The callback is optional.
        /// </summary>
        public RadioButton(string name, string title, OnSelectedDelegate onSelectedCallback = null) : base(name)
        {
            _RadioButton = new System.Windows.Forms.RadioButton()
            {
                Font = new Font(DefaultFont, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _RadioButton.Click += RadioButton_Click;

            _Label = new System.Windows.Forms.Label()
            {
                Font = new Font(DefaultFont, FontStyle.Bold),
                Text = title,
                Cursor = Cursors.Hand
            };
            _Label.Click += Label_Click;

            _OnSelectedCallback = onSelectedCallback;
        }

        /// <summary>
        /// A click on the radio calls the callback; a label click sets Checked, which does not
        /// raise Click, and calls it in Label_Click.
        /// </summary>
        private void RadioButton_Click(object sender, EventArgs e)
        {
            _OnSelectedCallback?.Invoke(this);
        }

        private void Label_Click(object sender, EventArgs e)
        {
            // Clicks on the label are ignored while the radio is disabled, because the label
            // itself stays enabled after SetEnabled(false).
            if (_RadioButton.Enabled)
            {
                _RadioButton.Checked = true;
                _OnSelectedCallback?.Invoke(this);
            }
        }

        public bool IsChecked { get { return _RadioButton.Checked; } set { _RadioButton.Checked = value; } }

        protected override void PutInputFieldControls(Panel inputFieldPanel)
        {
            inputFieldPanel.Controls.Add(_RadioButton);
            inputFieldPanel.Controls.Add(_Label);
        }

        protected override void RelayoutInputFieldControls(int maxWidth)
        {
            _RadioButton.Left = _RadioButton.Top = 0;
            _RadioButton.AutoSize = true;

            _Label.Left = _RadioButton.Right;
            _Label.Top = 0;
            // A height of 0 leaves the height unbounded, so with AutoSize the label wraps onto
            // more lines instead of growing wider. For example, maxWidth 300 with the radio ending
            // at x 20 caps the label at 280 pixels.
            _Label.MaximumSize = new Size(maxWidth - _Label.Left, 0);
            _Label.AutoSize = true;
        }

        public override void SetEnabled(bool enabled)
        {
            _RadioButton.Enabled = enabled;
            // Only the cursor changes on the label, while Label_Click checks the radio's Enabled
            // state.
            _Label.Cursor = enabled ? Cursors.Hand : Cursors.Default;
        }
    }
}
