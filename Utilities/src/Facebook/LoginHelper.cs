/*
 * Drives a browser to the Facebook home page and repeats the login steps until an element with
 * data-click='profile_icon' is present. When an id is given, it is typed into the email field and
 * Tab moves focus on. A given password is then typed into the focused element and submitted with
 * Enter; otherwise showStatus asks the user to finish in the browser. Each round waits while the
 * login button is shown, then five more seconds.
 */
using Utilities.Browser;
using System.Threading;

namespace Utilities.Facebook
{
    public static class LoginHelper
    {
        public static void Login(Browser.Browser browser, string loginId, ShowStatusDelegate showStatus)
        {
            // An empty password makes the other overload ask the user to type the password in the
            // browser.
            Login(browser, loginId, "", showStatus);
        }

        public static void Login(Browser.Browser browser, string loginId, string loginPassword, ShowStatusDelegate showStatus)
        {
            while (!browser.ContainsElement("//div[@data-click='profile_icon']"))
            {
                browser.GoTo("https://www.facebook.com");
                if (!string.IsNullOrEmpty(loginId))
                {
                    var input = browser.FindElement("//input[@id='email']", null);
                    // Without an email field the method returns at once, whether or not the login
                    // succeeded.
                    if (input == null) return;
                    // Ctrl+A selects any text already in the field, so the id replaces it instead
                    // of being appended.
                    input.SendKeys(OpenQA.Selenium.Keys.Control + "a");
                    input.SendKeys(loginId);
                    input.SendKeys(OpenQA.Selenium.Keys.Tab);
                    if (!string.IsNullOrEmpty(loginPassword))
                    {
                        var focused = browser.GetFocusedElement();
                        focused.SendKeys(loginPassword);
                        focused.SendKeys(OpenQA.Selenium.Keys.Enter);
                    }
                    else
                    {
                        showStatus("input your password on browser and click Login button");
                    }
                }
                else
                {
                    showStatus("input your id and password on browser and click Login button");
                }
                while(browser.ContainsElement("//label[@class='uiButton uiButtonConfirm'][@id='loginbutton']")) Thread.Sleep(1000);
                Thread.Sleep(5000);
            }
        }
    }
}
