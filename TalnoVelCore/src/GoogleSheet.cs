/*
 * Keeps an in-memory copy of the first sheet's request rows and appends new requests below them.
 * Open connects the spreadsheet and must come first; the first ReadAll or Append then reads all
 * rows in 5000-row blocks into a cache keyed by user id, or user name when the id is null, and
 * group name, and records the next free row. Append skips requests that EqualsTo a cached one for
 * the same user and group, writes the rest from _NextRowNumber, and adds them to the cache so
 * later calls see them without rereading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities.GoogleSheet;
using static TalnoVelCore.Request;

namespace TalnoVelCore {
    public class GoogleSheet {
        SpreadSheet _spreadsheet = null;
        /// <summary>
        /// When true, rows hold user id and appearance count columns and, on write, the trailing
        /// detail and extra-field columns; the column layout on read and write depends on it.
        /// </summary>
        bool _WithDetailFields = true;
        /// <summary>
        /// User key, then group name, then the requests for that pair; null until the first
        /// ReadAll.
        /// </summary>
        Dictionary<string, Dictionary<string, List<Request>>> _Cache = null;
        /// <summary>
        /// Header names from R1 rightward up to the first blank cell; each names one extra column
        /// filled from Request.OtherFields.
        /// </summary>
        string[] _AdditionalFields = null;
        /// <summary>
        /// The row below the last row read or written; the next append starts there.
        /// </summary>
        int _NextRowNumber = 2;

        public GoogleSheet(string appName, string googleSpreadsheetId, string clientSecretFileName, bool withDetailFields = true) {
            AppName = appName;
            SpreadsheetId = googleSpreadsheetId;
            ClientSecretFileName = clientSecretFileName;
            _WithDetailFields = withDetailFields;
        }
        public string AppName {
            get; private set;
        }
        public string ClientSecretFileName {
            get; private set;
        }
        public string SpreadsheetId {
            get; private set;
        }

        /// <summary>
        /// Loads OAuth credentials for AppName from the client secret file and opens the
        /// spreadsheet; ReadAll and Append need this first, as _spreadsheet is null before.
        /// </summary>
        public void Open() {
            var auth = new OAuthInfo(AppName);
            auth.Load(ClientSecretFileName);
            var spreadsheet = new SpreadSheet();
            spreadsheet.Open(auth, SpreadsheetId);
            _spreadsheet = spreadsheet;
        }
        void AddToCache(Request request) {
            AddToCache(new Request[] { request });
        }
        /// <summary>
        /// Files each request under UserId, or UserName when UserId is null, then under GroupName,
        /// creating inner levels as needed; duplicates are kept.
        /// </summary>
        void AddToCache(Request[] requests) {
            foreach (var r in requests) {
                Dictionary<string, List<Request>> requestsByGroup;
                if (_Cache.ContainsKey(r.UserId ?? r.UserName)) {
                    requestsByGroup = _Cache[r.UserId ?? r.UserName];
                } else {
                    requestsByGroup = new Dictionary<string, List<Request>>();
                    _Cache.Add(r.UserId ?? r.UserName, requestsByGroup);
                }

                List<Request> list;
                if (requestsByGroup.ContainsKey(r.GroupName)) {
                    list = requestsByGroup[r.GroupName];
                } else {
                    list = new List<Request>();
                    requestsByGroup.Add(r.GroupName, list);
                }
                list.Add(r);
            }
        }
        /// <summary>
        /// Returns an empty array, never null, when the user or group is unknown.
        /// </summary>
        Request[] FindFromCache(string userId, string groupName = "") {
            if (!_Cache.ContainsKey(userId) || !_Cache[userId].ContainsKey(groupName)) {
                return new Request[0];
            }

            return _Cache[userId][groupName].ToArray();
        }
        /// <summary>
        /// Sums rows over all groups of one user: two rows in one group and one in another give 3,
        /// so Append numbers that user's next row 4.
        /// </summary>
        int CountUser(string userId) {
            if (!_Cache.ContainsKey(userId)) {
                return 0;
            }
            return _Cache[userId].Values.Sum(list => list.Count);
        }

        /// <summary>
        /// Read all request from 1st sheet
        /// </summary>
        /// <returns></returns>
        public Request[] ReadAll() {
            // Reads the sheet only on the first call; later calls rebuild the list from the cache,
            // which includes rows added by Append, ordered by cache keys rather than sheet rows.
            if (_Cache == null) {
                var rs = ReadCore();
                _Cache = new Dictionary<string, Dictionary<string, List<Request>>>();
                AddToCache(rs);
            }

            var ret = new List<Request>();
            foreach (var requestsByGroup in _Cache.Values) {
                foreach (var list in requestsByGroup.Values) {
                    ret.AddRange(list.ToArray());
                }
            }
            return ret.ToArray();
        }
        void ReadAdditionalFields() {
            var ret = new List<string>();
            // Extra field headers start at column R, the column Append reaches after the five
            // detail cells when the space for three Q&A pairs is used.
            var fields = _spreadsheet.ReadRange<string>("R1:ZZ1")?.FirstOrDefault();
            if (fields != null) {
                foreach (var s in fields) {
                    if (string.IsNullOrEmpty(s)) {
                        break;
                    }
                    ret.Add(s);
                }
            }
            _AdditionalFields = ret.ToArray();
        }
        Request[] ReadCore() {
            ReadAdditionalFields();

            // load by 5000 rows at 1 time
            List<Request> ret = new List<Request>();
            // Each block sets _NextRowNumber to the row after its last returned row; a block that
            // came back short leaves it below i + 5000 and ends the loop. With data in rows 2 to
            // 7001, the first block ends at 5002, equal to its limit, so reading goes on, and the
            // second ends at 7002, below 10002.
            for(int i = 2; ; i += 5000) {
                var rowsOfRequest = ReadByRowNumber(i, 5000);
                ret.AddRange(rowsOfRequest);
                if(_NextRowNumber < i + 5000) {
                    break;
                }
            }
            return ret.ToArray();
        }
        Request[] ReadByRowNumber(int startRowNumber, int rowCount) {
            List<Request> ret = new List<Request>();
            // Reads columns A to L only, twelve cells: with detail fields that is six fixed cells
            // and three Q&A pairs.
            var data = _spreadsheet.ReadRange<string>("A" + startRowNumber + ":L" + (startRowNumber + rowCount - 1));
            if (data != null) {
                var rowNumber = startRowNumber;
                foreach (var d in data) {
                    if (rowNumber > 1) { // 1st row is header
                        // Rows with fewer than three cells are skipped but still counted, so row
                        // numbers stay aligned with the sheet.
                        if (d.Length < 3) { rowNumber++; continue; }
                        try {
                            var i = 0;

                            // 1. Scrape Time UTC
                            var scrapeTimeText = d[i++];
                            DateTime scrapeTimeUTC;
                            if (string.IsNullOrEmpty(scrapeTimeText)) {
                                // An empty time cell becomes DateTime.MinValue.
                                scrapeTimeUTC = DateTime.MinValue;
                            } else {
                                // Append writes the local time.
                                scrapeTimeUTC = DateTime.ParseExact(scrapeTimeText, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal | System.Globalization.DateTimeStyles.AdjustToUniversal);
                            }

                            // 2. Group Name
                            var groupName = d[i++];

                            // 3. UserId (optional)
                            string userId;
                            if (_WithDetailFields) {
                                userId = d[i++];
                                // An empty id cell becomes null, so AddToCache keys that row by
                                // user name.
                                if (userId.Length == 0) userId = null;
                            } else {
                                userId = "";
                            }

                            // 4. UserName
                            var userName = d[i++];

                            // 5. Profile URL
                            var userProfileUrl = i < d.Length ? d[i++] : "";

                            // 6. Count of User Appearance (optional)
                            int countOfUserAppearance;
                            if (_WithDetailFields) {
                                var countOfUserAppearanceText = i < d.Length ? d[i++] : "";
                                countOfUserAppearance = countOfUserAppearanceText == "" ? 0 : int.Parse(countOfUserAppearanceText);
                            } else {
                                countOfUserAppearance = 0;
                            }

                            // 7. Q&A
                            var qa = new List<QuestionAndAnswer>();
                            // Pairs are read until the row ends or a question cell is empty; a
                            // final question with no answer cell gets an empty answer.
                            while (i < d.Length) {
                                var q = d[i++];
                                var a = i < d.Length ? d[i++] : "";
                                if (string.IsNullOrEmpty(q)) {
                                    break;
                                }
                                qa.Add(new QuestionAndAnswer() {
                                    Question = q,
                                    Answer = a
                                });
                            }
                            ret.Add(new Request() {
                                ScrapeTimeUTC = scrapeTimeUTC,
                                RowNumberInSpreadSheet = rowNumber,
                                GroupName = groupName,
                                UserId = userId,
                                UserName = userName,
                                UserProfileUrl = userProfileUrl,
                                QuestionAndAnswers = qa.ToArray(),
                                CountOfUserAppearanceInSpreadsheet = countOfUserAppearance
                            });
                        } catch {
                            // A bad date or non-numeric count propagates out of ReadAll and aborts
                            // the whole read.
                            throw;// just for debug
                        }
                    }
                    rowNumber++;
                }
                // Only set when data came back; a null read leaves the previous value.
                _NextRowNumber = rowNumber;
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Counts distinct user and group pairs in the cache, not rows; needs a prior ReadAll, as
        /// the cache is null until then.
        /// </summary>
        public int Count {
            get {
                int ret = 0;
                foreach (var requestsByGroup in _Cache.Values) {
                    ret += requestsByGroup.Values.Count;
                }
                return ret;
            }
        }
        public void Append(Request[] requests) {
            // Loads the cache on first use so the duplicate check and appearance counts see every
            // existing row.
            ReadAll(); 

            int added = 0;
            var data = new List<string[]>();
            int newRowNumber = _NextRowNumber;
            foreach (var request in requests) {
                // check if the requests are not already saved previously
                var find = FindFromCache(request.UserId ?? request.UserName, request.GroupName);
                if (find != null && Array.Exists(find, r => r.EqualsTo(request))) {
                    continue;
                }

                // The appearance count includes this request, and AddToCache below makes a second
                // request of the same user in this batch get the next number.
                request.CountOfUserAppearanceInSpreadsheet = CountUser(request.UserId ?? request.UserName) + 1;
                request.RowNumberInSpreadSheet = newRowNumber + added;

                int i = 0;
                // 26 cells cover columns A to Z.
                data.Add(new string[26]);
                data[added][i++] = request.ScrapeTimeUTC.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                data[added][i++] = request.GroupName;
                if (_WithDetailFields) {
                    data[added][i++] = request.UserId ?? "";
                }
                data[added][i++] = request.UserName;
                data[added][i++] = request.UserProfileUrl;
                if (_WithDetailFields) {
                    data[added][i++] = request.CountOfUserAppearanceInSpreadsheet.ToString();
                }
                int pairCount = 0;
                foreach (var a in request.QuestionAndAnswers) {
                    data[added][i++] = a.Question;
                    data[added][i++] = a.Answer;
                    pairCount++;
                }
                // Pads to three Q&A pairs so the detail cells start in the same column: with
                // detail fields and one pair, i goes from 6 to 8, then to 12 (column M), and after
                // the five detail cells reaches 17, column R, where the extra field headers begin.
                if (pairCount < 3) {
                    i += (3 - pairCount) * 2;
                }
                if (_WithDetailFields) {
                    data[added][i++] = request.TimeUTC.HasValue ? request.TimeUTC.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "";
                    data[added][i++] = request.FriendCount.HasValue ? request.FriendCount.Value.ToString() : "";
                    data[added][i++] = request.FriendInGroupCount.HasValue ? request.FriendInGroupCount.Value.ToString() : "";
                    data[added][i++] = request.GroupInCommonCount.HasValue ? request.GroupInCommonCount.Value.ToString() : "";
                    data[added][i++] = request.OtherGroupCount.HasValue ? request.OtherGroupCount.Value.ToString() : "";
                    
                    // For each extra header, the first OtherFields entry starting with it fills
                    // the cell with the rest of its text trimmed: header 'Lives in' and entry
                    // 'Lives in Paris' give 'Paris'; with no match the cell stays blank. Stops at
                    // column Z.
                    foreach(var f in _AdditionalFields) {
                        if (i == data[added].Length) break;
                        data[added][i] = "";
                        foreach (var o in request.OtherFields) {
                            // N.B. sometime data can have trailing spaces in extra fields of spreadsheet
                            if(o.StartsWith(f)) {
                                data[added][i] = o.Substring(f.Length).Trim();
                                break;
                            }
                        }
                        i++;
                    }

                    // inviter, it has to be last cell
                    data[added][i = i - 1] = request.Inviter != request.UserName ? request.Inviter : string.Empty;
                }

                added++;

                AddToCache(request);
            }
            // Nothing is sent when every request was a duplicate; otherwise _NextRowNumber moves
            // past the new rows so the next Append starts below them.
            if (added > 0) {
                // With 10 rows below the header and 3 rows added, the range is A12:Z14.
                _spreadsheet.AppendRange("A" + newRowNumber + ":Z" + (newRowNumber + added - 1), data.ToArray());
                _NextRowNumber = newRowNumber + added;
            }
        }
    }
}
