/*
 * Wraps a comment element together with a separate element holding its replies, which may be null.
 * The comment's identity is its Url, read from the timestamp anchor, and Id is derived from that
 * Url. Url is used to re-find the comment among freshly scraped comments after the page changes.
 * Fields come lazily from WWWCommentOrReplyHelper, whose readers may click a pager first.
 * PostReply, LoadMoreReply, Delete and SendPrivateMessage each drive page controls, poll with
 * sleeps and throw on missing elements or timeouts.
 */
using OpenQA.Selenium;
using System;
using System.Linq;
using System.Threading;

namespace Utilities.FacebookWebPage
{
    public class WWWComment:Comment
    {
        private static bool warned;

        /// <summary>
        /// Null means no reply container was supplied. GetRepliesOnPage then returns an empty
        /// array, and PostReply refreshes the container from the page.
        /// </summary>
        private Browser.BrowserElement _ReplyContainerDiv = null;
        public WWWComment(Browser.Browser browser, Browser.BrowserElement containerDiv,Browser.BrowserElement replyContainerDiv, Post ownerPost) : base(browser, containerDiv,ownerPost) {
            this._ReplyContainerDiv = replyContainerDiv;
        }

        private string _Url = null;
        public string Url
        {
            get
            {
                if (_Url == null)
                {
                    // The Url is the timestamp anchor's href. It serves as the comparison key in
                    // RefreshReplyContainerOnBrowser and PostReply, so a comment without that
                    // anchor makes those methods throw.
                    _Url = WWWCommentOrReplyHelper.GetUrl(_ContainerDiv);
                }
                return _Url;
            }
        }

        private string _Id = null;
        public string Id
        {
            get
            {
                if (_Id == null)
                {
                    _Id = Facebook.UrlHelper.GetIdOfCommentFromUrl(this.Url);
                }
                return _Id;
            }
        }

