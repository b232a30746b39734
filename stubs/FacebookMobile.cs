// Stands in for Facebook's mobile layout (m.facebook.com) as Utilities.FacebookWebPage reads it in
// Chromium: group and page feeds that add posts when scrolled to the bottom, a post's page whose
// earlier comments and a comment's replies load in place, and writing a comment or a reply there.
// Pages (the kind people follow, beside groups) are kept here. Same addresses and state as
// Facebook.cs; the Host header picks the layout.
using System.Text;

public partial class Facebook {
    public partial class State {
        public List<FacebookPage> Pages { get; set; } = [];

        public FacebookPage? Page(string id) => Pages.Find(p => p.Id == id || p.NumericId == id);
    }

    /// <summary>A page; its posts are those whose PageId names it, and a post it writes has its id as AuthorId.</summary>
    public partial class FacebookPage {
        public string Id { get; set; } = "";
        public string? NumericId { get; set; }
        public string Name { get; set; } = "";
    }

    public partial class Post {
        /// <summary>The page the post is on, for a post not in a group.</summary>
        public string? PageId { get; set; }
    }

    public static readonly string[] MobileHosts = ["m.facebook.com"];

    public static void MapMobile(WebApplication app) {
        var mobile = app.MapGroup("").WithMetadata(new Ports([8443, 8080])).RequireHost(MobileHosts);

        // Feeds: the first posts, or with ajax=true the next ones from cursor on, as JSON.
        mobile.MapGet("/groups/{id}", (string id, int? cursor, bool? ajax) => {
            lock (Data) {
                var group = Data.Group(id);
                if (group == null) return MobileNotFound();
                var posts = Data.Posts.Where(p => Data.Group(p.GroupId) == group).OrderByDescending(p => p.LastActivity)
                    .Select(p => (p, $"/groups/{group.Id}/permalink/{p.Id}/")).ToList();
                return MobileFeed(group.Name, "m_group_stories_container", $"/groups/{group.Id}/", posts, cursor, ajax == true);
            }
        });

        mobile.MapGet("/{id}", (string id, int? cursor, bool? ajax) => {
            lock (Data) {
                var page = Data.Page(id);
                if (page == null) return MobileNotFound();
                var posts = Data.Posts.Where(p => Data.Page(p.PageId ?? "") == page).OrderByDescending(p => p.Time)
                    .Select(p => (p, $"/{page.Id}/posts/{p.Id}/")).ToList();
                return MobileFeed(page.Name, "pages_msite_body_contents", $"/{page.Id}", posts, cursor, ajax == true);
            }
        });

        mobile.MapGet("/groups/{id}/permalink/{postId}", (HttpContext c, string id, string postId) => {
            lock (Data) {
                var post = Data.Post(postId);
                if (post == null || Data.Group(id) == null || Data.Group(post.GroupId) != Data.Group(id)) return MobileNotFound();
                return MobilePost(c, post, $"/groups/{id}/permalink/{post.Id}/");
            }
        });

        mobile.MapGet("/{id}/posts/{postId}", (HttpContext c, string id, string postId) => {
            lock (Data) {
                var post = Data.Post(postId);
                if (post == null || Data.Page(id) == null || Data.Page(post.PageId ?? "") != Data.Page(id)) return MobileNotFound();
                return MobilePost(c, post, $"/{id}/posts/{post.Id}/");
            }
        });

        // What replaces a "previous" or "more" link: the comments or replies before end (all
        // replies' last ones when end is missing), after a link to those before them.
        mobile.MapGet("/ajax/comments", (HttpContext c, string post, int end) => {
            lock (Data) {
                var p = Data.Post(post);
                return p == null ? Results.NotFound() : Results.Json(new { html = MobileComments(c, p, end) });
            }
        });

        mobile.MapGet("/ajax/replies", (string ctoken, int? end) => {
            lock (Data) {
                var (post, comment) = FindComment(ctoken);
                return comment == null ? Results.NotFound() : Results.Json(new { html = MobileReplies(post!, comment, end) });
            }
        });

        mobile.MapPost("/ajax/comment", (HttpContext c, string? post, string? ctoken) =>
            AddCommentAsync(c, post, ctoken, (user, p) => user.Id, (p, comment, added) => comment == null ? MobileComment(c, p, added) : MobileReply(added)));
    }

