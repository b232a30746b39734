using Utilities.Browser;

namespace Utilities.Facebook
{
    /// <summary>
    /// What a comment and a reply share on the basic view: the author's h3 link, the message
    /// below it and the time.
    /// </summary>
    public abstract class CommentOrReply
    {
        protected BrowserElement _Div { get; private set; }

        public CommentOrReply(BrowserElement div)
        {
            _Div = div;
        }

        protected void LoadCore()
        {
            var anchor = _Div.FindElement(".//h3//a", null);
            AuthorName = anchor?.TextOnScreen.Trim();
            AuthorUrl = anchor?.GetAttribute("href");
            Message = _Div.FindElement(".//h3/following-sibling::div[1]", null)?.TextOnScreen.Trim();
            TimeString = _Div.FindElement(".//abbr", null)?.TextOnScreen.Trim();
        }

        public string AuthorName { get; protected set; }
        public string AuthorUrl { get; protected set; }
        public string Message { get; protected set; }
        public string TimeString { get; protected set; }
    }
}
