/*
 * Post subclass whose comments are divs marked data-sigil 'comment'. Url, message, time and author
 * are read lazily and cached. Each falls back to "" or "Unknown" instead of throwing, and that
 * fallback is cached too. PostComment records the Id of the last comment, submits text with Enter,
 * then polls until the last comment's Id differs. LoadMoreComment and HasMoreComment both rely on
 * the see_prev_ control found by GetLoadMoreCommentButton.
 */
using OpenQA.Selenium;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Utilities.FacebookWebPage
{
    public class MPost:Post
    {
        internal MPost(Browser.Browser browser, Browser.BrowserElement div):base(browser,div) { }

        private string _Url = null;
        public override string Url
        {
            get
            {
                if (_Url == null)
                {
                    // The permalink is the href of the parent of the header's abbr inside the
                    // story body container. When any step is missing, "" is cached so the search
                    // is not repeated.
                    var time_anchor = this._ContainerDiv.FindElement(".//div", "story_body_container")?.FindElement(".//header//abbr/..");
                    if (time_anchor == null) _Url = "";
                    else _Url = time_anchor.GetAttribute("href");
                }
                return _Url;
            }
        }
        private string _Message = null;
        public override string Message
        {
            get
            {
                if (_Message == null)
                {
                    // A post without a message block, such as a photo alone, has an empty message.
                    var div = _ContainerDiv.FindElement(".//div[@data-ad-preview='message']");
                    _Message = div?.TextOnScreen.Trim() ?? "";
                }
                return _Message;
            }
        }

        private string _TimeText = null;
        public override string TimeText
        {
            get
            {
                if(_TimeText==null)
                {
                    // Each step is null-propagated, so a missing container, header or abbr yields
                    // "Unknown", which is then cached.
                    _TimeText = _ContainerDiv.FindElement(".//div", "story_body_container")?.FindElement(".//header//abbr")?.TextOnScreen;
                    if(_TimeText==null)
                    {
                        _TimeText = "Unknown";
                    }
                }
                return _TimeText;
            }
        }

        private string _AuthorProfileUrl = null, _AuthorName = null;
        /// <summary>
        /// Posts by names without a profile link fall back to the strong element's text, with an
        /// empty profile URL; without a strong element the name is empty too.
        /// </summary>
        private void LoadAuthor()
        {
            // The author is taken from the strong element in the header's h3. The name and URL are
            // both set in one pass, so neither property searches twice.
            var strong = _ContainerDiv.FindElement(".//div", "story_body_container")?.FindElement(".//header//h3//strong");

            var author_container_anchor = strong?.FindElement(".//a");
            if (author_container_anchor != null)
            {
                _AuthorName = author_container_anchor.TextOnScreen.Trim();
                _AuthorProfileUrl = author_container_anchor.GetAttribute("href");
            }
            else
            {
                _AuthorName = strong?.TextOnScreen.Trim() ?? "";
                _AuthorProfileUrl = "";
            }
        }
        public override string AuthorProfileUrl
        {
            get
            {
                if (_AuthorProfileUrl == null) LoadAuthor();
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

        public override Comment PostComment(string comment)
        {
            // The baseline is null when the post has no comments yet.
            var old_last_comment_id = this.GetCommentsOnPage().Cast<MComment>().LastOrDefault()?.Id;

            var comment_box_div = _ContainerDiv.FindElement(".//textarea[@id='composerInput']");
            if (comment_box_div == null) throw new Exception("cant find textbox");
            comment_box_div.Click();
            var active = _Browser.GetFocusedElement();
            if (active == null) throw new Exception("cant focus on anything");
            active.SendKeys(comment);
            // Enter submits the comment, and no submit button is clicked.
            active.SendKeys(Keys.Enter);

            var start_time = DateTime.UtcNow;
            while (DateTime.UtcNow < start_time + TimeSpan.FromSeconds(30))
            {
                System.Threading.Thread.Sleep(1000);
                var last_comment = this.GetCommentsOnPage().Cast<MComment>().LastOrDefault();
                if (last_comment == null) continue;
                // Any change of the last comment counts as the new comment. For example, a
                // baseline of null and a last Id of x returns x, and a baseline of x with a last
                // Id still x keeps polling until the 30-second timeout.
                if ((old_last_comment_id == null && last_comment != null) || old_last_comment_id != last_comment.Id)
                {
                    return last_comment;
                }
            }
            throw new TimeoutException("cant find new comment");
        }

        public override Comment[] GetCommentsOnPage()
        {
            // One MComment per matching div, in page order, each owned by this post; no lookups
            // happen until a property is read.
            var divs = _ContainerDiv.FindElements(".//div[@data-sigil='comment']");
            List<MComment> rtn = new List<MComment>();
            foreach (var div in divs)
            {
                var c = new MComment(_Browser, div, this);
                rtn.Add(c);
            }
            return rtn.ToArray();
        }

        private Browser.BrowserElement GetLoadMoreCommentButton()
        {
            // The load-more anchor sits inside a div whose id starts with see_prev_. When it is
            // absent, HasMoreComment is false and LoadMoreComment returns immediately.
            return _ContainerDiv.FindElement(".//div[starts-with(@id, 'see_prev_')]//a");
        }

        public override void LoadMoreComment()
        {
            var button = this.GetLoadMoreCommentButton();
            if (button == null) return;

            var original_count = GetCommentsOnPage()?.Length;
            button.Click();

            var start_time = DateTime.UtcNow;
            while (DateTime.UtcNow < start_time + TimeSpan.FromSeconds(30))
            {
                var current_count = GetCommentsOnPage()?.Length;
                // The same rule applies as for replies: waiting continues while the count is
                // unknown or unchanged, and any different count returns.
                if (current_count == null || (original_count != null && original_count.Value == current_count.Value))
                {
                    Thread.Sleep(1000);
                    continue;
                }
                return;
            }
            throw new TimeoutException("timeout in loading more comment");
        }

        public override bool HasMoreComment
        {
            get
            {
                return this.GetLoadMoreCommentButton() != null;
            }
        }
    }
}
