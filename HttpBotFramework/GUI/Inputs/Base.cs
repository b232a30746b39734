using System;
using System.Windows.Forms;

namespace HttpBotFramework.GUI.Inputs
{
    /// <summary>
    /// An input group of Utilities.UI.InputGroups that can also check its value before a run.
    /// </summary>
    public abstract class Base : global::Utilities.UI.InputGroups.InputGroup
    {
        protected Base(string name) : base(name)
        {
        }

        protected Base(string name, string title) : base(name, title)
        {
        }

        /// <summary>
        /// The one control of an input made of a single field, laid out at the top left, as wide
        /// as FieldWidth or the panel; inputs of several controls put and lay out their own.
        /// </summary>
        protected Control Field { get; set; }
        protected int FieldWidth { get; set; } = int.MaxValue;

        protected override void PutInputFieldControls(Panel inputFieldPanel)
        {
            inputFieldPanel.Controls.Add(Field);
        }

        protected override void RelayoutInputFieldControls(int maxWidth)
        {
            Field.Left = Field.Top = 0;
            Field.Width = Math.Min(FieldWidth, maxWidth);
        }

        public override void SetEnabled(bool enabled)
        {
            Field.Enabled = enabled;
        }

        /// <summary>
        /// Throws with a message naming the input when its value cannot be used. Accepts anything
        /// by default.
        /// </summary>
        public virtual void ValidateInput()
        {
        }

        /// <summary>
        /// The title, or the name when there is none; validation messages start with it.
        /// </summary>
        protected string DisplayName
        {
            get { return string.IsNullOrEmpty(Title) ? Name : Title; }
        }
    }
}
