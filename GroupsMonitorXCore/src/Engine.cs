/*
 * Checks each post against match conditions loaded from a spreadsheet, records matches as rows in
 * a results spreadsheet and e-mails the matched words through Gmail. BeforeRoundAsync must run
 * first: it opens both sheets and loads the search actions into Option, and ProcessPostAsync
 * depends on that. For each post, ProcessPostAsync calls ProcessPostWithConditionAsync once per
 * condition, and those calls fill two shared collections: words for the sheet row and words per
 * recipient. Rows are buffered in the sheet's write cache and flushed every two minutes, and
 * AfterRoundAsync flushes whatever is left.
 */
using HttpBotFramework.Engine;
using HttpBotFramework.FacebookModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Utilities;

namespace GroupsMonitorXCore
{
    public class Engine : CoreEngine<Configuration>
    {
        /// <summary>
        /// Results sheet, created again at the start of every round; it answers the
        /// already-processed lookups and buffers appended rows until they are flushed.
        /// </summary>
        private GoogleSheet _GoogleSheet;
        private SearchConditionsGoogleSheet _SearchConditionsGoogleSheet;
        private int _AppendGoogleSheetCacheCount;
        /// <summary>
        /// Start of the current two-minute flush window; it is reset at round start and after each
        /// timed flush.
        /// </summary>
        private DateTime _LastFlush = DateTime.UtcNow;


        protected override async Task BeforeRoundAsync()
        {
            string id = Utilities.GoogleSheet.SpreadSheet.GetIdFromUrl(Option.GoogleSheetUrl);
            _GoogleSheet = new GoogleSheet("SerialPoster", id, "ClientSecret.json", true);
            _GoogleSheet.Open();

            string searchConditionsGoogleSheetId = Utilities.GoogleSheet.SpreadSheet.GetIdFromUrl(Option.SearchConditionsGoogleSheetUrl);
            _SearchConditionsGoogleSheet = new SearchConditionsGoogleSheet("SerialPoster", searchConditionsGoogleSheetId, "ClientSecret.json", true);
            _SearchConditionsGoogleSheet.Open();
            // The conditions are reloaded every round, so edits to the conditions sheet take
            // effect at the next round.
            Option.GroupsSearchActions = _SearchConditionsGoogleSheet.LoadGroupsSearchActions();
            _AppendGoogleSheetCacheCount = 0;
            _LastFlush = DateTime.UtcNow;

            await base.BeforeRunThreadFuncAsync();
        }


        protected override Task AfterRoundAsync()
        {
            try
            {
                // Writes rows buffered since the last timed flush (there is no sheet when the
                // licence check ended the run); an exception is reported and the round still
                // finishes through the base call.
                _GoogleSheet?.FlushWriteCache();
            }
            catch (Exception ex)
            {
                OnError(ex.ToString());
            }

            return base.AfterRunThreadFuncAsync();
        }


        /// <summary>
        /// Returns true when the condition matched at least one word. Matched words go into the
        /// shared sheet set, and when SendEmail is set also into a per-recipient set keyed by the
        /// lowercased address, so "A@x" and "a@x" share one entry.
        /// </summary>
        private async Task<bool> ProcessPostWithConditionAsync(HttpBotFramework.FacebookModels.Control control, Post post, ConditionAndAction condition, HashSet<string> matchedWordsForSavingGoogleSheet, Dictionary<string, HashSet<string>> matchedWordsForSendingEmail)
        {
            string content = await post.GetContentAsync();
            string url_of_event_in_content = await post.GetUrlOfEventInContentAsync();
            string[] matchedWords = await condition.Condition.MatchAsync(control, content, url_of_event_in_content);
            // A null or empty result counts as no match and adds nothing to either collection.
            if (matchedWords == null || matchedWords.Length == 0)
            {
                return false;
            }
            foreach (string matchedWord in matchedWords)
            {
                if (!matchedWordsForSavingGoogleSheet.Contains(matchedWord))
                {
                    matchedWordsForSavingGoogleSheet.Add(matchedWord);
                }
            }

            if (condition.SendEmail)
            {
                if (!matchedWordsForSendingEmail.ContainsKey(condition.Email.ToLower()))
                {
                    matchedWordsForSendingEmail.Add(condition.Email.ToLower(), new HashSet<string>());
                }
                HashSet<string> resultForSendingEmail = matchedWordsForSendingEmail[condition.Email.ToLower()];

                // If the condition contains a word flagged AlwaysMatch, only that word's text is
                // added for the e-mail. For example, with matches ["sale","rent"] and an
                // AlwaysMatch word "alert", the recipient's set gains just "alert".
                MatchEntity alwaysMatchWord = condition.Condition.Entities.FirstOrDefault(matchEntity => matchEntity is Word && (matchEntity as Word).AlwaysMatch);

                if (alwaysMatchWord != null)
                {
                    resultForSendingEmail.Add((alwaysMatchWord as Word).Text);
                    return true;
                }

                foreach (string matchedWord in matchedWords)
                {
                    if (!resultForSendingEmail.Contains(matchedWord))
                    {
                        resultForSendingEmail.Add(matchedWord);
                    }
                }
            }

            return true;
        }

