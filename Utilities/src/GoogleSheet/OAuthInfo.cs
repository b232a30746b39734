using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace Utilities.GoogleSheet
{
    /// <summary>
    /// The access token of one client, taken from the token_uri of its client secret file (a
    /// JSON file holding client_id, client_secret and token_uri, at the top or under "installed"
    /// or "web").
    /// </summary>
    public class OAuthInfo
    {
        public OAuthInfo(string appName)
        {
            AppName = appName;
        }

        public string AppName { get; private set; }
        public string AccessToken { get; private set; }

        public void Load(string secretFile)
        {
            var json = JObject.Parse(File.ReadAllText(secretFile));
            var client = (json["installed"] ?? json["web"] ?? json) as JObject;
            var form = new Dictionary<string, string>
            {
                { "grant_type", "client_credentials" },
                { "client_id", (string)client["client_id"] },
                { "client_secret", (string)client["client_secret"] }
            };
            using (var http = new HttpClient())
            {
                var response = http.PostAsync((string)client["token_uri"], new FormUrlEncodedContent(form)).Result;
                var body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                    throw new System.Exception("cant get access token for " + AppName + ": " + body);
                AccessToken = (string)JObject.Parse(body)["access_token"];
            }
        }
    }
}
