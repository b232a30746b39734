/*
 * Base for a page of posts: it holds the browser and lets subclasses supply GetPostsOnPage.
 */
using System.Threading;
using Utilities.Browser;

namespace Utilities.FacebookWebPage
{
    public abstract class WebPage
    {
        protected Browser.Browser _Browser { get; private set; }

        public abstract Post[] GetPostsOnPage();

        public WebPage(Browser.Browser browser)
        {
            _Browser = browser;
        }

        /// <summary>
        /// Scrolls at most `times` times, pausing a second each time, and stops early once at the
        /// bottom; zero does nothing.
        /// </summary>
        public void ScrollToBottom(int times)
        {
            for (int i = 0; i < times; i++)
            {
                _Browser.ScrollToBottom();
                Thread.Sleep(1000);
                if (_Browser.IsAtBottom) return;
            }
        }
    }
}
