/*
 * Represents one reply on the mobile layout. Its id, author, time text and message are read from
 * the reply's container element through MCommentOrReplyHelper on first access, and each result is
 * cached in a private field. Author profile URL and name come from one helper call, so reading
 * either property fills both.
 */
using Utilities.Facebook;
using Utilities.Browser;
namespace Utilities.FacebookWebPage
{
    public class MReply : Reply
    {
        #region members
        /// <summary>
        /// Null means not yet read. If the helper yields null, the lookup runs again on every
        /// access.
        /// </summary>
        private string _Id = null;
        public string Id
        {
            get
            {
                if (_Id == null)
                {
                    _Id = MCommentOrReplyHelper.GetId(_ContainerDiv);
                }
                return _Id;
            }
        }

        private string _AuthorProfileUrl = null;
        private string _AuthorName = null;
        private string _TimeText = null;
        private string _Message = null;
        #endregion

        #region constructors
        public MReply(Browser.Browser browser, BrowserElement containerDiv, Comment ownerComment)
            : base(browser, containerDiv, ownerComment)
        {
        }
        #endregion

        #region methods
        public override string AuthorProfileUrl
        {
            get
            {
                if (_AuthorProfileUrl == null)
                {
                    // Fills both author fields at once, so a later AuthorName read finds its field
                    // already set and skips the helper.
                    MCommentOrReplyHelper.LoadAuthor(_ContainerDiv, out _AuthorProfileUrl, out _AuthorName);
                }
                return _AuthorProfileUrl;
            }
        }

        public override string AuthorName
        {
            get
            {
                if (_AuthorName == null)
                {
                    MCommentOrReplyHelper.LoadAuthor(_ContainerDiv, out _AuthorProfileUrl, out _AuthorName);
                }
                return _AuthorName;
            }
        }

        public override string TimeText
        {
            get 
            {
                if (_TimeText == null)
                {
                    // Same lazy pattern as Id: the helper is called only while the cached text is
                    // null.
                    _TimeText = MCommentOrReplyHelper.GetTimeText(_ContainerDiv);
                }
                return _TimeText;
            }
        }

        public override string Message
        {
            get
            {
                if (_Message == null)
                {
                    _Message = MCommentOrReplyHelper.GetMessage(_ContainerDiv);
                }
                return _Message;
            }
        }
        #endregion
    }
}
