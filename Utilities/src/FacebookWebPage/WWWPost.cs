/*
 * Models one post on the desktop layout. It reads the post's URL, message, timestamp and author
 * lazily from its container element, and drives the comment section through the browser.
 * GetTextboxToPostComment locates and focuses the composer for PostComment, ClearCommentInput and
 * TagMember. GetCommentsOnPage handles two comment-list markups, and PostComment calls it before
 * and after submitting to spot the new comment.
 */
using Utilities.Browser;
using System;
using Utilities.Facebook;
using OpenQA.Selenium;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

namespace Utilities.FacebookWebPage
{
    public class WWWPost : Post
    {
        #region methods
        /// <summary>
        /// Cached post link: the anchor two levels above the timestampContent span. An empty string
        /// marks a post without one, so the search is not repeated.
        /// </summary>
        private string _Url = null;
        public override string Url 
        {
            get
            {
                if (_Url == null)
                {
                    var timestampSpan = _ContainerDiv.FindElement(".//span", "timestampContent");
                    var anchor = timestampSpan?.FindElement("./../..");
                    if (anchor == null)
                        _Url = "";
                    else
                        _Url = anchor.GetAttribute("href");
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
                    // Without a userContent div the body is not rendered. In that case the
                    // timestamp is clicked to open the post and the div is awaited for up to 30
                    // seconds; any failure throws.
                    var div = _ContainerDiv.FindElement(".//div", "userContent");
                    if (div == null)
                    {
                        var timestampSpan = _ContainerDiv.FindElement(".//span", "timestampContent");
                        if (timestampSpan == null)
                            throw new Exception("cant find post body");
                        timestampSpan.Click();
                        div = _ContainerDiv.WaitUntilElementExist(".//div", TimeSpan.FromSeconds(30), "userContent");
                        if (div == null)
                            throw new Exception("cant load post content");
                    }
                    else
                    {
                        // A see-more link means the text is truncated. The link is clicked, and
                        // then the div is looked up afresh each second because the expanded
                        // content replaces the old elements.
                        var seeMore = div.FindElement(".//a", "see_more_link");
                        if (seeMore != null)
                        {
                            seeMore.Click();
                            // Despite its name, this is the start time. The poll stops 30 seconds
                            // after it, or as soon as the link is gone or hidden.
                            DateTime expireAt = DateTime.UtcNow;
                            while (DateTime.UtcNow < (expireAt + TimeSpan.FromSeconds(30)))
                            {
                                Thread.Sleep(1000);
                                div = _ContainerDiv.FindElement(".//div", "userContent");
                                seeMore = div?.FindElement(".//a", "see_more_link");
                                if (seeMore == null || !seeMore.IsDisplayed)
                                {
                                    break;
                                }
                            }
                            // A final fresh lookup decides success, because the loop can also end
                            // on timeout with the link still shown.
                            div = _ContainerDiv.FindElement(".//div", "userContent");
                            seeMore = div?.FindElement(".//a", "see_more_link");
                            // can't load 'see more' text, or the content is not back yet
                            if (div == null || seeMore != null && seeMore.IsDisplayed)
                                throw new Exception("cant load post content");
                        }
                    }
                    _Message = div.TextOnScreen.Trim();
                }
                return _Message;
            }
        }

        public override string TimeText 
        {
            get
            {
                // TimeUTC has an unspecified DateTime kind, which ToLocalTime treats as UTC before
                // converting to the machine's zone.
                return TimeUTC.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }
        }
        private DateTime? _Time = null;
        public DateTime TimeUTC
        {
            get
            {
                if (_Time == null)
                {
                    // The timestamp's parent holds data-utime in Unix seconds; for example, 86400
                    // becomes 1970-01-02 00:00:00. A post without a timestamp gets
                    // DateTime.MinValue, which is cached like any other value.
                    var timestampSpan = _ContainerDiv.FindElement(".//span", "timestampContent")?.FindElement("./..");
                    if (timestampSpan == null)
                        _Time = DateTime.MinValue;
                    else
                    {
                        int unixTime = int.Parse(timestampSpan.GetAttribute("data-utime"));
                        _Time = new DateTime(1970, 1, 1) + TimeSpan.FromSeconds(unixTime);
                    }
                }
                return _Time.Value;
            }
        }

