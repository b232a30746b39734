/*
 * Wraps one post that is already known as a feed that yields it exactly once. GetNextAsync and
 * FinishedAll are overridden, so the base paging, buffer and reader are never used. That is why
 * GetReaderAsync returning null is never awaited.
 */
using System.Threading.Tasks;
using HttpBotFramework.FacebookModels;

namespace ReplyAllCommentXCore
{
    internal class SimplePostFeed : Feed<Post, Post>, IPostFeed
    {
        private bool _CalledGetNext = false;
        private Post _Post = null;

        public SimplePostFeed(Post post,
                              string description,
                              StatusCallbackDelegate callback) : base(description, callback)
        {
            _Post = post;
        }

        protected override Task<Reader<Post>> GetReaderAsync() => null;

        public override async Task<Post> GetNextAsync()
        {
            // The second and later calls return null. FinishedAll becomes true right after the
            // first call, even if the wrapped post was null.
            if (_CalledGetNext) { return null; }

            _CalledGetNext = true;

            return _Post;
        }

        public override bool FinishedAll => _CalledGetNext;

        protected override string DescriptionOfT1 => "post";
        protected override string DescriptionOfT2 => "post";
    }
}
