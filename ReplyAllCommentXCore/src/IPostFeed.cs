/*
 * A shared contract for post sources, letting group feeds and single-post feeds hand out posts the
 * same way.
 */
using System.Threading.Tasks;
using HttpBotFramework.FacebookModels;

namespace ReplyAllCommentXCore
{
    internal interface IPostFeed
    {
        bool FinishedAll { get; }
        string Description { get; }

        Task<Post> GetNextAsync();
    }
}
