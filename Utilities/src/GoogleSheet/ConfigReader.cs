/*
 * Opens a spreadsheet with an access token from a client secret file, then lists the non-empty
 * values of its first column.
 */
using System.Linq;

namespace Utilities.GoogleSheet
{
    /// <summary>
    /// Reads a list kept in column A of a spreadsheet.
    /// </summary>
    public class ConfigReader
    {
        SpreadSheet _SpreadSheet = new SpreadSheet();

        public ConfigReader(string sheetUrl, string credentialFile, string appName)
        {
            var auth = new OAuthInfo(appName);
            auth.Load(credentialFile);
            _SpreadSheet.Open(auth, SpreadSheet.GetIdFromUrl(sheetUrl));
        }

        public string[] ReadAll()
        {
            var rows = _SpreadSheet.ReadRange<string>("A:A");
            // Rows with a missing or empty first cell are skipped, and the order of the remaining
            // rows is kept.
            return rows.Where(r => r.Length > 0 && !string.IsNullOrEmpty(r[0])).Select(r => r[0]).ToArray();
        }
    }
}
