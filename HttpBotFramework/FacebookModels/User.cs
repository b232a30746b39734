using HtmlAgilityPack;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FacebookUrlHelper = Utilities.Facebook.UrlHelper;

namespace HttpBotFramework.FacebookModels
{
    /// <summary>
    /// A profile. Its name is often known from the link that led to it; the rest is read from the
    /// profile's page in the basic layout.
    /// </summary>
    public class User
    {
        Control _Control;
        HtmlDocument _Document;
        string _Id;
        string _Name;
        string _NumericId;

        internal User(Control control, string url, string name, string id = null)
        {
            _Control = control;
            Url = url;
            _Name = name;
            _Id = id;
        }

        public string Url { get; private set; }

        async Task<HtmlDocument> GetDocumentAsync()
        {
            if (_Document == null)
            {
                _Document = await _Control.GetDocumentAsync(Control.OnHost(Url, Control.BasicHost));
            }
            return _Document;
        }

        /// <summary>
        /// The id in the profile URL: its id= value for profile.php, otherwise the user name.
        /// </summary>
        public async Task<string> GetIdAsync()
        {
            if (_Id == null)
            {
                _Id = FacebookUrlHelper.GetIdOfUserFromProfileUrl(Url);
            }
            return _Id;
        }

        public async Task<string> GetNameAsync()
        {
            if (_Name == null)
            {
                _Name = Control.Title(await GetDocumentAsync());
            }
            return _Name;
        }

        /// <summary>
        /// Read from the profile's "More" link, "/mbasic/more/?owner_id={numeric id}".
        /// </summary>
        public async Task<string> GetNumericIdAsync()
        {
            if (_NumericId == null)
            {
                var href = (await GetDocumentAsync()).DocumentNode.SelectSingleNode("//a[contains(@href, 'owner_id=')]")?.GetAttributeValue("href", null);
                var match = href == null ? null : Regex.Match(href, "owner_id=([0-9]+)");
                _NumericId = match != null && match.Success ? match.Groups[1].Value : null;
            }
            return _NumericId;
        }
    }
}
