/*
 * Represents one reply on the desktop layout. Its URL, author, time and message are read from the
 * reply's container element through WWWCommentOrReplyHelper on first access, and each is cached in
 * a private field.
 */
using System;
using Utilities.Facebook;
using Utilities.Browser;
namespace Utilities.FacebookWebPage
{
    public class WWWReply : Reply
    {
        #region members
        private string _Url = null;
        public string Url
        {
            get
            {
                if (_Url == null)
                {
                    // A null result from the helper leaves the field null, so the lookup repeats
                    // on the next read.
                    _Url = WWWCommentOrReplyHelper.GetUrl(_ContainerDiv);
                }
                return _Url;
            }
        }

        private string _AuthorProfileUrl = null;
        private string _AuthorName = null;
        /// <summary>
        /// Nullable so that null can mean not yet read; once set, the value is reused.
        /// </summary>
        private DateTime? _Time = null;
        private string _Message = null;
        #endregion

        #region constructors
        public WWWReply(Browser.Browser browser, BrowserElement containerDiv, Comment ownerComment)
            : base(browser, containerDiv, ownerComment)
        {
        }
        #endregion

        #region methods
        private void LoadAuthor()
        {
            // One helper call sets both author fields, so whichever getter runs first also fills
            // the other.
            WWWCommentOrReplyHelper.LoadAuthor(_ContainerDiv, out _AuthorName, out _AuthorProfileUrl);
        }
        public override string AuthorProfileUrl
        {
            get
            {
                if(_AuthorProfileUrl == null) LoadAuthor();
                return _AuthorProfileUrl;
            }
        }

        public override string AuthorName
        {
            get 
            {
                if (_AuthorName == null) LoadAuthor();
                return _AuthorName; 
            }
        }

        public override string TimeText
        {
            get 
            {
                // Not cached: the conversion and formatting run on each read, from the cached
                // TimeUTC.
                return TimeUTC.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        public DateTime TimeUTC
        {
            get
            {
                if (_Time == null)
                {
                    _Time = WWWCommentOrReplyHelper.GetTimeUTC(_ContainerDiv);
                }
                return _Time.Value;
            }
        }

        public override string Message
        {
            get
            {
                if (_Message == null)
                {
                    _Message = WWWCommentOrReplyHelper.GetMessage(_ContainerDiv);
                }
                return _Message;
            }
        }

        #endregion
    }
}
