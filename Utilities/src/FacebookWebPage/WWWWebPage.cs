/*
 * Collects the posts shown on a desktop-layout page and wraps each as a WWWPost.
 */
using System.Linq;
using System.Threading;
using Utilities.Browser;
using System;

namespace Utilities.FacebookWebPage
{
    public class WWWWebPage : WebPage
    {
        public WWWWebPage(Browser.Browser browser)
            : base(browser)
        {
        }

        public override Post[] GetPostsOnPage()
        {
            for (int retry = 0; retry < 10; retry++)
            {
                // An exception restarts the lookup after a one-second pause, for up to ten
                // attempts before throwing. An empty or null result is returned without retrying.
                try
                {
                    // userContentWrapper divs are taken from the group mall container when it
                    // exists; without that container, the whole page is searched.
                    var postDivs = _Browser.FindElement("//div[@id='pagelet_group_mall']")?.FindElements(".//div", "userContentWrapper");
                    if (postDivs == null)
                    {
                        postDivs = _Browser.FindElements("//div", "userContentWrapper");
                    }
                    if (postDivs == null || postDivs.Length == 0)
                    {
                        // If there are still none, it polls up to five times, a second apart, for
                        // divs whose id starts with mall_post_.
                        for (int wait = 0; wait < 5; wait++)
                        {
                            postDivs = _Browser.FindElements("//div[starts-with(@id, 'mall_post_')]");
                            if (postDivs != null && postDivs.Length > 0)
                            {
                                break;
                            }
                            Thread.Sleep(1000);
                        }
                    }
                    return postDivs != null
                        ? postDivs.Select(div => new WWWPost(_Browser, div)).ToArray()
                       : null;
                }
                catch
                {
                }
                Thread.Sleep(1000);
            }
            throw new Exception("failed to load page");
        }
    }
}
