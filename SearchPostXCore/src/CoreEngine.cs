/*
 * Runs a licence-checked search over a list of group URLs and hands each post not yet seen in the
 * run to a subclass's ProcessPostAsync. Matches and failures are recorded as jobs that open the
 * post URL. RunAsync checks the licence and calls BeforeRoundAsync once, then runs rounds: each
 * round opens the next selected profile and passes every URL to ProcessUrlAsync, which pages
 * through that group's posts. The counters and the set of processed post IDs are shared by all
 * rounds and reset only at the start of RunAsync. AfterRoundAsync runs once whenever RunAsync
 * leaves.
 */
using HttpBotFramework.Configuration;
using HttpBotFramework.Engine;
using HttpBotFramework.FacebookModels;
using HttpBotFramework.Utilities;
using HttpBotFramework.Exceptions;
using LicenseChecker.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace SearchPostXCore
{
    /// <summary>
    /// Subclasses supply ProcessPostAsync; returning true counts the post as found and adds a
    /// successful job for it.
    /// </summary>
    public abstract class CoreEngine<ConfigType> : HttpBotFramework.Engine.BotEngineWithCombinedProfile<ConfigType>
        where ConfigType : CoreConfiguration
    {
        /// <summary>
        /// Doubles as the loop variable in RunAsync, so progress messages show the current 1-based
        /// round.
        /// </summary>
        int _Round = 0;
        int _UrlCount = 0;
        int _PostCount = 0;
        int _FoundPostCount = 0;
        /// <summary>
        /// Created in RunAsync, so ProcessUrlAsync relies on RunAsync having started first.
        /// </summary>
        HashSet<string> _ProcessedPostIds;
        /// <summary>
        /// Loaded on the first restriction check and then kept for the life of the instance;
        /// RunAsync does not clear it, so later runs reuse the same list.
        /// </summary>
        string[] _AllowedGroupUrls = null;

        protected abstract Task<bool> ProcessPostAsync(Control control, Group parentGroup, Post post);

        protected CoreEngine() { }

        /// <summary>
        /// Called once per RunAsync, after the licence passes and before the first round; the
        /// default does nothing.
        /// </summary>
        protected virtual async Task BeforeRoundAsync()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Called from RunAsync's finally, so it also runs when the licence fails and
        /// BeforeRoundAsync was skipped.
        /// </summary>
        protected virtual async Task AfterRoundAsync()
        {
            await Task.CompletedTask;
        }

        void UpdateProgress()
        {
            OnProgress($"round={_Round}, processed urls={_UrlCount}, processed posts={_PostCount}, found posts={_FoundPostCount}");
        }

        /// <summary>
        /// Returns only if groupId matches an allowed entry, ignoring case; entries that are URLs
        /// are reduced to a group ID first, and other entries are compared as they stand. An empty
        /// list rejects every group. ProcessUrlAsync catches the thrown Exception, so a barred
        /// group is reported and skipped while the run goes on.
        /// </summary>
        void MakeSureTheBotIsAllowedToRunOnGroup(string groupId)
        {
            if (_AllowedGroupUrls == null)
            {
                _AllowedGroupUrls = ReadColumn1FromGoogleSheet(Option.GroupRestrictionSheetUrl);
            }

            foreach (var gr in _AllowedGroupUrls)
            {
                var idToCompare = gr;
                if (UrlHelper.IsUrl(gr))
                {
                    idToCompare = UrlHelper.GetIdOfGroup(gr);
                }
                if (string.Compare(idToCompare, groupId, true) == 0)
                {
                    return;
                }
            }
            throw new Exception($"The bot is not allowed to run on the group {groupId}");
        }

        /// <summary>
        /// Compares whole tokens, ignoring case, after splitting on whitespace, quotes, slashes and
        /// common punctuation; for example "Hello, world!" yields "Hello" and "world", so "world"
        /// matches but "wor" does not.
        /// </summary>
        static bool IsWordFoundInPostContent(string content, string wordToFind)
        {
            var words = content.Split(" \t.,!?:()\r\n\"\'/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            return Array.Exists(words, (w) => string.Compare(w, wordToFind, true) == 0);
        }

        /// <summary>
        /// Pauses and throttles before each page and loads pages until FinishedAll is set.
        /// EngineAbortedException propagates, while any other failure is logged and ends only this
        /// group. _UrlCount rises in the finally on every path.
        /// </summary>
        async Task ProcessUrlAsync(Control control, string url)
        {
            try
            {
                try
                {
                    OnStatus(url);

                    if (Option.NumberOfPostsToProcess.HasValue && _PostCount >= Option.NumberOfPostsToProcess.Value)
                    {
                        OnStatus("number of posts limit reached, skip all remaing posts in this group");
                        return;
                    }

                    await CheckPauseAndExitAsync();
                    await SleepForThrottlingRequestsAsync();

                    OnStatus("opening group");

                    var group = await control.OpenGroupAsync(url);

                    if (!string.IsNullOrEmpty(Option.GroupRestrictionSheetUrl))
                    {
                        OnStatus("checking restriction");
                        MakeSureTheBotIsAllowedToRunOnGroup(await group.GetIdAsync());
                    }

                    OnStatus($"loading posts of {await group.GetNameAsync()}");

                    var posts = await group.GetPostsAsync();
                    var pageIndex = 1;

                    while (!posts.FinishedAll)
                    {
                        await CheckPauseAndExitAsync();
                        await SleepForThrottlingRequestsAsync();

                        OnStatus($"loading {pageIndex}");

                        var allPosts = await posts.GetNextAsync();

                        if (allPosts.Count() > 0)
                        {
                            OnStatus($"found {allPosts.Count()} posts");

                            foreach (var post in allPosts)
                            {
                                await CheckPauseAndExitAsync();

                                // Skips a post already handled in this run, such as one returned
                                // again on a later page, in another group or in a later round.
                                if (_ProcessedPostIds.Contains(await post.GetIdAsync()))
                                {
                                    continue;
                                }
                                else
                                {
                                    _ProcessedPostIds.Add(await post.GetIdAsync());
                                }

                                // Starts as the post URL, so a failed job can still be labelled if
                                // reading the author or time throws.
                                var nameForJob = post.Url;

                                try
                                {
                                    var author = await post.GetAuthorAsync();
                                    var authorName = await author.GetNameAsync();
                                    var postTime = await post.GetTimeUTCAsync();

                                    nameForJob = $"{authorName} {postTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm")}";

                                    OnStatus($"found a post {nameForJob}");

                                    if (await ProcessPostAsync(control, group, post))
                                    {
                                        ++_FoundPostCount;
                                        // The lambda captures this post, so clicking the job
                                        // starts its URL with the shell.
                                        AddJob(true, nameForJob, () => Process.Start(post.Url));
                                    }
                                }
                                catch (EngineAbortedException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one post adds a failed job and logs the error;
                                    // the loop then continues with the next post.
                                    AddJob(false, nameForJob, () => Process.Start(post.Url));
                                    OnError(ex.ToString());
                                }

                                // Counted for every new post, whether it matched, did not match or
                                // failed.
                                ++_PostCount;
                                UpdateProgress();

                                // The limit is checked against the run-wide _PostCount, not a
                                // per-group count. Once it is reached, every later group returns
                                // before its first post.
                                if (Option.NumberOfPostsToProcess.HasValue && _PostCount >= Option.NumberOfPostsToProcess.Value)
                                {
                                    OnStatus("number of posts limit reached, skip all remaing posts in this group");
                                    return;
                                }

                                await SleepAsync(Option.Sleep);
                            }
                        }
                        else
                        {
                            OnStatus("no more post");
                        }

                        await SleepAsync(Option.SleepBetweenPages);

                        ++pageIndex;
                    }
                }
                catch (EngineAbortedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    OnError(ex.ToString());
                }
            }
            finally
            {
                ++_UrlCount;
            }
        }

        protected override async Task RunAsync()
        {
            // _Round is not reset here because the round loop assigns it.
            _FoundPostCount = _UrlCount = _PostCount = 0;
            _ProcessedPostIds = new HashSet<string>();

            try
            {
                // check license
                var license = new LicenseModel
                {
                    Url = Properties.Settings.Default.LicenseUrl,
                    Bot = Properties.Settings.Default.LicenseBot,
                    Key = Option.LicenseKey
                };

                OnStatus("Validating License...");

                var checkStatus = await LicenseChecker.LicenseChecker.CheckLicenseStatus(license);

                if (!checkStatus.Active)
                {
                    OnError(checkStatus.ErrorMessage);
                    return;
                }
                else
                {
                    OnStatus("The license is Valid");
                }

                await BeforeRoundAsync();

                int profileIndex = 0;

                // Runs a single round unless IsRunForever is set.
                for (_Round = 1; _Round == 1 || Option.IsRunForever; ++_Round)
                {
                    UpdateProgress();

                    if (_Round > 1)
                    {
                        await SleepAsync(Option.SleepBetweenRound);
                    }

                    // An EngineAbortedException ends the run; any other exception from this round is
                    // reported. The finally still advances the profile index.
                    try
                    {
                        OnStatus($"opening profile {Option.SelectedProfileNames[profileIndex]}");

                        // The control is disposed at the end of each round, so every round opens
                        // its profile afresh.
                        using (var control = await OpenProfileAsync(Option.SelectedProfileNames[profileIndex]))
                        {
                            foreach (var url in Option.Urls)
                            {
                                await ProcessUrlAsync(control, url);
                                await SleepAsync(Option.SleepBetweenGroup);
                            }
                        }
                    }
                    catch (EngineAbortedException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        OnError(ex.ToString());
                    }
                    finally
                    {
                        // Cycles through SelectedProfileNames one round at a time; with three
                        // profiles the indexes go 0, 1, 2, 0 and so on.
                        if (profileIndex == Option.SelectedProfileNames.Length - 1)
                        {
                            profileIndex = 0;
                        }
                        else
                        {
                            ++profileIndex;
                        }
                    }
                }
            }
            finally
            {
                await AfterRoundAsync();
            }
        }
    }
}
