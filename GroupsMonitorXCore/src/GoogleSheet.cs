/*
 * Keeps a spreadsheet of matched posts in which column E holds each post's URL, and uses that
 * column so a post is recorded only once. Open must run first. The first call to IsPostProcessed
 * or FlushWriteCache then scans the sheet once for every recorded URL and the first empty row, and
 * later writes keep both up to date without rereading. Matches are queued with AppendToWriteCache
 * and written in one append by FlushWriteCache.
 */
using HttpBotFramework.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities.GoogleSheet;

namespace GroupsMonitorXCore
{
    class GoogleSheet
    {
        protected SpreadSheet _spreadsheet;

        /// <summary>
        /// Number of rows read per request while scanning the sheet.
        /// </summary>
        private const int BatchNumberOfRows = 5000;

        public GoogleSheet(string appName, string googleSpreadsheetId, string clientSecretFileName, bool withDetailFields = true)
        {
            AppName = appName;
            SpreadsheetId = googleSpreadsheetId;
            ClientSecretFileName = clientSecretFileName;
        }

        public string AppName { get; private set; }
        public string ClientSecretFileName { get; private set; }
        public string SpreadsheetId { get; private set; }

        public void Open()
        {
            var credential = new OAuthInfo(AppName);
            credential.Load(ClientSecretFileName);

            var spreadsheet = new SpreadSheet();

            spreadsheet.Open(credential, SpreadsheetId, writeable: true);

            _spreadsheet = spreadsheet;
        }

        public bool IsPostProcessed(string postUrl)
        {
            // Called only for its side effect: the first call fills _IncludedUrls from the sheet.
            GetRowNumberOfTheFirstEmptyRow();

            return _IncludedUrls.Contains(postUrl);
        }

        /// <summary>
        /// Null until the sheet has been scanned; afterwards holds the 1-based number of the next
        /// row to write.
        /// </summary>
        private int? _GetRowNumberOfTheFirstEmptyRow = null;
        HashSet<string> _IncludedUrls = new HashSet<string>();

        private int GetRowNumberOfTheFirstEmptyRow()
        {
            if (!_GetRowNumberOfTheFirstEmptyRow.HasValue)
            {
                _IncludedUrls.Clear();

                // rowIndex is the first row of the current batch and rowNumber counts rows seen.
                // For example, 12000 filled rows are read in batches starting at rows 1, 5001 and
                // 10001; the last batch returns 2000 rows, the loop stops, and the result is
                // 12001.
                var rowIndex = 1;
                var rowNumber = 1;

                while (true)
                {
                    var rows = _spreadsheet.ReadRange<string>($"A{rowIndex}:F{rowIndex + BatchNumberOfRows - 1}");

                    if (rows.Length == 0)
                    {
                        break;
                    }

                    foreach (var row in rows)
                    {
                        if (row.Length == 0) { break; }

                        if (row.Length >= 5)
                        {
                            var url = row[4];

                            if (!_IncludedUrls.Contains(url))
                            {
                                _IncludedUrls.Add(url);
                            }
                        }

                        rowNumber++;
                    }

                    if (rows.Length < BatchNumberOfRows) { break; }

                    rowIndex += BatchNumberOfRows;
                }

                _GetRowNumberOfTheFirstEmptyRow = rowNumber;
            }

            return _GetRowNumberOfTheFirstEmptyRow.Value;
        }

        private List<string[]> _WriteCache = new List<string[]>();

        public void AppendToWriteCache(DateTime? dateOfPost, string word, string author, string content, string url, string email)
        {
            _WriteCache.Add(
                new string[]
                {
                    dateOfPost==null?"Unknown":dateOfPost.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                    word,
                    author,
                    content,
                    url
                });
        }

        public void FlushWriteCache()
        {
            if (_WriteCache.Count > 0)
            {
                var rowNumber = GetRowNumberOfTheFirstEmptyRow();

                // Walking backwards lets RemoveAt run without skipping entries. A URL already in
                // the sheet is dropped, and when a URL repeats in the queue only its last entry is
                // kept.
                for (int i = _WriteCache.Count - 1; i >= 0; i--)
                {
                    var url = _WriteCache[i][4];

                    if (_IncludedUrls.Contains(url))
                    {
                        _WriteCache.RemoveAt(i);
                    }
                    else
                    {
                        _IncludedUrls.Add(url);
                    }
                }

                if (_WriteCache.Count > 0)
                {
                    // Example: three queued rows with the first empty row at 12001 go to
                    // A12001:E12003, and the next write starts at 12004. A failed append leaves
                    // the rows and their URLs unrecorded, for the next flush.
                    try
                    {
                        _spreadsheet.AppendRange($"A{rowNumber}:E{rowNumber + _WriteCache.Count - 1}", _WriteCache.ToArray());
                    }
                    catch
                    {
                        _IncludedUrls.ExceptWith(_WriteCache.Select(row => row[4]));
                        throw;
                    }

                    _GetRowNumberOfTheFirstEmptyRow = rowNumber + _WriteCache.Count;

                    _WriteCache.Clear();
                }
            }
        }
    }
}
