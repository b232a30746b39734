/*
 * Abstract base for a post. It keeps the browser and the post's container element set at
 * construction, and declares the content, commenting and comment-paging members that
 * layout-specific subclasses implement.
 */
using OpenQA.Selenium;
using Utilities.Browser;
using Utilities.Facebook;

namespace Utilities.FacebookWebPage
{
    public abstract class Post
    {
        protected Browser.Browser _Browser { get; private set; }
        protected BrowserElement _ContainerDiv { get; private set; }
        public abstract string TimeText { get; }
        public abstract string AuthorProfileUrl { get; }
        public abstract string AuthorName { get; }
        public abstract string Url { get; }
        public abstract string Message { get; }

        public abstract Comment PostComment(string comment);

        public bool HasComment 
        {
            get
            {
                // HasMoreComment is checked first, so when it is true the comment list is never
                // read.
                if (HasMoreComment) return true;
                var comments = GetCommentsOnPage();
                return comments != null && comments.Length > 0;
            }
        }
        /// <summary>
        /// Derived from Url, so it is recomputed on each read.
        /// </summary>
        public string Id { get => UrlHelper.GetIdOfPostFromUrl(Url); }

        public abstract void LoadMoreComment();
        public abstract bool HasMoreComment { get; }
        public abstract Comment[] GetCommentsOnPage();

        internal Post(Browser.Browser browser, BrowserElement div)
        {
            _Browser = browser;
            _ContainerDiv = div;
        }
    }
}
