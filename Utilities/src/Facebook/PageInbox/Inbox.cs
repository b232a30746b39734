using OpenQA.Selenium;
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities.Browser;

namespace Utilities.Facebook.PageInbox
{
    public class Inbox
    {
        /// <summary>
        /// Set by GetThreadsOnBrowser and cleared by ScrollDownThreadList. A scroll right after a
        /// read therefore reuses those threads instead of querying the list again.
        /// </summary>
        private Thread[] _GetThreadsOnBrowserCache = null;

        public Inbox(string pageUrl)
        {
            var pageId = UrlHelper.GetIdOfPageFromUrl(pageUrl);
            PageUrl = "https://www.facebook.com/" + pageId;
        }

        public string PageId { get { return UrlHelper.GetIdOfPageFromUrl(PageUrl); } }

        public string PageUrl { get; private set; }
        
        public string InboxUrl { get { return PageUrl + "/inbox"; } }

        public void Open(Browser.Browser browser)
        {
            browser.GoTo(InboxUrl);
            var start = DateTime.UtcNow;
            // Polls once a second for up to 30 seconds.
            while (DateTime.UtcNow < start + TimeSpan.FromSeconds(30))
            {
                System.Threading.Thread.Sleep(1000);
                if (!IsLoadingThread(browser))
                {
                    return;
                }
            }
            throw new TimeoutException("timeout in loading inbox threads");
        }

        public bool IsLoadingThread(Utilities.Browser.Browser browser)
        {
            BrowserElement element = GetInputTextArea(browser);
            // A missing or hidden textarea both count as still loading.
            return element == null || !element.IsDisplayed;
        }

        public BrowserElement GetInputTextArea(Utilities.Browser.Browser browser)
        {
            return browser.FindElement("//textarea[not(contains(@class, 'textMetrics'))]", null);
        }

        public Thread[] GetThreadsOnBrowser(Utilities.Browser.Browser browser)
        {
            var list = new List<Thread>();
            BrowserElement container = browser.FindElement("//div[contains(@class, '_24tx')]", null);
            // Without the container there are no rows, and the method returns an empty array
            // rather than null.
            BrowserElement[] rows = container?.FindElements("./div", null) ?? new BrowserElement[0];
            foreach (var item in rows)
            {
                var thread = new Thread(browser, item, this);
                // Rows whose name or timestamp can't be read are skipped.
                if (!thread.IsValid)
                {
                    continue;
                }
                list.Add(thread);
            }
            _GetThreadsOnBrowserCache = list.ToArray();
            return list.ToArray();
        }

        public void ScrollDownThreadList(Utilities.Browser.Browser browser)
        {
            var threads = _GetThreadsOnBrowserCache == null ? GetThreadsOnBrowser(browser) : _GetThreadsOnBrowserCache;
            _GetThreadsOnBrowserCache = null;
            // An empty list has nothing to scroll.
            if (threads.Length == 0) return;

            var firstVisible = threads.FirstOrDefault();
            var lastVisalbe = threads.LastOrDefault();

            var i = threads.Length - 1;
            // Walks back from the last thread to the last one whose header is in the viewport,
            // never below index 1. Example: with 5 threads and only the first 3 visible, i goes
            // from 4 to 3 to 2 and stops at thread 2.
            while(i > 1 && !browser.IsElementInViewPort(lastVisalbe.Header))
            {
                i--;
                lastVisalbe = threads[i];
            }

            int bottomOfTopThread = firstVisible.Header.Position.Y + firstVisible.Header.Size.Height;
            var topOfLastThread = lastVisalbe.Header.Position.Y;
            
            // The scroll distance is the gap between the first header's bottom and the last
            // visible header's top. Example: a first header at y=0 with height 60 and a last
            // visible header at y=300 give 240 pixels.
            browser.ScrollElementY(lastVisalbe.Header, topOfLastThread - bottomOfTopThread);

            // Waits at most 2 seconds for loading and returns quietly even if it has not finished.
            var start = DateTime.UtcNow;
            while (DateTime.UtcNow < start + TimeSpan.FromSeconds(2))
            {
                System.Threading.Thread.Sleep(100);
                if (!IsLoadingThread(browser))
                {
                    return;
                }
            }
        }

    }
}
