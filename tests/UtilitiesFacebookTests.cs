/*
 * Runs Utilities' Facebook readers against data loaded through StandIns.LoadFacebook. On the basic
 * layout it checks how posts, comments and replies come back a page at a time; on the mobile
 * layout it checks how they are listed, expanded and posted. The fixture loads the data, opens the
 * browser and logs in once, and each test gets that same browser through its constructor, so all
 * tests share one session. Tests that need a page go to it first. The last tests check the example
 * program's printed output, id parsing from post and inbox URLs, and whole-token class matching in
 * element lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utilities.Facebook;
using Xunit;
using MComment = Utilities.FacebookWebPage.MComment;
using MReply = Utilities.FacebookWebPage.MReply;
using MWebPage = Utilities.FacebookWebPage.MWebPage;

namespace Tests
{
    /// <summary>
    /// Utilities' Facebook readers in Chromium on the stand-in's basic and mobile layouts, which
    /// show three posts, comments or replies at a time. One logged-in browser serves the class.
    /// </summary>
    public class UtilitiesFacebookTests : IClassFixture<UtilitiesFacebookTests.LoggedInBrowser>
    {
        /// <summary>
        /// Base time in seconds. Every time in the data is offset from it: post i is at T0 +
        /// 3600·i, and comments and replies are at post 1's time (T0 + 3600) plus 60 seconds per
        /// minute.
        /// </summary>
        const long T0 = 1699999980;
        /// <summary>
        /// The trailing slash matters because tests append "permalink/901/" directly to this URL.
        /// </summary>
        const string GroupUrl = "https://www.facebook.com/groups/cookingclub/";

        /// <summary>
        /// Group posts 901-904 and page posts 801-804, one an hour from T0 + 1 h; post 901 has
        /// comments c1-c7 and c7 replies r1-r4, a minute apart; page post 801 has comment k1.
        /// </summary>
        public class LoggedInBrowser : IDisposable
        {
            /// <summary>
            /// One browser for the whole class, disposed with the fixture.
            /// </summary>
            public readonly Utilities.Browser.Browser Browser = new Utilities.Browser.Browser();

            public LoggedInBrowser()
            {
                // Each comment's text equals its id, so a Message read from the page can be
                // compared directly with ids such as "c7" or "r2".
                Func<string, string, int, object[], object> comment = (id, authorId, minute, replies) => new { id, authorId, time = T0 + 3600 + 60 * minute, text = id, replies };
                // Reply i is at minute 10 + i. For example, r2 (index 1, author 100003) is 11
                // minutes after post 1, which is why the tests expect its time one hour and eleven
                // minutes after post 1's.
                var replies = new[] { "100002", "100003", "100001", "100002" }.Select((a, i) => comment("r" + (i + 1), a, 10 + i, new object[0])).ToArray();
                // Odd comments are by 100002 and even ones by 100003. Only c7 carries the replies,
                // and it is 7 minutes after post 1.
                var comments = Enumerable.Range(1, 7).Select(i => comment("c" + i, i % 2 == 0 ? "100003" : "100002", i, i == 7 ? replies : new object[0])).ToArray();
                // Both sequences use the same anonymous shape, with identical property names,
                // types and order, which Concat needs. That is why pageId is cast to string when
                // it is null and comments are object arrays. Page posts use the page id as the
                // author.
                var posts = Enumerable.Range(1, 4).Select(i => new { id = "90" + i, groupId = "cookingclub", pageId = (string)null, authorId = i % 2 == 0 ? "100003" : "100002", time = T0 + 3600 * i, text = "post " + i, comments = i == 1 ? comments : new object[0] })
                    .Concat(Enumerable.Range(1, 4).Select(i => new { id = "80" + i, groupId = "", pageId = "bakery", authorId = "bakery", time = T0 + 3600 * i, text = "bread " + i, comments = i == 1 ? new[] { comment("k1", "100002", 1, new object[0]) } : new object[0] }));
                StandIns.LoadFacebook(new
                {
                    users = new[] { new { id = "100001", name = "Alice Smith", email = "alice@example.com", password = "secret" }, new { id = "100002", name = "Bob Jones", email = (string)null, password = (string)null }, new { id = "100003", name = "Carol White", email = (string)null, password = (string)null } },
                    groups = new[] { new { id = "cookingclub", numericId = "5001", name = "Cooking Club", members = new[] { "100001" } } },
                    pages = new[] { new { id = "bakery", name = "Sunny Bakery" } },
                    posts
                });
                // The browser must be open before the login helper can drive it.
                Browser.Open(true, null, false, false, false);
                // The callback passed here ignores whatever the helper reports.
                LoginHelper.Login(Browser, "alice@example.com", "secret", s => { });
            }

            public void Dispose()
            {
                Browser.Dispose();
            }
        }

        /// <summary>
        /// Shared browser taken from the fixture.
        /// </summary>
        readonly Utilities.Browser.Browser _Browser;

        public UtilitiesFacebookTests(LoggedInBrowser fixture)
        {
            _Browser = fixture.Browser;
        }

        /// <summary>
        /// Each feed shows three posts per page, so four posts come back as 904,903,902 and then
        /// 901, after which LoadPosts returns null. The five-page cap keeps the loop finite if null
        /// never comes.
        /// </summary>
        [Fact]
        public void GroupAndPageFeedsAreReadPageAfterPageUntilNoneIsLeft()
        {
            foreach (var feed in new[] { Tuple.Create(GroupUrl, "Cooking Club", "904,903,902|901"), Tuple.Create("https://www.facebook.com/bakery", "Sunny Bakery", "804,803,802|801") })
            {
                var page = new Page(feed.Item1);
                page.Load(_Browser);
                var pages = new List<string>();
                Post[] posts;
                while (pages.Count < 5 && (posts = page.LoadPosts(_Browser)) != null)
                {
                    pages.Add(string.Join(",", posts.Select(p => UrlHelper.GetIdOfPostFromUrl(p.Url))));
                }
                // The name is checked after the posts are loaded, against the value Page.Load
                // read.
                Assert.Equal(feed.Item2, page.Name);
                Assert.Equal(feed.Item3, string.Join("|", pages));
            }
        }

        [Fact]
        public void PostCommentsComeBackwardThenForwardAndRepliesComeFromANewTab()
        {
            // The post's page shows comments c3-c5, so c1-c2 come before it and c6-c7 after it.
            var post = new Post(GroupUrl + "permalink/901/?p=5");
            post.Load(_Browser);
            // Post 901 is by 100002 (Bob Jones) and was posted at T0 + 3600.
            Assert.Equal(new[] { "901", "Bob Jones", "post 1", "November 14, 2023 at 11:13 PM" }, new[] { post.Id, post.AuthorName, post.Message, post.TimeString });
            Assert.EndsWith("/profile.php?id=100002", post.AuthorUrl);

            var pages = new List<string>();
            // last keeps the final non-null page, because the loop ends once LoadComments returns
            // null.
            Comment[] comments, last = null;
            while ((comments = post.LoadComments(_Browser)) != null)
            {
                // Each comment is loaded before its Message is read.
                foreach (var comment in comments) comment.Load();
                pages.Add(string.Join(",", comments.Select(c => c.Message)));
                last = comments;
            }
            // Pages come in the order shown, then the earlier ones, then the later ones.
            Assert.Equal("c3,c4,c5|c1,c2|c6,c7", string.Join("|", pages));

            // The last page is c6,c7, so index 1 is c7.
            var c7 = last[1];
            Assert.Equal(new[] { "Bob Jones", "November 14, 2023 at 11:20 PM" }, new[] { c7.AuthorName, c7.TimeString });
            // The current tab is saved to check that loading replies ends back on the same tab.
            var tab = _Browser.CurrentTabId;
            var replies = new List<string>();
            Reply[] page;
            while ((page = c7.LoadReplies(_Browser)) != null)
            {
                replies.Add(string.Join(",", page.Select(r => r.AuthorName + " " + r.Message)));
            }
            // Replies come newest three first (r2-r4), then r1. Their authors follow the ids
            // 100003, 100001, 100002 and 100002 given in the fixture.
            Assert.Equal("Carol White r2,Alice Smith r3,Bob Jones r4|Bob Jones r1", string.Join("|", replies));
            Assert.Equal(tab, _Browser.CurrentTabId);
            // c7's own data is unchanged after its replies have been read.
            Assert.Equal("c7", c7.Message);
        }

        [Fact]
        public void MobileFeedsGiveTheirPostsAndMoreAfterScrollingToTheBottom()
        {
            // The mobile view shows the three newest posts until more are loaded by scrolling.
            _Browser.GoTo(UrlHelper.GetUrlOfMView(GroupUrl));
            var feed = new MWebPage(_Browser);
            Assert.Equal(new[] { "904", "903", "902" }, feed.GetPostsOnPage().Select(p => p.Id));
            feed.ScrollToBottom(5);
            var posts = feed.GetPostsOnPage();
            Assert.Equal(new[] { "904", "903", "902", "901" }, posts.Select(p => p.Id));
            // posts[3] is 901, the oldest post, which arrives only after scrolling.
            Assert.Equal(new[] { "Bob Jones", "post 1", "November 14, 2023 at 11:13 PM" }, new[] { posts[3].AuthorName, posts[3].Message, posts[3].TimeText });
            Assert.EndsWith("/profile.php?id=100002", posts[3].AuthorProfileUrl);

            // A page's own post names the page without a profile link.
            _Browser.GoTo(UrlHelper.GetUrlOfMView("https://www.facebook.com/bakery"));
            // Index 0 is the newest page post, 804.
            var pagePost = new MWebPage(_Browser).GetPostsOnPage()[0];
            Assert.Equal(new[] { "804", "Sunny Bakery", "", "bread 4" }, new[] { pagePost.Id, pagePost.AuthorName, pagePost.AuthorProfileUrl, pagePost.Message });
        }

        /// <summary>
        /// The mobile post first shows its last three comments and c7's last three replies. Each
        /// load of more items puts the earlier ones in front.
        /// </summary>
        [Fact]
        public void MobilePostLoadsEarlierCommentsAndEachCommentsReplies()
        {
            _Browser.GoTo(UrlHelper.GetUrlOfMView(GroupUrl + "permalink/901/"));
            var post = new MWebPage(_Browser).GetPostsOnPage().Single();
            Assert.Equal("901", post.Id);
            // The loop below keeps loading until no earlier comments remain.
            Assert.Equal(new[] { "c5", "c6", "c7" }, post.GetCommentsOnPage().Select(c => c.Message));
            while (post.HasMoreComment) post.LoadMoreComment();
            // The cast to MComment is needed to reach Id.
            var comments = post.GetCommentsOnPage().Cast<MComment>().ToArray();
            Assert.Equal(Enumerable.Range(1, 7).Select(i => "c" + i), comments.Select(c => c.Id));

            var c7 = comments[6];
            Assert.Equal(new[] { "Bob Jones", "c7", "November 14, 2023 at 11:20 PM" }, new[] { c7.AuthorName, c7.Message, c7.TimeText });
            Assert.Equal(new[] { "r2", "r3", "r4" }, c7.GetRepliesOnPage().Cast<MReply>().Select(r => r.Id));
            Assert.True(c7.HasMoreReply);
            c7.LoadMoreReply();
            Assert.False(c7.HasMoreReply);
            var replies = c7.GetRepliesOnPage().Cast<MReply>().ToArray();
            Assert.Equal(new[] { "r1", "r2", "r3", "r4" }, replies.Select(r => r.Id));
            // replies[1] is r2, by 100003, 11 minutes after post 1.
            Assert.Equal(new[] { "Carol White", "r2", "November 14, 2023 at 11:24 PM" }, new[] { replies[1].AuthorName, replies[1].Message, replies[1].TimeText });
            Assert.EndsWith("/profile.php?id=100003", replies[1].AuthorProfileUrl);
        }

        /// <summary>
        /// A comment and a reply posted from the mobile view must be stored in the data and shown
        /// again after a fresh load of the same URL.
        /// </summary>
        [Fact]
        public void MobileCommentAndReplyArePostedStoredAndShown()
        {
            var url = UrlHelper.GetUrlOfMView("https://www.facebook.com/bakery/posts/801/");
            _Browser.GoTo(url);
            var post = new MWebPage(_Browser).GetPostsOnPage().Single();
            var comment = (MComment)post.PostComment("Lovely bread");
            // Index 0 on the page is k1, so the reply goes under k1, not under the new comment.
            var reply = (MReply)post.GetCommentsOnPage()[0].PostReply("Thanks Bob");
            Assert.Equal(new[] { "Alice Smith", "Lovely bread", "Alice Smith", "Thanks Bob" }, new[] { comment.AuthorName, comment.Message, reply.AuthorName, reply.Message });

            // The data is read back through StandIns.FacebookState.
            var saved = StandIns.FacebookState()["posts"].First(p => (string)p["id"] == "801")["comments"];
            // The new comment is stored after k1, under the id the page returned.
            Assert.Equal(new[] { "k1", comment.Id }, saved.Select(c => (string)c["id"]));
            Assert.Equal(reply.Id, (string)saved[0]["replies"].Single()["id"]);

            _Browser.GoTo(url);
            var shown = new MWebPage(_Browser).GetPostsOnPage().Single().GetCommentsOnPage();
            Assert.Equal(new[] { "k1", "Lovely bread" }, shown.Select(c => c.Message));
            Assert.Equal("Thanks Bob", shown[0].GetRepliesOnPage().Single().Message);
        }

        /// <summary>
        /// The example program's output is captured by swapping Console.Out. The finally block
        /// restores it even if Main throws, so later output is not captured.
        /// </summary>
        [Fact]
        public void ExamplePrintsAGroupsPostsWithTheirCommentsAndReplies()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                GroupPosts.Program.Main(new[] { GroupUrl, "alice@example.com", "secret" });
            }
            finally
            {
                Console.SetOut(console);
            }
            // Lines the driver's start may print come before the group's name.
            var lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).SkipWhile(l => l != "Cooking Club").Skip(1).ToArray();
            // Reply lines are indented four spaces and show author, time and text.
            Assert.Contains("    Carol White (November 14, 2023 at 11:24 PM): r2", lines);
            // Keeping the text after the last ": " gives the reading order: posts newest first,
            // then post 1's comments c5-c7, c7's replies r2-r4 then r1, then earlier comments
            // c2-c4, then c1.
            Assert.Equal("post 4,post 3,post 2,post 1,c5,c6,c7,r2,r3,r4,r1,c2,c3,c4,c1", string.Join(",", lines.Select(l => l.Substring(l.LastIndexOf(": ") + 2))));
        }

        [Fact]
        public void PostIdIsTakenFromEachPostUrlForm()
        {
            // In the group form the id parameter gives the post id.
            Assert.Equal("12", UrlHelper.GetIdOfPostFromUrl("https://www.facebook.com/groups/5001/?view=permalink&id=12"));
            // In permalink.php the id parameter is taken, not story_fbid.
            Assert.Equal("34", UrlHelper.GetIdOfPostFromUrl("https://www.facebook.com/permalink.php?story_fbid=9&id=34"));
            // The query string after the id is dropped.
            Assert.Equal("789", UrlHelper.GetIdOfPostFromUrl("https://m.facebook.com/bakery/posts/789?ref=a"));
            Assert.False(UrlHelper.IsUrlOfOnePost("https://www.facebook.com/bakery"));
        }

        [Fact]
        public void InboxItemIdIsTakenFromTheUrl()
        {
            // The value of selected_item_id is taken whether it ends at "&", at "/" or at the end.
            // A URL without it gives null.
            Assert.Equal("123", Utilities.Facebook.PageInbox.Thread.GetItemIdFromUrl("https://www.facebook.com/bakery/inbox/?mailbox_id=5&selected_item_id=123"));
            Assert.Equal("123", Utilities.Facebook.PageInbox.Thread.GetItemIdFromUrl("https://www.facebook.com/bakery/inbox/?selected_item_id=123/"));
            Assert.Equal("123", Utilities.Facebook.PageInbox.Thread.GetItemIdFromUrl("https://www.facebook.com/bakery/inbox/?selected_item_id=123&mailbox_id=5"));
            Assert.Null(Utilities.Facebook.PageInbox.Thread.GetItemIdFromUrl("https://www.facebook.com/bakery/inbox/"));
        }

        [Fact]
        public void ClassNameMatchesWholeClassTokensOnly()
        {
            // The class argument matches whole tokens of the class attribute. "btn-primary" does
            // not count as "btn", but "big btn" does.
            _Browser.GoTo("data:text/html,<div class='btn-primary'>1</div><div id='b' class='big btn'>2</div>");
            Assert.Equal("2", _Browser.FindElement("//div", "btn").Text);
            Assert.Equal("2", _Browser.FindElement("//div[@id='b']", "btn").Text);
            Assert.Single(_Browser.FindElements("//div", "btn"));
            // A partial token such as "bt" finds nothing, and FindElement returns null instead of
            // throwing.
            Assert.Null(_Browser.FindElement("//div", "bt"));
        }
    }
}
