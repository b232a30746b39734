using Utilities.GoogleSheet;

namespace HttpBotFramework.Utilities
{
    /// <summary>
    /// The first sheet of a spreadsheet given by its URL, over Utilities.GoogleSheet.SpreadSheet.
    /// Open must run first.
    /// </summary>
    public class GoogleSpreadSheet
    {
        string _Url;
        bool _ReadOnly;
        string _AppName;
        string _ClientSecretFile;
        SpreadSheet _SpreadSheet;

        /// <summary>
        /// The sign-in keeps no credential files, so credentialFolder is not used.
        /// </summary>
        public GoogleSpreadSheet(string url, bool readOnly, string appName, string clientSecretFile, string credentialFolder)
        {
            _Url = url;
            _ReadOnly = readOnly;
            _AppName = appName;
            _ClientSecretFile = clientSecretFile;
        }

        public void Open()
        {
            var auth = new OAuthInfo(_AppName);
            auth.Load(_ClientSecretFile);
            _SpreadSheet = new SpreadSheet();
            _SpreadSheet.Open(auth, SpreadSheet.GetIdFromUrl(_Url), writeable: !_ReadOnly);
        }

        /// <summary>
        /// Rows as the API gives them; null for an empty range.
        /// </summary>
        public T[][] GetValues<T>(string range)
        {
            return _SpreadSheet.ReadRange<T>(range);
        }

        /// <summary>
        /// Overwrites the range with the rows.
        /// </summary>
        public void SetValues(string range, string[][] rows)
        {
            _SpreadSheet.UpdateRange(range, rows);
        }

        /// <summary>
        /// Appends the rows after the table the range finds.
        /// </summary>
        public void InsertValues(string range, string[][] rows)
        {
            _SpreadSheet.AppendRange(range, rows);
        }
    }
}
