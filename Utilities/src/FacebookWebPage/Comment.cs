/*
 * Abstract base for one comment scraped from a post on a live browser page. The constructor sets
 * the browser, the comment's container element and the owning post once, and they stay fixed.
 * Subclasses supply the author, message and time text, and they scrape, load and post replies.
 * HasReply is built only from HasMoreReply and GetRepliesOnPage, so it works the same way for
 * every subclass.
 */
using System;

namespace Utilities.FacebookWebPage
{
    public abstract class Comment
    {
        public abstract string AuthorProfileUrl { get; }
        public abstract string AuthorName { get; }
        public abstract string Message { get; }
        public abstract string TimeText { get; }
        /// <summary>
        /// Load more replies of this comment
        /// </summary>
        /// <exception cref="TimeoutException">timeout in waiting until loading replies operation is success</exception>
        public abstract void LoadMoreReply();
        public abstract bool HasMoreReply { get; }
        /// <summary>
        /// Scrape the replys on the page
        /// </summary>
        public abstract Reply[] GetRepliesOnPage();
        public abstract Reply PostReply(string reply);

        /// <summary>
        /// True when a load-more control exists. The scrape is skipped in that case, since
        /// GetRepliesOnPage can click page elements. Otherwise a null or empty reply array gives
        /// false.
        /// </summary>
        public bool HasReply
        {
            get
            {
                if (HasMoreReply) return true;
                var replies = this.GetRepliesOnPage();
                return replies != null && replies.Length > 0;
            }
        }

        protected Browser.Browser _Browser { get; private set; }
        protected Browser.BrowserElement _ContainerDiv { get; private set; }
        public Post OwnerPost { get; private set; }
        public Comment(Browser.Browser browser, Browser.BrowserElement containerDiv,Post ownerPost)
        {
            _Browser = browser;
            _ContainerDiv = containerDiv;
            OwnerPost = ownerPost;
        }
    }
}
