using HtmlAgilityPack;
using System.Threading.Tasks;

namespace HttpBotFramework.FacebookModels
{
    /// <summary>
    /// A reply as the replies page shows it: a block with the author's h3 link, the message and
    /// the time.
    /// </summary>
    public class Reply
    {
        Control _Control;
        HtmlNode _Div;
        string _PageUrl;
        User _Author;

        internal Reply(Control control, Comment comment, HtmlNode div)
        {
            _Control = control;
            _Div = div;
            _PageUrl = comment.Url;
            Id = div.GetAttributeValue("id", null);
            Url = comment.Url + "&reply_comment_id=" + Id;
        }

        internal string Id { get; private set; }
        public string Url { get; private set; }

        public async Task<User> GetAuthorAsync()
        {
            if (_Author == null)
            {
                _Author = Comment.ReadAuthor(_Control, _Div, _PageUrl);
            }
            return _Author;
        }
    }
}