    /// <summary>
    /// A new comment of the post, or with ctoken a new reply of that comment, from the form's
    /// comment_text, written by whom authorOf names; answers the markup render gives it.
    /// </summary>
    static async Task<IResult> AddCommentAsync(HttpContext c, string? post, string? ctoken, Func<User, Post, string> authorOf, Func<Post, Comment?, Comment, string> render) {
        var form = await c.Request.ReadFormAsync();
        var text = form["comment_text"].ToString();
        lock (Data) {
            var user = LoggedIn(c);
            var (replyPost, comment) = ctoken == null ? (null, null) : FindComment(ctoken);
            var p = ctoken == null ? Data.Post(post ?? "") : replyPost;
            if (user == null) return Results.StatusCode(403);
            if (p == null || (ctoken != null && comment == null)) return Results.NotFound();
            if (text.Trim().Length == 0) return Results.BadRequest();
            var added = NewComment(authorOf(user, p), text);
            (comment?.Replies ?? p.Comments).Add(added);
            return Results.Json(new { html = render(p, comment, added) });
        }
    }

    static IResult MobileFeed(string title, string containerId, string path, List<(Post Post, string Url)> posts, int? cursor, bool ajax) {
        var start = Math.Max(0, cursor ?? 0);
        var html = string.Concat(posts.Skip(start).Take(BasicPageSize).Select(p => $"<article>{MobileStory(p.Post, p.Url)}</article>"));
        var more = start + BasicPageSize >= posts.Count ? "" : $"{path}?cursor={start + BasicPageSize}&ajax=true";
        if (ajax) return Results.Json(new { html, more });
        return MobilePage(title, $"<h1>{H(title)}</h1><div id=\"{containerId}\" data-more=\"{H(more)}\">{html}</div>");
    }

    /// <summary>The author (a page's name without a link), the time linking to the post, the text.</summary>
    static string MobileStory(Post p, string url) {
        var page = Data.Page(p.AuthorId);
        var author = page != null ? H(page.Name) : UserLink(p.AuthorId);
        return $"""
            <div class="story_body_container"><header><h3><strong>{author}</strong></h3><div><a href="{H(url)}"><abbr>{BasicTime(p.Time)}</abbr></a></div></header>
            <div data-ad-preview="message">{Render(p.Text)}</div></div>
            """;
    }

    static IResult MobilePost(HttpContext c, Post post, string url) {
        var composer = LoggedIn(c) == null ? "" : $"<div class=\"composer\"><textarea id=\"composerInput\" data-post=\"{H(post.Id)}\" placeholder=\"Write a comment…\"></textarea></div>";
        return MobilePage(Data.Page(post.AuthorId)?.Name ?? Data.User(post.AuthorId)?.Name ?? "Post", $"""
            <div id="m_story_permalink_view">{MobileStory(post, url)}
            <div class="comments">{MobileComments(c, post, null)}</div>{composer}</div>
            """);
    }

    /// <summary>The last comments before end, after "see_prev_" when there are earlier ones.</summary>
    static string MobileComments(HttpContext c, Post post, int? end) {
        var comments = post.Comments.OrderBy(cm => cm.Time).ToList();
        var (start, stop) = Window(comments.Count, end);
        var previous = start == 0 ? "" : $"<div id=\"see_prev_{H(post.Id)}\" data-load=\"/ajax/comments?post={H(post.Id)}&amp;end={start}\"><a href=\"#\">View previous comments…</a></div>";
        return previous + string.Concat(comments.Skip(start).Take(stop - start).Select(cm => MobileComment(c, post, cm)));
    }

    /// <summary>
    /// A comment; its replies stay behind a "comment_replies_more_1:" link, and its Reply link
    /// opens the composer (for a logged-in user), whose button is enabled while it holds text.
    /// </summary>
    static string MobileComment(HttpContext c, Post post, Comment cm) {
        var ctoken = H(post.Id + "_" + cm.Id);
        var count = cm.Replies.Count;
        var more = count == 0 ? "" : $"<div id=\"comment_replies_more_1:{ctoken}\" data-load=\"/ajax/replies?ctoken={ctoken}\"><a href=\"#\">View {count} {(count == 1 ? "reply" : "replies")}</a></div>";
        var composer = LoggedIn(c) == null ? "" : $"""
            <div class="inline-composer" hidden><textarea id="comment_replies_inline_composer_input_{H(cm.Id)}"></textarea><button type="submit" data-sigil="touchable composer-submit" data-ctoken="{ctoken}" disabled>Reply</button></div>
            """;
        return $"<div data-sigil=\"comment\" data-uniqueid=\"{H(cm.Id)}\">{MobileCommentBody(cm)}"
            + $"<div data-sigil=\"ufi-inline-comment-actions\"><abbr>{BasicTime(cm.Time)}</abbr> · <a href=\"#\" data-uri=\"/comment/replies/?ctoken={ctoken}\">Reply</a></div>"
            + $"<div class=\"replies\">{more}</div>{composer}</div>";
    }

