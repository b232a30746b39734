/*
 * Wraps one comment element whose fields are read lazily through MCommentOrReplyHelper and cached,
 * so a value read once is kept even if the page later changes. PostReply works in order: snapshot
 * the current replies, open the reply composer, type, click submit once, then re-scrape the owner
 * post's comments. It re-finds this comment by Id and returns the first reply whose Id was not in
 * the snapshot. LoadMoreReply clicks the previous-replies control and polls the reply count. Both
 * methods throw TimeoutException when their deadline passes.
 */
using OpenQA.Selenium;
using System;
using System.Linq;
using System.Threading;

namespace Utilities.FacebookWebPage
{
    public class MComment:Comment
    {
        private static bool warned;
        public MComment(Browser.Browser browser, Browser.BrowserElement containerDiv,Post ownerPost) : base(browser, containerDiv,ownerPost) { }
        /// <summary>
        /// Null means not read yet; the getters below follow the same lazy pattern and cache the
        /// first value obtained.
        /// </summary>
        private string _Id = null;
        public string Id
        {
            get
            {
                if(_Id == null)
                {
                    _Id = MCommentOrReplyHelper.GetId(this._ContainerDiv);
                }
                return _Id;
            }
        }
        private string _AuthorProfileUrl = null;
        public override string AuthorProfileUrl
        {
            get
            {
                if(_AuthorProfileUrl==null)
                {
                    // LoadAuthor fills both values, but only the profile URL is kept here, so
                    // reading AuthorName later searches the container again.
                    MCommentOrReplyHelper.LoadAuthor(_ContainerDiv, out _AuthorProfileUrl, out _);
                }
                return _AuthorProfileUrl;
            }
        }
        private string _AuthorName = null;
        public override string AuthorName
        {
            get
            {
                if(_AuthorName==null)
                {
                    // The profile URL is discarded here, mirroring AuthorProfileUrl, so each
                    // property costs one lookup of its own.
                    MCommentOrReplyHelper.LoadAuthor(_ContainerDiv, out _, out _AuthorName);
                }
                return _AuthorName;
            }
        }
        private string _TimeText = null;
        public override string TimeText
        {
            get
            {
                if (_TimeText == null)
                {
                    _TimeText = MCommentOrReplyHelper.GetTimeText(_ContainerDiv);
                }
                return _TimeText;
            }
        }
        private string _Message = null;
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
        public override Reply PostReply(string reply)
        {
            // The snapshot must be taken before the reply link is clicked, since new replies are
            // found by comparing against it. GetRepliesOnPage may itself click an inline expand
            // link and pause one second.
            var originalReplies = this.GetRepliesOnPage().Cast<MReply>().ToArray();

            // The reply link is matched by its data-uri containing the replies path. Without it,
            // nothing can be typed, so the method throws.
            var reply_button = _ContainerDiv.FindElement(".//a[contains(@data-uri, '/comment/replies/?')]");
            if (reply_button == null) throw new Exception("cant find Reply button");
            reply_button.Click();

            // wait for finding textbox
            var textbox = _ContainerDiv.WaitUntilElementExist(".//textarea[starts-with(@id, 'comment_replies_inline_composer_input_')]", TimeSpan.FromSeconds(10));
            if (textbox == null) throw new Exception("cant find textbox");

            textbox.Click();
            // Keys go to whatever element has focus after the click, not to the textarea
            // reference, and the method throws if nothing has focus.
            var active = _Browser.GetFocusedElement();
            if (active == null) throw new Exception("cant focus on anything");
            active.SendKeys(reply);

            // The submit phase polls for about ten seconds with one-second pauses. Exceptions in a
            // pass are swallowed and retried. Once success is set, the loop ends as soon as the
            // button is gone, hidden or disabled. If the button stays enabled, the loop runs to
            // its deadline without throwing.
            var success = false;
            var start_time = DateTime.UtcNow;
            while (DateTime.UtcNow <= start_time + TimeSpan.FromSeconds(10))
            {
                try
                {
                    var post_button = _ContainerDiv.WaitUntilElementExist(".//button[@data-sigil='touchable composer-submit']", TimeSpan.FromSeconds(10));
                    // The button is clicked once, when shown and enabled; after that click, a later
                    // pass that finds it missing, hidden or disabled ends the loop.
                    if (!(post_button != null && post_button.IsDisplayed) || !string.IsNullOrEmpty(post_button.GetAttribute("disabled")))
                    {
                        if (success) break;
                    }
                    else if (!success)
                    {
                        post_button.Click();
                        success = true;
                    }
                }
                catch { }
                System.Threading.Thread.Sleep(1000);
            }

            // Reaching here unclicked means the submit button was never both shown and enabled.
            if (!success) throw new Exception("cant find Reply button");

            // The confirmation phase polls for up to 30 seconds. It re-scrapes the owner post's
            // comments each pass because this object's container may no longer reflect the page. A
            // failed scrape counts as not found yet.
            start_time = DateTime.UtcNow;
            while (DateTime.UtcNow < start_time + TimeSpan.FromSeconds(30))
            {
                System.Threading.Thread.Sleep(1000);

                MComment[] comment_divs;
                try
                {
                    comment_divs = this.OwnerPost.GetCommentsOnPage().Cast<MComment>().ToArray();
                }
                catch (Exception)
                {
                    comment_divs = null;
                }
                // The comment is matched by Id, the data-uniqueid attribute, because a re-scraped
                // MComment is a new object.
                var div = comment_divs?.FirstOrDefault(c => c.Id == this.Id);
                if (div == null) continue;

                var replies = div.GetRepliesOnPage().Cast<MReply>().ToArray();
                // For example, with snapshot Ids {a, b} and current reply Ids {a, b, c}, c is
                // returned. Any reply absent from the snapshot is taken as the new one.
                var new_div = replies.FirstOrDefault(r => originalReplies == null || (!Array.Exists(originalReplies, r2 => r.Id == r2.Id)));
                if (new_div != null)
                {
                    return new_div;
                }
            }
            throw new TimeoutException("cant find new reply");
        }

