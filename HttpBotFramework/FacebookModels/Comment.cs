using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace HttpBotFramework.FacebookModels
{
    /// <summary>
    /// A comment as the post's page shows it: a block with the author's h3 link, the message, the
    /// time, a Reply link and, when it has replies, a link to them (./div/div[4]/div/div/a). Its
    /// replies and the reply form are on the replies page ("/comment/replies/?...").
    /// </summary>
    public class Comment : IFacebookModel
    {
        Control _Control;
        Post _Post;
        HtmlNode _Div;
        User _Author;
        string _DefaultActorId;

        internal Comment(Control control, Post post, HtmlNode div)
        {
            _Control = control;
            _Post = post;
            _Div = div;
            Id = div.GetAttributeValue("id", null);
            Url = post.Url + (post.Url.Contains("?") ? "&" : "?") + "comment_id=" + Id;
        }

        internal string Id { get; private set; }
        public string Url { get; private set; }

        public async Task<User> GetAuthorAsync()
        {
            if (_Author == null)
            {
                _Author = ReadAuthor(_Control, _Div, _Post.Url);
            }
            return _Author;
        }

        public async Task<DateTime> GetTimeUTCAsync()
        {
            return Control.ParseTime(Control.Text(_Div.SelectSingleNode(".//abbr")));
        }

        public async Task<string> GetContentAsync()
        {
            return Control.Text(_Div.SelectSingleNode(".//h3/following-sibling::div[1]")) ?? "";
        }

        /// <summary>
        /// The numeric id of the account this session writes as, from the reply form (its "av"
        /// field); null when the page offers no form, as for an anonymous session.
        /// </summary>
        public async Task<string> GetDefaultActorIdAsync()
        {
            if (_DefaultActorId == null)
            {
                var page = await _Control.GetDocumentAsync(ReplyUrl);
                _DefaultActorId = page.DocumentNode.SelectSingleNode("//form[.//textarea]//input[@name='av']")?.GetAttributeValue("value", null);
            }
            return _DefaultActorId;
        }

        string ReplyUrl
        {
            get
            {
                var url = Control.Href(_Div.SelectSingleNode(".//a[contains(@href, '/comment/replies/?')]"), "href", _Post.Url);
                return Control.OnHost(url, Control.BasicHost);
            }
        }

        /// <summary>
        /// The replies page by page, newest page first, going back through "comment_replies_more_1:"
        /// links. A comment without the replies link has none.
        /// </summary>
        public async Task<Reader<Reply>> GetRepliesAsync()
        {
            var url = Control.Href(_Div.SelectSingleNode("./div/div[4]/div/div/a"), "href", _Post.Url);

            return new Reader<Reply>(url == null ? null : Control.OnHost(url, Control.BasicHost), async pageUrl =>
            {
                var page = await _Control.GetDocumentAsync(pageUrl);
                var previous = page.DocumentNode.SelectSingleNode("//div[starts-with(@id, 'comment_replies_more_1:')]/a");
                return Tuple.Create<IEnumerable<Reply>, string>(ReadReplies(page), Control.Href(previous, "href", pageUrl));
            });
        }

        /// <summary>
        /// Posts the reply form of the replies page. The mentions come first, each written as
        /// "@[numeric id:name]", then the message, all joined by the separator. The reply returned
        /// is the one the page shows afterwards that it did not show before.
        /// </summary>
        public async Task<Reply> SendReplyAsync(string message, TagData[] tags, string separator)
        {
            var url = ReplyUrl;
            var page = await _Control.GetDocumentAsync(url);
            var form = page.DocumentNode.SelectSingleNode("//form[.//textarea]");
            if (form == null) throw new Exception("cant find the reply form of " + Url);

            var before = new HashSet<string>(ReadReplies(page).Select(r => r.Id));
            var parts = (tags ?? new TagData[0]).Select(t => "@[" + t.NumericId + ":" + t.Name + "]").ToList();
            parts.Add(message);
            var fields = Control.HiddenFields(form);
            fields.Add(new KeyValuePair<string, string>(form.SelectSingleNode(".//textarea").GetAttributeValue("name", ""), string.Join(separator, parts)));

            var after = await _Control.PostFormAsync(Control.Href(form, "action", url), fields);
            var reply = ReadReplies(after).LastOrDefault(r => !before.Contains(r.Id));
            if (reply == null) throw new Exception("cant find the new reply of " + Url);
            return reply;
        }

        /// <summary>
        /// On the replies page each block with an h3 is the comment itself and then its replies.
        /// </summary>
        Reply[] ReadReplies(HtmlDocument page)
        {
            return (page.DocumentNode.SelectNodes("//div[@id='root']//h3/../..") ?? Enumerable.Empty<HtmlNode>())
                .Skip(1)
                .Select(div => new Reply(_Control, this, div))
                .ToArray();
        }

        internal static User ReadAuthor(Control control, HtmlNode div, string pageUrl)
        {
            var anchor = div.SelectSingleNode(".//h3//a");
            return new User(control, Control.Href(anchor, "href", pageUrl), Control.Text(anchor));
        }
    }
}
