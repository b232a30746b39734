using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Utilities.GoogleSheet;

namespace Tests
{
    /// <summary>
    /// The stand-ins that tests/run.sh starts: Facebook's state is replaced and read over HTTP, and
    /// each test gets a spreadsheet of its own.
    /// </summary>
    public static class StandIns
    {
        static readonly HttpClient _Http = new HttpClient();

        public static void LoadFacebook(object state)
        {
            var content = new StringContent(JObject.FromObject(state).ToString(), Encoding.UTF8, "application/json");
            _Http.PostAsync("http://127.0.0.1:8080/_stub/load", content).Result.EnsureSuccessStatusCode();
        }

        public static JObject FacebookState()
        {
            return JObject.Parse(_Http.GetStringAsync("http://127.0.0.1:8080/_stub/state").Result);
        }

        /// <summary>
        /// A new spreadsheet, with the given rows written through the client as the programs do.
        /// Returns its URL.
        /// </summary>
        public static string NewSheet(params string[][] rows)
        {
            var id = "t" + Guid.NewGuid().ToString("N");
            if (rows.Length > 0) OpenSheet(id).AppendRange("A1:Z" + rows.Length, rows);
            return "https://docs.google.com/spreadsheets/d/" + id + "/edit";
        }

        public static SpreadSheet OpenSheet(string idOrUrl)
        {
            var auth = new OAuthInfo("Tests");
            auth.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientSecret.json"));
            var sheet = new SpreadSheet();
            sheet.Open(auth, SpreadSheet.GetIdFromUrl(idOrUrl));
            return sheet;
        }
    }
}
