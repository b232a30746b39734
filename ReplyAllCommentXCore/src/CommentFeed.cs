/*
 * Feeds the comments of one post, which the constructor stores, to the generic Feed base; the
 * reader it hands back lists those comments newest first.
 */
using System.Threading.Tasks;
using HttpBotFramework.FacebookModels;

namespace ReplyAllCommentXCore
{
    internal class CommentFeed : Feed<Post, Comment>
    {
        private Post _Post = null;
        public CommentFeed(Post post, string description, StatusCallbackDelegate callback) : base(description, callback)
        {
            _Post = post;
        }
        protected override Task<Reader<Comment>> GetReaderAsync()
        {
            return _Post.GetCommentsAsync(Post.GetCommentModes.LastFirst);
        }
        /// <summary>
        /// Names the parent and item kinds, post and comment, for the base class.
        /// </summary>
        protected override string DescriptionOfT1 => "post";
        protected override string DescriptionOfT2 => "comment";
    }
}
