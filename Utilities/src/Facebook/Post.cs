/*
 * Reads one post and its comments and replies from the basic view. Post.Load opens the post, fills
 * Id, author, message and time from the permalink view, and stores both the starting page and the
 * forward see_next_ link. LoadComments then returns one page of comments per call. Comment.Load
 * must run before LoadReplies, which reads reply pages in a new tab and then returns to the
 * starting tab. A Reply parses itself through LoadCore when constructed, while a Comment waits for
 * Load.
 */
using System;
using System.Linq;
using Utilities.Browser;
using Newtonsoft.Json.Linq;

namespace Utilities.Facebook
{
    public class Post
    {
        /// <summary>
        /// Null or empty ends comment paging; protected, so derived classes can read and set it
        /// too.
        /// </summary>
        protected string _NextCommentPageUrl = null;
        private string _ForwardCommentPageUrl = null;
        /// <summary>
        /// True while paging backward through see_prev_ links. It turns false once and paging then
        /// only moves forward.
        /// </summary>
        private bool _BackwardLoadComment = true;

        public Post(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }

        public void Load(Browser.Browser browser)
        {
            var url = UrlHelper.GetUrlOfBasicView(Url);
            browser.GoTo(url);
            ReadPostId(browser);
            ReadAuthor(browser);
            ReadMessage(browser);
            ReadTime(browser);
            _ForwardCommentPageUrl = browser.FindElement("//div[starts-with(@id, 'see_next_')]/a", null)?.GetAttribute("href");
            // Comment paging starts on the post page itself.
            _NextCommentPageUrl = url;
        }

        protected virtual void ReadPostId(Browser.Browser browser)
        {
            // data-ft holds JSON whose top_level_post_id becomes Id; a missing element leaves Id
            // null.
            var json = browser.FindElement("//div[@id='m_story_permalink_view']/div/div", null)?.GetAttribute("data-ft").Trim();
            if(json != null)
            {
                var jObj = JToken.Parse(json);
                Id = jObj.Value<string>("top_level_post_id");
            }
            else
            {
                Id = null;
            }
        }

        protected virtual void ReadAuthor(Browser.Browser browser)
        {
            var anchor = browser.FindElement("//div[@id='m_story_permalink_view']//table//h3//a", null);
            if (anchor == null)
            {
                AuthorName = AuthorUrl = null;
            }
            else
            {
                AuthorUrl = anchor.GetAttribute("href");
                AuthorName = anchor.TextOnScreen.Trim();
            }
        }

        protected virtual void ReadMessage(Browser.Browser browser)
        {
            var div = browser.FindElement("//div[@id='m_story_permalink_view']/div/div/div/div[2]", null);
            if (div == null)
            {
                Message = null;
            }
            else
            {
                Message = div.TextOnScreen.Trim();
            }
        }

        protected virtual void ReadTime(Browser.Browser browser)
        {
            TimeString = browser.FindElement("//div[@id='m_story_permalink_view']//abbr", null)?.TextOnScreen.Trim();
        }

        /// <summary>
        /// Pages backward through see_prev_ links first. When none remain, it pages forward from
        /// the see_next_ link of the post page, which Load read. The last page's comments are still
        /// returned, and the call after that returns null.
        /// </summary>
        public virtual Comment[] LoadComments(Browser.Browser browser)
        {
            if (string.IsNullOrEmpty(_NextCommentPageUrl))
            {
                return null;
            }
            if (browser.Url != _NextCommentPageUrl)
                browser.GoTo(_NextCommentPageUrl);

            // Cleared first, so paging ends unless a link is found below.
            _NextCommentPageUrl = null;

            // Example with the post page A, an earlier page B and forward link F: call 1 reads A
            // and stores B's link. Call 2 reads B, finds no see_prev_, stores F and switches
            // direction. Call 3 reads F's page and stores its see_next_ link, if any.
            if (_BackwardLoadComment)
            {
                _NextCommentPageUrl = browser.FindElement("//div[starts-with(@id, 'see_prev_')]/a", null)?.GetAttribute("href");
                if (string.IsNullOrEmpty(_NextCommentPageUrl))
                {
                    // The comments of this, the earliest page, are still read below.
                    _NextCommentPageUrl = _ForwardCommentPageUrl;
                    _BackwardLoadComment = false;
                }
            }
            else
            {
                _NextCommentPageUrl = browser.FindElement("//div[starts-with(@id, 'see_next_')]/a", null)?.GetAttribute("href");
            }

            return ReadCommentsOnScreen(browser);
        }

