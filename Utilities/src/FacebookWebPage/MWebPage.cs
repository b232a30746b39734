/*
 * Collects the posts shown on a mobile-layout page and wraps each match as an MPost. It tries a
 * group stories container first, then a page body, then a single-story permalink view.
 */
using System.Linq;
using System.Threading;
using Utilities.Browser;
using System;

namespace Utilities.FacebookWebPage
{
    public class MWebPage : WebPage
    {
        public MWebPage(Browser.Browser browser)
            : base(browser)
        {
        }

        public override Post[] GetPostsOnPage()
        {
            // Only a thrown exception triggers a retry, after a one-second pause, and ten failed
            // attempts end in a throw. An empty or null lookup result is returned at once.
            for (int retry = 0; retry < 10; retry++)
            {
                try
                {
                    var postDivs = _Browser.FindElements("//div[@id='m_group_stories_container']//article");
                    if (postDivs == null || postDivs.Length == 0)
                    {
                        postDivs = _Browser.FindElements("//div[@id='pages_msite_body_contents']//article");
                    }
                    if (postDivs == null || postDivs.Length == 0)
                    {
                        postDivs = _Browser.FindElements("//div[@id='m_story_permalink_view']");
                    }
                    return postDivs != null
                        ? postDivs.Select(div => new MPost(_Browser, div)).ToArray()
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
