/*
 * Reads a page's posts in batches from its basic view. Load opens the basic-view URL, takes the
 * tab title as Name and stores that URL as the first page to read. Each LoadPosts call opens the
 * stored URL if the browser is elsewhere and stores the next-page link before collecting posts. It
 * returns one Post per article that has a Full Story link. LoadPosts returns null before Load and
 * once no next-page link was found.
 */
using System.Linq;
using Utilities.Browser;

namespace Utilities.Facebook
{
    public class Page
    {
        private bool _IsFirstReadPost = true;
        private string _NextPageUrl = null;

        public Page(string url)
        {
            Url = url;
        }

        public string Name { get; private set; }
        public string Url { get; private set; }

        public void Load(Browser.Browser browser)
        {
            string pageUrl = UrlHelper.GetUrlOfBasicView(Url);
            browser.GoTo(pageUrl);

            Name = browser.Title;
            _NextPageUrl = pageUrl;
        }

        private void ReadNextPageUrl(Browser.Browser browser)
        {
            // Three link labels are tried in order. If none is found, the next URL is null and
            // LoadPosts returns null on its next call.
            var seeMore = browser.FindElement("//span[text()='See More Posts']", null)?.FindElement("..", null);
            if (seeMore == null)
            {
                seeMore = browser.FindElement("//span[text()='See More Stories']", null)?.FindElement("..", null);
            }
            if (seeMore == null)
            {
                seeMore = browser.FindElement("//a[text()='Show more']", null);
            }
            _NextPageUrl = seeMore?.GetAttribute("href");
        }

        private Post[] GetPostsOnBrowser(Browser.Browser browser)
        {
            var divs = browser.FindElements("//div[@role='article']", null);
            return divs?.Select(div =>
            {
                var anchor = div.FindElement(".//a[text()='Full Story']", null);
                // Articles without a Full Story link become null and are removed by the Where, so
                // the result can be shorter than the number of articles.
                if (anchor == null) return null;
                return new Post(anchor.GetAttribute("href"));
            }).Where(p => p != null).ToArray();
        }

        public Post[] LoadPosts(Browser.Browser browser)
        {
            if (string.IsNullOrEmpty(_NextPageUrl)) return null;
            // On the first call the browser is usually already on the URL Load opened, so no
            // reload happens.
            if (!string.IsNullOrEmpty(_NextPageUrl) && browser.Url != _NextPageUrl) browser.GoTo(_NextPageUrl);

            // Reading the link first leaves _NextPageUrl one page ahead for the following call.
            ReadNextPageUrl(browser);

            return GetPostsOnBrowser(browser);
        }
    }
}
