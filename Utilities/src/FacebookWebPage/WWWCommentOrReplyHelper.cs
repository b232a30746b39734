/*
 * Static readers for a comment or reply container: permalink, author, UTC time and message. Every
 * reader except GetUrl calls ExpandIfNecessary first, and GetUrl expands through
 * GetTimestampAnchor. Reading a field can therefore click a pager and change the page. The helpers
 * keep no state, and callers cache what they return.
 */
using System;
using System.Linq;
using OpenQA.Selenium;

namespace Utilities.FacebookWebPage
{
    static class WWWCommentOrReplyHelper
    {
        private static void ExpandIfNecessary(Browser.BrowserElement element)
        {
            // The pager anchor is matched by a test id starting with pager_depth_. It is clicked
            // whenever it is present, with no wait afterwards.
            var pager_anchor = element.FindElement(".//a[starts-with(@data-testid, 'UFI2CommentsPagerRenderer/pager_depth_')]");
            if (pager_anchor == null)
            {
                // Dont need expanding
            }
            else
            {
                pager_anchor.BringToCenterThenClick();
            }
        }

        public static Browser.BrowserElement GetTimestampAnchor(Browser.BrowserElement element)
        {
            ExpandIfNecessary(element);
            // The timestamp anchor is the parent of the abbr with class livetimestamp, or null if
            // that abbr is missing.
            return element.FindElement(".//abbr","livetimestamp")?.FindElement("..");
        }

        public static string GetUrl(Browser.BrowserElement element)
        {
            var timestamp_anchor = GetTimestampAnchor(element);
            if (timestamp_anchor == null) throw new Exception("cant find timestamp anchor");
            return timestamp_anchor.GetAttribute("href");
        }

        public static void LoadAuthor(Browser.BrowserElement element,out string name,out string profileUrl)
        {
            ExpandIfNecessary(element);

            // Anchors are tried in order: user hovercard links first, then generic hovercard
            // links, and only those with non-empty text. The name comes from Text rather than
            // TextOnScreen.
            var author_anchor = element.FindElement(".//a[starts-with(@data-hovercard, '/ajax/hovercard/user.php?') and string-length(text()) > 0]");
            if (author_anchor == null)
            {
                author_anchor = element.FindElement(".//a[starts-with(@data-hovercard, '/ajax/hovercard/hovercard.php?') and string-length(text()) > 0]");
            }
            if (author_anchor == null)
            {
                throw new Exception("cant find author anchor");
            }
            name = author_anchor.Text.Trim();
            profileUrl = author_anchor.GetAttribute("href");
        }

        public static DateTime GetTimeUTC(Browser.BrowserElement element)
        {
            ExpandIfNecessary(element);
            // GetTimestampAnchor expands again, so a pager present here can be clicked twice.
            var timestamp_anchor = GetTimestampAnchor(element);
            var time_abbr = timestamp_anchor?.FindElement("./abbr");
            if(time_abbr==null) throw new Exception("cant find timestamp abbr");

            // data-utime is parsed as whole seconds since the Unix epoch, so "60" gives one minute
            // past midnight on the epoch date. A missing or non-integer value makes int.Parse
            // throw.
            var unix_time = int.Parse(time_abbr.GetAttribute("data-utime"));
            return new DateTime(1970, 1, 1) + TimeSpan.FromSeconds(unix_time);
        }

        public static string GetMessage(Browser.BrowserElement element)
        {
            ExpandIfNecessary(element);
            // The message is the last span in the comment body. If that span has a See More link,
            // it is clicked and the span is looked up again, so the text read afterwards is the
            // expanded one.
            var span = element.FindElements(".//div[@data-testid='UFI2Comment/body']//span")?.LastOrDefault();
            if (span == null) throw new Exception("cant find comment body");
            var see_more_button = span.FindElement(".//a[text()='See More']");
            if (see_more_button != null) see_more_button.Click();
            span = element.FindElements(".//div[@data-testid='UFI2Comment/body']//span")?.LastOrDefault();
            return span.TextOnScreen.Trim();
        }
    }
}
