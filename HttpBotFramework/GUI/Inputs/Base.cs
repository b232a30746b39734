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
