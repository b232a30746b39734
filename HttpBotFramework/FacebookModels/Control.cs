using HtmlAgilityPack;
using HttpBotFramework.FacebookModels.CoreElements;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace HttpBotFramework.FacebookModels
{
    /// <summary>
    /// A Facebook session over HTTP, logged in or anonymous, kept in its cookies. Pages are read in
    /// the basic layout (mbasic.facebook.com), except the member requests of a group, which only
    /// the www layout has. Requests go to the address in the appSettings key FacebookUrl with the
    /// Host header of the facebook host asked for, so a local stand-in can answer them.
    /// </summary>
    public class Control : IDisposable
    {
        internal const string BasicHost = "mbasic.facebook.com";
        internal const string WWWHost = "www.facebook.com";

        HttpClient _Http;

        /// <summary>
        /// Null cookies make an anonymous session.
        /// </summary>
        public Control(CookieContainer cookies)
        {
            Cookies = cookies ?? new CookieContainer();
            _Http = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });
        }

        /// <summary>
        /// Kept on the domain .facebook.com, so every facebook host gets the same session.
        /// </summary>
        public CookieContainer Cookies { get; private set; }

        static string FacebookUrl { get { return ConfigurationManager.AppSettings["FacebookUrl"] ?? "https://www.facebook.com"; } }

        /// <summary>
        /// Fills in and posts the login form. A refused login leaves no c_user cookie and throws.
        /// </summary>
        public static async Task<Control> LoginAsync(string email, string password)
        {
            var control = new Control(null);
            try
            {
                var url = "https://" + WWWHost + "/";
                var page = await control.GetDocumentAsync(url);
                var form = page.DocumentNode.SelectSingleNode("//form[.//input[@name='email']]");
                if (form == null) throw new Exception("cant find the login form");

                var fields = HiddenFields(form);
                fields.Add(new KeyValuePair<string, string>("email", email));
                fields.Add(new KeyValuePair<string, string>("pass", password));
                await control.PostFormAsync(Href(form, "action", url), fields);

                if (control.Cookies.GetCookies(new Uri(url))["c_user"] == null)
                {
                    throw new Exception("Facebook refused the login of " + email);
                }
                return control;
            }
            catch
            {
                control.Dispose();
                throw;
            }
        }

        public async Task<Group> OpenGroupAsync(string url)
        {
            var group = new Group(this, url);
            await group.LoadAsync();
            return group;
        }

        public async Task<Post> OpenPostAsync(string url)
        {
            var post = new Post(this, url);
            await post.LoadAsync();
            return post;
        }

        public async Task<Event> OpenEventAsync(string url)
        {
            return new Event(url, await GetDocumentAsync(OnHost(url, BasicHost)));
        }

        public void Dispose()
        {
            _Http.Dispose();
        }

        internal async Task<HtmlDocument> GetDocumentAsync(string url)
        {
            return Parse(await SendAsync(url, null));
        }

        internal async Task<HtmlDocument> PostFormAsync(string url, IEnumerable<KeyValuePair<string, string>> fields)
        {
            return Parse(await SendAsync(url, fields));
        }

        internal Task<string> GetStringAsync(string url)
        {
            return SendAsync(url, null);
        }

        internal Task<string> PostAsync(string url)
        {
            return SendAsync(url, new KeyValuePair<string, string>[0]);
        }

        /// <summary>
        /// Sends a GET, or a form POST when fields is not null, and follows redirects with GET.
        /// Cookies set on the way are kept; a status that is not a success throws.
        /// </summary>
        async Task<string> SendAsync(string url, IEnumerable<KeyValuePair<string, string>> fields)
        {
            var uri = new Uri(url);
            for (int redirects = 0; redirects < 10; redirects++)
            {
                var request = new HttpRequestMessage(fields == null ? HttpMethod.Get : HttpMethod.Post, GetAddress(uri));
                request.Headers.Host = uri.Host;
                var cookie = Cookies.GetCookieHeader(new Uri("https://" + uri.Host + "/"));
                if (cookie.Length > 0)
                {
                    request.Headers.Add("Cookie", cookie);
                }
                if (fields != null)
                {
                    request.Content = new FormUrlEncodedContent(fields);
                }

                using (var response = await _Http.SendAsync(request))
                {
                    IEnumerable<string> setCookies;
                    if (response.Headers.TryGetValues("Set-Cookie", out setCookies))
                    {
                        KeepCookies(uri, setCookies);
                    }

                    var status = (int)response.StatusCode;
                    if (status >= 300 && status < 400 && response.Headers.Location != null)
                    {
                        uri = new Uri(uri, response.Headers.Location);
                        fields = null;
                        continue;
                    }

                    var body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"{status} {response.ReasonPhrase} from {uri}");
                    }
                    return body;
                }
            }
            throw new Exception("too many redirects from " + url);
        }

        /// <summary>
        /// Where a request for the given facebook URL is sent: Facebook itself when the setting
        /// names a facebook host, otherwise the same path on the configured address.
        /// </summary>
        static Uri GetAddress(Uri uri)
        {
            var server = new Uri(FacebookUrl);
            if (server.Host.EndsWith("facebook.com"))
            {
                return uri;
            }
            return new Uri(server, uri.PathAndQuery);
        }

        void KeepCookies(Uri uri, IEnumerable<string> setCookies)
        {
            var host = new Uri("https://" + uri.Host + "/");
            var received = new CookieContainer();
            foreach (var setCookie in setCookies)
            {
                received.SetCookies(host, setCookie);
            }
            foreach (Cookie c in received.GetCookies(host))
            {
                Cookies.Add(new Cookie(c.Name, c.Value, "/", ".facebook.com") { Expires = c.Expires, HttpOnly = c.HttpOnly });
            }
        }

        static HtmlDocument Parse(string html)
        {
            var document = new HtmlDocument();
            document.LoadHtml(html);
            return document;
        }

        internal static List<KeyValuePair<string, string>> HiddenFields(HtmlNode form)
        {
            return (form.SelectNodes(".//input[@type='hidden']") ?? Enumerable.Empty<HtmlNode>())
                .Select(i => new KeyValuePair<string, string>(i.GetAttributeValue("name", ""), HtmlEntity.DeEntitize(i.GetAttributeValue("value", ""))))
                .ToList();
        }

        /// <summary>
        /// The URL in the attribute made absolute against the URL of its page; null when the
        /// node or the attribute is missing.
        /// </summary>
        internal static string Href(HtmlNode node, string attribute, string pageUrl)
        {
            var value = node?.GetAttributeValue(attribute, null);
            if (value == null) return null;
            return new Uri(new Uri(pageUrl), HtmlEntity.DeEntitize(value)).ToString();
        }

        internal static string Text(HtmlNode node)
        {
            return node == null ? null : HtmlEntity.DeEntitize(node.InnerText).Trim();
        }

        /// <summary>
        /// The same URL on another facebook host, e.g. www to mbasic.
        /// </summary>
        internal static string OnHost(string url, string host)
        {
            var builder = new UriBuilder(url) { Scheme = "https", Host = host, Port = -1 };
            return builder.Uri.ToString();
        }

        /// <summary>
        /// Times of the basic layout, in UTC, e.g. "March 5, 2024 at 10:30 AM".
        /// </summary>
        internal static DateTime ParseTime(string text)
        {
            return DateTime.ParseExact(text, "MMMM d, yyyy 'at' h:mm tt", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// The page title, which holds the name of a group, profile or event.
        /// </summary>
        internal static string Title(HtmlDocument document)
        {
            return Text(document.DocumentNode.SelectSingleNode("//title"));
        }
    }
}
