using HttpBotFramework.FacebookModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using FacebookUrlHelper = Utilities.Facebook.UrlHelper;

namespace HttpBotFramework.Utilities
{
    public static class UrlHelper
    {
        public enum UrlType { Unknown, Post, Group, Photo, Video, SearchResult, Page }

        /// <summary>
        /// "https://www.facebook.com/groups/cookingclub/" gives "cookingclub".
        /// </summary>
        public static string GetIdOfGroup(string url)
        {
            return FacebookUrlHelper.GetIdOfGroupFromUrl(url);
        }

        /// <summary>
        /// True for an absolute http or https address; a bare id is not one.
        /// </summary>
        public static bool IsUrl(string text)
        {
            Uri uri;
            return Uri.TryCreate(text, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The path segment after "events", e.g. "/events/123/?ref=x" gives "123".
        /// </summary>
        public static string GetIdOfEvent(string url)
        {
            var segments = new Uri(url).AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var index = Array.IndexOf(segments, "events");
            if (index < 0 || index + 1 >= segments.Length) throw new Exception("url is not an event: " + url);
            return segments[index + 1];
        }

        /// <summary>
        /// The same address on www.facebook.com, e.g. for a link from the basic layout.
        /// </summary>
        public static string ConvertToWWW(string url)
        {
            return Control.OnHost(url, Control.WWWHost);
        }

        /// <summary>
        /// Decided by the URL forms Utilities.Facebook.UrlHelper knows; a URL of none of them is
        /// opened, and it is a post when its page shows one.
        /// </summary>
        public static async Task<UrlType> DetectTypeOfUrlAsync(Control control, string url)
        {
            if (FacebookUrlHelper.IsUrlOfOnePost(url)) return UrlType.Post;
            if (FacebookUrlHelper.IsUrlOfOneGroup(url)) return UrlType.Group;
            if (FacebookUrlHelper.IsUrlOfOnePhoto(url)) return UrlType.Photo;
            if (FacebookUrlHelper.IsUrlOfOneVideo(url)) return UrlType.Video;
            if (FacebookUrlHelper.IsUrlOfSearchResult(url)) return UrlType.SearchResult;

            var page = await control.GetDocumentAsync(Control.OnHost(url, Control.BasicHost));
            if (page.DocumentNode.SelectSingleNode("//div[@id='m_story_permalink_view']") != null) return UrlType.Post;
            if (FacebookUrlHelper.IsUrlOfOnePage(url)) return UrlType.Page;
            return UrlType.Unknown;
        }
    }
}
