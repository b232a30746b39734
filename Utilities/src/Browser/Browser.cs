/*
 * Drives one Chrome or Firefox session through Selenium. Open or OpenFirefox must run first to
 * create the driver that every other member uses, and Dispose quits it. Element lookups start from
 * a root element built over the page's document node and are delegated to BrowserElement. The
 * scrolling, viewport and tab helpers run small JavaScript snippets in the current tab, and
 * SwitchTabTo changes which window all later calls act on.
 */
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Firefox;
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Utilities.Browser
{
    /// <summary>
    /// Wraps one Selenium driver over a visible browser window. Lookups return null or an empty
    /// array when nothing matches, as BrowserElement's do.
    /// </summary>
    public class Browser : IDisposable
    {
        /// <summary>
        /// Null until Open or OpenFirefox runs, and null again after Dispose.
        /// </summary>
        IWebDriver _driver;

        /// <summary>
        /// Extra Chromium arguments come from the appSettings key ChromeArguments, separated by ';'
        /// so that one argument may hold spaces.
        /// </summary>
        public void Open(bool showImage, string[] crxPaths, bool isUseDefaultProfile, bool isUseIncognitoMode, bool reuseProfile)
        {
            var options = new ChromeOptions();
            // In Chrome's content-setting preferences, 2 means block, so pages load without
            // images.
            if (!showImage) options.AddUserProfilePreference("profile.managed_default_content_settings.images", 2);
            if (crxPaths != null) options.AddExtensions(crxPaths);
            if (isUseIncognitoMode) options.AddArgument("--incognito");
            // reuseProfile takes precedence and keeps one profile folder under the working
            // directory between runs. Without it, a fresh temp folder named with a 32-hex-digit
            // GUID gives a new profile on each open. With isUseDefaultProfile alone, no
            // --user-data-dir is passed.
            if (reuseProfile) options.AddArgument("--user-data-dir=" + Path.GetFullPath("chrome-profile"));
            else if (!isUseDefaultProfile) options.AddArgument("--user-data-dir=" + Path.Combine(Path.GetTempPath(), "chrome-" + Guid.NewGuid().ToString("N")));
            var extra = ConfigurationManager.AppSettings["ChromeArguments"] ?? "";
            // Example: " --a; ;--b c " adds "--a" and "--b c". Blank pieces are dropped, so a
            // missing key adds no arguments.
            options.AddArguments(extra.Split(';').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray());
            _driver = new ChromeDriver(options);
        }

        public void OpenFirefox(bool showImage)
        {
            var options = new FirefoxOptions();
            // In Firefox, 2 for this preference blocks images.
            if (!showImage) options.SetPreference("permissions.default.image", 2);
            _driver = new FirefoxDriver(options);
        }

        public void Dispose()
        {
            // The null-conditional call makes a second Dispose, or a Dispose before any Open, do
            // nothing.
            _driver?.Quit();
            _driver = null;
        }

        public void GoTo(string url)
        {
            _driver.Navigate().GoToUrl(url);
        }

        public string Url { get { return _driver.Url; } }

        public string Title { get { return _driver.Title; } }

        public string PageSource { get { return _driver.PageSource; } }

        /// <summary>
        /// Built on each access, so lookups always start from the document element of whatever page
        /// is currently loaded.
        /// </summary>
        BrowserElement Root { get { return new BrowserElement(this, _driver.FindElement(By.XPath("/*"))); } }

        public BrowserElement FindElement(string xpath, string className = null)
        {
            return Root.FindElement(xpath, className);
        }

        public BrowserElement[] FindElements(string xpath, string className = null)
        {
            // Falls back to an empty array if the root lookup returns null.
            return Root.FindElements(xpath, className) ?? new BrowserElement[0];
        }

        public bool ContainsElement(string xpath)
        {
            return FindElement(xpath) != null;
        }

        public BrowserElement WaitUntilElementExist(string xpath, TimeSpan timeout, string className = null)
        {
            // Polls every 100 ms until the deadline. A 1 s timeout gives about ten attempts, fewer
            // if each lookup is slow. A zero or negative timeout returns null without trying once.
            DateTime timeoutTime = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < timeoutTime)
            {
                var element = FindElement(xpath, className);
                if (element != null)
                    return element;

                System.Threading.Thread.Sleep(100);
            }
            return null;
        }

        public BrowserElement GetFocusedElement()
        {
            return new BrowserElement(this, _driver.SwitchTo().ActiveElement());
        }

        public object ExecuteJavascript(string script, params object[] args)
        {
            return ((IJavaScriptExecutor)_driver).ExecuteScript(script, args);
        }

        public void BringElementToCenter(BrowserElement element)
        {
            // Centers the element vertically in its scrolling container.
            ExecuteJavascript("arguments[0].scrollIntoView({block: 'center'});", element.WebElement);
        }

        public bool IsElementInViewPort(BrowserElement element)
        {
            // True only when the whole bounding box lies inside the viewport, so a partly visible
            // element returns false.
            return (bool)ExecuteJavascript("var r = arguments[0].getBoundingClientRect();" +
                "return r.top >= 0 && r.left >= 0 && r.bottom <= window.innerHeight && r.right <= window.innerWidth;", element.WebElement);
        }

        /// <summary>
        /// Scrolls the nearest scrolling box that holds element (itself if it scrolls, else the page)
        /// by dy pixels.
        /// </summary>
        public void ScrollElementY(BrowserElement element, int dy)
        {
            // Ancestors whose content overflows but whose overflow-y is neither auto nor scroll
            // are skipped. A positive dy scrolls down.
            ExecuteJavascript("var e = arguments[0];" +
                "while (e && !(e.scrollHeight > e.clientHeight && /auto|scroll/.test(getComputedStyle(e).overflowY))) e = e.parentElement;" +
                "(e || document.scrollingElement).scrollTop += arguments[1];", element.WebElement, dy);
        }

        public void ScrollToBottom()
        {
            ExecuteJavascript("window.scrollTo(0, document.body.scrollHeight);");
        }

        public bool IsAtBottom
        {
            // The 1-pixel tolerance absorbs fractional offsets. With innerHeight 800, pageYOffset
            // 1199.5 and scrollHeight 2000, 1999.5 >= 1999 gives true.
            get { return (bool)ExecuteJavascript("return window.innerHeight + window.pageYOffset >= document.body.scrollHeight - 1;"); }
        }

        public Point ScrollPosition
        {
            // Script numbers may come back as long or double, so Convert.ToInt32 is used rather
            // than a cast.
            get { return new Point(Convert.ToInt32(ExecuteJavascript("return window.pageXOffset;")), Convert.ToInt32(ExecuteJavascript("return window.pageYOffset;"))); }
        }

        /// <summary>
        /// The size of the window's viewport, not of the whole window.
        /// </summary>
        public Size Size
        {
            get { return new Size(Convert.ToInt32(ExecuteJavascript("return window.innerWidth;")), Convert.ToInt32(ExecuteJavascript("return window.innerHeight;"))); }
        }

        public void Scroll(int x, int y)
        {
            // Scrolls relative to the current position, unlike ScrollToBottom.
            ExecuteJavascript("window.scrollBy(arguments[0], arguments[1]);", x, y);
        }

        public string CurrentTabId { get { return _driver.CurrentWindowHandle; } }

        public string OpenNewTab()
        {
            // The handles are captured before the tab opens, so the new tab is the one handle not
            // in this snapshot. Focus stays on the old tab until SwitchTabTo is called with the
            // returned id.
            var before = _driver.WindowHandles.ToArray();
            ExecuteJavascript("window.open('about:blank', '_blank');");
            return _driver.WindowHandles.First(h => !before.Contains(h));
        }

        public void SwitchTabTo(string id)
        {
            _driver.SwitchTo().Window(id);
        }

        public void CloseTab()
        {
            // Closes only the current tab. Call SwitchTabTo with another id before making further
            // driver calls.
            _driver.Close();
        }

        public void SaveScreenshotAsPNG(string path)
        {
            ((ITakesScreenshot)_driver).GetScreenshot().SaveAsFile(path, ScreenshotImageFormat.Png);
        }
    }
}
