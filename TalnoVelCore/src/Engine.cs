/*
 * Runs the join-request bot on a worker thread: it optionally loads a set of allowed group ids,
 * opens the spreadsheet, opens a browser and logs in, then processes the configured groups in
 * rounds. For each group, ProcessGroup opens the requests page, scrapes new requests with
 * GetRequestOnBrowser, optionally approves them through ApproveRequest and DeclineRequest, and
 * appends them to the sheet in batches. In every round the no-approve groups are handled before
 * the approving ones. The counters of finished groups and saved requests are shared by all groups
 * of a run and shown through ReportProgress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Utilities;
using Utilities.Browser;
using Utilities.Facebook;

namespace TalnoVelCore {
    public class Engine : Utilities.Engine<Options> {
        /// <summary>
        /// Counts groups whose processing reached its end without a stop request or exception;
        /// reset at the start of each run.
        /// </summary>
        int _ProcessedGroup = 0;
        /// <summary>
        /// Counts requests handed to the sheet by the save step, including any that Append then
        /// skips as already present.
        /// </summary>
        int _SavedRequest = 0;
        protected override void RunThreadFunc() {
            try {
                _ProcessedGroup = 0;
                _SavedRequest = 0;
                ReportProgress();

                OnStatus("checking restrictions");
                // A null sheet URL leaves allowedGroupIds null, which makes ProcessGroup skip the
                // restriction check; otherwise a group id outside the set makes ProcessGroup
                // throw, and the per-group catch below logs it.
                var allowedGroupIds = Option.GoogleSheetOfAllowedGroupUrls == null ? null : ReadAllowedGroups(Option.GoogleSheetOfAllowedGroupUrls);

                OnStatus("opening google sheet");
                var gs = OpenGoogleSheet();
                // IsNeedExit is checked after each slow step so a stop request ends the run before
                // the next step starts.
                if (IsNeedExit) return;

                OnStatus("opening browser");
                var browser = OpenBrowser(reuseProfile: Option.IsReuseProfile);
                if (IsNeedExit) return;

                OnStatus("logging in");
                LoginHelper.Login(browser, Option.LoginId, Option.LoginPassword, OnStatus);

                // Loops until a stop request, or ends after one round when IsRunForever is false;
                // otherwise waits SleepBetweenRounds before the next round.
                for (int round = 1; ; round++) {
                    if (IsNeedExit) return;
                    OnStatus("round " + round);

                    foreach (var groupUrl in Option.GroupUrlsNoApprove) {
                        if (IsNeedExit) return;
                        // Each group runs in its own try, so a failure in one group, including the
                        // not-allowed exception, is logged and the remaining groups still run.
                        try {
                            ProcessGroup(browser, groupUrl, gs, false, Option.IsAnsweredQuestionsOnlyNoApprove, allowedGroupIds);
                        } catch (Exception ex) {
                            OnError(ex.ToString());
                        }
                        ReportProgress();
                    }

                    foreach (var groupUrl in Option.GroupUrls) {
                        if (IsNeedExit) return;
                        try {
                            ProcessGroup(browser, groupUrl, gs, true, Option.IsAnsweredQuestionsOnly, allowedGroupIds);
                        } catch (Exception ex) {
                            OnError(ex.ToString());
                        }
                        ReportProgress();
                    }

                    if (!Option.IsRunForever) {
                        break;
                    }

                    Sleep(Option.SleepBetweenRounds);
                }

                OnStatus("done!");
            } catch (Exception ex) {
                // Errors from setup steps such as logging in or opening the sheet land here and
                // end the run.
                OnError(ex.ToString());
            }
        }
        void ReportProgress() {
            OnProgress("group " + _ProcessedGroup + ", request " + _SavedRequest);
        }
        GoogleSheet OpenGoogleSheet() {
            var spreadsheetId = Utilities.GoogleSheet.SpreadSheet.GetIdFromUrl(Option.GoogleSheetUrl);
            // Built with detail fields on by default, so rows carry user id, appearance count and
            // the trailing detail columns.
            GoogleSheet gs = new GoogleSheet("SerialPoster", spreadsheetId, "ClientSecret.json");
            gs.Open();

            // during checking I also force to read all data from spreadsheet, to make the Append faster in main routine
            var requests = gs.ReadAll();
            OnStatus("found " + requests.Length + " requests in spreadsheet");

            return gs;
        }
        void SaveToGoogleSheet(GoogleSheet sheet, Request[] requests) {
            sheet.Append(requests);
        }
        /// <summary>
        /// Uses only the group id, so any URL form of the same group, e.g. one whose id is 123,
        /// leads to the page ending in groups/123/requests.
        /// </summary>
        static string GetRequestUrl(string groupUrl) {
            var groupId = UrlHelper.GetIdOfGroupFromUrl(groupUrl);
            return "https://www.facebook.com/groups/" + groupId + "/requests";
        }
        /// <summary>
        /// Scrapes one group's pending requests page pass by pass until no new requests appear,
        /// saving each pass's new requests and, when approveRequest is set, approving them. A
        /// request whose approval brings up the dialog goes into pendingUserIds and is declined
        /// when a later fetch returns it. Throws when the group is outside a non-null allowed set
        /// or when the page lacks expected elements.
        /// </summary>
        void ProcessGroup(Browser browser, string groupUrl, GoogleSheet spreadsheet, bool approveRequest, bool selectAnsweredQuestionsOnly, HashSet<string> allowedGroupIds) {
            var groupId = UrlHelper.GetIdOfGroupFromUrl(groupUrl);
            if (allowedGroupIds != null && !allowedGroupIds.Contains(groupId)) {
                throw new Exception("You are not allowed to run this bot on the group " + groupUrl);
            }

            var requestUrl = GetRequestUrl(groupUrl);
            OnStatus("opening requests " + requestUrl);
            browser.GoTo(requestUrl);

            // wait
            OnStatus("wait 3s");
            // Fixed pause for the page to render before the name lookup, which itself waits up to
            // 30 seconds.
            Thread.Sleep(3 * 1000);

            OnStatus("getting name of group");
            var groupName = GetNameOfGroup(browser);

            if (selectAnsweredQuestionsOnly) {
                OnStatus("selecting Answered Questions");
                SelectAnsweredQuestions(browser);
            }

            // Ids already taken from the page in this call; GetRequestOnBrowser stops at the first
            // of them, so only entries not yet seen come back.
            var usersProcessed = new HashSet<string>();
            // True only on the first pass: an empty first fetch ends the group at once, while
            // later empty fetches are tolerated up to five in a row.
            bool checkNoRequestPressed = true;
            var noNewUserCount = 0;
            // Users whose approval failed; the next time one of them is fetched it is declined
            // instead of approved.
            var pendingUserIds = new HashSet<string>();
            List<Request> requestsToSave = new List<Request>();
            // Appends the queued batch, adds its size to the saved counter and clears the list so
            // the same objects are not appended again; always returns true.
            var save = new Func<bool>(() => {
                if (requestsToSave.Count > 0) {
                    OnStatus("saving " + requestsToSave.Count + " to spreadsheet");

                    SaveToGoogleSheet(spreadsheet, requestsToSave.ToArray());
                    OnStatus("saved");

                    _SavedRequest += requestsToSave.Count;
                    ReportProgress();
                    requestsToSave.Clear();
                }
                return true;
            });

            for (; ; ) {

                if (IsNeedExit) return;

                // get request on browser
                OnStatus("getting requests");
                var requests = GetRequestOnBrowser(browser, groupName, usersProcessed);
                if (requests != null && requests.Length > 0) {
                    foreach (var r in requests) {
                        // A user seen earlier in this call or twice in one batch is queued only
                        // once.
                        if (usersProcessed.Contains(r.UserId)) continue;
                        usersProcessed.Add(r.UserId);
                        OnStatus(r.UserName);
                        requestsToSave.Add(r);
                    }

                    if (approveRequest) {
                        // approve also
                        bool anyDeclined = false;
                        foreach (var r in requests) {
                            if (!anyDeclined) {
                                try {
                                    if (pendingUserIds.Contains(r.UserId)) {
                                        OnStatus("declining " + r.UserName);
                                        pendingUserIds.Remove(r.UserId);
                                        DeclineRequest(browser, r);
                                        OnStatus("declined");
                                    } else {
                                        OnStatus("approving " + r.UserName);
                                        if (!ApproveRequest(browser, r)) {
                                            requestsToSave.Remove(r);
                                            pendingUserIds.Add(r.UserId);
                                            anyDeclined = true;
                                            OnStatus("cant approve " + r.UserName + ", decline his request after reload");
                                        } else {
                                            OnStatus("approved");
                                        }
                                        // Waits the configured Sleep after each approval attempt
                                        // that did not throw; declines take no pause.
                                        Sleep(Option.Sleep);
                                    }
                                } catch (Exception ex) {
                                    OnError(ex.ToString());
                                }
                            }

                            // From the failed request onward, itself included, users are dropped
                            // from usersProcessed and from the save list so a later fetch can
                            // return them; with batch A, B, C and B failing, A stays saved while B
                            // and C leave both collections.
                            if (anyDeclined) {
                                usersProcessed.Remove(r.UserId);
                                requestsToSave.Remove(r);
                            }
                        }
                    }

                    // Any non-empty fetch resets the run of empty fetches.
                    noNewUserCount = 0;
                } else {
                    if (checkNoRequestPressed) {
                        OnStatus("no request");
                        break;
                    }
                    noNewUserCount++;
                    // Five empty fetches in a row after the first pass end the group.
                    if (noNewUserCount == 5) {
                        break;
                    }
                }

                // Saves after every non-empty pass so scraped rows reach the sheet even if a later
                // pass throws.
                save();

                // load more
                OnStatus("loading more requests");
                // Up to five scrolls one second apart, stopping once the browser reports the
                // bottom, so more requests are loaded for the next fetch.
                for (int x = 0; x < 5; x++) {
                    if (IsNeedExit) return;
                    browser.ScrollToBottom();
                    Thread.Sleep(1000);
                    if (browser.IsAtBottom) break;
                }
                checkNoRequestPressed = false;
            }

            save();

            // Not reached on a stop request or an exception, so the counter only grows for groups
            // that finished.
            _ProcessedGroup++;
        }
        /// <summary>
        /// Filters the list by clicking the popover button labelled Questions and then the Answered
        /// Questions item of the menu it opens; throws if the button, the menu within three seconds
        /// or the item is missing, which aborts the group.
        /// </summary>
        void SelectAnsweredQuestions(Browser browser) {
            var dropdown = browser.FindElements("//div[contains(@class, 'uiPopover')]/a[@role='button']")
                .Where(a => a.FindElement("./span")?.Text?.Trim() == "Questions")
                .FirstOrDefault();
            if (dropdown == null) {
                throw new Exception("cant find Questions button");
            }
            dropdown.Click();

            // wait for menu
            var menu = browser.WaitUntilElementExist("//ul[@role='menu']", TimeSpan.FromSeconds(3));
            if (menu == null) {
                throw new Exception("cant find menu");
            }

            var answeredQuestion = menu.FindElements(".//a")
                .Where(a => a.FindElement("./span/span")?.Text?.Trim() == "Answered Questions")
                .FirstOrDefault();
            if (answeredQuestion == null) {
                throw new Exception("cant find Answered Questions button");
            }
            answeredQuestion.Click();
            Thread.Sleep(1000);
        }
        /// <summary>
        /// Waits up to 30 seconds for the group heading and falls back to the page title when it
        /// never appears.
        /// </summary>
        string GetNameOfGroup(Browser browser) {
            var nameContainer = browser.WaitUntilElementExist("//h1[@id='seo_h1_tag']", TimeSpan.FromSeconds(30));
            if (nameContainer != null) {
                return nameContainer.TextOnScreen.Trim();
            }

            return browser.Title;
        }
        /// <summary>
        /// Walks the list bottom-up and stops at the first user in userIdsToSkip, returning only
        /// entries below the last one already seen, in bottom-to-top order. Returns null when the
        /// list is missing or empty or a stop was requested, and throws when an entry has no name
        /// element.
        /// </summary>
        Request[] GetRequestOnBrowser(Browser browser, string groupName, HashSet<string> userIdsToSkip) {
            var requestList = browser.WaitUntilElementExist("//div[@id='member_requests_pagelet']", TimeSpan.FromSeconds(30));
            var reqs = requestList?.FindElement(".//ul", "uiList")?.FindElements("./li");
            if (reqs == null || reqs.Length == 0) {
                return null;
            }

            List<Request> ret = new List<Request>();
            // I use reverse order to speed up the finding
            for (int i = reqs.Length - 1; i >= 0; i--) {
                var req = reqs[i];

                if (IsNeedExit) return null;

                var nameContainer = req.FindElement(".//div", "_42ef")?.FindElement("./div/div[2]");
                if (nameContainer == null) {
                    throw new Exception("cant find user name");
                }
                var userId = req.GetAttribute("data-testid");
                // Breaks rather than skips, so a new entry sitting above the first seen one is not
                // returned.
                if (userIdsToSkip.Contains(userId)) break;

                var userName = nameContainer.Text.Trim();
                string href;
                if (nameContainer.Contains(".//a")) {
                    href = nameContainer.FindElement(".//a").GetAttribute("href");
                } else {
                    href = "";
                }

                DateTime? timeUtc;
                int? friendCount = null, friendInGroupCount = null;
                int? groupInCommonCount = null;
                int? otherGroupCount = null;
                var others = new List<string>();

                var timeElement = req.FindElement(".//abbr", "livetimestamp");
                // data-utime is taken as whole seconds added to the fixed epoch in the code, so 90
                // gives a minute and a half past it; with no timestamp element the time stays
                // null.
                timeUtc = timeElement == null ? null : (DateTime?)(new DateTime(1970, 1, 1) + TimeSpan.FromSeconds(long.Parse(timeElement.GetAttribute("data-utime"))));

                var info = req.FindElement(".//div", "_z_4");
                var infos = info.FindElements(".//li");
                // Each info line is tried against the three patterns in order, so a line matching
                // the friends pattern is never read as a groups line. Commas are stripped before
                // parsing: '1,234 Friends · 5 Friends in Group' gives 1234 and 5, '2 Groups in
                // Common · 7 Other Groups' gives 2 and 7, and a line ending in '4 Groups' gives
                // OtherGroupCount 4.
                var regex1 = new Regex(@".*?([0-9,]+) Friend[s]*.+?([0-9,]+) Friend[s]* in Group.*");
                var regex2 = new Regex(@".*?([0-9,]+) Group[s]* in Common.+?([0-9,]+) Other Group[s]*");
                var regex3 = new Regex(@".*?([0-9,]+) Group[s]$");
                foreach (var infoItem in infos) {
                    var txt = infoItem.Text.Trim();
                    var m1 = regex1.Match(txt);
                    var m2 = regex2.Match(txt);
                    var m3 = regex3.Match(txt);
                    if (m1.Success) {
                        friendCount = int.Parse(m1.Groups[1].Value.Replace(",", ""));
                        friendInGroupCount = int.Parse(m1.Groups[2].Value.Replace(",", ""));
                    } else  if (m2.Success) {
                        groupInCommonCount = int.Parse(m2.Groups[1].Value.Replace(",", ""));
                        otherGroupCount = int.Parse(m2.Groups[2].Value.Replace(",", ""));
                    } else if (m3.Success) {
                        otherGroupCount = int.Parse(m3.Groups[1].Value.Replace(",", ""));
                    } else if(txt.Length > 0) {
                        others.Add(txt);
                    }
                }

                // Each answer item gives the text of its div child as the question and of its text
                // child as the answer; with no answer block the list stays empty.
                var qaContainers = req.FindElement(".//div", "_4wsr")?.FindElement(".//ul", "uiList")?.FindElements("./li");

                var qa = new List<Request.QuestionAndAnswer>();
                if (qaContainers != null) {
                    foreach (var item in qaContainers) {
                        var q = item.FindElement("./div").Text.Trim();
                        var a = item.FindElement("./text").Text.Trim();
                        qa.Add(new Request.QuestionAndAnswer() { Question = q, Answer = a });
                    }
                }
                // Container keeps the list item so ApproveRequest and DeclineRequest can find the
                // buttons inside it.
                ret.Add(new Request() { ScrapeTimeUTC = DateTime.UtcNow, Container = req, GroupName = groupName, UserId = userId, UserName = userName, TimeUTC = timeUtc, FriendCount = friendCount, FriendInGroupCount = friendInGroupCount, GroupInCommonCount = groupInCommonCount, OtherGroupCount = otherGroupCount, OtherFields = others.ToArray(), UserProfileUrl = href, QuestionAndAnswers = qa.ToArray() });
            }
            return ret.ToArray();
        }
        /// <summary>
        /// Returns false after dismissing a cancel link that shows within two seconds of the click;
        /// ProcessGroup then declines that user on a later pass. Throws when the button is missing
        /// or both clicks fail.
        /// </summary>
        bool ApproveRequest(Browser browser, Request request) {
            var btn = request.Container.FindElement(".//button[@data-testid='approve_pending_member']");
            if (btn == null) {
                throw new Exception("cant find approve button");
            }

            Exception clickException = null;
            for (int attempt = 0; attempt < 2; attempt++) {
                // The retry first scrolls so the button sits about a third of the way down the
                // view: button at y 2000, scroll at 1500 and height 900 pass 200 to Scroll.
                if (attempt > 0) {
                    int pos = btn.Position.Y - browser.ScrollPosition.Y - browser.Size.Height / 3;
                    browser.Scroll(0, pos);
                }
                try {
                    btn.Click();
                    clickException = null;
                    break;
                } catch (Exception ex) {
                    clickException = ex;
                }
            }
            // The exception of the second failed click is rethrown.
            if (clickException != null) {
                throw clickException;
            }

            // I have 1 time when this message appear 
            var alertDialog = browser.WaitUntilElementExist("//a[@action='cancel']", TimeSpan.FromSeconds(2));
            if (alertDialog != null && alertDialog.IsDisplayed) {
                OnStatus("alert dialog is shown, just dismiss it");
                alertDialog.Click();
                return false;
            }

            return true;
        }
        /// <summary>
        /// Same two-attempt click with scrolling as ApproveRequest, without the dialog check.
        /// </summary>
        void DeclineRequest(Browser browser, Request request) {
            var declineBtn = request.Container.FindElement(".//button[@name='decline']");
            if (declineBtn == null) {
                throw new Exception("cant find decline button");
            }

            Exception clickException = null;
            for (int attempt = 0; attempt < 2; attempt++) {
                if (attempt > 0) {
                    int pos = declineBtn.Position.Y - browser.ScrollPosition.Y - browser.Size.Height / 3;
                    browser.Scroll(0, pos);
                }
                try {
                    declineBtn.Click();
                    clickException = null;
                    break;
                } catch (Exception ex) {
                    clickException = ex;
                }
            }
            if (clickException != null) {
                throw clickException;
            }
        }
        /// <summary>
        /// Collects the ids of group URLs found in the restriction sheet, ignoring entries that are
        /// not a single group's URL; ProcessGroup throws for any group id outside this set.
        /// </summary>
        public HashSet<string> ReadAllowedGroups(string googleSheetUrl) {
            var ret = new HashSet<string>();
            var reader = new Utilities.GoogleSheet.ConfigReader(googleSheetUrl, "restriction.json", "FB Bots");
            var groupUrls = reader.ReadAll();
            foreach (var groupUrl in groupUrls) {
                if (!UrlHelper.IsUrlOfOneGroup(groupUrl)) continue;
                var groupId = UrlHelper.GetIdOfGroupFromUrl(groupUrl);
                if (ret.Contains(groupId)) continue;
                ret.Add(groupId);
            }
            return ret;
        }
    }
}
