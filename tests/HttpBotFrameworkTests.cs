using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HttpBotFramework.FacebookModels;
using HttpBotFramework.Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Facebook models of HttpBotFramework over HTTP on the Facebook stand-in, which shows
    /// three posts, comments or replies per page.
    /// </summary>
    public class HttpBotFrameworkTests
    {
        /// <summary>
        /// Every time in the data is an offset in seconds from T0. Post i is at T0 + 3600·i, a
        /// comment at minute m is at T0 + 60·m, and reply i is at T0 + 600 + 60·i.
        /// </summary>
        const long T0 = 1699999980;
        const string GroupUrl = "https://www.facebook.com/groups/cookingclub/";
        const string PostUrl = "https://www.facebook.com/groups/cookingclub/permalink/901/";

        public HttpBotFrameworkTests()
        {
            // Only user 100001 has an email and password, so LoginAsync is run as that user.
            var users = new[]
            {
                new { id = "100001", name = "Alice Smith", email = "alice@example.com", password = "secret" },
                new { id = "100002", name = "Bob Jones", email = (string)null, password = (string)null },
                new { id = "100003", name = "Carol White", email = (string)null, password = (string)null },
            };
            // There are two pending requests. The second has cannotApprove set, and
            // MemberRequestIsReadApprovedAndDeclined expects approving it to throw.
            var requests = new[]
            {
                new { userId = "100002", time = T0, friendCount = 1234, friendsInGroup = 5, groupsInCommon = 3, otherGroups = 12, cannotApprove = false,
                      info = new[] { "Lives in Paris", "Joined Facebook in March 2015" }, answers = new[] { new { question = "Why join?", answer = "I love food" } } },
                new { userId = "100003", time = T0, friendCount = 1, friendsInGroup = 1, groupsInCommon = 0, otherGroups = 2, cannotApprove = true,
                      info = new string[0], answers = new[] { new { question = "Why join?", answer = "" } } },
            };
            // Each comment's text equals its id, so content assertions read ids. Only c4 has
            // replies: r1 to r4, by 100002, 100003, 100001 and 100002, one minute apart.
            Func<string, int, string, object> comment = (id, minute, author) => new
            {
                id, authorId = author, time = T0 + 60 * minute, text = id,
                replies = id != "c4" ? new object[0] : new[] { "100002", "100003", "100001", "100002" }.Select((a, i) => new { id = "r" + (i + 1), authorId = a, time = T0 + 600 + 60 * i, text = "ok" }).ToArray()
            };
            // Builds posts 901 to 904, one hour apart. Even-numbered posts are by 100003 and
            // odd-numbered ones by 100002. Only 902 links event 777, and only 901 has comments, c1
            // to c4 at minutes 1 to 4.
            var posts = Enumerable.Range(1, 4).Select(i => new
            {
                id = "90" + i, groupId = "cookingclub", authorId = i % 2 == 0 ? "100003" : "100002", time = T0 + 3600 * i, text = "post " + i,
                eventId = i == 2 ? "777" : null,
                comments = i != 1 ? new object[0] : new[] { comment("c1", 1, "100002"), comment("c2", 2, "100003"), comment("c3", 3, "100002"), comment("c4", 4, "100003") }
            });
            StandIns.LoadFacebook(new
            {
                users,
                groups = new[] { new { id = "cookingclub", numericId = "5001", name = "Cooking Club", members = new[] { "100001" }, requests } },
                posts,
                events = new[] { new { id = "777", name = "Spring Picnic" } }
            });
        }

        /// <summary>
        /// Keeps calling GetNextAsync until FinishedAll turns true, and keeps each page as its own
        /// list. If FinishedAll never turns true, the loop never ends.
        /// </summary>
        static async Task<List<List<T>>> ReadAllAsync<T>(Reader<T> reader)
        {
            var pages = new List<List<T>>();
            while (!reader.FinishedAll)
            {
                pages.Add((await reader.GetNextAsync()).ToList());
            }
            return pages;
        }

        [Fact]
        public async Task GroupPostsComeNewestFirstOverTwoPages()
        {
            using (var control = new Control(null))
            {
                var group = await control.OpenGroupAsync(GroupUrl);
                Assert.Equal("Cooking Club", await group.GetNameAsync());
                Assert.Equal("5001", await group.GetNumericIdAsync());

                var pages = await ReadAllAsync(await group.GetPostsAsync(Group.GetPostMode.NewestToOldest));
                var ids = await Task.WhenAll(pages.Select(async p => string.Join(",", await Task.WhenAll(p.Select(post => post.GetIdAsync())))));
                // Newest first, 904, 903 and 902 fill the first page of three, and 901 sits alone
                // on the second.
                Assert.Equal(new[] { "904,903,902", "901" }, ids);

                // pages[0][1] is post 903: odd-numbered, so its author is 100002, its time is T0 +
                // 3·3600, its text is "post 3", and it has no event.
                var post = pages[0][1];
                Assert.Equal("Bob Jones", await (await post.GetAuthorAsync()).GetNameAsync());
                Assert.Equal(new DateTime(2023, 11, 15, 1, 13, 0, DateTimeKind.Utc), await post.GetTimeUTCAsync());
                Assert.Equal("post 3", await post.GetContentAsync());
                Assert.Null(await post.GetUrlOfEventInContentAsync());
            }
        }

        [Fact]
        public async Task CommentsComeInBothOrders()
        {
            using (var control = new Control(null))
            {
                var post = await control.OpenPostAsync(PostUrl);
                var lastFirst = (await ReadAllAsync(await post.GetCommentsAsync(Post.GetCommentModes.LastFirst))).SelectMany(p => p);
                var recent = (await ReadAllAsync(await post.GetCommentsAsync(Post.GetCommentModes.Recent))).SelectMany(p => p).ToList();

                // LastFirst yields c2, c3, c4, then c1, while Recent yields newest first.
                // recent[0] is therefore c4, by 100003 at T0 + 240.
                Assert.Equal(new[] { "c2", "c3", "c4", "c1" }, await Task.WhenAll(lastFirst.Select(c => c.GetContentAsync())));
                Assert.Equal(new[] { "c4", "c3", "c2", "c1" }, await Task.WhenAll(recent.Select(c => c.GetContentAsync())));
                Assert.Equal("Carol White", await (await recent[0].GetAuthorAsync()).GetNameAsync());
                Assert.Equal(new DateTime(2023, 11, 14, 22, 17, 0, DateTimeKind.Utc), await recent[0].GetTimeUTCAsync());
            }
        }

        [Fact]
        public async Task SentReplyAppearsAmongRepliesWithItsMentions()
        {
            using (var control = await Control.LoginAsync("alice@example.com", "secret"))
            {
                var post = await control.OpenPostAsync(PostUrl);
                // The first comment in Recent order is c4, the only one with replies. Its default
                // actor is the logged-in user, 100001.
                var comment = (await (await post.GetCommentsAsync(Post.GetCommentModes.Recent)).GetNextAsync()).First();
                Assert.Equal("100001", await comment.GetDefaultActorIdAsync());

                var pages = await ReadAllAsync(await comment.GetRepliesAsync());
                var authors = await Task.WhenAll(pages.Select(async p => string.Join(",", await Task.WhenAll(p.Select(async r => await (await r.GetAuthorAsync()).GetNameAsync())))));
                // The first page holds r2, r3 and r4 (authors 100003, 100001, 100002), and the
                // second page holds r1 (100002).
                Assert.Equal(new[] { "Carol White,Alice Smith,Bob Jones", "Bob Jones" }, authors);

                var reply = await comment.SendReplyAsync("Thanks", new[] { new TagData("100002", "Bob Jones"), new TagData("5001", "Cooking Club") }, " ");
                Assert.Equal("100001", await (await reply.GetAuthorAsync()).GetNumericIdAsync());
                var firstPage = await (await comment.GetRepliesAsync()).GetNextAsync();
                // The new reply must be the last item on the first page of a fresh reader,
                // matching the order checked above.
                Assert.Equal(reply.Url, firstPage.Last().Url);

                var sent = StandIns.FacebookState()["posts"].First(p => (string)p["id"] == "901")["comments"].First(c => (string)c["id"] == "c4")["replies"].Last();
                // The stored text puts each tag as @[id:name], then the separator, ahead of the
                // message.
                Assert.Equal("@[100002:Bob Jones] @[5001:Cooking Club] Thanks", (string)sent["text"]);
            }
        }

        [Fact]
        public async Task MemberRequestIsReadApprovedAndDeclined()
        {
            using (var control = await Control.LoginAsync("alice@example.com", "secret"))
            {
                var group = await control.OpenGroupAsync(GroupUrl);
                // Both requests are counted before any page is read.
                Assert.Equal(2, await group.GetMemberRequestCountAsync());
                var requests = (await ReadAllAsync(await group.GetMemberRequestsAsync())).SelectMany(p => p).ToList();
                Assert.Equal(2, requests.Count);

                var bob = requests[0];
                var user = await bob.GetUserAsync();
                Assert.Equal(new[] { "100002", "Bob Jones", "https://www.facebook.com/profile.php?id=100002" }, new[] { await user.GetIdAsync(), await user.GetNameAsync(), user.Url });
                Assert.Equal("Bob Jones", await (await bob.GetInviterAsync()).GetNameAsync());
                Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 0, DateTimeKind.Utc), await bob.GetRequestTimeUTCAsync());
                // These values come straight from the first request's fields in the constructor:
                // 1234 friends, 5 friends in the group, 3 groups in common, and 12 other groups.
                Assert.Equal(new[] { 1234, 5, 3, 12 }, new[] { (await bob.GetFriendCountAsync()).Value, (await bob.GetFriendsInGroupAsync()).Count(), (await bob.GetGroupsInCommonAsync()).Count(), (await bob.GetOpenGroupsAsync()).Count() });
                Assert.Equal("Why join?=I love food", string.Join(";", (await bob.GetQuestionAndAnswersAsync()).Select(qa => qa.Question + "=" + qa.Answer)));
                Assert.Equal(new[] { "Lives in Paris", "Joined Facebook in March 2015" }, (await bob.GetTimelineContextItemsAsync()).Select(i => i.Text));
                // The join time comes from the "Joined Facebook in" info line, set to the first
                // day of that month.
                Assert.Equal(new DateTime(2015, 3, 1), await bob.GetJoinFacebookTimeAsync());

                await bob.ApproveAsync();
                // The second request has cannotApprove set, so approving it throws, while
                // declining it still succeeds.
                await Assert.ThrowsAsync<Exception>(() => requests[1].ApproveAsync());
                await requests[1].DeclineAsync();

                var state = StandIns.FacebookState()["groups"][0];
                Assert.Empty(state["requests"]);
                // After both decisions no request is left, and only the approved user 100002 is
                // added after the existing member.
                Assert.Equal(new[] { "100001", "100002" }, state["members"].Select(m => (string)m));
            }
        }

        [Fact]
        public async Task EventLinkedByAPostGivesItsName()
        {
            using (var control = new Control(null))
            {
                var post = await control.OpenPostAsync("https://www.facebook.com/groups/cookingclub/permalink/902/");
                // Post 902 links event 777, and the URL it yields opens that event.
                var ev = await control.OpenEventAsync(await post.GetUrlOfEventInContentAsync());
                Assert.Equal("777", ev.Id);
                Assert.Equal("Spring Picnic", await ev.GetNameAsync());
            }
        }

        [Fact]
        public async Task DetectsPostAndGroupUrls()
        {
            using (var control = new Control(null))
            {
                // A permalink URL is detected as a post, and the bare group URL as a group.
                Assert.Equal(UrlHelper.UrlType.Post, await UrlHelper.DetectTypeOfUrlAsync(control, PostUrl));
                Assert.Equal(UrlHelper.UrlType.Group, await UrlHelper.DetectTypeOfUrlAsync(control, GroupUrl));
            }
        }
    }
}
