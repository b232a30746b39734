/*
 * Wraps a Selenium web element together with its owning Browser, so that child lookups, text
 * access, typing and clicks go through one object. Lookups take an XPath and an optional class
 * name. The class name is merged into the XPath's last predicate, and the results are then
 * filtered again by exact class token. FindElement returns null instead of throwing when nothing
 * matches, and WaitUntilElementExist polls it until a deadline passes. Writing text and centering
 * are handed to the Browser, which acts on the wrapped element.
 */
using OpenQA.Selenium;
using System;
using System.Linq;
using System.Drawing;

namespace Utilities.Browser
{
    public class BrowserElement
    {
        /// <summary>
        /// Owning browser, used to run script and to center this element before a click.
        /// </summary>
        Browser _browser;
        /// <summary>
        /// Wrapped Selenium element that every property and lookup reads from.
        /// </summary>
        IWebElement _element;

        public BrowserElement(Browser browser, IWebElement element)
        {
            _browser = browser;
            _element = element;
        }

        public IWebElement WebElement { get { return _element; } }

        public bool Contains(string xpath)
        {
            return FindElement(xpath) != null;
        }

        public BrowserElement FindElement(string xpath, string className = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(className))
                {
                    string classNameClause = "";

                    // If the XPath already ends in a predicate, that predicate is folded into the
                    // class clause. For example, ".//div[@id='x']" with class "item" becomes
                    // ".//div[(@id='x') and contains(@class, 'item')]".
                    if (xpath.EndsWith("]"))
                    {
                        int possibleIndex = xpath.LastIndexOf(']');
                        int idx = xpath.LastIndexOf("[", possibleIndex);
                        classNameClause = "(" + xpath.Substring(idx + 1, possibleIndex - idx - 1) + ") and ";
                        xpath = xpath.Substring(0, idx);
                    }

                    classNameClause += "contains(@class, '" + className + "')";
                    xpath = xpath + "[" + classNameClause + "]";
                }

                // XPath contains() also matches substrings, such as "items" for "item", so this
                // filter keeps only elements whose space-split class list holds the exact token.
                var element = _element.FindElements(By.XPath(xpath))?.
                              Where(e => string.IsNullOrEmpty(className) || e.GetAttribute("class").Split(' ').Contains(className))?
                              .FirstOrDefault();

                // Throwing here sends the no-match case into the same catch, which returns null.
                if (element == null)
                    throw new NoSuchElementException();

                return new BrowserElement(_browser, element);
            }
            catch (NoSuchElementException)
            {
                return null;
            }
        }

        /// <summary>
        /// Same XPath and class merging as FindElement, but returns every match. If Selenium raises
        /// NoSuchElementException, the result is an empty array.
        /// </summary>
        public BrowserElement[] FindElements(string xpath, string className = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(className))
                {
                    string classNameClause = "";

                    if (xpath.EndsWith("]"))
                    {
                        int possibleIndex = xpath.LastIndexOf(']');
                        int idx = xpath.LastIndexOf("[", possibleIndex);
                        classNameClause = "(" + xpath.Substring(idx + 1, possibleIndex - idx - 1) + ") and ";
                        xpath = xpath.Substring(0, idx);
                    }

                    classNameClause += "contains(@class, '" + className + "')";
                    xpath = xpath + "[" + classNameClause + "]";
                }

                return _element.FindElements(By.XPath(xpath))?.
                               Where(e => string.IsNullOrEmpty(className) || e.GetAttribute("class").Split(' ').Contains(className)) 
                                ?.Select(e => new BrowserElement(_browser, e))?.ToArray();
            }
            catch (NoSuchElementException)
            {
                return new BrowserElement[] { };
            }
        }

        /// <summary>
        /// Retries FindElement every 100 ms until it returns an element, or returns null once the
        /// timeout has elapsed. A one-second timeout gives about ten attempts.
        /// </summary>
        public BrowserElement WaitUntilElementExist(string xpath, TimeSpan timeout, string className = null)
        {
            DateTime startTime = DateTime.UtcNow;
            while (DateTime.UtcNow < startTime + timeout)
            {
                var element = FindElement(xpath, className);
                if (element != null)
                    return element;

                System.Threading.Thread.Sleep(100);
            }

            return null;
        }

        public string TagName { get { return _element.TagName; } }

        public string Text
        {
            // textContent also includes hidden text, unlike TextOnScreen.
            get { return GetAttribute("textContent"); }

            // Replaces innerHTML through script, so the value is parsed as HTML rather than typed.
            set { _browser.ExecuteJavascript("var element = arguments[0];" +
                                               "element.innerHTML=arguments[1];",
                                                WebElement, value); }
        }

        public string TextOnScreen
        {
            get { return _element.Text; }
        }

        public Point Position
        {
            get
            {
                return _element.Location;
            }
        }

        public Size Size
        {
            get
            {
                return _element.Size;
            }
        }

        public bool IsDisplayed
        {
            get
            {
                try
                {
                    // An element that has gone stale reports as not displayed instead of throwing.
                    return _element.Displayed;
                }
                catch (StaleElementReferenceException)
                {
                    return false;
                }
            }
        }

        public string GetAttribute(string attrName)
        {
            return _element.GetAttribute(attrName);
        }

        public bool HasClass(string className)
        {
            // A missing class attribute counts as no classes, and RemoveEmptyEntries ignores
            // repeated spaces.
            var currClassName = GetAttribute("class") ?? "";

            return currClassName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(className);
        }

        public void SendKeys(string txt)
        {
            // Sends the text in chunks of at most 128 characters. For example, 300 characters go
            // as 128, 128 and 44, and an empty string sends nothing.
            while (txt.Length > 0)
            {
                string txtToSend;

                const int MAX_TEXT = 128;

                if (txt.Length > MAX_TEXT)
                {
                    txtToSend = txt.Substring(0, MAX_TEXT);
                    txt = txt.Substring(MAX_TEXT);
                }
                else
                {
                    txtToSend = txt;
                    txt = "";
                }

                _element.SendKeys(txtToSend);
            }
        }

        public void Click()
        {
            _element.Click();
        }

        /// <summary>
        /// Scrolls the element to the center through the Browser, then clicks it. Any exception
        /// from either step reaches the caller.
        /// </summary>
        public void BringToCenterThenClick()
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                try
                {
                    _browser.BringElementToCenter(this);
                    Click();
                }
                catch
                {
                    throw;
                }
            }          
        }
    }
}
