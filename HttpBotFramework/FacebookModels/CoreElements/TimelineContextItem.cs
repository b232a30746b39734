namespace HttpBotFramework.FacebookModels.CoreElements
{
    /// <summary>
    /// A line about a person on a member request that is none of the counts, e.g. "Lives in
    /// Paris".
    /// </summary>
    public class TimelineContextItem
    {
        public string Text { get; internal set; }
    }
}
