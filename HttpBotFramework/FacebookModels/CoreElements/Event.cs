using HtmlAgilityPack;
using System.Threading.Tasks;
using HttpBotFramework.Utilities;

namespace HttpBotFramework.FacebookModels.CoreElements
{
    /// <summary>
    /// An event, read from its page in the basic layout.
    /// </summary>
    public class Event
    {
        HtmlDocument _Document;

        internal Event(string url, HtmlDocument document)
        {
            Id = UrlHelper.GetIdOfEvent(url);
            _Document = document;
        }

        public string Id { get; private set; }

        public async Task<string> GetNameAsync()
        {
            return Control.Title(_Document);
        }
    }
}
