// Stands in for Facebook's basic layout (mbasic.facebook.com), as HttpBotFramework reads it over
// HTTP and Utilities.Facebook reads it in Chromium: group and page feeds, a post's page with its
// comments, a comment's replies with the reply form (mentions written "@[numeric id:name]" show as
// links), profiles and events. Same addresses and state as Facebook.cs; the Host header picks the layout.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

public partial class Facebook {
    public partial class State {
        public List<Post> Posts { get; set; } = [];
        public List<Event> Events { get; set; } = [];

        public Post? Post(string id) => Posts.Find(p => p.Id == id);
    }

    public partial class Post {
        public string Id { get; set; } = "";
        public string GroupId { get; set; } = "";
        public string AuthorId { get; set; } = "";
        public long Time { get; set; }
        public string Text { get; set; } = "";
        public string? EventId { get; set; }
        public List<Comment> Comments { get; set; } = [];

        /// <summary>The time of the post or of its latest comment or reply.</summary>
        [JsonIgnore] public long LastActivity => Comments.SelectMany(c => c.Replies.Append(c)).Select(c => c.Time).Append(Time).Max();
    }

    /// <summary>A comment of a post, or a reply in a comment's Replies.</summary>
    public partial class Comment {
        public string Id { get; set; } = "";
        public string AuthorId { get; set; } = "";
        public long Time { get; set; }
        public string Text { get; set; } = "";
        public List<Comment> Replies { get; set; } = [];
    }

    public partial class Event {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public static readonly string[] BasicHosts = ["mbasic.facebook.com"];

    /// <summary>Posts, comments and replies shown per page.</summary>
    const int BasicPageSize = 3;

    static long _LastId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    static Comment NewComment(string authorId, string text) =>
        new() { Id = Interlocked.Increment(ref _LastId).ToString(), AuthorId = authorId, Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Text = text };

