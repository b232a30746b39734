/*
 * Static, stateless readers of id, author, time text and message from a comment or reply container
 * element, located by XPath relative to that container. They throw when the author anchor is
 * missing.
 */
using System;

namespace Utilities.FacebookWebPage
{
    static class MCommentOrReplyHelper
    {
        public static string GetId(Utilities.Browser.BrowserElement container)
        {
            return container.GetAttribute("data-uniqueid");
        }

        public static void LoadAuthor(Utilities.Browser.BrowserElement container, out string authorProfileUrl, out string authorName)
        {
            // The author anchor is the first anchor under the parent of the comment-body div, so
            // it is searched next to the body rather than inside it.
            var author_container_anchor = container.FindElement(".//div[@data-sigil='comment-body']/..//a");
            if (author_container_anchor == null) throw new Exception("cant find anchor of comment author");
            authorProfileUrl = author_container_anchor.GetAttribute("href");
            // The name comes from the anchor's on-screen text, trimmed, and the URL from its raw
            // href attribute.
            authorName = author_container_anchor.TextOnScreen.Trim();
        }

        public static string GetTimeText(Utilities.Browser.BrowserElement container)
        {
            // The time is the on-screen text of the abbr inside the inline actions bar, trimmed,
            // not a parsed timestamp.
            var time_container_abbr = container.FindElement(".//div[@data-sigil='ufi-inline-comment-actions']//abbr");
            return time_container_abbr.TextOnScreen.Trim();
        }

        public static string GetMessage(Utilities.Browser.BrowserElement container)
        {
            var message_container_div = container.FindElement(".//div[@data-sigil='comment-body']");
            return message_container_div.TextOnScreen.Trim();
        }
    }
}
