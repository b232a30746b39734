namespace HttpBotFramework.FacebookModels
{
    /// <summary>
    /// Marks the things a Facebook page lists one after another: groups, posts and comments.
    /// </summary>
    public interface IFacebookModel
    {
    }
}
