using HtmlAgilityPack;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FacebookUrlHelper = Utilities.Facebook.UrlHelper;

namespace HttpBotFramework.FacebookModels
{
    /// <summary>
    /// A group: its page in the basic layout gives the name, the numeric id and the feed; its
    /// member requests come from the www requests page.
    /// </summary>
    public class Group : IFacebookModel
    {
        public enum GetPostMode { NewestToOldest, Recent }

        Control _Control;
        HtmlDocument _Document;
        string _Name;
        string _NumericId;

        internal Group(Control control, string url)
        {
            _Control = control;
            Url = url;
        }

        public string Url { get; private set; }

        internal async Task LoadAsync()
        {
            if (_Document == null)
            {
                _Document = await _Control.GetDocumentAsync(Control.OnHost(Url, Control.BasicHost));
            }
        }

        /// <summary>
        /// The id as the URL gives it, which may be a name such as "cookingclub".
        /// </summary>
        public async Task<string> GetIdAsync()
        {
            return FacebookUrlHelper.GetIdOfGroupFromUrl(Url);
        }

        public async Task<string> GetNameAsync()
        {
            if (_Name == null)
            {
                await LoadAsync();
                _Name = Control.Title(_Document);
            }
            return _Name;
        }

        /// <summary>
        /// Read from the group's info link, "/groups/{numeric id}?view=info".
        /// </summary>
        public async Task<string> GetNumericIdAsync()
        {
            if (_NumericId == null)
            {
                await LoadAsync();
                var href = _Document.DocumentNode.SelectSingleNode("//a[contains(@href, 'view=info')]")?.GetAttributeValue("href", null);
                var match = href == null ? null : Regex.Match(href, "/groups/([0-9]+)");
                _NumericId = match != null && match.Success ? match.Groups[1].Value : null;
            }
            return _NumericId;
        }

        /// <summary>
        /// Posts of the feed page by page, following "See More Posts". NewestToOldest sorts by the
        /// time of posting, Recent by the latest activity.
        /// </summary>
        public async Task<Reader<Post>> GetPostsAsync(GetPostMode mode = GetPostMode.Recent)
        {
            var id = await GetIdAsync();
            var url = mode == GetPostMode.NewestToOldest
                ? FacebookUrlHelper.GetUrlOfPostsOfGroupInChronologicalOrder(id)
                : $"https://www.facebook.com/groups/{id}/?sorting_setting=RECENT_ACTIVITY";

            return new Reader<Post>(Control.OnHost(url, Control.BasicHost), async pageUrl =>
            {
                var page = await _Control.GetDocumentAsync(pageUrl);
                var posts = (page.DocumentNode.SelectNodes("//div[@role='article']//a[text()='Full Story']") ?? Enumerable.Empty<HtmlNode>())
                    .Select(a => new Post(_Control, Control.Href(a, "href", pageUrl)))
                    .ToArray();
                var next = page.DocumentNode.SelectSingleNode("//a[span[text()='See More Posts']]");
                return Tuple.Create<IEnumerable<Post>, string>(posts, Control.Href(next, "href", pageUrl));
            });
        }

        string RequestsUrl(string id)
        {
            return $"https://{Control.WWWHost}/groups/{id}/requests";
        }

        /// <summary>
        /// The pending requests of the www requests page, then the parts it loads on scrolling
        /// (those not shown yet) until it says there are no more.
        /// </summary>
        public async Task<Reader<MemberRequest>> GetMemberRequestsAsync()
        {
            var id = await GetIdAsync();
            var shown = new List<string>();

            return new Reader<MemberRequest>(RequestsUrl(id), async pageUrl =>
            {
                HtmlNodeCollection items;
                bool more;
                if (shown.Count == 0)
                {
                    var page = await _Control.GetDocumentAsync(pageUrl);
                    items = page.DocumentNode.SelectNodes("//div[@id='member_requests_pagelet']//li[@data-testid]");
                    more = Control.Text(page.DocumentNode.SelectSingleNode("//div[@id='more']")).Length > 0;
                }
                else
                {
                    var json = JObject.Parse(await _Control.GetStringAsync(pageUrl));
                    var part = new HtmlDocument();
                    part.LoadHtml((string)json["html"]);
                    items = part.DocumentNode.SelectNodes("//li[@data-testid]");
                    more = (bool)json["more"];
                }

                var requests = (items ?? Enumerable.Empty<HtmlNode>()).Select(li => new MemberRequest(_Control, id, li)).ToArray();
                shown.AddRange(requests.Select(r => r.UserId));
                var next = more ? RequestsUrl(id) + "/more?shown=" + Uri.EscapeDataString(string.Join(",", shown)) : null;
                return Tuple.Create<IEnumerable<MemberRequest>, string>(requests, next);
            });
        }

        /// <summary>
        /// The number in the heading of the requests list, e.g. "12 Member Requests"; null when
        /// the page has no such heading.
        /// </summary>
        public async Task<int?> GetMemberRequestCountAsync()
        {
            var page = await _Control.GetDocumentAsync(RequestsUrl(await GetIdAsync()));
            var heading = Control.Text(page.DocumentNode.SelectSingleNode("//div[@id='member_requests_pagelet']/h3"));
            var match = heading == null ? null : Regex.Match(heading, "^([0-9,]+) Member Request");
            return match != null && match.Success ? (int?)int.Parse(match.Groups[1].Value.Replace(",", "")) : null;
        }
    }
}