    public static void MapBasic(WebApplication app) {
        var basic = app.MapGroup("").WithMetadata(new Ports([8443, 8080])).RequireHost(BasicHosts);

        // The feed: CHRONOLOGICAL sorts by the time of posting, anything else by the latest
        // activity; cursor is how many posts earlier pages showed.
        basic.MapGet("/groups/{id}", (string id, string? sorting_setting, int? cursor) => {
            lock (Data) {
                var group = Data.Group(id);
                if (group == null) return BasicNotFound();
                var chronological = sorting_setting == "CHRONOLOGICAL";
                var posts = Data.Posts.Where(p => Data.Group(p.GroupId) == group).OrderByDescending(p => chronological ? p.Time : p.LastActivity).ToList();
                var start = Math.Max(0, cursor ?? 0);
                var articles = posts.Skip(start).Take(BasicPageSize).Select(p => BasicArticle(p, $"/groups/{H(group.Id)}/permalink/{H(p.Id)}/"));
                var more = start + BasicPageSize >= posts.Count ? ""
                    : $"<div><a href=\"/groups/{H(group.Id)}/?sorting_setting={H(sorting_setting ?? "RECENT_ACTIVITY")}&amp;cursor={start + BasicPageSize}\"><span>See More Posts</span></a></div>";
                return BasicPage(group.Name, $"""
                    <div><h1>{H(group.Name)}</h1><a href="/groups/{H(group.NumericId ?? group.Id)}?view=info">About</a></div>
                    <div id="m_group_stories_container">{string.Concat(articles)}</div>{more}
                    """);
            }
        });

        basic.MapGet("/groups/{id}/permalink/{postId}", (string id, string postId, int? p) => {
            lock (Data) {
                var post = Data.Post(postId);
                if (post == null || Data.Group(id) == null || Data.Group(post.GroupId) != Data.Group(id)) return BasicNotFound();
                return BasicPost(post, $"/groups/{H(id)}/permalink/{H(post.Id)}/", p);
            }
        });

        // A page's posts, newest first, with "See More Stories" to the next ones.
        basic.MapGet("/{id}", (string id, int? cursor) => {
            lock (Data) {
                var page = Data.Page(id);
                if (page == null) return BasicNotFound();
                var posts = Data.Posts.Where(p => Data.Page(p.PageId ?? "") == page).OrderByDescending(p => p.Time).ToList();
                var start = Math.Max(0, cursor ?? 0);
                var articles = posts.Skip(start).Take(BasicPageSize).Select(p => BasicArticle(p, $"/{H(page.Id)}/posts/{H(p.Id)}/"));
                var more = start + BasicPageSize >= posts.Count ? ""
                    : $"<div><a href=\"/{H(page.Id)}?cursor={start + BasicPageSize}\"><span>See More Stories</span></a></div>";
                return BasicPage(page.Name, $"<div><h1>{H(page.Name)}</h1></div><div id=\"recent\">{string.Concat(articles)}</div>{more}");
            }
        });

        basic.MapGet("/{id}/posts/{postId}", (string id, string postId, int? p) => {
            lock (Data) {
                var post = Data.Post(postId);
                if (post == null || Data.Page(id) == null || Data.Page(post.PageId ?? "") != Data.Page(id)) return BasicNotFound();
                return BasicPost(post, $"/{H(id)}/posts/{H(post.Id)}/", p);
            }
        });

        // A comment and a window of its replies (newest first, "comment_replies_more_1:" to the
        // earlier ones), with the reply form for a logged-in user.
        basic.MapGet("/comment/replies", (HttpContext c, string ctoken, int? p) => {
            lock (Data) {
                var (post, comment) = FindComment(ctoken);
                if (post == null || comment == null) return BasicNotFound();
                var user = LoggedIn(c);
                var replies = comment.Replies.OrderBy(r => r.Time).ToList();
                var (start, end) = Window(replies.Count, p);
                var previous = start == 0 ? "" : $"<div id=\"comment_replies_more_1:{H(ctoken)}\"><a href=\"/comment/replies/?ctoken={H(ctoken)}&amp;p={start}\">View previous replies</a></div>";
                var form = user == null ? "" : $"""
                    <form method="post" action="/a/comment.php?parent_comment_id={H(comment.Id)}&amp;ft_ent_identifier={H(post.Id)}">
                    <input type="hidden" name="av" value="{H(user.Id)}"><textarea name="comment_text"></textarea><input type="submit" value="Reply">
                    </form>
                    """;
                var blocks = replies.Skip(start).Take(end - start).Select(ReplyBlock);
                return BasicPage("Replies", $"<div id=\"root\">{ReplyBlock(comment)}{previous}{string.Concat(blocks)}{form}</div>");
            }
        });

        basic.MapPost("/a/comment.php", async (HttpContext c, string parent_comment_id, string ft_ent_identifier) => {
            var form = await c.Request.ReadFormAsync();
            var text = form["comment_text"].ToString();
            lock (Data) {
                var user = LoggedIn(c);
                var (post, comment) = FindComment(ft_ent_identifier + "_" + parent_comment_id);
                if (user == null) return Results.StatusCode(403);
                if (post == null || comment == null) return BasicNotFound();
                if (text.Trim().Length == 0) return Results.BadRequest();
                comment.Replies.Add(NewComment(user.Id, text));
                return Results.Redirect($"/comment/replies/?ctoken={Uri.EscapeDataString(post.Id + "_" + comment.Id)}");
            }
        });

        basic.MapGet("/profile.php", (string id) => {
            lock (Data) {
                var user = Data.User(id);
                if (user == null) return BasicNotFound();
                return BasicPage(user.Name, $"<div id=\"root\"><div><strong>{H(user.Name)}</strong></div><div><a href=\"/mbasic/more/?owner_id={H(user.Id)}\">More</a></div></div>");
            }
        });

        basic.MapGet("/events/{id}", (string id) => {
            lock (Data) {
                var ev = Data.Events.Find(e => e.Id == id);
                if (ev == null) return BasicNotFound();
                return BasicPage(ev.Name, $"<div id=\"root\"><h3>{H(ev.Name)}</h3></div>");
            }
        });
    }