        private string _AuthorProfileUrl = null;
        private string _AuthorName = null;
        /// <summary>
        /// Fills both author fields in one pass. It looks first for a user hovercard link with
        /// visible text, then for a page hovercard link, taking the name from the link text and the
        /// URL from href. If neither exists, the name comes from a nested span under an h5 and the
        /// URL is set to empty; a missing span throws.
        /// </summary>
        private void LoadAuthor()
        {
            var aNode = _ContainerDiv.FindElement(".//a[starts-with(@data-hovercard, '/ajax/hovercard/user.php?') and string-length(text()) > 0]");
            if (aNode == null)
                aNode = _ContainerDiv.FindElement(".//a[starts-with(@data-hovercard, '/ajax/hovercard/page.php?') and string-length(text()) > 0]"); ;
            if (aNode != null)
            {
                _AuthorName = aNode.TextOnScreen.Trim();
                _AuthorProfileUrl = aNode.GetAttribute("href");
            }
            else
            {
                // it's a page
                var nameNode = _ContainerDiv.FindElement(".//h5[@data-ft='{\"tn\":\"C\"}']/span/span/span");
                if (nameNode == null)
                    throw new Exception("cant find author span");
                _AuthorName = nameNode.TextOnScreen.Trim();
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
        #endregion

        #region constructors
        internal WWWPost(Browser.Browser browser, BrowserElement div)
            : base(browser, div)
        {
        }
        #endregion

        /// <summary>
        /// Finds the comment composer, clicks it into focus and returns the browser's focused
        /// element, which is where keystrokes actually land. The newer markup is tried first using
        /// the last composer root in the post; otherwise the older UFIInputContainer markup is
        /// used. Throws if no textbox or no focused element is found.
        /// </summary>
        private BrowserElement GetTextboxToPostComment()
        {
            BrowserElement textboxOfComment = null;
            var textboxContainers = _ContainerDiv.FindElements(".//div[@data-testid='UFI2Composer/root']");
            var textboxContainer = textboxContainers.Length > 0 ? textboxContainers.Last() : null;
            if (textboxContainer != null)
            {
                string inputPath = ".//div[@data-testid='UFI2ComposerInput/comment:rich-input']";
                // The input is searched across the whole post, not just the chosen root. If it is
                // absent, clicking the root makes it appear.
                textboxOfComment = _ContainerDiv.FindElement(inputPath);
                if (textboxOfComment == null)
                {
                    textboxContainer.BringToCenterThenClick();
                    textboxOfComment = _ContainerDiv.FindElement(inputPath);
                }
            }
            else
            {
                textboxContainers = _ContainerDiv.FindElements(".//div", "UFIInputContainer");
                textboxContainer = textboxContainers.Length > 0 ? textboxContainers.Last() : null;
                if (textboxContainer == null)
                {
                    // FB only shows Input if clicked "Comments"
                    var clickButton = _ContainerDiv.FindElement(".//a[@data-comment-prelude-ref='action_link_bling']");
                    if (clickButton == null)
                    {
                        throw new Exception("cant find Comments button");
                    }
                    clickButton.Click();
                    // Here the awaited UFIInputContainer div itself is taken as the textbox. The
                    // later click and focus query resolve the real input.
                    textboxOfComment = _ContainerDiv.WaitUntilElementExist(".//div", TimeSpan.FromSeconds(20), "UFIInputContainer");
                }
                else
                {
                    var textboxOfCommentContainer = textboxContainer.FindElement(".//div[@data-testid='ufi_comment_composer']");
                    if (textboxOfCommentContainer == null)
                    {
                        textboxOfCommentContainer = textboxContainer;
                    }
                    textboxOfComment = textboxOfCommentContainer;
                }
            }

            if (textboxOfComment == null)
                throw new Exception("cant find textbox");
            textboxOfComment.BringToCenterThenClick(); // ensure input focused
            // Also focuses the window and waits a second, so the focused-element query reflects
            // the click.
            _Browser.ExecuteJavascript("window.focus();");
            Thread.Sleep(1000);
            var focused = _Browser.GetFocusedElement();
            if (focused == null)
                throw new Exception("cant focus on anything");
            return focused;
        }

        /// <summary>
        /// Types the text, presses Enter and polls for up to 30 seconds. The last comment counts as
        /// new when its URL differs from the one recorded before typing, or when there was no
        /// comment before. After the first candidate, polling continues at most 10 more seconds,
        /// taking any newer last comment, and stops early once the candidate IsPostedByAdmin. For
        /// example, a candidate seen at 4 s that is never admin-posted is returned by about 14 s.
        /// </summary>
        public override Comment PostComment(string comment)
        {
            // record last comment if exist
            var lastCommentUrl = GetCommentsOnPage().Cast<WWWComment>().LastOrDefault()?.Url;

            var focused = GetTextboxToPostComment();

            focused.SendKeys(comment);
            focused.SendKeys(Keys.Enter);

            WWWComment newComment = null;
            var expireSinceNotFindComment = DateTime.UtcNow;
            var expireAtUtc = DateTime.UtcNow;
            while (DateTime.UtcNow < (expireAtUtc + TimeSpan.FromSeconds(30)) &&
                  (newComment == null || DateTime.UtcNow < (expireSinceNotFindComment + TimeSpan.FromSeconds(10))))
            {
                try
                {
                    // check last comment
                    var last = GetCommentsOnPage().LastOrDefault() as WWWComment;
                    if (last == null)
                    {
                        // continue skips the one-second sleep, so an empty list is re-read
                        // immediately until the 30-second limit.
                        continue;
                    }
                    if ((lastCommentUrl != null && last != null &&
                        lastCommentUrl != last.Url) ||
                        lastCommentUrl == null)
                    {
                        if (newComment == null)
                        {
                            // The 10-second window starts at the first candidate only; later
                            // replacements do not extend it.
                            expireSinceNotFindComment = DateTime.UtcNow;
                        }
                        newComment = last;
                        if (last.IsPostedByAdmin())
                        {
                            break;
                        }
                    }
                }
                catch(StaleElementReferenceException)
                {
                    // DOM changed
                }
                Thread.Sleep(1000);
            }
            if (newComment == null)
            {
                throw new TimeoutException("cant find new comment");
            }
            return newComment;
        }

        #region comments
        /// <summary>
        /// Returns the post's top-level comments in page order as WWWComment objects, each with its
        /// reply container or null. In the newer markup, each li under the depth-0 list root holds
        /// one comment, and hidden comment divs are skipped. Otherwise the older UFIList markup is
        /// read.
        /// </summary>
        public override Comment[] GetCommentsOnPage()
        {
            var root = _ContainerDiv.FindElement(".//div[@data-testid='UFI2CommentsList/root_depth_0']");
            if (root != null)
            {
                var liNodes = root.FindElements("./ul/li");
                var comments = new List<WWWComment>();
                foreach (var li in liNodes)
                {
                    var rootCommentDiv = li.FindElement(".//div[@data-testid='UFI2Comment/root_depth_0']");
                    if (rootCommentDiv == null || !rootCommentDiv.IsDisplayed)
                    {
                        // ignore collapsed comment
                        continue;
                    }
                    var repliesRootDiv = li.FindElement(".//div[@data-testid='UFI2CommentsList/root_depth_1']");
                    var comment = new WWWComment(_Browser, rootCommentDiv, repliesRootDiv, this);
                    comments.Add(comment);
                }
                return comments.ToArray();
            }
            else
            {
                // old style
                BrowserElement[] commentDivs = _ContainerDiv.FindElement(".//div", "UFIList")?
                    .FindElements(".//div[@aria-label='Comment' or contains(@class, 'UFIReplyList')]")
                    .Where(div=>div.IsDisplayed)
                    .Where(div=> div.GetAttribute("aria-label") == "Comment" || div.HasClass("UFIReplyList"))
                    .ToArray();
                // The older markup lists visible comment and reply-list divs as siblings in
                // document order. A reply list directly after a comment is attached to it and then
                // skipped by the extra increment. For example, [C1, R1, C2] yields C1 with R1 and
                // C2 with null. With no UFIList, array is null and an empty array is returned.
                var array = commentDivs;
                var comments = new List<WWWComment>();
                for (int i = 0; array != null && i < array.Length; i++)
                {
                    var div = array[i];
                    BrowserElement replies = null;
                    if (i < (array.Length - 1))
                    {
                        if (array[i + 1].HasClass("UFIReplyList"))
                        {
                            replies = array[i + 1];
                            i++;
                        }
                    }

                    var comment = new WWWComment(_Browser, div, replies, this);

                    comments.Add(comment);
                }

                return comments.ToArray();
            }
        }

        /// <returns>null if not found</returns>
        private BrowserElement GetLoadMoreCommentButton()
        {
            //> [pager_depth_0]
            //   |> ' View 50 previous comments '
            var button = _ContainerDiv.FindElements(".//a[@data-testid='UFI2CommentsPagerRenderer/pager_depth_0']")
                .FirstOrDefault(a => a.Text.Contains("previous"));
            // Pager links whose text lacks "previous" are passed over. Returns null when none
            // match, which is what HasMoreComment tests.
            return button;
        }
        /// <summary>
        /// Throws when there is no previous-comments pager or no top comment. If the browser is not
        /// already on the top comment's own URL, it navigates there; only when it is already on
        /// that URL is the pager clicked. Either way it then waits two seconds.
        /// </summary>
        public override void LoadMoreComment()
        {
            var loadMoreButton = GetLoadMoreCommentButton();
            if (loadMoreButton == null)
            {
                throw new Exception("no View Previous Comments button");
            }

            // reload page to reset comment list order (FB's reverses the order after clicked View Previous Comments button)
            // otherwise click "View Previous Comments" button
            var topComment = GetCommentsOnPage()?.FirstOrDefault() as WWWComment;
            if (topComment == null)
            {
                throw new Exception("cant find the top comment");
            }

            var currentUrl = _Browser.Url;
            if (currentUrl != topComment.Url)
            {
                _Browser.GoTo(topComment.Url);
            }
            else
            {
                loadMoreButton.BringToCenterThenClick();
            }
            Thread.Sleep(2000);
        }

        public override bool HasMoreComment
        {
            get 
            {
                return GetLoadMoreCommentButton() != null;
            }
        }
        #endregion

        /// <summary>
        /// Builds 500 Backspace and 500 Delete keystrokes and sends them to the focused composer,
        /// clearing up to 500 characters before and after the caret.
        /// </summary>
        public void ClearCommentInput()
        {
            string cmdBackspace = "";
            string cmdDelete = "";
            const int cmdLen = 500;
            for (int i = 0; i < cmdLen; i++)
            {
                cmdBackspace += Keys.Backspace;
                cmdDelete += Keys.Delete;
            }

            var textbox = GetTextboxToPostComment();
            textbox.SendKeys(cmdBackspace);
            textbox.SendKeys(cmdDelete);
        }

        /// <summary>
        /// The callback receives candidate names and returns an index into them, or null to choose
        /// none.
        /// </summary>
        public delegate int? SelectMemberToTagDelegate(string[] memberNames);
        public void TagMember(string wordToTag, SelectMemberToTagDelegate selectCallback)
        {
            var textbox = GetTextboxToPostComment();
            textbox.SendKeys(Keys.End);
            textbox.SendKeys("@" + wordToTag);
            Thread.Sleep(1000);
            BrowserElement matchedList = null;
            var slideBackMode = true;
            var expireSinceUtc = DateTime.UtcNow;
            // Polls about five seconds for the inline typeahead list. Each miss also waits up to
            // five seconds for the contextual listbox, so the total wait can exceed five seconds.
            while (matchedList == null && DateTime.UtcNow <= (expireSinceUtc + TimeSpan.FromSeconds(5)))
            {
                matchedList = _Browser.FindElement("//ul[@data-testid='group-mentions-input-typeahead']");
                if (matchedList == null)
                {
                    // try simulate slide mode (comment section's maximum height too small, FB will create a list box to show matches)
                    matchedList = _Browser.WaitUntilElementExist("//div[@data-testid='mentions-contextual-layer']/ul[@role='listbox']",
                        TimeSpan.FromSeconds(5));
                    slideBackMode = false;
                }
                else
                {
                    slideBackMode = true;
                }
            }
            if (matchedList == null)
            {
                // cant find list
                Thread.Sleep(1000);
            }

            var matchedCandidates = new List<BrowserElement>();
            if (matchedList != null)
            {
                var lis = matchedList.FindElements(".//li");
                bool exactMatch = false;
                foreach (var li in lis)
                {
                    var liText = li.Text.Trim();
                    // The name text sits at a fixed nested path in each suggestion. A missing node
                    // gives null, and that li is skipped.
                    var name = li.FindElement("./div/div[2]/div/div/div")?.Text?.Trim();
                    if (name != null && name == wordToTag)
                    {
                        matchedCandidates.Add(li);
                    }
                    else
                        continue;
                }
            }
            // Every candidate was added with a non-null name, so the filter drops nothing and an
            // index into the names array points to the same li in matchedCandidates.
            var selectedIndex = selectCallback(
                matchedCandidates
                .Select(li => li.FindElement("./div/div[2]/div/div/div")?.Text?.Trim())
                .Where(s=>s!=null)
                .ToArray()
                );

            if (selectedIndex == null)
            {
                // done, no match
                textbox.SendKeys(" ");
                Thread.Sleep(3000);
                // press ESC to close list dialog
                textbox.SendKeys(Keys.Escape);
            }
            else
            {
                matchedCandidates[selectedIndex.Value].Click();
                textbox.SendKeys(" ");
            }
        }
    }
}
