/*
 * Drives each round of scanning: it opens the spreadsheet before the round, checks each post
 * against every configured condition, logs matching posts through a write cache and e-mails each
 * recipient the words found for them. ProcessPostAsync gathers a post's matches into two
 * collections through ProcessPostWithConditionAsync, then writes one row and sends the e-mails.
 * The sheet and the flush clock are shared by all posts and are set in BeforeRoundAsync, which
 * must run before any post is processed.
 */
using HttpBotFramework.Engine;
using HttpBotFramework.FacebookModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Utilities.GoogleSheet;

namespace SearchPostXCore
{
	public class Engine : CoreEngine<Configuration>
	{
		private GoogleSheet _GoogleSheet;
		private int _AppendGoogleSheetCacheCount = 0;
		private DateTime _LastFlush = DateTime.UtcNow;

		protected override async Task BeforeRoundAsync()
		{
			var spreadSheetId = SpreadSheet.GetIdFromUrl(Option.GoogleSheetUrl);
			_GoogleSheet = new GoogleSheet("SerialPoster", spreadSheetId, "ClientSecret.json", true);
			_GoogleSheet.Open();
			// Each round starts a fresh two-minute flush window.
			_AppendGoogleSheetCacheCount = 0;
			_LastFlush = DateTime.UtcNow;
			await base.BeforeRunThreadFuncAsync();
		}

		protected override Task AfterRoundAsync()
		{
			// Rows still cached are flushed when the round ends (there is no sheet when the licence
			// check ended the run), and an error here is reported so the round can finish.
			try
			{
				_GoogleSheet?.FlushWriteCache();
			}
			catch (Exception ex)
			{
				OnError(ex.ToString());
			}

			return base.AfterRunThreadFuncAsync();
		}

		private async Task<bool> ProcessPostWithConditionAsync(
			Control control, Post post, 
			ConditionAndAction condition, 
			HashSet<string> matchedWordsForSavingGoogleSheet, Dictionary<string, HashSet<string>> matchedWordsForSendingEmail)
		{
			var matchedWords = await condition.Condition.MatchAsync(control, await post.GetContentAsync(), await post.GetUrlOfEventInContentAsync());

			// sanity check
			if (matchedWords == null || matchedWords.Length == 0)
			{
				return false;
			}

			// save for google sheet
			foreach (var w in matchedWords)
			{
				if (matchedWordsForSavingGoogleSheet.Contains(w) == false)
				{
					matchedWordsForSavingGoogleSheet.Add(w);
				}
			}

			// should send email?
			if (condition.SendEmail)
			{
				HashSet<string> resultForSendingEmail;
				// Recipients are keyed by lower-cased address, so conditions that name the same
				// address in different case share one e-mail with the union of their words.
				if (matchedWordsForSendingEmail.ContainsKey(condition.Email.ToLower()))
				{
					resultForSendingEmail = matchedWordsForSendingEmail[condition.Email.ToLower()];
				}
				else
				{
					resultForSendingEmail = new HashSet<string>();
					matchedWordsForSendingEmail.Add(condition.Email.ToLower(), resultForSendingEmail);
				}
				foreach (var w in matchedWords)
				{
					if (resultForSendingEmail.Contains(w) == false)
					{
						resultForSendingEmail.Add(w);
					}
				}
			}

			return true;
		}

		protected override async Task<bool> ProcessPostAsync(Control control, Group parentGroup, Post post)
		{
			OnStatus("checking post content");
			var content = await post.GetContentAsync();
			// A post containing the ##### marker is never matched or logged.
			if (content.Contains("#####"))
			{
				OnStatus("skip the post because ##### is found");
				return false;
			}
			// A URL that the sheet reports as already processed is skipped before any condition
			// runs.
			if (_GoogleSheet.IsPostProcessed(post.Url))
			{
				OnStatus("the post is already processed, skip");
				return false;
			}
			bool found = false;

			// save all matched words
			var matchedWordsForSavingGoogleSheet = new HashSet<string>();
			var matchedWordsToSendingEmail = new Dictionary<string, HashSet<string>>();
			foreach (var condition in Option.ConditionList)
			{
				// The compound assignment evaluates every condition even after one has matched, so
				// all words and recipients are gathered.
				found |= await ProcessPostWithConditionAsync(control, post, condition, matchedWordsForSavingGoogleSheet, matchedWordsToSendingEmail);
			}

			// found nothing?
			if (found == false)
			{
				OnStatus("Found nothing");
			}

			// found something?
			else
			{
				OnStatus("saving to google sheet");
				var author = await post.GetAuthorAsync();

				#region save to google sheet
				// The row holds only the first matched word and the first recipient in set order,
				// with an empty string when no condition sends e-mail.
				_GoogleSheet.AppendToWriteCache(
					await post.GetTimeUTCAsync(), 
					matchedWordsForSavingGoogleSheet.Count > 0 ? matchedWordsForSavingGoogleSheet.ToArray()[0] : "",
					await author.GetNameAsync(),
					await post.GetContentAsync(),
					post.Url,
					matchedWordsToSendingEmail.Count > 0 ? matchedWordsToSendingEmail.Keys.ToArray()[0] : "");

				// flush every 2 minutes
				_AppendGoogleSheetCacheCount++;
				// Rows stay cached until two minutes have passed since the last flush. With the
				// last flush at 0:00, a match at 1:59 is only cached, and the next match at 2:00
				// or later flushes everything.
				if (DateTime.UtcNow >= (_LastFlush + TimeSpan.FromMinutes(2)))
				{
					_GoogleSheet.FlushWriteCache();
					_AppendGoogleSheetCacheCount = 0;
					_LastFlush = DateTime.UtcNow;
				}
				#endregion

				#region send notification email
				if (matchedWordsToSendingEmail.Count > 0)
				{
					foreach (var email in matchedWordsToSendingEmail.Keys)
					{
						// Each e-mail first waits out the throttling delay. The row is already in
						// the write cache, so a failed send still leaves the post logged.
						await SleepForThrottlingRequestsAsync();
						await SendNotificationAsync(parentGroup, post, email, matchedWordsToSendingEmail[email].ToArray());
					}
				}
				else
				{
					OnStatus("no notification is sent for this post");
				}
				#endregion
			}

			// ready to process next post
			return found;
		}

		private async Task SendNotificationAsync(Group group, Post post, string email, string[] matchedWords)
		{
			OnStatus("sending email to " + email);

			string authorName = await (await post.GetAuthorAsync()).GetNameAsync();
			string authorUrl = (await post.GetAuthorAsync()).Url;
			string url = post.Url;
			string content = await post.GetContentAsync();
			DateTime time = await post.GetTimeUTCAsync();
			try
			{
				// The subject lists the matched words separated by commas. The body gives the
				// group, URL, local time, author and content in sections separated by blank lines,
				// with the author's profile URL in parentheses only when it is present. Send
				// errors propagate to the caller.
				Utilities.Gmail.Send(
					Option.SenderGmail,
					Option.SenderGmailPassword,
					email,
					"SearchPostX: found a post for words " + String.Join(", ", matchedWords),
					String.Join("\n", new[]
					{
						"Group Name:\n" + await group.GetNameAsync() + "\n",
						"URL:\n" + url + "\n",
						"Time:\n" + time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\n",
						"Author:\n" + authorName + (String.IsNullOrEmpty(authorUrl) ? "" : (" (" + authorUrl + ")")) + "\n",
						"Content:\n" + content
					}));
			}
			catch
			{
				throw;
			}
			OnStatus("sent to " + email);
		}
	}
}
