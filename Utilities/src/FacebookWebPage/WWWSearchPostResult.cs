/*
 * Reads post search results on the full site through one browser. The caller can switch the
 * results to Most Recent, read the result blocks now on the page, check HasMoreResults and scroll
 * to load more. Each Result wraps one block and computes its post URL, author and time lazily,
 * caching each value. A getter throws when its element is missing, and GetResultsOnPage uses that
 * to drop blocks without a post URL.
 */
using System;
using System.Linq;
using Utilities.Browser;

namespace Utilities.FacebookWebPage
{
    public class WWWSearchPostResult
    {
        private Browser.Browser _Browser;

        public WWWSearchPostResult(Browser.Browser browser)
        {
            _Browser = browser;
        }

        public void OrderSearchResultByMostRecent()
        {
            // The first filters section that contains a Most Recent label wins. Enter is sent to
            // the label's parent, and a 2 second pause follows.
            var divs = _Browser.FindElements("//div[@data-testid='filters_section']", null);
            foreach (var div in divs)
            {
                var anchor = div.FindElement(".//span[text()='Most Recent']/..", null);
                if (anchor == null)
                {
                    continue;
                }
                anchor.SendKeys(OpenQA.Selenium.Keys.Enter);
                System.Threading.Thread.Sleep(2000);
                return;
            }

            // Reached only when no filters section contains the label.
            throw new Exception("cant find Most Recent button");
        }

        public Result[] GetResultsOnPage()
        {
            var divs = _Browser.FindElements("//div[@data-bt]", null);
            // Reading UrlOfPost drops blocks without a timestamp link and also caches the URL for
            // later reads.
            return Array.ConvertAll(divs, div => new Result(div)).Where(res => 
            {
                try
                {
                    var t = res.UrlOfPost;
                }
                catch
                {
                    return false;
                }
                return true;
            }).ToArray();
        }

        public bool HasMoreResults
        {
            get
            {
                var el = _Browser.FindElement("//div[@id='content_container']//span[@role='progressbar']/../../..", null);
                // True when the progress indicator is absent or shown; false only when its
                // ancestor has the hidden_elem class.
                return el == null || !el.HasClass("hidden_elem");
            }
        }

        public void LoadMoreResults()
        {
            // No wait follows the scroll, so newly loaded results may not be on the page yet.
            _Browser.ScrollToBottom();
        }

        public class Result
        {
            private BrowserElement _ContainerDiv;

            public Result(BrowserElement containerDiv)
            {
                _ContainerDiv = containerDiv;
            }

            private string _Url = null;

            public string UrlOfPost
            {
                get
                {
                    if (_Url == null)
                    {
                        var timestamp = _ContainerDiv.FindElement(".//span", "timestampContent");
                        // The post link is taken to be the grandparent of the timestampContent
                        // span.
                        var anchor = timestamp?.FindElement("../..", null);
                        if (anchor == null)
                        {
                            throw new Exception("cant find anchor");
                        }
                        _Url = anchor.GetAttribute("href");
                    }
                    return _Url;
                }
            }

            private BrowserElement GetAnchorOfAuthor()
            {
                // Returns the first anchor matching the XPath whose trimmed text is non-empty, or
                // null if there is none.
                Func<string, BrowserElement> getAnchor = xpath =>
                {
                    var anchors = _ContainerDiv.FindElements(xpath, null);
                    foreach (var anchor in anchors)
                    {
                        string name = anchor.Text.Trim();
                        if (name.Length > 0)
                        {
                            return anchor;
                        }
                    }
                    return null;
                };

                // User hovercard links are tried before page hovercard links, so a block with both
                // reports the user.
                var anchor = getAnchor(".//a[starts-with(@data-hovercard, '/ajax/hovercard/user.php?')]");
                if (anchor != null)
                {
                    return anchor;
                }
                else
                {
                    anchor = getAnchor(".//a[starts-with(@data-hovercard, '/ajax/hovercard/page.php?')]");
                    if (anchor != null)
                    {
                        return anchor;
                    }
                    else
                        throw new Exception("cant find anchor of author");
                }
            }

            private string _AuthorName = null;

            public string AuthorName
            {
                get
                {
                    if (_AuthorName == null)
                    {
                        // AuthorName and AuthorUrl each call GetAnchorOfAuthor, so the block is
                        // searched once for each of them.
                        var anchor = GetAnchorOfAuthor();
                        _AuthorName = anchor.Text.Trim();
                    }
                    return _AuthorName;
                }
            }

            private string _AuthorUrl = null;

            public string AuthorUrl
            {
                get
                {
                    if (_AuthorUrl == null)
                    {
                        var anchor = GetAnchorOfAuthor();
                        _AuthorUrl = anchor.GetAttribute("href");
                    }
                    return _AuthorUrl;
                }
            }

            private DateTime? _TimeUTC = null;

            public DateTime TimeUTC
            {
                get
                {
                    if (!_TimeUTC.HasValue)
                    {
                        var span = _ContainerDiv.FindElement(".//span", "timestampContent");
                        var parent = span?.FindElement("..", null);
                        if (parent == null)
                        {
                            throw new Exception("cant find timestamp");
                        }
                        // data-utime is read as whole seconds since 1970-01-01 and multiplied by
                        // 1000 for milliseconds; e.g. 90 becomes 90000 ms, 1.5 minutes after that
                        // start. A non-integer value makes long.Parse throw.
                        _TimeUTC = new DateTime(1970, 1, 1) + TimeSpan.FromMilliseconds(long.Parse(parent.GetAttribute("data-utime")) * 1000);
                    }
                    return _TimeUTC.Value;
                }
            }
        }
    }
}
