namespace HttpBotFramework.FacebookModels
{
    /// <summary>
    /// A user or group to mention in a reply.
    /// </summary>
    public class TagData
    {
        public TagData(string numericId, string name)
        {
            NumericId = numericId;
            Name = name;
        }

        public string NumericId { get; private set; }
        public string Name { get; private set; }
    }
}
