using System;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Utilities.GoogleSheet
{
    /// <summary>
    /// The first sheet of one spreadsheet through the Sheets REST API v4. Its base URL is the
    /// appSettings key GoogleSheetsApiUrl.
    /// </summary>
    public class SpreadSheet
    {
        OAuthInfo _Auth;
        string _Id;

        static string ApiUrl { get { return ConfigurationManager.AppSettings["GoogleSheetsApiUrl"] ?? "https://sheets.googleapis.com"; } }

        /// <summary>
        /// The id stands after /spreadsheets/d/, e.g. ".../spreadsheets/d/abc123/edit#gid=0" gives
        /// "abc123". Any other text is taken as the id itself.
        /// </summary>
        public static string GetIdFromUrl(string url)
        {
            const string marker = "/spreadsheets/d/";
            var idx = url.IndexOf(marker);
            if (idx < 0) return url;
            return url.Substring(idx + marker.Length).Split('/', '?', '#')[0];
        }

        public void Open(OAuthInfo auth, string id, bool writeable = false)
        {
            _Auth = auth;
            _Id = id;
        }

        /// <summary>
        /// Rows as the API gives them: trailing empty cells and rows are left out, so an empty
        /// range gives no rows.
        /// </summary>
        public T[][] ReadRange<T>(string a1Range)
        {
            var values = Send(HttpMethod.Get, a1Range, null)["values"] as JArray ?? new JArray();
            return values.Select(row => row.Select(cell => (T)Convert.ChangeType((string)cell, typeof(T))).ToArray()).ToArray();
        }

        public void AppendRange(string a1Range, string[][] rows)
        {
            Send(HttpMethod.Post, a1Range + ":append", rows);
        }

        public void UpdateRange(string a1Range, string[][] rows)
        {
            Send(HttpMethod.Put, a1Range, rows);
        }

        JObject Send(HttpMethod method, string range, string[][] rows)
        {
            var url = ApiUrl + "/v4/spreadsheets/" + _Id + "/values/" + range + (rows == null ? "" : "?valueInputOption=RAW");
            using (var http = new HttpClient())
            {
                var request = new HttpRequestMessage(method, url);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _Auth.AccessToken);
                if (rows != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(new { values = rows }), Encoding.UTF8, "application/json");
                var response = http.SendAsync(request).Result;
                var body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                    throw new Exception("google sheet " + _Id + " " + range + ": " + body);
                return JObject.Parse(body);
            }
        }
    }
}
