/*
 * Wraps one row of the inbox thread list and reads its values lazily from the row element. Each
 * value is cached in a nullable field on first access. The constructor evaluates IsValid, which
 * reads the name and timestamp and records whether either threw; Inbox uses this to drop rows that
 * are not usable threads. UserProfileUrl, Id and Send click the row to open the conversation, so
 * reading those members changes what the browser shows.
 */
using System;
using Utilities.Browser;
using OpenQA.Selenium;
using System.Threading;

namespace Utilities.Facebook.PageInbox
{
    public class Thread
    {
        private Browser.Browser Browser;
        public BrowserElement Header;
        private Inbox _Inbox;


        private double? _timestamp = null;
        private string _UserName = null;
        private string _UserProfilePictureUrl = null;
        private string _UserProfileUrl = null;
        private bool? _IsValid = null;
        private string _Id = null;

        internal Thread(Utilities.Browser.Browser browser, Browser.BrowserElement container, Inbox owner)
        {
            this.Browser = browser;
            Header = container;
            _Inbox = owner;

            // Validity is decided once, when the object is created.
            _ = IsValid;
        }

        public double Timestamp
        {
            get
            {
                if (!_timestamp.HasValue)
                {
                    var abbr = Header.FindElement(".//abbr[contains(@class, 'timestamp')]", null);
                    var s = abbr.GetAttribute("data-utime").Trim();
                    // A missing abbr or an unparsable data-utime throws here; IsValid turns that
                    // into false.
                    _timestamp = double.Parse(s);
                }
                return _timestamp.Value;
            }
        }

        public string UserName
        {
            get
            {
                if (_UserName == null)
                {
                    var div = Header.FindElement(".//div[contains(@class, '_4k8x')]", null);
                    // Removes trailing ellipsis characters, e.g. "Alice Sm…" becomes "Alice Sm".
                    _UserName = div.Text.Trim().TrimEnd('…');
                }

                return _UserName;
            }
        }

        public string UserProfilePictureUrl
        {
            get
            {
                if (_UserProfilePictureUrl == null)
                {
                    var anchor = Header.FindElement(".//div[contains(@class, '_4k8w')]//img", null);

                    _UserProfilePictureUrl = anchor.GetAttribute("src");
                }

                return _UserProfilePictureUrl;
            }
        }

        public string UserProfileUrl
        {
            get
            {
                if(_UserProfileUrl == null)
                {
                    Func<string> fillIn = () => 
                    {
                        // Waits up to 30 seconds for the View Profile link that the click on the
                        // row should bring up.
                        var viewProfile = Browser.WaitUntilElementExist("//a[text()='View Profile']", TimeSpan.FromSeconds(30));
                        return viewProfile.GetAttribute("href");
                    };
                    Header.Click();
                    // A short pause lets the click register before the wait starts.
                    System.Threading.Thread.Sleep(100);
                    _UserProfileUrl = fillIn();
                }
                return _UserProfileUrl;
            }
        }

        public bool IsValid
        {
            get
            {
                if (!_IsValid.HasValue)
                {
                    try
                    {
                        _ = UserName;
                        _ = Timestamp;
                        _IsValid = true;
                    }
                    catch
                    {
                        // Any exception from reading either value marks the thread invalid, and
                        // the cached result stops later calls from retrying.
                        _IsValid = false;
                    }
                }
                return _IsValid.Value;
            }
        }

        public string Id
        {
            get
            {
                if(_Id == null)
                {
                    Header.Click();
                    // If the URL has no selected_item_id, _Id stays null and the next access
                    // clicks the row again.
                    _Id = GetItemIdFromUrl(Browser.Url);
                }
                return _Id;
            }
        }

        public static string GetItemIdFromUrl(string url)
        {
            // Example: "…/inbox/?selected_item_id=123&mailbox_id=9" gives
            // "selected_item_id=123&mailbox_id=9", which is cut at '&' to "selected_item_id=123";
            // the part after '=' is "123".
            var start = url.IndexOf("selected_item_id=");
            if (start < 0) return null;
            
            var subStr = url.Substring(start);
            var endIndex = subStr.IndexOfAny("/?&".ToCharArray());
            if(endIndex != -1) subStr = subStr.Substring(0, endIndex);
            return subStr.Split('=')[1];
        }

        public void Send(Utilities.Browser.Browser browser, string message)
        {
            Header.Click();
            while (_Inbox.IsLoadingThread(browser)) System.Threading.Thread.Sleep(500);
            var editText = _Inbox.GetInputTextArea(browser);
            editText.SendKeys(message);
            var button = browser.FindElement("//button[@type='submit' and text()='Send']", null);
            if(button == null)
            {
                throw new Exception("cant find Send button");
            }
            button.Click();
        }
    }
}
