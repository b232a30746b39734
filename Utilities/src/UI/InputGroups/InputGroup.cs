/*
 * Builds one labelled input for the settings panel on first request. GetPanel makes an outer panel
 * holding an optional bold title label and an inner field panel, and has the subclass fill the
 * field panel once through PutInputFieldControls. Relayout takes the usable width. It puts the
 * field panel 3px below the title, lets the subclass place its controls, then makes the field
 * panel as tall as its lowest control and the outer panel end where the field panel ends. TextBox,
 * MultilineTextBox and CheckBox each wrap one Windows Forms control, expose its value and pass
 * SetEnabled on to it.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Linq;

namespace Utilities.UI.InputGroups
{
    /// <summary>
    /// One input on the settings panel: an optional bold title above a panel that holds the input
    /// field controls of the subclass.
    /// </summary>
    public abstract class InputGroup
    {
        /// <summary>
        /// Null until the first GetPanel call, which creates all three panels and the label
        /// together.
        /// </summary>
        private Panel _Panel;
        private Label _TitleLabel;
        private Panel _InputFieldPanel;

        public InputGroup(string name) : this(name, null) { }

        public InputGroup(string name, string title)
        {
            Name = name;
            Title = title;
        }

        public string Name { get; private set; }
        public string Title { get; private set; }

        protected static Font DefaultFont { get { return Control.DefaultFont; } }

        public Panel GetPanel()
        {
            // Later calls return the same panel, so the subclass adds its controls only once.
            if (_Panel == null)
            {
                _Panel = new Panel() { Padding = Padding.Empty, Margin = Padding.Empty };
                // With a null or empty title no label is made and _TitleLabel stays null, which
                // Relayout checks.
                if (!string.IsNullOrEmpty(Title))
                {
                    _TitleLabel = new Label() { Text = Title, Font = new Font(DefaultFont, FontStyle.Bold), AutoSize = true };
                    _Panel.Controls.Add(_TitleLabel);
                }
                _InputFieldPanel = new Panel() { Padding = Padding.Empty, Margin = Padding.Empty };
                _Panel.Controls.Add(_InputFieldPanel);
                PutInputFieldControls(_InputFieldPanel);
            }
            return _Panel;
        }

        /// <summary>
        /// The field panel sits below the title and is as high as its lowest control.
        /// </summary>
        public void Relayout(int maxWidth)
        {
            // Called for its side effect, so Relayout also works before anyone has asked for the
            // panel.
            GetPanel();
            int top = 0;
            if (_TitleLabel != null)
            {
                // A maximum height of 0 leaves the height unlimited, so the auto-sized label wraps
                // at maxWidth and grows taller instead of wider.
                _TitleLabel.MaximumSize = new Size(maxWidth, 0);
                // The field panel starts 3px below the title. For example, a label whose bottom is
                // 17 puts the field panel's top at 20.
                top = _TitleLabel.Bottom + 3;
            }
            _InputFieldPanel.Left = 0;
            _InputFieldPanel.Top = top;
            _InputFieldPanel.Width = maxWidth;
            // The subclass lays out its controls before the height is measured, so the measurement
            // sees their final positions.
            RelayoutInputFieldControls(maxWidth);
            // DefaultIfEmpty(0) gives height 0 for a panel with no controls, where Max would throw
            // on an empty sequence.
            _InputFieldPanel.Height = _InputFieldPanel.Controls.Cast<Control>().Select(c => c.Bottom).DefaultIfEmpty(0).Max();
            _Panel.Width = maxWidth;
            _Panel.Height = _InputFieldPanel.Bottom;
        }

        protected abstract void PutInputFieldControls(Panel inputFieldPanel);

        protected abstract void RelayoutInputFieldControls(int maxWidth);

        public abstract void SetEnabled(bool enabled);
    }

    public class TextBox : InputGroup
    {
        private System.Windows.Forms.TextBox _TextBox = new System.Windows.Forms.TextBox();
        private int _Width;

        /// <summary>
        /// The box is as wide as width, or the whole panel when that is narrower.
        /// </summary>
        public TextBox(string name, string title, int width) : base(name, title)
        {
            _Width = width;
        }

        /// <summary>
        /// A null assignment is stored as empty text.
        /// </summary>
        public string Value { get { return _TextBox.Text; } set { _TextBox.Text = value ?? ""; } }

        protected override void PutInputFieldControls(Panel inputFieldPanel)
        {
            inputFieldPanel.Controls.Add(_TextBox);
        }

        protected override void RelayoutInputFieldControls(int maxWidth)
        {
            _TextBox.Left = _TextBox.Top = 0;
            // For example, width 400 in a 317px panel gives 317, and width 200 stays 200.
            _TextBox.Width = System.Math.Min(_Width, maxWidth);
        }

        public override void SetEnabled(bool enabled)
        {
            _TextBox.Enabled = enabled;
        }
    }

    public class MultilineTextBox : InputGroup
    {
        private System.Windows.Forms.TextBox _TextBox = new System.Windows.Forms.TextBox() { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false };

        public MultilineTextBox(string name, string title, int height) : base(name, title)
        {
            // Only the width changes on relayout, so the height given here stays fixed.
            _TextBox.Height = height;
        }

        /// <summary>
        /// A null assignment becomes no lines.
        /// </summary>
        public string[] Lines { get { return _TextBox.Lines; } set { _TextBox.Lines = value ?? new string[0]; } }

        protected override void PutInputFieldControls(Panel inputFieldPanel)
        {
            inputFieldPanel.Controls.Add(_TextBox);
        }

        protected override void RelayoutInputFieldControls(int maxWidth)
        {
            _TextBox.Left = _TextBox.Top = 0;
            _TextBox.Width = maxWidth;
        }

        public override void SetEnabled(bool enabled)
        {
            _TextBox.Enabled = enabled;
        }
    }

    /// <summary>
    /// The title is the check box's own text.
    /// </summary>
    public class CheckBox : InputGroup
    {
        private System.Windows.Forms.CheckBox _CheckBox = new System.Windows.Forms.CheckBox() { Cursor = Cursors.Hand };

        /// <summary>
        /// No title is passed to the base, so InputGroup adds no label above, and the text sits
        /// beside the box instead.
        /// </summary>
        public CheckBox(string name, string title) : base(name)
        {
            _CheckBox.Text = title;
            _CheckBox.Font = new Font(DefaultFont, FontStyle.Bold);
        }

        public bool IsChecked { get { return _CheckBox.Checked; } set { _CheckBox.Checked = value; } }

        protected override void PutInputFieldControls(Panel inputFieldPanel)
        {
            inputFieldPanel.Controls.Add(_CheckBox);
        }

        protected override void RelayoutInputFieldControls(int maxWidth)
        {
            _CheckBox.Left = _CheckBox.Top = 0;
            // Width is capped at the panel so long text wraps. A height of 0 leaves the height
            // unlimited.
            _CheckBox.MaximumSize = new Size(maxWidth, 0);
            _CheckBox.AutoSize = true;
        }

        public override void SetEnabled(bool enabled)
        {
            _CheckBox.Enabled = enabled;
        }
    }
}
