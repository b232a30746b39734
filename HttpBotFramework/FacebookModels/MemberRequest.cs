using HtmlAgilityPack;
using HttpBotFramework.FacebookModels.CoreElements;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace HttpBotFramework.FacebookModels
{
    /// <summary>
    /// One pending request of the www requests page: an li[data-testid=user id] holding the name
    /// link (div._42ef/div/div[2]), the time (abbr.livetimestamp[data-utime]), lines about the
    /// person (div._z_4 li) and the answers (div._4wsr li). Approve and decline post the actions
    /// the page's buttons post.
    /// </summary>
    public class MemberRequest
    {
        // The lines as TalnoVel reads them: "1,234 Friends · 5 Friends in Group",
        // "3 Groups in Common · 12 Other Groups" and "12 Groups".
        static readonly Regex _FriendsLine = new Regex(@".*?([0-9,]+) Friend[s]*.+?([0-9,]+) Friend[s]* in Group.*");
        static readonly Regex _GroupsInCommonLine = new Regex(@".*?([0-9,]+) Group[s]* in Common.+?([0-9,]+) Other Group[s]*");
        static readonly Regex _GroupsLine = new Regex(@".*?([0-9,]+) Group[s]$");
        static readonly Regex _JoinedLine = new Regex(@"^Joined Facebook in (.+)$");

        Control _Control;
        string _GroupId;
        HtmlNode _Item;
        User _User;
        User _Inviter;
        bool _LinesRead;
        int? _FriendCount;
        int? _FriendsInGroupCount;
        int? _GroupsInCommonCount;
        int? _OpenGroupCount;
        List<TimelineContextItem> _TimelineContextItems;

        internal MemberRequest(Control control, string groupId, HtmlNode item)
        {
            _Control = control;
            _GroupId = groupId;
            _Item = item;
            UserId = item.GetAttributeValue("data-testid", null);
        }

        internal string UserId { get; private set; }

        string PageUrl { get { return $"https://{Control.WWWHost}/groups/{_GroupId}/requests"; } }

        public async Task<User> GetUserAsync()
        {
            if (_User == null)
            {
                var nameContainer = _Item.SelectSingleNode(".//div[contains(@class, '_42ef')]/div/div[2]");
                if (nameContainer == null) throw new Exception("cant find user name");
                _User = new User(_Control, Control.Href(nameContainer.SelectSingleNode(".//a"), "href", PageUrl), Control.Text(nameContainer), UserId);
            }
            return _User;
        }

        /// <summary>
        /// The person named in an "Invited by" line, or the requester when nobody invited them.
        /// </summary>
        public async Task<User> GetInviterAsync()
        {
            ReadLines();
            return _Inviter ?? await GetUserAsync();
        }

        public async Task<DateTime> GetRequestTimeUTCAsync()
        {
            var abbr = _Item.SelectSingleNode(".//abbr[contains(@class, 'livetimestamp')]");
            if (abbr == null) throw new Exception("cant find the time of the request of " + UserId);
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(abbr.GetAttributeValue("data-utime", "")));
        }

        public async Task<int?> GetFriendCountAsync()
        {
            ReadLines();
            return _FriendCount;
        }

        public async Task<IEnumerable<User>> GetFriendsInGroupAsync()
        {
            ReadLines();
            return Unnamed(_FriendsInGroupCount);
        }

        public async Task<IEnumerable<User>> GetGroupsInCommonAsync()
        {
            ReadLines();
            return Unnamed(_GroupsInCommonCount);
        }

        public async Task<IEnumerable<User>> GetOpenGroupsAsync()
        {
            ReadLines();
            return Unnamed(_OpenGroupCount);
        }

        public async Task<IEnumerable<QuestionAndAnswer>> GetQuestionAndAnswersAsync()
        {
            return (_Item.SelectNodes(".//div[contains(@class, '_4wsr')]//ul/li") ?? Enumerable.Empty<HtmlNode>())
                .Select(li => new QuestionAndAnswer { Question = Control.Text(li.SelectSingleNode("./div")) ?? "", Answer = Control.Text(li.SelectSingleNode("./text")) ?? "" })
                .ToArray();
        }

        /// <summary>
        /// The lines that are none of the counts and no "Invited by", e.g. "Lives in Paris".
        /// </summary>
        public async Task<IEnumerable<TimelineContextItem>> GetTimelineContextItemsAsync()
        {
            ReadLines();
            return _TimelineContextItems;
        }

        /// <summary>
        /// From a line such as "Joined Facebook in March 2015"; null when there is none.
        /// </summary>
        public async Task<DateTime?> GetJoinFacebookTimeAsync()
        {
            ReadLines();
            var match = _TimelineContextItems.Select(i => _JoinedLine.Match(i.Text)).FirstOrDefault(m => m.Success);
            if (match == null) return null;
            return DateTime.ParseExact(match.Groups[1].Value, "MMMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        public Task ApproveAsync()
        {
            return ActAsync("approve");
        }

        public Task DeclineAsync()
        {
            return ActAsync("decline");
        }

        /// <summary>
        /// A refused action answers ok=false with the message the page would show; it is thrown.
        /// </summary>
        async Task ActAsync(string verb)
        {
            var answer = JObject.Parse(await _Control.PostAsync(PageUrl + "/" + Uri.EscapeDataString(UserId) + "/" + verb));
            if (!(bool)answer["ok"])
            {
                throw new Exception($"cant {verb} {UserId}: {answer["message"]}");
            }
        }

        void ReadLines()
        {
            if (_LinesRead) return;

            _TimelineContextItems = new List<TimelineContextItem>();
            foreach (var li in _Item.SelectNodes(".//div[contains(@class, '_z_4')]//li") ?? Enumerable.Empty<HtmlNode>())
            {
                var text = Control.Text(li);
                var m1 = _FriendsLine.Match(text);
                var m2 = _GroupsInCommonLine.Match(text);
                var m3 = _GroupsLine.Match(text);
                var inviter = li.SelectSingleNode(".//a");
                if (text.StartsWith("Invited by") && inviter != null)
                {
                    _Inviter = new User(_Control, Control.Href(inviter, "href", PageUrl), Control.Text(inviter));
                }
                else if (m1.Success)
                {
                    _FriendCount = Count(m1.Groups[1]);
                    _FriendsInGroupCount = Count(m1.Groups[2]);
                }
                else if (m2.Success)
                {
                    _GroupsInCommonCount = Count(m2.Groups[1]);
                    _OpenGroupCount = Count(m2.Groups[2]);
                }
                else if (m3.Success)
                {
                    _OpenGroupCount = Count(m3.Groups[1]);
                }
                else if (text.Length > 0)
                {
                    _TimelineContextItems.Add(new TimelineContextItem { Text = text });
                }
            }
            _LinesRead = true;
        }

        static int Count(System.Text.RegularExpressions.Group number)
        {
            return int.Parse(number.Value.Replace(",", ""));
        }

        /// <summary>
        /// The page tells only how many there are, not who: the items stand for that many
        /// unnamed entries and are null.
        /// </summary>
        static IEnumerable<User> Unnamed(int? count)
        {
            return Enumerable.Repeat<User>(null, count ?? 0);
        }
    }
}
