using HtmlAgilityPack;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FacebookUrlHelper = Utilities.Facebook.UrlHelper;

namespace HttpBotFramework.FacebookModels
{
    /// <summary>
    /// One post, read from its page in the basic layout (#m_story_permalink_view) on first use.
    /// </summary>
    public class Post : IFacebookModel
    {
        /// <summary>
        /// Both start at the post's page, which shows the last comments, and go back through
        /// "see_prev_" links. LastFirst keeps each page in its order (oldest to newest), Recent
        /// turns it so every comment comes before older ones.
        /// </summary>
        public enum GetCommentModes { LastFirst, Recent }

        Control _Control;
        HtmlDocument _Document;
        string _Id;
        User _Author;
        DateTime? _TimeUTC;
        string _Content;
        string _UrlOfEvent;
        bool _UrlOfEventRead;

        internal Post(Control control, string url)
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

        async Task<HtmlNode> GetStoryAsync()
        {
            await LoadAsync();
            var story = _Document.DocumentNode.SelectSingleNode("//div[@id='m_story_permalink_view']/div/div[@data-ft]");
            if (story == null) throw new Exception("cant find the post on " + Url);
            return story;
        }

        /// <summary>
        /// Taken from the URL when it names the post, otherwise from top_level_post_id in the
        /// data-ft of the post's page.
        /// </summary>
        public async Task<string> GetIdAsync()
        {
            if (_Id == null)
            {
                if (FacebookUrlHelper.IsUrlOfOnePost(Url))
                {
                    _Id = FacebookUrlHelper.GetIdOfPostFromUrl(Url);
                }
                if (string.IsNullOrEmpty(_Id))
                {
                    var story = await GetStoryAsync();
                    _Id = JObject.Parse(story.Attributes["data-ft"].DeEntitizeValue).Value<string>("top_level_post_id");
                }
            }
            return _Id;
        }

        public async Task<User> GetAuthorAsync()
        {
            if (_Author == null)
            {
                var anchor = (await GetStoryAsync()).SelectSingleNode(".//table//h3//a");
                _Author = new User(_Control, Control.Href(anchor, "href", Url), Control.Text(anchor));
            }
            return _Author;
        }

        public async Task<DateTime> GetTimeUTCAsync()
        {
            if (_TimeUTC == null)
            {
                _TimeUTC = Control.ParseTime(Control.Text((await GetStoryAsync()).SelectSingleNode(".//abbr")));
            }
            return _TimeUTC.Value;
        }

        public async Task<string> GetContentAsync()
        {
            if (_Content == null)
            {
                _Content = Control.Text((await GetStoryAsync()).SelectSingleNode("./div/div[2]")) ?? "";
            }
            return _Content;
        }

        /// <summary>
        /// The first link of the post to an event, or null when it links none.
        /// </summary>
        public async Task<string> GetUrlOfEventInContentAsync()
        {
            if (!_UrlOfEventRead)
            {
                var anchor = (await GetStoryAsync()).SelectSingleNode(".//a[contains(@href, '/events/')]");
                _UrlOfEvent = Control.Href(anchor, "href", Url);
                _UrlOfEventRead = true;
            }
            return _UrlOfEvent;
        }

        public async Task<Reader<Comment>> GetCommentsAsync(GetCommentModes mode)
        {
            await LoadAsync();
            var firstUrl = Control.OnHost(Url, Control.BasicHost);

            return new Reader<Comment>(firstUrl, async pageUrl =>
            {
                var page = pageUrl == firstUrl ? _Document : await _Control.GetDocumentAsync(pageUrl);
                // A comment is the block three levels above its reply link that has the author's
                // h3; the "N replies" link sits deeper and gives a block without one.
                IEnumerable<Comment> comments = (page.DocumentNode.SelectNodes("//a[contains(@href, '/comment/replies/?')]/../../..") ?? Enumerable.Empty<HtmlNode>())
                    .Where(div => div.SelectSingleNode(".//h3") != null)
                    .Distinct()
                    .Select(div => new Comment(_Control, this, div))
                    .ToArray();
                if (mode == GetCommentModes.Recent)
                {
                    comments = comments.Reverse();
                }
                var previous = page.DocumentNode.SelectSingleNode("//div[starts-with(@id, 'see_prev_')]/a");
                return Tuple.Create(comments, Control.Href(previous, "href", pageUrl));
            });
        }
    }
}
