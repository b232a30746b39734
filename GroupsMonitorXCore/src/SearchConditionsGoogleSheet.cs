/*
 * Reads columns A to C of the search spreadsheet, checks that the first row is a name/url/words
 * header, and turns every following row into a group search action whose third cell is parsed into
 * match conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GroupsMonitorXCore
{
    class SearchConditionsGoogleSheet : GoogleSheet
    {
        public SearchConditionsGoogleSheet(string appName, string googleSpreadsheetId, string clientSecretFileName, bool withDetailFields = true) : base(appName, googleSpreadsheetId, clientSecretFileName, withDetailFields)
        {
        }

        public IEnumerable<GroupSearchAction> LoadGroupsSearchActions()
        {
            var data = _spreadsheet.ReadRange<string>("A:C");
            ValidateHeaderRow(data[0]);
            // Select is lazy, so a malformed words cell throws only when the returned actions are
            // enumerated.
            return data.ToList().Skip(1).Select(row => new GroupSearchAction
            {
                Name = row[0],
                Url = row[1],
                MatchConditions = MatchConditionsSerializer.Deserialize(row[2]),
            });
        }

        private void ValidateHeaderRow(string[] headerRow)
        {
            // Each header cell only needs to contain its keyword case-insensitively, so "Group
            // name" passes, while a wrong column count or order throws.
            if (headerRow.Length != 3 || !headerRow[0].ToLower().Contains("name") || !headerRow[1].ToLower().Contains("url") || !headerRow[2].ToLower().Contains("words"))
            {
                throw new ArgumentException("Invalid search conditions spreadsheet provided");
            }
        }
    }
}
