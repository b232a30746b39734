/*
 * Runs a bot that checks a license, opens a browser profile, and goes through configured groups,
 * reading each group's pending member requests page by page. Each request passes an optional
 * answered-questions filter, is buffered, and may be approved, with a decline tried if approval
 * throws. After each page the buffered requests become rows appended to a Google spreadsheet. Two
 * counters shared across the run track finished groups and saved rows for the progress text. In
 * each round the record-only groups come before the approval groups, and rounds repeat after a
 * sleep only when run-forever is set.
 */
using TalnoVelCore;
using HttpBotFramework.Engine;
using HttpBotFramework.Exceptions;
using HttpBotFramework.FacebookModels;
using LicenseChecker;
using LicenseChecker.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Utilities.Facebook;
using Utilities.GoogleSheet;

namespace PelmeVo
{
    public class Engine : BotEngineWithCombinedProfile<Configuration>
    {
        /// <summary>
        /// Counts groups whose request listing was read to the end; it is incremented only as the
        /// last step of ProcessMemberRequestAsync, so a group that throws partway is not counted.
        /// </summary>
        int _ProcessedGroup = 0;
        /// <summary>
        /// Total rows appended to the sheet, increased per flush rather than per approval.
        /// </summary>
        int _SavedRequest = 0;

        protected async override Task RunAsync()
        {
            // Both counters are reset at the start of every run, so progress reflects only this
            // run even if the engine instance runs again.
            _ProcessedGroup = 0;
            _SavedRequest = 0;

            // Reports "group 0, request 0" before any network work happens.
            ReportProgress();


            // Validate the License.

            var licenseModel = new LicenseModel
            {
                Url = Properties.Settings.Default.LicenseUrl,
                Bot = Properties.Settings.Default.LicenseBot,
                Key = this.Option.LicenseKey
            };

            OnStatus("Validating License...");
            // The license is checked before any profile is opened; an inactive license ends the
            // run with just an error and no browser work.
            var response = await LicenseChecker.LicenseChecker.CheckLicenseStatus(licenseModel);


            if (!response.Active)
            {
                OnError(response.ErrorMessage);
                return;
            }
            else
            {
                OnStatus("The license is Valid");
            }



            OnStatus("opening profile");
            // The control is disposed when the round loop ends, whether through break or through
            // an exception such as an abort.
            using (var control = await OpenFirstSelectedProfileAsync())
            {
                OnStatus("checking restrictions");
                // A null restriction sheet URL leaves allowedGroupIds null, which turns off the
                // group check in ProcessGroupAsync. A sheet with no usable group URLs gives an
                // empty set, which rejects every group.
                var allowedGroupIds = this.Option.GoogleSheetOfAllowedGroupUrls == null ? null : this.ReadAllowedGroups(this.Option.GoogleSheetOfAllowedGroupUrls);
                await CheckPauseAndExitAsync();

                OnStatus("opening google sheet");
                // One sheet object is opened once and reused for every group in every round.
                var spreadsheet = this.OpenGoogleSheet(this.Option.WithDetailFields);
                GroupStatusSpreadsheet spreadsheetForGroupStatus = null;
                await CheckPauseAndExitAsync();

                int round = 1;
                while (true)
                {
                    await CheckPauseAndExitAsync();
                    OnStatus($"round {round}");
                    // Groups in this list are processed with approval off and their own
                    // answered-only flag, so their requests are only recorded.
                    foreach (var groupUrl in this.Option.GroupUrlsNoApprove)
                    {
                        await CheckPauseAndExitAsync();
                        try
                        {
                            await this.ProcessGroupAsync(control, groupUrl, spreadsheet, false, this.Option.IsAnsweredQuestionsOnlyNoApprove, allowedGroupIds, spreadsheetForGroupStatus, this.Option.WaitingHoursForNonAnsweredRequest.TotalHours);
                        }
                        catch (EngineAbortedException)
                        {
                            // Aborts are rethrown so a stop leaves the whole run. Any other error,
                            // including the restriction exception, is logged and the loop moves on
                            // to the next group.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            this.OnError(ex.ToString());
                        }
                        // Progress is reported after every group, whether it succeeded or failed.
                        ReportProgress();

                    }
                    foreach (var groupUrl in this.Option.GroupUrls)
                    {
                        await CheckPauseAndExitAsync();
                        try
                        {
                            await this.ProcessGroupAsync(control, groupUrl, spreadsheet, true, this.Option.IsAnsweredQuestionsOnly, allowedGroupIds, spreadsheetForGroupStatus, this.Option.WaitingHoursForNonAnsweredRequest.TotalHours);
                        }
                        catch (EngineAbortedException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            this.OnError(ex.ToString());
                        }
                        ReportProgress();

                    }
                    // Without run-forever exactly one round runs.
                    if (!this.Option.IsRunForever)
                    {
                        break;
                    }

                    await this.SleepAsync(this.Option.SleepBetweenRounds);
                    round++;
                }
            }

            OnStatus("done!");
        }