        protected override async Task<bool> ProcessPostAsync(HttpBotFramework.FacebookModels.Control control, HttpBotFramework.FacebookModels.Group parentGroup, Post post, GroupSearchAction groupSearchAction)
        {
            OnStatus("checking post content");
            string content = await post.GetContentAsync();
            // Posts containing the marker are excluded before the sheet lookup or any matching.
            if (content.Contains("#####"))
            {
                OnStatus("skip the post because ##### is found");
                return false;
            }

            // Duplicate detection uses the post URL against the results sheet.
            if (_GoogleSheet.IsPostProcessed(post.Url))
            {
                OnStatus("the post is already processed, skip");
                return false;
            }

            bool found = false;
            HashSet<string> matchedWordsForSavingGoogleSheet = new HashSet<string>();
            Dictionary<string, HashSet<string>> matchedWordsToSendingEmail = new Dictionary<string, HashSet<string>>();
            // Every condition is paired with the same recipient, Option.SendEmailToGmail, so all
            // e-mail words collect under one key.
            foreach (ConditionAndAction condition in groupSearchAction.MatchConditions.Select(matchCondition => new ConditionAndAction() { Condition = matchCondition, Email = Option.SendEmailToGmail }))
            {
                // The non-short-circuit |= makes every condition run even after an earlier match,
                // so all matched words are gathered.
                found |= await ProcessPostWithConditionAsync(control, post, condition, matchedWordsForSavingGoogleSheet, matchedWordsToSendingEmail);
            }

            if (!found)
            {
                OnStatus("Found nothing");
                return false;
            }

            OnStatus("saving to google sheet");
            
            User postAuthor = await post.GetAuthorAsync();

            // Only one word and one recipient go into the row. HashSet enumeration order isn't
            // guaranteed, so the word written is not necessarily the first one matched.
            _GoogleSheet.AppendToWriteCache(
                dateOfPost: await post.GetTimeUTCAsync(),
                word: matchedWordsForSavingGoogleSheet.Count > 0 ? matchedWordsForSavingGoogleSheet.ToArray()[0] : "",
                author: await postAuthor.GetNameAsync(),
                content: await post.GetContentAsync(),
                url: post.Url,
                email: matchedWordsToSendingEmail.Count > 0 ? matchedWordsToSendingEmail.Keys.ToArray()[0] : ""
                );

            _AppendGoogleSheetCacheCount++;
            // The flush is driven by time, not by count. For example, if the round starts at
            // 10:00, rows from 10:01 stay buffered, and a post at 10:02:30 flushes them all
            // together.
            if (DateTime.UtcNow >= _LastFlush + TimeSpan.FromMinutes(2))
            {
                _GoogleSheet.FlushWriteCache();
                _AppendGoogleSheetCacheCount = 0;
                _LastFlush = DateTime.UtcNow;
            }

            if (matchedWordsToSendingEmail.Count > 0)
            {
                foreach (string email in matchedWordsToSendingEmail.Keys)
                {
                    // Waits before each message so consecutive e-mails are spaced out.
                    await SleepForThrottlingRequestsAsync();
                    string[] matchedWords = matchedWordsToSendingEmail[email].ToArray();
                    await SendNotificationAsync(parentGroup, post, email, matchedWords);
                }
            }
            else
            {
                OnStatus("no notification is sent for this post");
            }

            return found;
        }

        private async Task SendNotificationAsync(HttpBotFramework.FacebookModels.Group group, Post post, string email, string[] matchedWords)
        {
            // Missing sender credentials skip only the e-mail; the row is already cached and
            // ProcessPostAsync still returns true.
            if (Option.SenderGmail == string.Empty || Option.SenderGmailPassword == string.Empty)
            {
                OnStatus("gmail credentials not provided, email will not be sent");
                return;
            }

            OnStatus("sending email to " + email);

            string authorName = (await (await post.GetAuthorAsync()).GetNameAsync());
            string authorUrl = (await post.GetAuthorAsync()).Url;
            // The post URL is converted with ConvertToWWW before it is put into the message body.
            string url = HttpBotFramework.Utilities.UrlHelper.ConvertToWWW(post.Url);
            string content = await post.GetContentAsync();
            DateTime time = await post.GetTimeUTCAsync();

            // The rethrow lets a send failure propagate out of ProcessPostAsync after the row has
            // already been cached, so any remaining recipients are not mailed.
            try
            {
                Gmail.Send(
                    sender_email: Option.SenderGmail,
                    sender_app_password: Option.SenderGmailPassword,
                    recipient_email: email,
                    subject: "GroupsMonitorX: found a post for words " + string.Join(", ", matchedWords),
                    body: string.Join("\n", new string[]
                    {
                        "Group Name:\n" + await group.GetNameAsync() + "\n",
                        "URL:\n" + url + "\n",
                        "Time:\n" + time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\n",
                        "Author:\n" + authorName + (string.IsNullOrEmpty(authorUrl) ? "" : " (" + authorUrl + ")") + "\n",
                        "Content:\n" + content
                    })
                    );
            }
            catch
            {
                throw;
            }
            OnStatus("sent to " + email);
        }
    }
}