        private Browser.BrowserElement GetLoadMoreReplyButton()
        {
            // The previous-replies control is looked up fresh on each call. Its presence alone
            // decides HasMoreReply.
            return _ContainerDiv.FindElement(".//div[@data-sigil='replies-see-prev']");
        }

        public override void LoadMoreReply()
        {
            var button = this.GetLoadMoreReplyButton();
            if (button == null) return;

            // The count is taken before the click so the loop below can detect any change.
            var original_count = GetRepliesOnPage()?.Length;
            button.Click();

            var start_time = DateTime.UtcNow;
            while (DateTime.UtcNow < start_time + TimeSpan.FromSeconds(30))
            {
                var current_count = GetRepliesOnPage()?.Length;
                // Waiting continues while the count is unknown or equal to the baseline; any other
                // count returns. For example, a baseline of 3 keeps waiting at 3 and returns at 5.
                // A null baseline returns as soon as any count is read.
                if (current_count == null || (original_count != null && original_count.Value == current_count.Value))
                {
                    Thread.Sleep(1000);
                    continue;
                }
                return;
            }
            throw new TimeoutException("timeout in loading more reply");
        }

        public override bool HasMoreReply
        {
            get
            {
                return this.GetLoadMoreReplyButton() != null;
            }
        }

        public override Reply[] GetRepliesOnPage()
        {
            // Reading replies has a side effect: if an inline "more replies" link exists, it is
            // clicked and given one second to expand before the reply divs are collected. Each
            // reply div becomes an MReply owned by this comment, in page order.
            var button = _ContainerDiv.FindElement(".//div[starts-with(@id, 'comment_replies_more_1')]//a");
            if(button != null)
            {
                button.Click();
                Thread.Sleep(1000);
            }

            var divs = _ContainerDiv.FindElements(".//div[@data-sigil='comment inline-reply']");
            return divs.Select(div => new MReply(_Browser, div,this)).ToArray();
        }
    }
}