        private void ReportProgress()
        {
            this.OnProgress($"group {this._ProcessedGroup}, request {this._SavedRequest}");
        }

        private GoogleSheet OpenGoogleSheet(bool withDetailFields)
        {
            var spreadsheetID = SpreadSheet.GetIdFromUrl(this.Option.GoogleSheetUrl);
            var sheet = new GoogleSheet("SerialPoster", spreadsheetID, "ClientSecret.json", withDetailFields);
            sheet.Open();

            // The rows are read only to report how many already exist; the result is not kept.
            var current = sheet.ReadAll();
            OnStatus($"found {current.Length} requests in spreadsheet");
            return sheet;
        }

        private void SaveToGoogleSheet(GoogleSheet sheet, Request[] requests)
        {
            sheet.Append(requests);
        }

        /// <summary>
        /// Turns each request into a sheet row by awaiting each getter in turn, so one request
        /// costs several sequential lookups. Collection fields store only the item count: three
        /// friends returned by GetFriendsInGroupAsync give FriendInGroupCount 3.
        /// </summary>
        private async static Task<Request[]> ConvertToOldRequestAsync(string groupName, MemberRequest[] requests)
        {
            var res = new List<Request>();
            foreach (var r in requests)
            {
                var oldRequest = new Request();
                var user = await r.GetUserAsync();
                var inviter = await r.GetInviterAsync();
                
                oldRequest.TimeUTC = await r.GetRequestTimeUTCAsync();
                oldRequest.GroupName = groupName;
                oldRequest.UserId = await user.GetIdAsync();
                oldRequest.UserName = await user.GetNameAsync();
                oldRequest.UserProfileUrl = user.Url;
                oldRequest.FriendCount = await r.GetFriendCountAsync();
                oldRequest.FriendInGroupCount = (await r.GetFriendsInGroupAsync()).Count();
                oldRequest.GroupInCommonCount = (await r.GetGroupsInCommonAsync()).Count();
                oldRequest.OtherGroupCount = (await r.GetOpenGroupsAsync()).Count();
                oldRequest.QuestionAndAnswers = (await r.GetQuestionAndAnswersAsync()).Select(qa => new Request.QuestionAndAnswer { Question = qa.Question, Answer = qa.Answer }).ToArray();
                oldRequest.OtherFields = (await r.GetTimelineContextItemsAsync()).Select(i => i.Text).ToArray();
                // This is the time of conversion at flush, not the time the request was first
                // read.
                oldRequest.ScrapeTimeUTC = DateTime.UtcNow;
                // Only the inviter's name is guarded; a failure there becomes an empty string. A
                // failure in any getter above propagates out of the flush.
                try
                {
                    oldRequest.Inviter = await inviter.GetNameAsync();
                }
                catch
                {
                    oldRequest.Inviter = string.Empty;
                }
                res.Add(oldRequest);

            }

            return res.ToArray();
        }

        private async Task ProcessGroupAsync(Control control, string groupUrl, GoogleSheet spreadsheet, bool approveRequest, bool selectAnsweredQuestionsOnly, HashSet<string> allowedGroupIds, GroupStatusSpreadsheet spreadsheetForGroupStatus, double waitingHoursForNonAnsweredRequest)
        {
            OnStatus($"opening group {groupUrl}");
            Group group = await control.OpenGroupAsync(groupUrl);

            string groupId = await group.GetIdAsync();
            // Ids are compared rather than URLs, so different URL forms of the same group match
            // the ids parsed in ReadAllowedGroups.
            if (allowedGroupIds != null && !allowedGroupIds.Contains(groupId))
            {
                throw new Exception($"You are not allowed to run this bot on the group {groupUrl}");
            }

            await this.ProcessMemberRequestAsync(group, spreadsheet, approveRequest, selectAnsweredQuestionsOnly, waitingHoursForNonAnsweredRequest);
        }

        private async Task ProcessGroupStatusAsync(Group group, GroupStatusSpreadsheet spreadsheetForGroupStatus)
        {
            OnStatus("reading count of member requests");
            int? memberRequestCount = await group.GetMemberRequestCountAsync();

            OnStatus("saving");
            spreadsheetForGroupStatus.Save(await group.GetNameAsync(), group.Url, string.Empty, memberRequestCount == null ? "0" : memberRequestCount.Value.ToString());
            OnStatus("saved");
        }

