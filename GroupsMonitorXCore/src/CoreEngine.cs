/*
 * Runs the monitoring loop for a bot engine. After a licence check, each round opens one saved
 * profile, works through every configured group search action, reads that group's posts page by
 * page and passes each unseen post to the subclass's ProcessPostAsync. Accepted posts become
 * clickable jobs that open the post URL, and failures become failed jobs. Counters and the set of
 * processed IDs are reset at the start of RunAsync, so duplicate posts are skipped across groups
 * and rounds of one run. Pause, throttle and daily-break checks are placed before each request.
 */
using HttpBotFramework.Engine;
using HttpBotFramework.FacebookModels;
using HttpBotFramework.Exceptions;
using HttpBotFramework.Utilities;
using LicenseChecker;
using LicenseChecker.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace GroupsMonitorXCore
{
    /// <summary>
    /// Subclasses supply ProcessPostAsync and may hook BeforeRoundAsync and AfterRoundAsync.
    /// AfterRoundAsync runs in RunAsync's finally, so it runs even after a failed licence check.
    /// </summary>
    public abstract class CoreEngine<ConfigType> : BotEngineWithCombinedProfile<ConfigType>
		where ConfigType : CoreConfiguration
    {
		private int _Round;
		private int _UrlCount;
		private int _PostCount;
		private int _FoundPostCount;
		/// <summary>
		/// Holds the IDs of posts already seen in this run, so a post that appears in several
		/// groups or rounds is processed only once.
		/// </summary>
		private HashSet<string> _ProcessedPostIds;
		/// <summary>
		/// Loaded from the restriction sheet on first use and never reset by RunAsync, so later
		/// runs of the same engine reuse the first list.
		/// </summary>
		private string[] _AllowedGroupUrls;

		/// <summary>
		/// Returning true counts the post as found and adds a successful job for it.
		/// </summary>
		protected abstract Task<bool> ProcessPostAsync(Control control, Group parentGroup, Post post, GroupSearchAction groupSearchAction);
		protected virtual async Task BeforeRoundAsync() { }
		protected virtual async Task AfterRoundAsync() { }

		protected override async Task RunAsync()
		{
			this._UrlCount = this._PostCount = this._FoundPostCount = 0;
			this._ProcessedPostIds = new HashSet<string>();
			try
			{
				try
				{
					// license check
					LicenseModel model = new LicenseModel();
					model.Url = GroupsMonitorCore.Properties.Settings.Default.LicenseUrl;
					model.Bot = GroupsMonitorCore.Properties.Settings.Default.LicenseBot;
					model.Key = Option.LicenseKey;
					OnStatus("Validating License...");

					ResponseModel licenseResponse = await LicenseChecker.LicenseChecker.CheckLicenseStatus(model);

					// An inactive licence reports its error and returns before any profile is
					// opened.
					if (!licenseResponse.Active)
					{
						OnError(licenseResponse.ErrorMessage);
						return;
					}
					else
						OnStatus("The license is Valid");

					// now the license is okay, start the bot process

					await this.BeforeRoundAsync();

					// Rounds use the profiles in order and wrap around. With three profiles,
					// rounds 1 to 4 use indexes 0, 1, 2 and 0.
					int indexOfCurrentProfile = 0;
					this._Round = 1;
					do
					{
						this.UpdateProgress();
						await this.CheckPauseForDailyBreakAsync();

						if (this._Round > 1)
							await this.SleepAsync(Option.SleepBetweenRound);

						// A failure while opening a profile or working through its groups is
						// reported, and the index still advances in finally, so the next round
						// tries the next profile.
						try
						{
							this.OnStatus($"opening profile {Option.SelectedProfileNames[indexOfCurrentProfile]}");
							using (Control control = await OpenProfileAsync(Option.SelectedProfileNames[indexOfCurrentProfile]))
							{
								foreach (var groupSearchAction in Option.GroupsSearchActions)
								{
									await this.ProcessUrlAsync(control, groupSearchAction);

									await this.SleepAsync(Option.SleepBetweenGroup);
								}
							}
						}
						catch (Exception ex1)
						{
							this.OnError(ex1.ToString());
						}
						finally
						{
							if (indexOfCurrentProfile == this.Option.SelectedProfileNames.Length - 1)
								indexOfCurrentProfile = 0;
							else
								indexOfCurrentProfile++;
						}

						// _Round is at least 2 when the loop condition is tested, so only one
						// round runs unless IsRunForever is set.
						this._Round++;
					} while (this._Round == 1 || this.Option.IsRunForever);
				}
				catch (Exception ex)
				{
					this.OnError(ex.ToString());
				}
			}
			finally
			{
				await this.AfterRoundAsync();
			}
		}

		private void UpdateProgress()
		{
			this.OnProgress($"round={this._Round}, processed urls={this._UrlCount}, processed posts={this._PostCount}, found posts={this._FoundPostCount}");
		}

		private void MakeSureTheBotIsAllowedToRunOnGroup(string groupId)
		{
			if (_AllowedGroupUrls == null)
			{
				_AllowedGroupUrls = ReadColumn1FromGoogleSheet(this.Option.GroupRestrictionSheetUrl);
			}

			// Entries may be full group URLs or bare IDs. URLs are reduced to their group ID
			// before a case-insensitive comparison.
			foreach (string groupUrlOrId in _AllowedGroupUrls)
			{
				string extractedGroupId;
				if (UrlHelper.IsUrl(groupUrlOrId))
				{
					extractedGroupId = UrlHelper.GetIdOfGroup(groupUrlOrId);
				}
				else
				{
					extractedGroupId = groupUrlOrId;
				}

				if (string.Compare(extractedGroupId, groupId, ignoreCase: true) == 0)
				{
					return;
				}
			}

			// ProcessUrlAsync catches this exception, reports it and skips the group.
			throw new Exception($"The bot is not allowed to run on the group {groupId}");
		}

		private async Task ProcessUrlAsync(Control control, GroupSearchAction groupSearchAction)
		{
			try
			{
				this.OnStatus($"Processing group: {groupSearchAction.Name}");
				this.OnStatus(groupSearchAction.Url);

				await this.CheckPauseAndExitAsync();

				await this.SleepForThrottlingRequestsAsync();

				this.OnStatus($"opening group");
				var group = await control.OpenGroupAsync(groupSearchAction.Url);

				if (!string.IsNullOrEmpty(Option.GroupRestrictionSheetUrl))
				{
					this.OnStatus("checking restriction");
					var id = await group.GetIdAsync();
					this.MakeSureTheBotIsAllowedToRunOnGroup(id);
				}

				this.OnStatus($"loading posts of {await group.GetNameAsync()}");
				var reader = await group.GetPostsAsync();

				int pageIndex = 1;
				while (!reader.FinishedAll)
				{
					await this.CheckPauseAndExitAsync();

					await this.SleepForThrottlingRequestsAsync();

					await this.CheckPauseForDailyBreakAsync();

					this.OnStatus($"loading {pageIndex}");
					var posts = await reader.GetNextAsync();

					if (posts.Count() > 0)
					{
						this.OnStatus($"found {posts.Count()} posts");

						foreach (var post in posts)
						{
							await this.CheckPauseAndExitAsync();

							// The ID check happens before processing, so a post is marked as
							// handled even if ProcessPostAsync later throws.
							if (this._ProcessedPostIds.Contains(await post.GetIdAsync()))
							{
								continue;
							}

							this._ProcessedPostIds.Add(await post.GetIdAsync());

							// The post URL is used as the job label if reading the author or time
							// fails.
							string nameForJob = post.Url;
							try
							{
								var authorName = await (await post.GetAuthorAsync()).GetNameAsync();
								nameForJob = authorName + " " + (await post.GetTimeUTCAsync()).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
								this.OnStatus($"found a post {nameForJob}");
								if (await this.ProcessPostAsync(control, group, post, groupSearchAction))
								{
									this._FoundPostCount++;
									this.AddJob(
										true, 
										nameForJob, 
										() => Process.Start(post.Url));
								}
							}
							catch (EngineAbortedException)
							{
								throw;
							}
							catch (Exception ex1)
							{
								this.AddJob(false, nameForJob, () => Process.Start(post.Url));
								this.OnError(ex1.ToString());
							}

							this._PostCount++;
							this.UpdateProgress();

							await this.SleepAsync(Option.Sleep);
						}
					}
					else
					{
						this.OnStatus("no more post");
					}

					// Caps the pages read per group. With a value of 3, pages 1 to 3 are read and
					// the loop breaks after page 3.
					if (pageIndex >= this.Option.NumberOfPostsToProcess.Value)
					{
						this.OnStatus("number of pages limit reached, skip all remaing posts in this group");
						break;
					}

					pageIndex++;
					
					await this.SleepAsync(Option.SleepBetweenPages);
				}
			}
			catch (EngineAbortedException)
			{
				throw;
			}
			catch (Exception ex)
			{
				this.OnError(ex.ToString());
			}
			finally
			{
				// Incremented even when the group failed or was refused.
				this._UrlCount++;
			}
		}

		private async Task CheckPauseForDailyBreakAsync()
		{
			{
				DateTime currentTime = DateTime.Now;
				// A window such as 01:00–05:00 does not cross midnight, so the current time must
				// fall inside both bounds.
				if (Option.SleepDailyFrom.TimeOfDay <= Option.SleepDailyTo.TimeOfDay)
				{
					if (currentTime.TimeOfDay >= Option.SleepDailyFrom.TimeOfDay
						&& currentTime.TimeOfDay <= Option.SleepDailyTo.TimeOfDay)
					{
						await this.RunDailyBreak(currentTime);
					}
				}
				else if (currentTime.TimeOfDay >= Option.SleepDailyFrom.TimeOfDay
					|| currentTime.TimeOfDay <= Option.SleepDailyTo.TimeOfDay)
				{
					// For a window that crosses midnight, such as 22:00–06:00, a match is any time
					// from 22:00 or up to 06:00.
					await this.RunDailyBreak(currentTime);
				}
			}
		}

		private async Task RunDailyBreak(DateTime currentTime)
		{
			// The delay runs to the next time of day of SleepDailyTo; its stored date is not read.
			var timeToResume = Option.SleepDailyTo.TimeOfDay - currentTime.TimeOfDay;
			if (timeToResume < TimeSpan.Zero) timeToResume += TimeSpan.FromDays(1);
			this.OnStatus($"entering daily break, sleeping for {timeToResume.TotalMinutes:0.} minutes");
			await Task.Delay(timeToResume);
		}

		private static bool IsWordFoundInPostContent(string content, string wordToFind)
		{
			// Matches whole words only, ignoring case. For "Hello, world!", the word "WORLD"
			// matches but "wor" does not.
			return Array.Exists(content.Split(" \t.,!?:()\r\n\"'/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries), w => String.Compare(w, wordToFind, true) == 0);
		}
    }
}