    static string MobileReplies(Post post, Comment comment, int? end) {
        var replies = comment.Replies.OrderBy(r => r.Time).ToList();
        var (start, stop) = Window(replies.Count, end);
        var previous = start == 0 ? "" : $"<div data-sigil=\"replies-see-prev\" data-load=\"/ajax/replies?ctoken={H(post.Id + "_" + comment.Id)}&amp;end={start}\"><a href=\"#\">View previous replies</a></div>";
        return previous + string.Concat(replies.Skip(start).Take(stop - start).Select(MobileReply));
    }

    static string MobileReply(Comment r) =>
        $"<div data-sigil=\"comment inline-reply\" data-uniqueid=\"{H(r.Id)}\">{MobileCommentBody(r)}<div data-sigil=\"ufi-inline-comment-actions\"><abbr>{BasicTime(r.Time)}</abbr></div></div>";

    static string MobileCommentBody(Comment cm) =>
        $"<div><div>{UserLink(cm.AuthorId)}</div><div data-sigil=\"comment-body\">{Render(cm.Text)}</div></div>";

    static IResult MobilePage(string title, string body, int status = 200) =>
        Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{H(title)}</title><style>{MobileCss}</style></head><body>{body}<script>{MobileScript}</script></body></html>",
            "text/html; charset=utf-8", Encoding.UTF8, status);

    static IResult MobileNotFound() => MobilePage("Page Not Found", "<h2>This content isn't available right now</h2>", 404);

    const string MobileCss = """
        body { font-family: sans-serif; margin: 8px; } article { min-height: 60vh; border-bottom: 1px solid #ddd; }
        [data-sigil~=comment] { margin: 6px 0; } [data-sigil~=inline-reply], .inline-composer { margin-left: 24px; }
        """;

    // A link inside data-load is replaced by what that address answers. The Reply link opens its
    // comment's composer, whose button sends the reply; Enter in the post's composer sends a comment.
    // While the bottom of a feed is in view, its next posts are added.
    const string MobileScript = """
        var busy = false;
        function send(query, textarea, into) {
          var body = new URLSearchParams({ comment_text: textarea.value });
          textarea.value = '';
          fetch('/ajax/comment?' + query, { method: 'POST', body: body }).then(r => r.json()).then(j => into.insertAdjacentHTML('beforeend', j.html));
        }
        document.addEventListener('click', function (e) {
          var load = e.target.closest('[data-load]'), reply = e.target.closest('a[data-uri]'), button = e.target.closest('button[data-ctoken]');
          if (load) {
            e.preventDefault();
            fetch(load.dataset.load).then(r => r.json()).then(j => load.outerHTML = j.html);
          } else if (reply) {
            e.preventDefault();
            var box = reply.closest('[data-sigil=comment]').querySelector('.inline-composer');
            box.hidden = false;
            box.querySelector('textarea').focus();
          } else if (button && !button.disabled) {
            button.disabled = true;
            send('ctoken=' + encodeURIComponent(button.dataset.ctoken), button.previousElementSibling, button.closest('[data-sigil=comment]').querySelector('.replies'));
          }
        });
        document.addEventListener('input', function (e) {
          var button = e.target.nextElementSibling;
          if (button && button.dataset.ctoken) button.disabled = e.target.value.trim() == '';
        });
        document.addEventListener('keydown', function (e) {
          if (e.target.id != 'composerInput' || e.key != 'Enter' || e.shiftKey) return;
          e.preventDefault();
          if (e.target.value.trim()) send('post=' + encodeURIComponent(e.target.dataset.post), e.target, document.querySelector('.comments'));
        });
        setInterval(function () {
          var feed = document.querySelector('[data-more]');
          if (!feed || !feed.dataset.more || busy || innerHeight + scrollY < document.documentElement.scrollHeight - 2) return;
          busy = true;
          fetch(feed.dataset.more).then(r => r.json()).then(j => {
            feed.insertAdjacentHTML('beforeend', j.html);
            feed.dataset.more = j.more;
            busy = false;
          });
        }, 300);
        """;
}
