/*
 * Checks a licence over the network, opens a profile, and turns each configured URL into a source
 * of posts, either a single post or a group. It then alternates between pulling one post from
 * every source into comment sources and working through those comment sources one replied comment
 * at a time. A comment is skipped if the acting account has already replied the configured number
 * of times. Otherwise it is answered with every keyword-matched message, or, when nothing matches,
 * with the next default message in rotation. Success and failure reports share a
 * consecutive-failure counter that can abort the run through a private exception, and a reply
 * counter triggers batch pauses or a stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HttpBotFramework.Utilities;
using HttpBotFramework.FacebookModels;
using ReplySettings;
using LicenseChecker;
using LicenseChecker.Models;

namespace ReplyAllCommentXCore
{
    public class Engine : HttpBotFramework.Engine.BotEngineWithCombinedProfile<Configuration>
    {
        /// <summary>
        /// Resets only the reply counter here, so batch thresholds count from this run.
        /// _MessageIndex and the numeric-ID cache keep their values if the same instance runs
        /// again.
        /// </summary>
        protected override async Task RunAsync()
        {
            _CountOfPostedReplies = 0;
            List<CommentFeed> commentFeeds = new List<CommentFeed>();
            List<IPostFeed> postFeeds = new List<IPostFeed>();
            LicenseModel licenseModel = new LicenseModel()
            {
                Url = Properties.Settings.Default.LicenseUrl,
                Bot = Properties.Settings.Default.LicenseBot,
                Key = Option.LicenseKey,
            };
            OnStatus("Validating License...");
            var response = await LicenseChecker.LicenseChecker.CheckLicenseStatus(licenseModel);
            // An inactive licence is reported and the method returns normally, before any profile
            // is opened.
            if (!response.Active)
            {
                OnError(response.ErrorMessage);
                return;
            }

            OnStatus("The license is Valid");
            OnStatus("opening profile");
            using (Control control = await OpenFirstSelectedProfileAsync())
            {
                // Resetting here keeps failures from an earlier run out of the
                // MaxConsecutiveFailure count.
                _ConsecutiveFailure = 0;
                OnStatus("preprocessing your URLs");
                // A post URL whose details can't be read is logged and skipped. A group that fails
                // to open, or an unsupported URL type, throws out of RunAsync and ends the run.
                foreach (string url in Option.Urls)
                {
                    await SleepForThrottlingRequestsAsync();
                    await CheckPauseAndExitAsync();
                    await PreprocessUrlAsync(control, url, postFeeds);
                }

                // read comments
                while (commentFeeds.Count > 0 || postFeeds.Count > 0)
                {
                    // Posts are fetched only when no comment source is pending, so the comments of
                    // posts already read are exhausted first. Each pass takes at most one post per
                    // source, so two group URLs yield up to two new comment sources per pass.
                    if (commentFeeds.Count == 0)
                    {
                        OnStatus("reading more posts");
                        for (int i = 0; i < postFeeds.Count; i++)
                        {
                            var postFeed = postFeeds[i];
                            await SleepForThrottlingRequestsAsync();
                            await CheckPauseAndExitAsync();
                            OnStatus(postFeed.Description);
                            // A null post with FinishedAll still false adds nothing and leaves the
                            // source in the list for the next pass.
                            Post post = await postFeed.GetNextAsync();
                            if (post != null)
                            {
                                User author = await post.GetAuthorAsync();
                                DateTime timeUTC = await post.GetTimeUTCAsync();
                                string content = await post.GetContentAsync();
                                string by = await author.GetNameAsync();
                                string description = "POST " + by + " " + timeUTC.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                                commentFeeds.Add(new CommentFeed(post, description, (msg) => OnStatus(msg)));
                            }

                            if (postFeed.FinishedAll)
                            {
                                // The count is read before the removal, so it still includes this
                                // source.
                                OnStatus(string.Format("finished {0}, {1} URLs remaining", postFeed.Description, postFeeds.Count));
                                postFeeds.RemoveAt(i);
                                // Stepping back keeps the index on the element that shifted into
                                // the freed slot.
                                i--;
                            }
                        }
                    }
                    else
                    {
                        OnStatus("reading more comments");
                        for (int i = 0; i < commentFeeds.Count; i++)
                        {
                            CommentFeed commentFeed = commentFeeds[i];
                            OnStatus(commentFeed.Description);

                            // Keeps pulling comments until one is answered or the source runs dry.
                            // Each post therefore contributes at most one answered comment per
                            // pass, which rotates replies across posts.
                            while (!await ProcessCommentFeedAsync(control, commentFeed))
                            {
                                if (commentFeed.FinishedAll) break;
                            }

                            if (commentFeed.FinishedAll)
                            {
                                OnStatus(string.Format("finished {0}, {1} posts remaining", commentFeed.Description, commentFeeds.Count));
                                commentFeeds.RemoveAt(i);
                                i--;
                            }
                        }
                    }

                    // Repeats the loop condition so the "no more post" status is reported before
                    // leaving.
                    if (commentFeeds.Count == 0 && postFeeds.Count == 0)
                    {
                        OnStatus("no more post");
                        break;
                    }
                }

                OnStatus("done");
            }
        }

        /// <summary>
        /// Only reading the post's author and time is guarded. An exception from OpenPostAsync, or
        /// from anything on the group branch, propagates to RunAsync.
        /// </summary>
        private async Task PreprocessUrlAsync(Control control, string url, List<IPostFeed> postFeeds)
        {
            OnStatus(url);

            OnStatus("detecting type of URL");
            var type = await UrlHelper.DetectTypeOfUrlAsync(control, url);
            if (type == UrlHelper.UrlType.Post)
            {
                OnStatus("URL is a post");
                OnStatus("opening post");
                var post = await control.OpenPostAsync(url);
                try
                {
                    var author = await post.GetAuthorAsync();
                    DateTime timeUTC = await post.GetTimeUTCAsync();
                    string content = await post.GetContentAsync();
                    string by = await author.GetNameAsync();
                    string description = "POST " + by + " " + timeUTC.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                    postFeeds.Add(new SimplePostFeed(post, description, (msg) => OnStatus(msg)));
                }
                catch (HttpBotFramework.Exceptions.EngineAbortedException) { throw; }
                catch (TooManyFailureException) { throw; }
                catch (Exception ex)
                {
                    // OnFailed may itself throw TooManyFailureException, which ends the run
                    // instead of just skipping this URL.
                    OnFailed(url, url);
                    OnError("failed\n" + ex.ToString());
                }
            }
            else if (type == UrlHelper.UrlType.Group)
            {
                OnStatus("URL is a group");
                OnStatus("opening group");
                var group = await control.OpenGroupAsync(url);
                string by = await group.GetNameAsync();
                string description = "GROUP " + by;
                postFeeds.Add(new GroupPostFeed(group, description, (msg) => OnStatus(msg)));
            }
            else
            {
                // Nothing in RunAsync catches this, so one URL of another type stops the whole
                // run.
                throw new NotImplementedException("ReplyAllCommentX doesnt run on " + type.ToString());
            }
        }

        /// <summary>
        /// Walks every page of a group's recent posts and finishes each post's comments before
        /// loading the next page.
        /// </summary>
        private async Task ProcessGroupAsync(Control control, string url)
        {
            OnStatus("opening group");
            var group = await control.OpenGroupAsync(url);
            OnStatus("loading posts");
            var reader = await group.GetPostsAsync(Group.GetPostMode.Recent);
            int page = 1;
            while (!reader.FinishedAll)
            {
                await SleepForThrottlingRequestsAsync();
                await CheckPauseAndExitAsync();
                OnStatus(string.Format("post page {0}", page));
                IEnumerable<Post> posts = await reader.GetNextAsync();
                OnStatus(string.Format("found {0} posts", posts.Count()));
                foreach (Post post in posts)
                {
                    await CheckPauseAndExitAsync();
                    await SleepForThrottlingRequestsAsync();
                    await ProcessPostAsync(control, post);
                }
                page++;
            }
        }

        /// <summary>
        /// Walks the comment pages of one post and answers each comment in turn.
        /// </summary>
        private async Task ProcessPostAsync(Control control, Post post)
        {
            User author = await post.GetAuthorAsync();
            DateTime timeUTC = await post.GetTimeUTCAsync();
            string content = await post.GetContentAsync();
            string description = (await author.GetNameAsync()) + " " + timeUTC.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            OnStatus("processing post " + description);
            OnStatus("loading comments");
            var reader = await post.GetCommentsAsync(Post.GetCommentModes.Recent);
            int page = 1;
            while (!reader.FinishedAll)
            {
                await CheckPauseAndExitAsync();
                await SleepForThrottlingRequestsAsync();
                OnStatus(string.Format("comment page {0}", page));
                IEnumerable<Comment> comments = await reader.GetNextAsync();
                OnStatus(string.Format("found {0} comments", comments.Count()));
                foreach (Comment comment in comments)
                {
                    await CheckPauseAndExitAsync();
                    await SleepForThrottlingRequestsAsync();
                    // Per-comment errors are logged and the loop continues. Abort and
                    // too-many-failure exceptions are rethrown so they can still stop the engine.
                    try
                    {
                        await ProcessCommentAsync(control, comment);
                    }
                    catch (HttpBotFramework.Exceptions.EngineAbortedException) { throw; }
                    catch (TooManyFailureException) { throw; }
                    catch (Exception ex)
                    {
                        OnError(ex.ToString());
                    }
                }
                page++;
            }
        }

        /// <summary>
        /// Returns true only when ProcessCommentAsync reports a sent reply. A null comment or a
        /// caught error yields false, which RunAsync's inner loop treats as "try the next comment".
        /// </summary>
        private async Task<bool> ProcessCommentFeedAsync(Control control, CommentFeed feed)
        {
            await SleepForThrottlingRequestsAsync();
            await CheckPauseAndExitAsync();
            Comment comment = await feed.GetNextAsync();
            if (comment != null)
            {
                await SleepForThrottlingRequestsAsync();
                await CheckPauseAndExitAsync();
                try
                {
                    return await ProcessCommentAsync(control, comment);
                }
                catch (HttpBotFramework.Exceptions.EngineAbortedException) { throw; }
                catch (TooManyFailureException) { throw; }
                catch (Exception ex)
                {
                    OnError(ex.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Counts reply attempts, not only successes, because it is incremented in doReply's
        /// finally block.
        /// </summary>
        private int _CountOfPostedReplies = 0;
        
        /// <summary>
        /// Maps the value from GetIdAsync to the numeric ID, so each author is resolved only once
        /// per engine instance. Every reply author of every checked comment passes through here.
        /// </summary>
        Dictionary<string, string> _NumericIdCache = new Dictionary<string, string>();
        async Task<string> GetNumericIdWithCacheAsync(User user)
        {
            string id = await user.GetIdAsync();
            if (!_NumericIdCache.ContainsKey(id))
            {
                string by = await user.GetNameAsync();
                OnStatus("getting numeric ID of " + by);
                string numericId = await user.GetNumericIdAsync();
                _NumericIdCache.Add(id, numericId);
            }
            return _NumericIdCache[id];
        }

        /// <summary>
        /// return true if a reply is send, false if no reply is send such as error or all replies to default messages are finished
        /// throw 'EngineAbortedException' to abort the engine
        /// </summary>
        private async Task<bool> ProcessCommentAsync(Control control, Comment comment)
        {
            User author = await comment.GetAuthorAsync();
            DateTime timeUTC = await comment.GetTimeUTCAsync();
            // Numeric ID of the acting account; reply authors are compared with it to recognise
            // replies this account already made.
            string defaultActorNumericId = await comment.GetDefaultActorIdAsync();
            string by = await author.GetNameAsync();
            string description = by + " " + timeUTC.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            OnStatus("processing comment " + description);

            // reply once
            Func<string, string, Task> doReply = async (string msg, string tagUrl) =>
            {
                try
                {
                    List<TagData> tagDatas = new List<TagData>();
                    if (!string.IsNullOrEmpty(tagUrl))
                    {
                        OnStatus("preparing data to tag");
                        var tagData = await Helpers.GetTagDataAsync(control, tagUrl);
                        tagDatas.Add(tagData);
                    }
                    if (Option.TagCommentAuthor)
                    {
                        string numericId = await GetNumericIdWithCacheAsync(author);
                        string tag = await author.GetNameAsync();
                        tagDatas.Add(new TagData(numericId, tag));
                    }
                    var reply = await comment.SendReplyAsync(msg, tagDatas.Count > 0 ? tagDatas.ToArray() : null, " ");
                    OnStatus("replied successfully");
                    OnSucceeded(description, reply.Url);
                }
                catch (HttpBotFramework.Exceptions.EngineAbortedException) { throw; }
                catch (TooManyFailureException) { throw; }
                catch
                {
                    OnFailed(description, comment.Url);
                    throw;
                }
                finally
                {
                    await SleepAsync(Option.Sleep);

                    // for BatchCount
                    _CountOfPostedReplies++;
                    // With BatchCount 5, attempts 5, 10, 15… give a remainder of zero and trigger
                    // the pause or stop. A BatchCount of 0 disables batching and keeps the modulo
                    // from dividing by zero.
                    if (Option.BatchCount > 0 && _CountOfPostedReplies % Option.BatchCount == 0)
                    {
                        if (Option.IsStopAfterOneBatch)
                        {
                            OnStatus(string.Format("stop after {0} replies", Option.BatchCount));
                            // Thrown inside finally, this abort replaces any exception from the
                            // send.
                            throw new HttpBotFramework.Exceptions.EngineAbortedException();
                        }
                        else
                        {
                            OnStatus(string.Format("sleep after {0} replies", Option.BatchCount));
                            await SleepAsync(Option.SleepAfterBatchReplies);
                        }
                    }
                }
            };

            // Checked before any replies are loaded; returning false lets the feed loop move to
            // the next comment.
            if (string.IsNullOrEmpty(author.Url))
            {
                OnStatus("skip comment because author is not readable");
                return false;
            }
            string content = await comment.GetContentAsync();

            // check if the author already replied
            OnStatus("loading replies");
            // Counts replies by the acting account and skips the comment once the count equals
            // MaxNumberOfRepliesPerComment. With a maximum of 1, the first own reply found causes
            // a skip. The count reaches 1 before its first comparison, so a maximum of 0 or less
            // never skips.
            try
            {
                var replyReader = await comment.GetRepliesAsync();
                int existingReplyCount = 0;
                int page = 1;
                while (!replyReader.FinishedAll)
                {
                    await SleepForThrottlingRequestsAsync();
                    await CheckPauseAndExitAsync();
                    OnStatus(string.Format("reply page {0}", page));
                    IEnumerable<Reply> replies = await replyReader.GetNextAsync();
                    OnStatus(string.Format("found {0} replies", replies.Count()));
                    foreach (Reply reply in replies)
                    {
                        User replyAuthor = await reply.GetAuthorAsync();
                        string replyAuthorNumericId = await GetNumericIdWithCacheAsync(replyAuthor);
                        if (replyAuthorNumericId == defaultActorNumericId)
                        {
                            existingReplyCount++;
                            if (existingReplyCount == Option.MaxNumberOfRepliesPerComment)
                            {
                                OnStatus(string.Format("already replied {0} times, skip", existingReplyCount));
                                return false;
                            }
                        }
                    }
                    page++;
                }
            }
            catch (HttpBotFramework.Exceptions.EngineAbortedException) { throw; }
            catch (TooManyFailureException) { throw; }
            catch (Exception ex)
            {
                // A comment whose replies can't be read counts as a failure and gets no reply,
                // since earlier replies can't be ruled out.
                OnFailed(description, comment.Url);
                OnError("failed in reading replies, skip\n" + ex.ToString());
                return false;
            }

            OnStatus("preparing reply");
            bool matchedAny = false;
            // Every non-default entry with at least one matching word sends its own reply, so one
            // comment may get several. The first matching word ends the word scan for that entry.
            // If a send throws, the remaining entries are not tried.
            foreach (ReplyInfo replyInfo in Option.ReplyInfos)
            {
                if (replyInfo.IsDefault) continue;

                bool found = false;
                foreach (WordInfo word in replyInfo.Words)
                {
                    if (Helpers.IsWordFoundInPostContent(content, word))
                    {
                        OnStatus("found the word " + word.Text);
                        found = true;
                        break;
                    }
                }
                if (!found) continue;

                matchedAny = true;
                OnStatus("replying");
                await doReply.Invoke(replyInfo.Message, replyInfo.UrlOfGroupToTag);
            }
            if (matchedAny) return true;

            // Defaults are used only when no keyword matched. With three defaults, successive
            // comments use indices 0, 1, 2, 0…
            var defaultReplyInfos = Option.ReplyInfos.Where(r => r.IsDefault).ToArray();
            if (defaultReplyInfos.Length > 0)
            {
                OnStatus("No word matched, reply default message");
                try
                {
                    await doReply.Invoke(defaultReplyInfos[_MessageIndex].Message, defaultReplyInfos[_MessageIndex].UrlOfGroupToTag);
                }
                finally
                {
                    // Runs in finally, so the index advances even when the send fails and that
                    // message is not retried on the next comment.
                    if (_MessageIndex == defaultReplyInfos.Length - 1) { _MessageIndex = 0; }
                    else { _MessageIndex++; }
                }
                return true;
            }
            else
            {
                OnStatus("No word matched and no default reply, skip");
                return false;
            }
        }

        /// <summary>
        /// Shared position in the default-message rotation across all posts and comments.
        /// </summary>
        int _MessageIndex = 0;
        /// <summary>
        /// Reset by every success and at the start of each run; incremented by every OnFailed.
        /// </summary>
        int _ConsecutiveFailure = 0;
        /// <summary>
        /// Private to this class. Every catch-all here rethrows it so it can leave RunAsync and end
        /// the run.
        /// </summary>
        class TooManyFailureException : Exception { }
        /// <summary>
        /// Records a successful job whose action opens the reply URL when one exists, and clears
        /// the failure streak.
        /// </summary>
        void OnSucceeded(string description, string url)
        {
            AddJob(true, description, () =>
            {
                if (string.IsNullOrEmpty(url)) return;
                OpenUrlOnBrowser(url);
            });
            _ConsecutiveFailure = 0;
        }
        void OnFailed(string description, string url)
        {
            AddJob(false, description, () =>
            {
                if (string.IsNullOrEmpty(url)) return;
                OpenUrlOnBrowser(url);
            });
            _ConsecutiveFailure++;
            // The comparison is strictly greater, so with MaxConsecutiveFailure set to 3 the
            // fourth failure in a row throws.
            if (_ConsecutiveFailure > Option.MaxConsecutiveFailure)
            {
                OnError("too many failures");
                throw new TooManyFailureException();
            }
        }
    }
}