        #region Author
        private string _AuthorProfileUrl = null, _AuthorName = null;
        private void LoadAuthor()
        {
            // The helper's out parameters are ordered name then profile URL, which this call
            // matches.
            WWWCommentOrReplyHelper.LoadAuthor(_ContainerDiv, out _AuthorName, out _AuthorProfileUrl);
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
        #endregion
        public override string TimeText
        {
            get
            {
                // Not cached: each read converts the cached UTC time to the machine's local zone
                // and formats it as yyyy-MM-dd HH:mm:ss.
                return this.TimeUTC.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }
        }
        /// <summary>
        /// Null means the timestamp has not been read; after the first read, the parsed value is
        /// reused.
        /// </summary>
        private DateTime? _Time;
        public DateTime TimeUTC
        {
            get
            {
                if(_Time==null)
                {
                    _Time = WWWCommentOrReplyHelper.GetTimeUTC(_ContainerDiv);
                }
                return _Time.Value;
            }
        }
        private string _Message = null;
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

        private bool? _IsPostedByAdmin = null;
        public bool IsPostedByAdmin()
        {
            if(_IsPostedByAdmin==null)
            {
                // The comment counts as posted by an admin when its container holds a hovercard
                // link whose data contains type=page_admin. The answer is cached after the first
                // check.
                _IsPostedByAdmin = _ContainerDiv.Contains(".//a[contains(@data-hovercard, '&type=page_admin&')]");
            }
            return _IsPostedByAdmin.Value;
        }

        /// <summary>
        /// Refresh _ReplyContainerDiv
        /// </summary>
        private void RefreshReplyContainerOnBrowser()
        {
            // The post's comments are re-scraped, and the one with the same Url is taken as this
            // comment. Its freshly found reply container then replaces this object's container.
            var element = this.OwnerPost.GetCommentsOnPage().Cast<WWWComment>().FirstOrDefault(c => c.Url == this.Url); // find self one

            if (element == null) throw new Exception("Comment: cant find myself on webpage");

            this._ReplyContainerDiv = element._ReplyContainerDiv;
        }

        public override Reply PostReply(string reply)
        {
            // Snapshot taken before clicking; with a null reply container it is an empty array, so
            // every reply found later counts as new.
            var originalReplies = this.GetRepliesOnPage().Cast<WWWReply>().ToArray();

            // Two link forms are tried: first by class UFIReplyLink, then by the reply-link test
            // id.
            var reply_button = _ContainerDiv.FindElement(".//a", "UFIReplyLink");
            if(reply_button == null)
            {
                reply_button = _ContainerDiv.FindElement(".//a[@data-testid='UFI2Comment/reply-link']");
            }
            if (reply_button == null) throw new Exception("cant find Reply button");
            reply_button.BringToCenterThenClick();

            // Clicking reply can create the reply area, so a missing container is re-read from the
            // page only after the click.
            if (this._ReplyContainerDiv == null) RefreshReplyContainerOnBrowser();

            var textbox = _ReplyContainerDiv.FindElement(".//div[@role='textbox']");
            if (textbox == null) throw new Exception("cant find textbox");
            textbox.Click();
            // The window is focused before the focused element is read. That element must be a div
            // with class notranslate, or the method throws with its tag and class.
            this._Browser.ExecuteJavascript("window.focus();");
            var active = this._Browser.GetFocusedElement();
            if (active == null) throw new Exception("cant focus on anything");
            if (active.TagName != "div" || !active.HasClass("notranslate")) throw new Exception("focused element ([" + active.TagName + "." + active.GetAttribute("class") + "] is not correct");
            active.SendKeys(reply);
            active.SendKeys(Keys.Enter);

            var start_time = DateTime.UtcNow;
            // Polls every second for up to 30 seconds. This comment is re-found by Url, and the
            // first reply whose Url is absent from the snapshot is returned.
            while(DateTime.UtcNow< start_time+TimeSpan.FromSeconds(30))
            {
                System.Threading.Thread.Sleep(1000);

                WWWComment[] comment_divs;
                try
                {
                    comment_divs = this.OwnerPost.GetCommentsOnPage().Cast<WWWComment>().ToArray();
                }
                catch (Exception)
                {
                    comment_divs = null;
                }
                var comment_div = comment_divs?.FirstOrDefault(c => c.Url == this.Url);
                if (comment_div == null) continue;

                var replies = comment_div.GetRepliesOnPage().Cast<WWWReply>();
                var new_reply_divs = replies.FirstOrDefault(r => originalReplies == null || (!Array.Exists(originalReplies, r2 => r.Url == r2.Url)));
                if (new_reply_divs != null)
                {
                    return new_reply_divs;
                }
            }
            throw new TimeoutException("cant find new reply");
        }

        private Browser.BrowserElement GetLoadMoreReplyButton()
        {
            // Both controls are searched only inside the reply container, first the pager link and
            // then the comment link. A null container yields null, so HasMoreReply is false.
            var rtn = _ReplyContainerDiv?.FindElement(".//a","UFIPagerLink");
            if(rtn==null) rtn = _ReplyContainerDiv?.FindElement(".//a", "UFICommentLink");
            return rtn;
        }

        public override void LoadMoreReply()
        {
            var button = GetLoadMoreReplyButton();
            if (button == null) return;

            var original_count = this.GetRepliesOnPage()?.Length;
            button.Click();

            var start_time = DateTime.UtcNow;
            while (DateTime.UtcNow < start_time + TimeSpan.FromSeconds(30))
            {
                var current_count = this.GetRepliesOnPage()?.Length;
                // The count is compared as in the other load-more loops: unknown or unchanged
                // keeps waiting, and any other value returns.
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
                return GetLoadMoreReplyButton() != null;
            }
        }

        public override Reply[] GetRepliesOnPage()
        {
            if (this._ReplyContainerDiv == null) return new Reply[0];

            var li = _ReplyContainerDiv;
            // The code climbs ancestors from the reply container until it reaches an li element.
            // If one is found, replies are the child divs of the depth-1 comment list under it. If
            // none is found, they are the aria-labelled reply divs inside the container.
            while (li != null && li.TagName != "li")
            {
                li = li.FindElement("..");
            }

            Browser.BrowserElement[] divs;

            if (li == null)
            {
                divs = _ReplyContainerDiv.FindElements(".//div[@aria-label='Comment reply']", "UFIComment");
            }
            else
            {
                divs = li.FindElements(".//div[@data-testid='UFI2CommentsList/root_depth_1']/div");
            }
            return divs.Select(div => new WWWReply(_Browser, div, this)).ToArray();
        }

        public void ClickTimestampAnchor()
        {
            var timestamp_anchor = WWWCommentOrReplyHelper.GetTimestampAnchor(_ContainerDiv);
            if (timestamp_anchor == null)
            {
                throw new Exception("cant find timestamp anchor");
            }
            timestamp_anchor.BringToCenterThenClick();
        }

        public void Delete()
        {
            // The menu is opened by either the close-button link or the comment menu toggle,
            // whichever is found first.
            var button = this._ContainerDiv.FindElement(".//a[@data-testid='ufi_comment_close_button']");
            if(button==null)
            {
                button = this._ContainerDiv.FindElement(".//button[@data-testid='UFI2CommentMenu/toggle']");
            }
            if (button == null)
            {
                throw new Exception("cant find three dot button");
            }
            button.Click();

            // The Delete item is found and clicked in up to four attempts, i from 0 to 3. Each
            // attempt searches for up to 10 seconds. A stale element on click waits one second and
            // retries, and the fourth stale failure is rethrown.
            for (int i = 0; ; i++)
            {
                Browser.BrowserElement delete_button = null;
                var start_time = DateTime.UtcNow;
                while (delete_button == null && DateTime.UtcNow < start_time + TimeSpan.FromSeconds(10))
                {
                    delete_button = this._Browser.FindElement("//a[@data-testid='ufi_comment_menu_delete']");
                    if (delete_button == null)
                    {
                        // When the test-id link is absent, every contextual layer's menu items are
                        // scanned for the text "Delete…". Hidden items are skipped, and the last
                        // displayed match wins.
                        foreach (var layer in this._Browser.FindElements("//div","uiContextualLayer"))
                        {
                            var children = layer.FindElements(".//a[@role='menuitem']");
                            foreach (var c in children)
                            {
                                var text = c.TextOnScreen.Trim();
                                if (text == "Delete…")
                                {
                                    if (!c.IsDisplayed)
                                    {
                                        continue;
                                    }
                                    if (delete_button != null) Console.WriteLine();
                                    delete_button = c;
                                }
                            }
                        }
                    }
                    if (delete_button == null)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                if (delete_button == null)
                {
                    throw new Exception("cant find Delete menu");
                }

                try
                {
                    delete_button.BringToCenterThenClick();
                }
                catch (StaleElementReferenceException)
                {
                    if (i == 3) throw;
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
                break;
            }

            // Click
            {
                // The confirmation button is searched across the whole page for up to 10 seconds,
                // in two forms: the dialog delete test id, then a cancel-action Delete link with
                // class layerCancel.
                Browser.BrowserElement delete_button = null;
                var start_time = DateTime.UtcNow;
                while (delete_button == null && DateTime.UtcNow < start_time + TimeSpan.FromSeconds(10))
                {
                    // new version
                    delete_button = _Browser.FindElement("//a[@data-testid='ufi_hide_dialog_delete_button']");
                    if (delete_button != null) break;

                    // old version
                    delete_button = _Browser.FindElement("//a[@action='cancel' and text()='Delete']", "layerCancel");
                    if (delete_button != null) break;

                    System.Threading.Thread.Sleep(1000);
                }
                if (delete_button == null) throw new Exception("cant find Delete button");
                delete_button.Click();
            }
        }

        private Browser.BrowserElement GetPrivateMessageButton()
        {
            return _ContainerDiv.FindElement(".//a[contains(@href, '/messaging/')]");
        }
        public bool CanSendPrivateMessage
        {
            get=> this.GetPrivateMessageButton() != null;
        }
        public void SendPrivateMessage(string msg)
        {
            Browser.BrowserElement form = null;
            // At most two attempts open the private-reply form. Each clicks the message link,
            // waits two seconds, switches back to the tab that was current before the click, and
            // then waits for the form.
            for (int i = 0; form == null && i < 2; i++)
            {
                var button = this.GetPrivateMessageButton();
                if (button == null)
                {
                    throw new Exception("cant find Message button");
                }
                var original_tab = this._Browser.CurrentTabId;
                button.BringToCenterThenClick();
                System.Threading.Thread.Sleep(2000);
                this._Browser.SwitchTabTo(original_tab);
                form = _Browser.WaitUntilElementExist("//form[contains(@action, '/messaging/private_reply/')]", TimeSpan.FromSeconds(10));
            }

            if (form == null)
            {
                throw new Exception("cant find form");
            }
            var textarea = form.WaitUntilElementExist(".//textarea", TimeSpan.FromSeconds(10));
            if (textarea == null)
            {
                throw new Exception("cant find textarea");
            }
            // The message is typed straight into the form's textarea, not into the focused
            // element.
            textarea.SendKeys(msg);

            var confirm_button = form.FindElement(".//button[@type='submit'][contains(@class, 'layerConfirm')]");
            if (confirm_button == null)
            {
                throw new Exception("cant find send button");
            }
            confirm_button.Click();
            var start_time = DateTime.UtcNow;
            // Success is judged by the submit button disappearing: every three seconds the form is
            // looked up again, for up to 30 seconds. If the button is still displayed after that,
            // the method throws.
            while (DateTime.UtcNow < start_time + TimeSpan.FromSeconds(30))
            {
                System.Threading.Thread.Sleep(3000);
                form = _Browser.FindElement("//form[contains(@action, '/messaging/private_reply/')]");
                confirm_button = form?.FindElement(".//button[@type='submit'][contains(@class, 'layerConfirm')]");
                if (confirm_button == null || !confirm_button.IsDisplayed)
                {
                    break;
                }
            }
            if (confirm_button != null && confirm_button.IsDisplayed) throw new Exception("send button is still there");

            Browser.BrowserElement cancel_button = null;
            start_time = DateTime.UtcNow;
            // After sending, the method waits up to 30 seconds for a visible layerCancel button,
            // clicks it, and then waits up to 30 more seconds for it to vanish. It throws if the
            // button never appears or never goes away.
            while (DateTime.UtcNow < start_time + TimeSpan.FromSeconds(30))
            {
                System.Threading.Thread.Sleep(3000);
                cancel_button = _Browser.FindElement(".//a[@role='button'][contains(@class, 'layerCancel')]");
                if (cancel_button != null && cancel_button.IsDisplayed)
                {
                    break;
                }
            }
            if (cancel_button == null || !cancel_button.IsDisplayed) throw new Exception("cant find close button");
            cancel_button.Click();
            start_time = DateTime.UtcNow;
            while (DateTime.UtcNow < start_time + TimeSpan.FromSeconds(30))
            {
                System.Threading.Thread.Sleep(1000);
                cancel_button = _Browser.FindElement(".//a[@role='button'][contains(@class, 'layerCancel')]");
                if (cancel_button == null || !cancel_button.IsDisplayed)
                {
                    break;
                }
            }
            if (cancel_button != null && cancel_button.IsDisplayed) throw new Exception("confirm dialog is still there");
        }
    }
}
