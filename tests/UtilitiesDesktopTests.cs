using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Utilities.Facebook;
using Inbox = Utilities.Facebook.PageInbox.Inbox;
using Utilities.FacebookWebPage;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Utilities' readers of Facebook's desktop layout, its post search and a page's inbox, in
    /// Chromium on the stand-in. Lists show three comments, replies or results at a time and five
    /// inbox threads. One browser, logged in as an admin of both pages, serves the class.
    /// </summary>
    public class UtilitiesDesktopTests : IClassFixture<UtilitiesDesktopTests.LoggedInBrowser>
    {
        /// <summary>
        /// Base Unix seconds; every seeded time is an offset from it, and Time turns an offset back
        /// into a DateTime.
        /// </summary>
        const long T0 = 1699999980;
        const string GroupUrl = "https://www.facebook.com/groups/cookingclub/";

        /// <summary>Over 120 characters, so only its start shows until "See more" is clicked.</summary>
        static string LongText(string head)
        {
            // Five 24-character sentences plus four spaces make 124 characters, before the head is
            // even added.
            return head + " " + string.Join(" ", Enumerable.Repeat("Slow cooking takes time.", 5));
        }

        static DateTime Time(long secondsAfterT0)
        {
            // Epoch plus T0 plus the offset; for example Time(3660) is c1's time, one hour and one
            // minute after T0.
            return new DateTime(1970, 1, 1).AddSeconds(T0 + secondsAfterT0);
        }

        static object Comment(string id, string authorId, long time, string text, params object[] replies)
        {
            // Stored times are absolute, so callers pass offsets from T0.
            return new { id, authorId, time = T0 + time, text, replies };
        }

        static object Post(string id, string groupId, string pageId, string authorId, long time, string text, params object[] comments)
        {
            // A group post has an empty or null pageId, and a page post has an empty groupId.
            return new { id, groupId, pageId, authorId, time = T0 + time, text, comments };
        }

        /// <summary>
        /// Cooking Club: Bob's post 901 (comments c1-c5, c4 with replies r1-r4) and the bakery's 902.
        /// Soup Club: posts 921-925 for the search. The bakery's posts 801-802 and inbox threads with
        /// seven people; the flower shop's posts 811-813 to write on; the tea shop with nothing.
        /// </summary>
        public class LoggedInBrowser : IDisposable
        {
            /// <summary>
            /// One browser and one login serve every test in the class.
            /// </summary>
            public readonly Utilities.Browser.Browser Browser = new Utilities.Browser.Browser();

            public LoggedInBrowser()
            {
                // Ids follow position: Alice 100001 through Frank 100008. The two "Dan Brown"
                // entries are 100004 and 100005, and "Dan Browning" is 100006.
                var names = new[] { "Alice Smith", "Bob Jones", "Carol White", "Dan Brown", "Dan Brown", "Dan Browning", "Erin Gray", "Frank Green" };
                // Odd replies are Bob's and even ones Carol's, at 3600 + 600 + 60·i seconds; r2 is
                // at 4320.
                var replies = Enumerable.Range(1, 4).Select(i => Comment("r" + i, i % 2 == 0 ? "100003" : "100002", 3600 + 600 + 60 * i, "r" + i)).ToArray();
                // Comment i is at 3600 + 60·i, so c1 is at 3660. c1 gets the long text and only c4
                // has replies.
                var comments = Enumerable.Range(1, 5).Select(i => Comment("c" + i, i % 2 == 0 ? "100003" : "100002", 3600 + 60 * i, i == 1 ? LongText("c1") : "c" + i, i == 4 ? replies : new object[0])).ToArray();
                // Threads 7001 to 7007 belong to users 100002 to 100008, each with one message at
                // T0 + 60·i, so Frank's thread 7007 is the newest at T0 + 420.
                StandIns.LoadFacebook(new
                {
                    users = names.Select((name, i) => new { id = (100001 + i).ToString(), name, email = i == 0 ? "alice@example.com" : null, password = i == 0 ? "secret" : null }),
                    groups = new[] { new { id = "cookingclub", numericId = "5001", name = "Cooking Club", members = new[] { "100001" } }, new { id = "soupclub", numericId = "5002", name = "Soup Club", members = new[] { "100001" } } },
                    pages = new[] { new { id = "bakery", name = "Sunny Bakery", admins = new[] { "100001" } }, new { id = "flowershop", name = "Green Flowers", admins = new[] { "100001" } }, new { id = "teashop", name = "Tea Shop", admins = new[] { "100001" } } },
                    posts = new[]
                    {
                        Post("901", "cookingclub", null, "100002", 3600, LongText("post 1"), comments),
                        Post("902", "cookingclub", null, "bakery", 7200, "Fresh bread for the club"),
                        Post("921", "soupclub", null, "100002", 3600, "Tomato soup tonight", Comment("s1", "100003", 4000, "yum")),
                        Post("922", "soupclub", null, "100003", 7200, "Any soup recipes?", Comment("s2", "100002", 8000, "Leek"), Comment("s3", "100002", 8100, "Pea")),
                        Post("923", "soupclub", null, "bakery", 10800, "Soup and bread deal"),
                        Post("924", "soupclub", null, "100002", 14400, "Onion SOUP"),
                        Post("925", "soupclub", null, "100003", 18000, "Pasta night"),
                        Post("801", "", "bakery", "bakery", 3600, "bread 1"),
                        Post("802", "", "bakery", "bakery", 7200, "bread 2"),
                        Post("811", "", "flowershop", "flowershop", 3600, "Roses are in", Comment("m1", "100002", 3700, "m1")),
                        Post("812", "", "flowershop", "flowershop", 7200, "Tulips are in"),
                        Post("813", "", "flowershop", "flowershop", 10800, "Lilies are in", Comment("n1", "100002", 10900, "n1"), Comment("n2", "100003", 11000, "n2")),
                    },
                    threads = Enumerable.Range(1, 7).Select(i => new
                    {
                        id = "700" + i,
                        pageId = "bakery",
                        userId = (100001 + i).ToString(),
                        messages = new[] { new { authorId = (100001 + i).ToString(), time = T0 + 60 * i, text = "hello " + i } }
                    })
                });
                Browser.Open(true, null, false, false, false);
                // Logs in as Alice with a status callback that ignores every message.
                LoginHelper.Login(Browser, "alice@example.com", "secret", s => { });
            }

            public void Dispose()
            {
                Browser.Dispose();
            }
        }

        readonly Utilities.Browser.Browser _Browser;

        public UtilitiesDesktopTests(LoggedInBrowser fixture)
        {
            _Browser = fixture.Browser;
        }

        WWWPost[] PostsOnPage()
        {
            // Reads the posts of the page now in the browser; the cast reaches the desktop members
            // the tests use.
            return new WWWWebPage(_Browser).GetPostsOnPage().Cast<WWWPost>().ToArray();
        }

        static JToken SavedPost(string id)
        {
            return StandIns.FacebookState()["posts"].First(p => (string)p["id"] == id);
        }

        [Fact]
        public void GroupAndPageFeedsGivePostsWithAuthorTimeAndWholeMessage()
        {
            _Browser.GoTo(GroupUrl);
            var posts = PostsOnPage();
            // Newest first: 902 at 7200 comes before 901 at 3600.
            Assert.Equal(new[] { "902", "901" }, posts.Select(p => p.Id));
            Assert.Equal(new[] { "Bob Jones", LongText("post 1") }, new[] { posts[1].AuthorName, posts[1].Message });
            // A person's name links to profile.php with the id, while a page's name, on the next
            // line, links to the page URL.
            Assert.EndsWith("/profile.php?id=100002", posts[1].AuthorProfileUrl);
            Assert.Equal(Time(3600), posts[1].TimeUTC);
            Assert.Equal(new[] { "Sunny Bakery", "https://www.facebook.com/bakery/" }, new[] { posts[0].AuthorName, posts[0].AuthorProfileUrl });

            // On the page's own feed its posts name it without a link.
            _Browser.GoTo("https://www.facebook.com/bakery");
            posts = PostsOnPage();
            Assert.Equal(new[] { "802", "801" }, posts.Select(p => p.Id));
            Assert.Equal(new[] { "Sunny Bakery", "", "bread 2" }, new[] { posts[0].AuthorName, posts[0].AuthorProfileUrl, posts[0].Message });
        }

        [Fact]
        public void PostLoadsEarlierCommentsAndACommentItsEarlierReplies()
        {
            _Browser.GoTo(GroupUrl + "permalink/901/");
            var post = PostsOnPage().Single();
            // Only the latest three comments show at first.
            Assert.Equal(new[] { "c3", "c4", "c5" }, post.GetCommentsOnPage().Cast<WWWComment>().Select(c => c.Id));
            // Up to five loads; the post is read again from the page after each load.
            for (int i = 0; i < 5 && post.HasMoreComment; i++)
            {
                post.LoadMoreComment();
                post = PostsOnPage().Single();
            }
            var comments = post.GetCommentsOnPage().Cast<WWWComment>().ToArray();
            Assert.Equal(new[] { "c1", "c2", "c3", "c4", "c5" }, comments.Select(c => c.Id));
            Assert.Equal(new[] { "Bob Jones", LongText("c1") }, new[] { comments[0].AuthorName, comments[0].Message });
            Assert.EndsWith("/profile.php?id=100002", comments[0].AuthorProfileUrl);
            Assert.Equal(Time(3660), comments[0].TimeUTC);
            // c1 is Bob's, not the admin's.
            Assert.False(comments[0].IsPostedByAdmin());

            var c4 = comments[3];
            // Replies show the latest three, and one load brings in r1 and ends the list.
            Assert.Equal(new[] { "r2", "r3", "r4" }, c4.GetRepliesOnPage().Select(r => r.Message));
            Assert.True(c4.HasMoreReply);
            c4.LoadMoreReply();
            Assert.False(c4.HasMoreReply);
            var replies = c4.GetRepliesOnPage().Cast<WWWReply>().ToArray();
            Assert.Equal(new[] { "r1", "r2", "r3", "r4" }, replies.Select(r => r.Message));
            Assert.Equal("Carol White", replies[1].AuthorName);
            Assert.EndsWith("/profile.php?id=100003", replies[1].AuthorProfileUrl);
            Assert.Equal(Time(4320), replies[1].TimeUTC);
            // A reply's URL joins the post permalink, the comment id and the reply id.
            Assert.EndsWith("/permalink/901/?comment_id=c4&reply_comment_id=r2", replies[1].Url);
        }

        [Fact]
        public void OlderCommentListPairsEachReplyListWithTheCommentBeforeIt()
        {
            // This layout addresses the post by the group's numeric id, 5001, and shows all five
            // comments at once.
            _Browser.GoTo("https://www.facebook.com/permalink.php?story_fbid=901&id=5001");
            var comments = PostsOnPage().Single().GetCommentsOnPage().Cast<WWWComment>().ToArray();
            Assert.Equal(new[] { "c1", "c2", "c3", "c4", "c5" }, comments.Select(c => c.Id));
            // Only the reply list placed after c4 is attached to c4; the other comments get none.
            Assert.Equal(new[] { "", "", "", "r1 r2 r3 r4", "" }, comments.Select(c => string.Join(" ", c.GetRepliesOnPage().Select(r => r.Message))));
        }

        [Fact]
        public void PageAdminCommentsAndRepliesAsThePage()
        {
            var url = "https://www.facebook.com/flowershop/posts/811/";
            _Browser.GoTo(url);
            var post = PostsOnPage().Single();
            // Alice, an admin of the flower shop, comments on the shop's post and is shown as the
            // page.
            var comment = (WWWComment)post.PostComment("Thanks for coming");
            var reply = (WWWReply)post.GetCommentsOnPage()[0].PostReply("Glad you like them");
            Assert.Equal(new[] { "Green Flowers", "Thanks for coming", "Green Flowers", "Glad you like them" }, new[] { comment.AuthorName, comment.Message, reply.AuthorName, reply.Message });
            Assert.True(comment.IsPostedByAdmin());

            var saved = SavedPost("811")["comments"];
            // The new comment is stored after m1, under the id the reader returned.
            Assert.Equal(new[] { "m1", comment.Id }, saved.Select(c => (string)c["id"]));
            Assert.Equal("flowershop", (string)saved[1]["authorId"]);
            // The reply is stored under m1, and its URL ends with the stored reply id.
            Assert.EndsWith("&reply_comment_id=" + (string)saved[0]["replies"].Single()["id"], reply.Url);

            // Reloads the post so the comment and reply are read from a fresh page, not from the
            // writer's view.
            _Browser.GoTo(url);
            var shown = PostsOnPage().Single().GetCommentsOnPage();
            Assert.Equal(new[] { "m1", "Thanks for coming" }, shown.Select(c => c.Message));
            Assert.Equal("Glad you like them", shown[0].GetRepliesOnPage().Single().Message);
        }

        [Fact]
        public void MentionListOffersExactNameMatchesAndClosesWhenNoneIsChosen()
        {
            _Browser.GoTo("https://www.facebook.com/flowershop/posts/812/");
            var post = PostsOnPage().Single();
            string[] offered = null;
            // The callback receives the offered names and returns null to choose none. Only exact
            // matches are offered, so "Dan Browning" is left out.
            post.TagMember("Dan Brown", names => { offered = names; return null; });
            Assert.Equal(new[] { "Dan Brown", "Dan Brown" }, offered);
            Assert.Null(_Browser.FindElement("//div[@data-testid='mentions-contextual-layer']"));

            // Clears whatever the first, abandoned mention left in the input.
            post.ClearCommentInput();
            // Returning 1 picks the second offered name, which the stored text shows as user
            // 100005.
            post.TagMember("Dan Brown", names => 1);
            var comment = post.PostComment("is welcome");
            Assert.Equal("Dan Brown is welcome", comment.Message);
            // The page shows the plain name, while the stored text keeps the mention with its user
            // id.
            Assert.Equal("@[100005:Dan Brown] is welcome", (string)SavedPost("812")["comments"].Single()["text"]);
        }

        [Fact]
        public void CommentIsDeletedAndAnotherAnsweredInPrivate()
        {
            _Browser.GoTo("https://www.facebook.com/flowershop/posts/813/");
            var post = PostsOnPage().Single();
            var comments = post.GetCommentsOnPage().Cast<WWWComment>().ToArray();
            // Deletes n1; the next line waits up to 5 s for the list to shrink to one.
            comments[0].Delete();
            Assert.True(SpinWait.SpinUntil(() => post.GetCommentsOnPage().Length == 1, 5000));
            Assert.Equal("n2", ((WWWComment)post.GetCommentsOnPage()[0]).Id);
            Assert.Equal(new[] { "n2" }, SavedPost("813")["comments"].Select(c => (string)c["id"]));

            // n2 is Carol's, and after one message the reader reports that no further private
            // message can be sent.
            Assert.True(comments[1].CanSendPrivateMessage);
            comments[1].SendPrivateMessage("Your lilies are ready");
            Assert.False(comments[1].CanSendPrivateMessage);
            // Sending opened the flower shop's only thread, with Carol, and the message is
            // authored by the page.
            var thread = StandIns.FacebookState()["threads"].Single(t => (string)t["pageId"] == "flowershop");
            var message = thread["messages"].Single();
            Assert.Equal(new[] { "100003", "flowershop", "Your lilies are ready" }, new[] { (string)thread["userId"], (string)message["authorId"], (string)message["text"] });
        }

        [Fact]
        public void SearchResultsSortByMostRecentAndLoadMoreOnScrolling()
        {
            // Search for "soup" in Soup Club; matching ignores case, since "Onion SOUP" is found,
            // and "Pasta night" never appears.
            _Browser.GoTo(UrlHelper.GetUrlOfPostsOfGroupMatchingToWord("soupclub", "soup"));
            var search = new WWWSearchPostResult(_Browser);
            Func<string[]> ids = () => search.GetResultsOnPage().Select(r => UrlHelper.GetIdOfPostFromUrl(r.UrlOfPost)).ToArray();
            Assert.Equal(new[] { "922", "921", "924" }, ids());
            search.OrderSearchResultByMostRecent();
            // Most recent first: 924 at 14400, 923 at 10800, 922 at 7200.
            Assert.Equal(new[] { "924", "923", "922" }, ids());
            Assert.True(search.HasMoreResults);
            // At most 20 loads with 300 ms pauses, stopping once HasMoreResults is false.
            for (int i = 0; i < 20 && search.HasMoreResults; i++)
            {
                search.LoadMoreResults();
                Thread.Sleep(300);
            }
            Assert.Equal(new[] { "924", "923", "922", "921" }, ids());
            // Index 1 is the bakery's post 923, with its author link and time.
            var bakery = search.GetResultsOnPage()[1];
            Assert.Equal(new[] { "Sunny Bakery", "https://www.facebook.com/bakery/" }, new[] { bakery.AuthorName, bakery.AuthorUrl });
            Assert.Equal(Time(10800), bakery.TimeUTC);
        }

        [Fact]
        public void PageInboxListsThreadsLoadsMoreOnScrollingAndSendsAReply()
        {
            var inbox = new Inbox("https://www.facebook.com/bakery");
            inbox.Open(_Browser);
            var threads = inbox.GetThreadsOnBrowser(_Browser);
            // The first five threads, newest first: 7007 down to 7003, two of them named "Dan
            // Brown".
            Assert.Equal(new[] { "Frank Green", "Erin Gray", "Dan Browning", "Dan Brown", "Dan Brown" }, threads.Select(t => t.UserName));
            Assert.Equal((double)(T0 + 420), threads[0].Timestamp);
            // The picture URL is built from Frank's id, 100008.
            Assert.EndsWith("/100008/picture", threads[0].UserProfilePictureUrl);
            Assert.EndsWith("/profile.php?id=100007", threads[1].UserProfileUrl);
            // Erin, 100007, is in thread 7006.
            Assert.Equal("7006", threads[1].Id);

            inbox.ScrollDownThreadList(_Browser);
            threads = inbox.GetThreadsOnBrowser(_Browser);
            // Scrolling adds the two oldest threads, Carol's 7002 and Bob's 7001.
            Assert.Equal(new[] { "Carol White", "Bob Jones" }, threads.Skip(5).Select(t => t.UserName));
            threads[6].Send(_Browser, "Thanks Bob");
            // Waits up to 5 s for the reply to appear under the page's name.
            Assert.True(SpinWait.SpinUntil(() => _Browser.FindElement("//div[@id='messages']").TextOnScreen.Contains("Sunny Bakery: Thanks Bob"), 5000));
            var saved = StandIns.FacebookState()["threads"].Single(t => (string)t["id"] == "7001")["messages"].Last();
            Assert.Equal(new[] { "bakery", "Thanks Bob" }, new[] { (string)saved["authorId"], (string)saved["text"] });

            // The tea shop's inbox has no threads, so there is nothing to scroll.
            _Browser.GoTo("https://www.facebook.com/teashop/inbox");
            var empty = new Inbox("https://www.facebook.com/teashop");
            Assert.Empty(empty.GetThreadsOnBrowser(_Browser));
            // Scrolling an empty thread list must not throw.
            empty.ScrollDownThreadList(_Browser);
        }

        [Fact]
        public void CommentIdAndInboxPageAreTakenFromTheirUrls()
        {
            // comment_id is found even after reply_comment_id, and "%20" is decoded to a space.
            Assert.Equal("c 5", UrlHelper.GetIdOfCommentFromUrl("https://www.facebook.com/bakery/posts/801/?reply_comment_id=9&comment_id=c%205"));
            // An mbasic /pg/ address is turned into the page's www inbox URL.
            Assert.Equal("https://www.facebook.com/bakery/inbox", new Inbox("https://mbasic.facebook.com/pg/bakery/about/").InboxUrl);
            // A group URL is rejected when the Inbox is constructed.
            Assert.ThrowsAny<Exception>(() => new Inbox(GroupUrl));
        }
    }
}
