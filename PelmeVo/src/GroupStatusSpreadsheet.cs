/*
 * Keeps one row of status per group in a Google spreadsheet, with name, URL and two counts in
 * columns A to D. The constructor opens the sheet and scans it once to map each group's id to its
 * row. Save then either overwrites that row or inserts a new one at the next free row, updating
 * the map and counter so later calls in the same run find it.
 */
using HttpBotFramework.Utilities;
using System.Collections.Generic;

namespace PelmeVo
{
    internal class GroupStatusSpreadsheet
    {
        GoogleSpreadSheet _Spreadsheet;
        /// <summary>
        /// Group id, as parsed from the column B URL, to its 1-based sheet row; row 1 is never read
        /// or written.
        /// </summary>
        Dictionary<string, int> _GroupIdToRowNumber;
        /// <summary>
        /// The row below the last row read or added, where the next new group goes.
        /// </summary>
        int _NextRowNumber = 2;

        public GroupStatusSpreadsheet(string url)
        {
            _Spreadsheet = new GoogleSpreadSheet(url, false, "SerialPoster", "ClientSecret.json", "google-credential");
            _Spreadsheet.Open();
            Initialize();
        }

        void Initialize()
        {
            _GroupIdToRowNumber = new Dictionary<string, int>();
            int startRowNumber = 2;

            while (true)
            {
                // Reads 1000 rows per call, e.g. the second pass asks for A1002:D2001.
                var data = _Spreadsheet.GetValues<string>($"A{startRowNumber}:D{startRowNumber + 1000 - 1}");

                if (data != null)
                {
                    int index = 0;

                    foreach (var row in data)
                    {
                        var offset = 0;
                        // Rows shorter than four cells get null for the missing ones.
                        var name = offset < row.Length ? row[offset++] : null;
                        var url = offset < row.Length ? row[offset++] : null;
                        var pendingPostCount = offset < row.Length ? row[offset++] : null;
                        var memberRequestCount = offset < row.Length ? row[offset++] : null;

                        // Rows without a URL are skipped but still counted, so index keeps
                        // matching the sheet row.
                        if (string.IsNullOrEmpty(url))
                        {
                            index++;
                            continue;
                        }

                        var groupId = UrlHelper.GetIdOfGroup(url);

                        // When a group appears twice, the first row wins, and later Save calls
                        // overwrite only that one.
                        if (!_GroupIdToRowNumber.ContainsKey(groupId))
                            _GroupIdToRowNumber.Add(groupId, startRowNumber + index);

                        index++;
                    }
                    _NextRowNumber = startRowNumber + index;
                }

                // A block shorter than 1000 rows is taken as the end of the data.
                if (data == null || data.Length < 1000)
                    break;

                startRowNumber += 1000;
            }
        }

        public void Save(string groupName, string groupUrl, string pendingPostCount, string memberRequestCount)
        {
            var groupId = UrlHelper.GetIdOfGroup(groupUrl);
            int? rowNumber = null;

            if (_GroupIdToRowNumber.ContainsKey(groupId))
                rowNumber = _GroupIdToRowNumber[groupId];

            var row = new string[][] {
                new string[] {
                    groupName,
                    groupUrl,
                    pendingPostCount,
                    memberRequestCount
                }
            };

            if (rowNumber.HasValue)
                _Spreadsheet.SetValues($"A{rowNumber.Value}:D{rowNumber.Value}", row);
            else
            {
                // Appends below the last row, e.g. with 5 rows below the header the new one goes to
                // row 7.
                rowNumber = _NextRowNumber++;
                _GroupIdToRowNumber.Add(groupId, rowNumber.Value);
                _Spreadsheet.InsertValues($"A{rowNumber.Value}:D{rowNumber.Value}", row);
            }
        }
    }
}