        private async Task ProcessMemberRequestAsync(Group group, GoogleSheet spreadsheet, bool approveRequest, bool selectAnsweredQuestionsOnly, double waitingHoursForNonAnsweredRequest)
        {
            // Deduplication covers one group in one round: a user seen again on a later page is
            // skipped, but the same user in another group or round is processed again.
            var processedUserIds = new HashSet<string>();

            List<MemberRequest> requestsToSave = new List<MemberRequest>();

            // The flush converts the buffered requests, appends them, adds to the saved counter
            // and clears the buffer. With an empty buffer it does nothing.
            Func<Task<bool>> flushToSpreadsheetAsync = async () =>
            {
                if (requestsToSave.Count > 0)
                {
                    this.OnStatus($"saving {requestsToSave.Count} to google spreadsheet");
                    // Conversion happens at flush time, so for approval groups the request details
                    // are fetched after approval was attempted.
                    var requestsToSaveCore = await ConvertToOldRequestAsync(await group.GetNameAsync(), requestsToSave.ToArray());
                    this.SaveToGoogleSheet(spreadsheet, requestsToSaveCore);
                    this.OnStatus($"saved");

                    this._SavedRequest += requestsToSave.Count;
                    this.ReportProgress();
                    requestsToSave.Clear();
                }

                return true;
            };



            OnStatus($"opening member request for {await group.GetNameAsync()}");
            Reader<MemberRequest> reader = await group.GetMemberRequestsAsync();

            int page = 1;
            // Pages are read until the reader reports that all are finished; a page that yields no
            // kept requests leads to an empty flush.
            while (!reader.FinishedAll)
            {
                // The throttling sleep runs before every page and again before every request.
                await this.SleepForThrottlingRequestsAsync();
                await CheckPauseAndExitAsync();
                OnStatus(string.Format("reading requests {0}", page));
                var requests = await reader.GetNextAsync();
                foreach (var request in requests)
                {
                    await SleepForThrottlingRequestsAsync();
                    await CheckPauseAndExitAsync();


                    var user = await request.GetUserAsync();
                    DateTime time = await request.GetRequestTimeUTCAsync();

                    var userName = await user.GetNameAsync();

                    OnStatus($"processing request from {userName} {time.ToLocalTime().ToString("yyyy-MM-dd HH:mm")}");


                    // The id is recorded before filtering, so a user skipped for unanswered
                    // questions is also skipped if they appear again in this group.
                    if (processedUserIds.Contains(await user.GetIdAsync()))
                    {
                        OnStatus("already processed, skip");
                    }
                    else
                    {
                        processedUserIds.Add(await user.GetIdAsync());
                        var qas = await request.GetQuestionAndAnswersAsync();
                        if (selectAnsweredQuestionsOnly)
                        {
                            // A request counts as answered when at least one answer is non-empty.
                            // With no questions at all, Any is false and the request is treated as
                            // unanswered.
                            if (!qas.Any(qa => qa.Answer.Length > 0))
                            {

                                // Example with a waiting time of 24 hours: an unanswered request
                                // made 30 hours ago is kept, and approved if approval is on; one
                                // made 10 hours ago is skipped and stays pending for a later
                                // round.
                                if ((DateTime.UtcNow - time).TotalHours > waitingHoursForNonAnsweredRequest)
                                {
                                    OnStatus("questions are not answered, but difference between request time and current time is bigger than WaitingHoursForNonAnsweredRequest value");
                                }
                                else
                                {
                                    OnStatus("skip the request because questions are not answered");
                                    continue;
                                }
                            }
                        }

                        await request.GetJoinFacebookTimeAsync();



                        // The request is buffered before approval, so it is saved even when
                        // approval and decline both fail.
                        requestsToSave.Add(request);

                        if (approveRequest)
                        {
                            this.OnStatus("approving request");
                            try
                            {
                                // If approval throws, a decline is tried, and a failed decline is
                                // only logged. At both levels an abort is rethrown rather than
                                // swallowed.
                                await request.ApproveAsync();
                            }
                            catch (EngineAbortedException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                this.OnError("Failed to approve: " + ex.ToString());
                                this.OnStatus("Failed to approve, declining");
                                try
                                {
                                    await request.DeclineAsync();
                                }
                                catch (EngineAbortedException)
                                {
                                    throw;
                                }
                                catch (Exception declineException)
                                {
                                    this.OnError("Failed to decline: " + declineException.ToString());
                                }

                            }
                            // The pause between requests applies only to approval groups;
                            // record-only groups move on after the throttling sleep alone.
                            await this.SleepAsync(this.Option.Sleep);
                        }

                    }
                }

                // Flushing after each page limits what a later failure can lose to the current
                // page's buffer.
                await flushToSpreadsheetAsync();

                page++;
            }

            await flushToSpreadsheetAsync();

            // Reached only when every page was read without an exception escaping.
            _ProcessedGroup++;
        }

        public HashSet<string> ReadAllowedGroups(string googleSheetUrl)
        {
            var allowedGroupIds = new HashSet<string>();

            // The config sheet yields raw URL strings. Entries that are not a single-group URL are
            // ignored, and repeated group ids are kept once.
            var reader = new ConfigReader(googleSheetUrl, "restriction.json", "FB Bots");
            var allowedUrls = reader.ReadAll();

            foreach (var allowedUrl in allowedUrls)
            {
                if (!UrlHelper.IsUrlOfOneGroup(allowedUrl))
                {
                    continue;
                }

                var groupId = UrlHelper.GetIdOfGroupFromUrl(allowedUrl);

                if (allowedGroupIds.Contains(groupId))
                {
                    continue;
                }

                allowedGroupIds.Add(groupId);
            }

            return allowedGroupIds;
        }
    }
}
