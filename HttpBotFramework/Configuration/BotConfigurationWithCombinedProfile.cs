namespace HttpBotFramework.Configuration
{
    /// <summary>
    /// The settings store of Utilities.Configuration plus the list, nullable number and selected
    /// profile values the bot programs keep.
    /// </summary>
    public abstract class BotConfigurationWithCombinedProfile : global::Utilities.Configuration
    {
        /// <summary>
        /// Stored as key1, key2, ... and ended by an empty value, so an empty line ends the list.
        /// </summary>
        protected string[] ReadStringArray(string key)
        {
            return ReadSingleLineStrings(key);
        }

        protected bool WriteStringArray(string key, string[] values)
        {
            return WriteSingleLineStrings(key, values);
        }

        /// <summary>
        /// An empty stored value reads as null.
        /// </summary>
        protected int? ReadNullableInt(string key, int? defaultValue)
        {
            var text = ReadString(key, defaultValue.HasValue ? defaultValue.Value.ToString() : "");
            if (text == "") return null;
            return int.Parse(text);
        }

        protected bool WriteNullableInt(string key, int? val)
        {
            return WriteString(key, val.HasValue ? val.Value.ToString() : "");
        }

        public string[] SelectedProfileNames
        {
            get { return ReadStringArray("SelectedProfileName"); }
            set { WriteStringArray("SelectedProfileName", value); }
        }
    }
}
