/*
 * Abstract base for one reply on a comment. It keeps the browser, the reply's container element
 * and the owning comment, all set once in the constructor. Subclasses supply author, time text and
 * message.
 */
namespace Utilities.FacebookWebPage
{
    public abstract class Reply
    {
        public abstract string AuthorProfileUrl { get; }
        public abstract string AuthorName { get; }
        public abstract string TimeText { get; }
        public abstract string Message { get; }
        protected Browser.Browser _Browser { get; private set; }
        protected Browser.BrowserElement _ContainerDiv { get; private set; }
        public Comment OwnerComment { get; private set; }
        public Reply(Browser.Browser browser, Browser.BrowserElement containerDiv, Comment ownerComment)
        {
            _Browser = browser;
            _ContainerDiv = containerDiv;
            OwnerComment = ownerComment;
        }
    }
}
