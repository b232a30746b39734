namespace HttpBotFramework.FacebookModels.CoreElements
{
    /// <summary>
    /// A membership question and what the person answered; the answer is empty when none was
    /// given.
    /// </summary>
    public class QuestionAndAnswer
    {
        public string Question { get; internal set; }
        public string Answer { get; internal set; }
    }
}
