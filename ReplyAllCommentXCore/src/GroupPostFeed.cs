/*
 * Feeds a group's posts one at a time. The base GetNextAsync calls GetReaderAsync once, on first
 * use, which asks the group for its posts from newest to oldest. It then pages through that
 * reader, and status messages call each item a "post".
 */
using System.Threading.Tasks;
using HttpBotFramework.FacebookModels;

namespace ReplyAllCommentXCore
{
    internal class GroupPostFeed : Feed<Group, Post>, IPostFeed
    {
        private Group _Group = null;

        public GroupPostFeed(Group group,
                             string description,
                             StatusCallbackDelegate callback) : base(description, callback)
        {
            _Group = group;
        }

        protected override Task<Reader<Post>> GetReaderAsync()
             => _Group.GetPostsAsync(Group.GetPostMode.NewestToOldest);

        protected override string DescriptionOfT1 => "group";
        protected override string DescriptionOfT2 => "post";
    }
}