    /// <summary>
    /// A post with a window of its comments; p is where the window ends (all comments when
    /// missing), "see_prev_" goes to the comments before it and "see_next_" to those after.
    /// </summary>
    static IResult BasicPost(Post post, string self, int? p) {
        var comments = post.Comments.OrderBy(cm => cm.Time).ToList();
        var (start, end) = Window(comments.Count, p);
        var previous = start == 0 ? "" : $"<div id=\"see_prev_{H(post.Id)}\"><a href=\"{self}?p={start}\">View previous comments…</a></div>";
        var next = end == comments.Count ? "" : $"<div id=\"see_next_{H(post.Id)}\"><a href=\"{self}?p={end + BasicPageSize}\">View more comments…</a></div>";
        var ev = post.EventId == null ? null : Data.Events.Find(e => e.Id == post.EventId);
        var attachment = ev == null ? "" : $"<div><a href=\"/events/{H(ev.Id)}/\">{H(ev.Name)}</a></div>";
        var blocks = comments.Skip(start).Take(end - start).Select(cm => {
            var ctoken = H(post.Id + "_" + cm.Id);
            var replies = cm.Replies.Count == 0 ? "" : $"<div><div><div><a href=\"/comment/replies/?ctoken={ctoken}\">{cm.Replies.Count} {(cm.Replies.Count == 1 ? "reply" : "replies")}</a></div></div></div>";
            return $"<div id=\"{H(cm.Id)}\"><div><h3>{UserLink(cm.AuthorId)}</h3><div>{Render(cm.Text)}</div><div><abbr>{BasicTime(cm.Time)}</abbr></div>"
                + $"<div><a href=\"/comment/replies/?ctoken={ctoken}\">Reply</a></div>{replies}</div></div>";
        });
        return BasicPage(Data.User(post.AuthorId)?.Name ?? "Post", $"""
            <div id="m_story_permalink_view">
            <div><div data-ft="{H(JsonSerializer.Serialize(new { top_level_post_id = post.Id }))}">
            <div><div><table><tbody><tr><td><h3>{UserLink(post.AuthorId)}</h3></td></tr></tbody></table></div><div>{Render(post.Text)}</div>{attachment}</div>
            <div><abbr>{BasicTime(post.Time)}</abbr></div>
            </div></div>
            <div id="ufi_{H(post.Id)}"><div>{previous}{string.Concat(blocks)}{next}</div></div>
            </div>
            """);
    }

    static string BasicArticle(Post p, string permalink) => $"""
        <div role="article" data-ft="{H(JsonSerializer.Serialize(new { top_level_post_id = p.Id }))}">
        <header><h3>{UserLink(p.AuthorId)}</h3></header>
        <div><p>{Render(p.Text)}</p></div>
        <footer><abbr>{BasicTime(p.Time)}</abbr> · <a href="{permalink}">Full Story</a></footer>
        </div>
        """;

    /// <summary>The page-size items before end, of those there are (the last ones when end is missing).</summary>
    static (int Start, int End) Window(int count, int? end) {
        var e = Math.Clamp(end ?? count, 0, count);
        return (Math.Clamp((end ?? count) - BasicPageSize, 0, e), e);
    }

    /// <summary>ctoken is "{post id}_{comment id}".</summary>
    static (Post?, Comment?) FindComment(string ctoken) {
        var ids = ctoken.Split('_');
        var post = Data.Post(ids[0]);
        return (post, ids.Length == 2 ? post?.Comments.Find(cm => cm.Id == ids[1]) : null);
    }

    static string ReplyBlock(Comment r) =>
        $"<div id=\"{H(r.Id)}\"><div><h3>{UserLink(r.AuthorId)}</h3><div>{Render(r.Text)}</div><div><abbr>{BasicTime(r.Time)}</abbr></div></div></div>";

    /// <summary>A link to the user, or to the page when the id is a page's.</summary>
    static string UserLink(string id) => Data.Page(id) is { } page ? $"<a href=\"/{H(page.Id)}\">{H(page.Name)}</a>"
        : $"<a href=\"/profile.php?id={H(id)}\">{H(Data.User(id)?.Name ?? id)}</a>";

    /// <summary>The text with each "@[numeric id:name]" shown as a link to that user or group.</summary>
    static string Render(string text) => Regex.Replace(H(text), @"@\[([0-9]+):([^\]]*)\]", m => {
        var id = m.Groups[1].Value;
        if (Data.User(id) != null) return $"<a href=\"/profile.php?id={id}\">{m.Groups[2].Value}</a>";
        var group = Data.Group(id);
        return group != null ? $"<a href=\"/groups/{H(group.Id)}/\">{m.Groups[2].Value}</a>" : m.Groups[2].Value;
    });

    /// <summary>
    /// Times are always formatted in UTC and as a full date with the hour, whatever the viewer's
    /// settings. Facebook shows times in the viewer's own time zone.
    /// </summary>
    static string BasicTime(long unixSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime.ToString("MMMM d, yyyy 'at' h:mm tt", CultureInfo.InvariantCulture);

    static IResult BasicPage(string title, string body, int status = 200) =>
        Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{H(title)}</title></head><body>{body}</body></html>", "text/html; charset=utf-8", Encoding.UTF8, status);

    static IResult BasicNotFound() => BasicPage("Page Not Found", "<div id=\"root\"><h2>This content isn't available right now</h2></div>", 404);
}