        protected virtual Comment[] ReadCommentsOnScreen(Browser.Browser browser)
        {
            // Comments are located through their replies links. Each match climbs three levels to
            // the comment block, and only blocks that contain an h3 author heading are kept.
            var comments = browser.FindElements("//a[contains(@href, '/comment/replies/?')]", null)
                .Select(a => a.FindElement("../../..", null))
                .Where(div => div.FindElement(".//h3", null) != null)
                .Select(div => new Comment(div, this)).ToArray();
            if (comments.Length == 0)
            {
                // Fallback when no replies link matched. Each h3 inside the element FindElement
                // returns for "//div" and "cm" is taken two levels up as a comment block.
                comments = browser.FindElement("//div", "cm")?.
                    FindElements(".//h3", null)?.
                    Select(h3 => h3.FindElement("../..", null))?.
                    Select(div => new Comment(div, this)).ToArray();
                // A missing container gives an empty array, so null from LoadComments only ever
                // means there are no more pages.
                if (comments == null)
                {
                    comments = new Comment[0];
                }
            }
            return comments;
        }

        public string Id { get; protected set; }
        public string AuthorName { get; protected set; }
        public string AuthorUrl { get; protected set; }
        public string Message { get; protected set; }
        public string TimeString { get; protected set; }
    }

    public class Comment : CommentOrReply
    {
        private string _NextRepliesUrl = null;

        internal Comment(BrowserElement div, Post parentPost) : base(div)
        {
            ParentPost = parentPost;
        }

        public Post ParentPost { get; private set; }

        public void Load()
        {
            LoadCore();

            // The replies link is read from a fixed position inside the comment block; without it
            // LoadReplies returns null.
            _NextRepliesUrl = _Div.FindElement("./div/div[4]/div/div/a", null)?.GetAttribute("href");

        }

        public Reply[] LoadReplies(Browser.Browser browser)
        {
            if (string.IsNullOrEmpty(_NextRepliesUrl))
            {
                return null;
            }

            // The replies are read in a separate tab, so the current tab stays on the comments
            // page that LoadComments left open.
            var curId = browser.CurrentTabId;
            var newId = browser.OpenNewTab();
            browser.SwitchTabTo(newId);
            try
            {
                browser.GoTo(_NextRepliesUrl);

                // Stores the link to more replies for the next call; if it is absent, the next
                // call returns null.
                _NextRepliesUrl = browser.FindElement("//div[starts-with(@id, 'comment_replies_more_1:')]/a", null)?.GetAttribute("href");
                // The first matching block is skipped, and only the blocks after it become
                // replies.
                return browser.FindElements("//div[@id='root']//h3/../..", null)
                    .Skip(1)
                    .Select(div => new Reply(div, this))
                    .ToArray();
            }
            finally
            {
                // Runs whether or not reading threw, so the browser returns to the tab it started
                // on.
                browser.CloseTab();
                browser.SwitchTabTo(curId);
            }
            
        }
    }

    public class Reply : CommentOrReply
    {
        public Reply(BrowserElement div, Comment parentComment) : base(div)
        {
            // Unlike a Comment, a Reply is parsed as soon as it is created.
            LoadCore();

            ParentComment = parentComment;
        }

        public Comment ParentComment { get; private set; }
    }
}
