// Stands in for Facebook's desktop layout (www.facebook.com) as Utilities.FacebookWebPage and
// Utilities.Facebook.PageInbox read it in Chromium: group and page feeds and a post's page with its
// comments and replies (earlier ones load in place; /permalink.php shows the older comment list),
// writing, mentioning and deleting comments, a page admin's private reply to a commenter, a group's
// post search that loads more on scrolling, and a page's inbox. A page's admins write as the page.
// Same addresses and state as Facebook.cs; the Host header picks the layout.
using System.Text.Json.Serialization;

public partial class Facebook {
    public partial class State {
        public List<InboxThread> Threads { get; set; } = [];
    }

    public partial class FacebookPage {
        /// <summary>Users who manage the page: they comment as the page, answer its commenters in private and read its inbox.</summary>
        public List<string> Admins { get; set; } = [];
    }

    /// <summary>A conversation of a page with a user.</summary>
    public class InboxThread {
        public string Id { get; set; } = "";
        public string PageId { get; set; } = "";
        public string UserId { get; set; } = "";
        public List<InboxMessage> Messages { get; set; } = [];

        [JsonIgnore] public long LastTime => Messages.Select(m => m.Time).DefaultIfEmpty().Max();
    }

    public class InboxMessage {
        public string AuthorId { get; set; } = "";
        public long Time { get; set; }
        public string Text { get; set; } = "";
        /// <summary>For a private reply, the comment it answers: "{post id}_{comment id}".</summary>
        public string? ReplyTo { get; set; }
    }

    /// <summary>Longer texts show their first SeeMoreHead characters until "See more" is clicked.</summary>
    const int SeeMoreLength = 120, SeeMoreHead = 100;
    const int InboxPageSize = 5;

    public static void MapDesktop(WebApplication app) {
        var www = app.MapGroup("").WithMetadata(new Ports([8443, 8080])).RequireHost(WwwHosts);

        // Feeds show every post with its last comments; a group's newest activity first, a page's newest post first.
        www.MapGet("/groups/{id}", (HttpContext c, string id) => {
            lock (Data) {
                var group = Data.Group(id);
                if (group == null) return NotFound(c);
                // Every post of the group is rendered in this one response. Facebook's own group
                // feed shows a first batch and loads further posts as the page is scrolled.
                var posts = Data.Posts.Where(p => Data.Group(p.GroupId) == group).OrderByDescending(p => p.LastActivity)
                    .Select(p => $"<div id=\"mall_post_{H(p.Id)}:6:0\">{DesktopPost(c, p, false, null)}</div>");
                return DesktopPage(c, group.Name, $"<h1>{H(group.Name)}</h1><div id=\"pagelet_group_mall\">{string.Concat(posts)}</div>");
            }
        });

        www.MapGet("/{id}", (HttpContext c, string id) => {
            lock (Data) {
                var page = Data.Page(id);
                if (page == null) return NotFound(c);
                var posts = Data.Posts.Where(p => Data.Page(p.PageId ?? "") == page).OrderByDescending(p => p.Time).Select(p => DesktopPost(c, p, true, null));
                return DesktopPage(c, page.Name, $"<h1>{H(page.Name)}</h1>{string.Concat(posts)}");
            }
        });

        // A post's page; with comment_id its comments start at that comment.
        www.MapGet("/groups/{id}/permalink/{postId}", (HttpContext c, string id, string postId, string? comment_id) => {
            lock (Data) {
                var post = Data.Post(postId);
                if (post == null || Data.Group(id) == null || Data.Group(post.GroupId) != Data.Group(id)) return NotFound(c);
                return DesktopPage(c, Data.Group(id)!.Name, DesktopPost(c, post, false, comment_id));
            }
        });

        www.MapGet("/{id}/posts/{postId}", (HttpContext c, string id, string postId, string? comment_id) => {
            lock (Data) {
                var post = Data.Post(postId);
                if (post == null || Data.Page(id) == null || Data.Page(post.PageId ?? "") != Data.Page(id)) return NotFound(c);
                return DesktopPage(c, Data.Page(id)!.Name, DesktopPost(c, post, true, comment_id));
            }
        });

        // The older comment list: every comment, each followed by the list of its replies.
        www.MapGet("/permalink.php", (HttpContext c, string story_fbid) => {
            lock (Data) {
                var post = Data.Post(story_fbid);
                if (post == null) return NotFound(c);
                var comments = post.Comments.OrderBy(cm => cm.Time).Select(cm => $"<div aria-label=\"Comment\" class=\"UFIComment UFIRow\">{CommentBody(post, cm, CommentUrl(post, cm, null))}</div>"
                    + (cm.Replies.Count == 0 ? "" : "<div class=\"UFIReplyList\">" + string.Concat(cm.Replies.OrderBy(r => r.Time)
                        .Select(r => $"<div aria-label=\"Comment reply\" class=\"UFIComment UFIRow\">{CommentBody(post, r, CommentUrl(post, cm, r))}</div>")) + "</div>"));
                return DesktopPage(c, "Post", DesktopPost(c, post, Data.Page(post.PageId ?? "") != null, null, "<div class=\"UFIList\">" + string.Concat(comments) + "</div>"));
            }
        });

        // What a "previous" pager brings: the comments (or a comment's replies) before end, after a pager to those before them.
        www.MapGet("/ajax/ufi/comments", (HttpContext c, string post, int end) => {
            lock (Data) {
                var p = Data.Post(post);
                if (p == null) return Results.NotFound();
                var (start, stop) = Window(p.Comments.Count, end);
                return Results.Json(new { pager = CommentsPager(p, start), html = string.Concat(p.Comments.OrderBy(cm => cm.Time).Skip(start).Take(stop - start).Select(cm => CommentItem(c, p, cm))) });
            }
        });

        www.MapGet("/ajax/ufi/replies", (string ctoken, int end) => {
            lock (Data) {
                var (post, comment) = FindComment(ctoken);
                return comment == null ? Results.NotFound() : Results.Json(new { html = DesktopReplies(post!, comment, end) });
            }
        });

        // A page's admin writes as the page.
        www.MapPost("/ajax/ufi/comment", (HttpContext c, string? post, string? ctoken) =>
            AddCommentAsync(c, post, ctoken, (user, p) => Data.Page(p.PageId ?? "") is { } page && page.Admins.Contains(user.Id) ? page.Id : user.Id,
                (p, comment, added) => comment == null ? CommentItem(c, p, added) : DesktopReply(p, comment, added)));

        www.MapPost("/ajax/ufi/delete", (HttpContext c, string ctoken) => {
            lock (Data) {
                var (post, comment) = FindComment(ctoken);
                if (post == null || comment == null) return Results.NotFound();
                if (!CanManage(LoggedIn(c), post, comment)) return Results.StatusCode(403);
                // Only a top-level comment can be deleted here, because FindComment looks only in
                // the post's Comments list, so a reply's ctoken gives Not Found. Facebook also
                // lets a reply be deleted. Removing a comment drops its Replies along with it.
                post.Comments.Remove(comment);
                return Results.Json(new { ok = true });
            }
        });

        // People whose name holds what follows "@" in a composer.
        www.MapGet("/ajax/mentions", (HttpContext c, string q) => {
            lock (Data) {
                if (LoggedIn(c) == null) return Results.StatusCode(403);
                return Results.Json(Data.Users.Where(u => u.Name.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)).Take(8).Select(u => new { id = u.Id, name = u.Name }));
            }
        });

        // A page admin's one private reply to the author of a comment on the page's post; it goes to the page's inbox.
        www.MapPost("/messaging/private_reply", async (HttpContext c, string ctoken) => {
            var form = await c.Request.ReadFormAsync();
            var text = form["message"].ToString();
            lock (Data) {
                var (post, comment) = FindComment(ctoken);
                if (post == null || comment == null) return Results.NotFound();
                if (!CanReplyInPrivate(LoggedIn(c), post, comment)) return Results.StatusCode(403);
                if (text.Trim().Length == 0) return Results.BadRequest();
                var page = Data.Page(post.PageId!)!;
                var thread = Data.Threads.Find(t => Data.Page(t.PageId) == page && t.UserId == comment.AuthorId);
                if (thread == null) Data.Threads.Add(thread = new InboxThread { Id = Interlocked.Increment(ref _LastId).ToString(), PageId = page.Id, UserId = comment.AuthorId });
                thread.Messages.Add(new InboxMessage { AuthorId = page.Id, Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Text = text, ReplyTo = ctoken });
                return Results.Json(new { ok = true });
            }
        });

        // A group's posts holding the words: "Top" puts the most commented first, filters=recent the newest.
        // The first ones come with the page, the next ones (ajax=true, from cursor on) as JSON.
        www.MapGet("/groups/{id}/search", (HttpContext c, string id, string query, string? filters, int? cursor, bool? ajax) => {
            lock (Data) {
                var group = Data.Group(id);
                if (group == null) return NotFound(c);
                var recent = filters == "recent";
                var found = Data.Posts.Where(p => Data.Group(p.GroupId) == group && p.Text.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(p => recent ? 0 : p.Comments.Sum(cm => 1 + cm.Replies.Count)).ThenByDescending(p => p.Time).ToList();
                var start = Math.Max(0, cursor ?? 0);
                var html = string.Concat(found.Skip(start).Take(BasicPageSize).Select(p => $"""
                    <div class="_401d" data-bt="{H($"{{\"id\":\"{p.Id}\",\"rank\":{found.IndexOf(p)}}}")}"><div>{DesktopAuthor(p, false)} · {Timestamp(p)}</div><div>{Render(p.Text)}</div></div>
                    """));
                var path = $"/groups/{Uri.EscapeDataString(group.Id)}/search?query={Uri.EscapeDataString(query)}";
                var more = start + BasicPageSize >= found.Count ? "" : $"{path}{(recent ? "&filters=recent" : "")}&cursor={start + BasicPageSize}&ajax=true";
                if (ajax == true) return Results.Json(new { html, more });
                return DesktopPage(c, query + " - " + group.Name, $"""
                    <div id="content_container">
                    <div data-testid="filters_section"><div>Sort by</div><ul><li><a href="{H(path)}"><span>Top</span></a></li><li><a href="{H(path)}&amp;filters=recent"><span>Most Recent</span></a></li></ul></div>
                    <div id="BrowseResultsContainer" data-more="{H(more)}">{html}</div>
                    <div id="browse_end_of_results_footer" class="{(more == "" ? "hidden_elem" : "")}"><div><div><span role="progressbar" aria-valuetext="Loading...">Loading...</span></div></div></div>
                    </div>
                    """);
            }
        });

        // A page's inbox for its admins: the threads with the newest message first (more while the list
        // is scrolled down), and the selected one (selected_item_id, else the first) with the reply box.
        www.MapGet("/{id}/inbox", (HttpContext c, string id, string? selected_item_id) => {
            lock (Data) {
                var threads = InboxThreads(c, id);
                if (threads == null) return NotFound(c);
                var selected = threads.Find(t => t.Id == selected_item_id) ?? threads.FirstOrDefault();
                var reply = selected == null ? "" : "<form id=\"reply_form\"><textarea name=\"message\" placeholder=\"Write a reply…\"></textarea><button type=\"submit\">Send</button></form>";
                return DesktopPage(c, "Inbox", $"""
                    <div id="inbox"><div class="_24tx" data-more-threads="{(threads.Count > InboxPageSize ? "1" : "")}">{string.Concat(threads.Take(InboxPageSize).Select(InboxRow))}</div>
                    <div id="conversation" data-thread="{H(selected?.Id)}">{(selected == null ? "" : Conversation(selected))}{reply}</div></div>
                    """);
            }
        });

        www.MapGet("/{id}/inbox/more", (HttpContext c, string id, string? shown) => {
            lock (Data) {
                var threads = InboxThreads(c, id);
                if (threads == null) return Results.NotFound();
                var rest = threads.Where(t => !(shown ?? "").Split(',').Contains(t.Id)).ToList();
                return Results.Json(new { html = string.Concat(rest.Take(InboxPageSize).Select(InboxRow)), more = rest.Count > InboxPageSize });
            }
        });

        www.MapGet("/{id}/inbox/thread", (HttpContext c, string id, string thread) => {
            lock (Data) {
                var t = InboxThreads(c, id)?.Find(t => t.Id == thread);
                return t == null ? Results.NotFound() : Results.Json(new { html = Conversation(t) });
            }
        });

        www.MapPost("/{id}/inbox/send", async (HttpContext c, string id, string thread) => {
            var form = await c.Request.ReadFormAsync();
            var text = form["message"].ToString();
            lock (Data) {
                var t = InboxThreads(c, id)?.Find(t => t.Id == thread);
                if (t == null) return Results.NotFound();
                if (text.Trim().Length == 0) return Results.BadRequest();
                var message = new InboxMessage { AuthorId = t.PageId, Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Text = text };
                t.Messages.Add(message);
                return Results.Json(new { html = InboxMessageHtml(message) });
            }
        });
    }

    /// <summary>
    /// A post: author, time linking to the post, text, and its comments (the UFI2 list with the composer
    /// unless another list is given). onPage: shown on the page's own feed or post page, where the page's
    /// own post names it without a link.
    /// </summary>
    static string DesktopPost(HttpContext c, Post p, bool onPage, string? fromComment, string? comments = null) {
        var composer = LoggedIn(c) == null ? "" : $"""
            <div data-testid="UFI2Composer/root"><div data-testid="UFI2ComposerInput/comment:rich-input"><div class="notranslate" contenteditable="true" role="textbox" data-post="{H(p.Id)}"></div></div></div>
            """;
        if (comments == null) {
            var all = p.Comments.OrderBy(cm => cm.Time).ToList();
            var from = all.FindIndex(cm => cm.Id == fromComment);
            var (start, end) = from >= 0 ? (from, all.Count) : Window(all.Count, null);
            comments = $"<div data-testid=\"UFI2CommentsList/root_depth_0\">{CommentsPager(p, start)}<ul>{string.Concat(all.Skip(start).Take(end - start).Select(cm => CommentItem(c, p, cm)))}</ul></div>{composer}";
        }
        var text = p.Text.Length <= SeeMoreLength ? Render(p.Text)
            : $"{Render(p.Text[..SeeMoreHead])}<span class=\"text_exposed_hide\">...</span><span class=\"text_exposed_show\">{Render(p.Text[SeeMoreHead..])}</span><span class=\"text_exposed_hide\"> <a class=\"see_more_link\" href=\"#\">See more</a></span>";
        return $"""
            <div class="userContentWrapper"><div><h5 data-ft="{H("{\"tn\":\"C\"}")}"><span>{DesktopAuthor(p, onPage)}</span></h5><div>{Timestamp(p)}</div></div>
            <div class="userContent"><p class="text_exposed_root">{text}</p></div>
            <form class="commentable_item">{comments}</form></div>
            """;
    }

    static string PostUrl(Post p) => Data.Group(p.GroupId) is { } g ? $"/groups/{g.Id}/permalink/{p.Id}/" : $"/{Data.Page(p.PageId ?? "")?.Id}/posts/{p.Id}/";

    /// <summary>
    /// The post's time goes through BasicTime, so here too it is the UTC date and hour. Facebook
    /// shows it in the viewer's time zone.
    /// </summary>
    static string Timestamp(Post p) =>
        $"<a href=\"{H(PostUrl(p))}\"><abbr data-utime=\"{p.Time}\" title=\"{BasicTime(p.Time)}\"><span class=\"timestampContent\">{BasicTime(p.Time)}</span></abbr></a>";

    static string DesktopAuthor(Post p, bool onPage) {
        var page = Data.Page(p.AuthorId);
        if (page == null) return $"<a href=\"/profile.php?id={H(p.AuthorId)}\" data-hovercard=\"/ajax/hovercard/user.php?id={H(p.AuthorId)}\">{H(Data.User(p.AuthorId)?.Name ?? p.AuthorId)}</a>";
        if (onPage && page == Data.Page(p.PageId ?? "")) return $"<span><span>{H(page.Name)}</span></span>";
        return $"<a href=\"/{H(page.Id)}/\" data-hovercard=\"/ajax/hovercard/page.php?id={H(page.NumericId ?? page.Id)}\">{H(page.Name)}</a>";
    }

    static string CommentsPager(Post p, int start) => start == 0 ? "" : $"""
        <a href="#" data-testid="UFI2CommentsPagerRenderer/pager_depth_0" data-load-comments="/ajax/ufi/comments?post={H(Uri.EscapeDataString(p.Id))}&amp;end={start}">View {start} previous comment{(start == 1 ? "" : "s")}</a>
        """;

    /// <summary>A comment with its actions, and the last of its replies.</summary>
    static string CommentItem(HttpContext c, Post p, Comment cm) {
        var ctoken = H(p.Id + "_" + cm.Id);
        var user = LoggedIn(c);
        var actions = (user == null ? "" : "<a href=\"#\" data-testid=\"UFI2Comment/reply-link\">Reply</a> · ")
            + (CanReplyInPrivate(user, p, cm) ? $"<a href=\"/messaging/private_reply/?ctoken={ctoken}\" data-private-reply>Message</a> · " : "")
            + (CanManage(user, p, cm) ? "<button type=\"button\" data-testid=\"UFI2CommentMenu/toggle\">···</button>" : "");
        var replies = cm.Replies.Count == 0 ? "" : $"<div data-testid=\"UFI2CommentsList/root_depth_1\">{DesktopReplies(p, cm, null)}</div>";
        return $"<li><div data-testid=\"UFI2Comment/root_depth_0\" data-ctoken=\"{ctoken}\">{CommentBody(p, cm, CommentUrl(p, cm, null))}<div>{actions}</div></div>{replies}</li>";
    }

    static string DesktopReplies(Post p, Comment cm, int? end) {
        var replies = cm.Replies.OrderBy(r => r.Time).ToList();
        var (start, stop) = Window(replies.Count, end);
        var pager = start == 0 ? "" : $"<a href=\"#\" class=\"UFIPagerLink\" data-load-replies=\"/ajax/ufi/replies?ctoken={H(Uri.EscapeDataString(p.Id + "_" + cm.Id))}&amp;end={start}\">View {start} more repl{(start == 1 ? "y" : "ies")}</a>";
        return pager + string.Concat(replies.Skip(start).Take(stop - start).Select(r => DesktopReply(p, cm, r)));
    }

    static string DesktopReply(Post p, Comment cm, Comment r) =>
        $"<div data-testid=\"UFI2Comment/root_depth_1\" aria-label=\"Comment reply\">{CommentBody(p, r, CommentUrl(p, cm, r))}</div>";

    static string CommentUrl(Post p, Comment cm, Comment? reply) =>
        PostUrl(p) + "?comment_id=" + Uri.EscapeDataString(cm.Id) + (reply == null ? "" : "&reply_comment_id=" + Uri.EscapeDataString(reply.Id));

    /// <summary>
    /// Author, text (a long one ends in "See More", which shows the rest) and time linking to the
    /// comment. A page writing on its own post is marked as its admin.
    /// </summary>
    static string CommentBody(Post p, Comment cm, string url) {
        var page = Data.Page(cm.AuthorId);
        var author = page == null
            ? $"<a href=\"/profile.php?id={H(cm.AuthorId)}\" data-hovercard=\"/ajax/hovercard/hovercard.php?id={H(cm.AuthorId)}\">{H(Data.User(cm.AuthorId)?.Name ?? cm.AuthorId)}</a>"
            : $"<a href=\"/{H(page.Id)}/\" data-hovercard=\"{H($"/ajax/hovercard/hovercard.php?id={page.NumericId ?? page.Id}" + (page == Data.Page(p.PageId ?? "") ? "&type=page_admin&extragetparams=%7B%7D" : ""))}\">{H(page.Name)}</a>";
        var text = cm.Text.Length <= SeeMoreLength ? $"<span dir=\"ltr\">{Render(cm.Text)}</span>"
            : $"<span dir=\"ltr\" data-full=\"{H(Render(cm.Text))}\">{Render(cm.Text[..SeeMoreHead])}… <a href=\"#\" role=\"button\">See More</a></span>";
        return $"<div data-testid=\"UFI2Comment/body\"><div>{author} {text}</div></div><div><a href=\"{H(url)}\"><abbr class=\"livetimestamp\" data-utime=\"{cm.Time}\">{BasicTime(cm.Time)}</abbr></a></div>";
    }

    /// <summary>Its author, or an admin of the page the post is on.</summary>
    static bool CanManage(User? user, Post p, Comment cm) =>
        user != null && (cm.AuthorId == user.Id || Data.Page(p.PageId ?? "")?.Admins.Contains(user.Id) == true);

    /// <summary>An admin of the post's page, to a person's comment not yet answered in private.</summary>
    static bool CanReplyInPrivate(User? user, Post p, Comment cm) =>
        user != null && Data.Page(p.PageId ?? "")?.Admins.Contains(user.Id) == true && Data.User(cm.AuthorId) != null
        && !Data.Threads.Any(t => t.Messages.Any(m => m.ReplyTo == p.Id + "_" + cm.Id));

    /// <summary>The page's threads, newest message first, or null for a missing page or one the user doesn't manage.</summary>
    static List<InboxThread>? InboxThreads(HttpContext c, string pageId) {
        var page = Data.Page(pageId);
        var user = LoggedIn(c);
        if (page == null || user == null || !page.Admins.Contains(user.Id)) return null;
        return Data.Threads.Where(t => Data.Page(t.PageId) == page).OrderByDescending(t => t.LastTime).ToList();
    }

    static string InboxRow(InboxThread t) {
        var last = t.Messages.OrderBy(m => m.Time).LastOrDefault();
        return $"""
            <div class="_4k8q" data-thread="{H(t.Id)}"><div class="_4k8w"><img src="/{H(t.UserId)}/picture" alt=""></div><div class="_4k8x">{H(Data.User(t.UserId)?.Name ?? t.UserId)}</div>
            <abbr class="timestamp" data-utime="{t.LastTime}">{BasicTime(t.LastTime)}</abbr><div class="_snippet">{H(last?.Text)}</div></div>
            """;
    }

    static string Conversation(InboxThread t) => $"""
        <div id="thread_details"><h3>{H(Data.User(t.UserId)?.Name ?? t.UserId)}</h3><a href="https://www.facebook.com/profile.php?id={H(t.UserId)}">View Profile</a></div>
        <div id="messages">{string.Concat(t.Messages.OrderBy(m => m.Time).Select(InboxMessageHtml))}</div>
        """;

    static string InboxMessageHtml(InboxMessage m) =>
        $"<div class=\"_message\"><strong>{H(Data.Page(m.AuthorId)?.Name ?? Data.User(m.AuthorId)?.Name ?? m.AuthorId)}</strong>: <span>{H(m.Text)}</span></div>";

    static IResult DesktopPage(HttpContext c, string title, string body) => Page(c, title, $"{body}<style>{DesktopCss}</style><script>{DesktopScript}</script>");

    const string DesktopCss = """
        .userContentWrapper { border: 1px solid #ddd; padding: 8px; margin: 8px 0; max-width: 600px; }
        .text_exposed_show, .hidden_elem { display: none; } .text_exposed .text_exposed_show { display: inline; } .text_exposed .text_exposed_hide { display: none; }
        form ul { list-style: none; padding: 0; } [data-testid="UFI2CommentsList/root_depth_1"], .UFIReplyList { margin-left: 24px; }
        .reply-composer { display: block; } [contenteditable] { border: 1px solid #ccc; padding: 2px; min-height: 18px; } ._401d { min-height: 60vh; border-bottom: 1px solid #ddd; }
        .uiContextualLayer, [data-testid=mentions-contextual-layer] { position: absolute; background: #fff; border: 1px solid #888; z-index: 20; }
        [data-testid=mentions-contextual-layer] ul { list-style: none; margin: 0; padding: 0; } [data-mention] { padding: 4px 8px; cursor: pointer; }
        #inbox { display: flex; gap: 16px; } ._24tx { width: 300px; height: 200px; overflow-y: auto; border: 1px solid #ddd; } ._4k8q { height: 56px; overflow: hidden; cursor: pointer; }
        """;

    // Links and buttons act in place: "See more" and "See More" show the rest of a text, pagers bring
    // earlier comments or replies, Reply opens the comment's reply box, the comment menu deletes after
    // a confirmation, Message opens the private-reply form. Enter in a comment or reply box sends it;
    // "@" and a name there list the people to mention (Escape closes it). A search adds results while
    // its bottom is in view; an inbox opens a thread in place and adds threads while its list is
    // scrolled to the bottom, its reply box hidden while either loads.
    const string DesktopScript = """
        function get(url) { return fetch(url).then(r => r.json()); }
        function send(url, data) { return fetch(url, { method: 'POST', body: new URLSearchParams(data) }).then(r => r.json()); }
        function esc(s) { var d = document.createElement('div'); d.textContent = s; return d.innerHTML; }
        function dialog(html) { var d = document.createElement('div'); d.className = 'dialog'; d.setAttribute('role', 'dialog'); d.innerHTML = html; document.body.appendChild(d); return d; }
        function layerAt(layer, el) { var r = el.getBoundingClientRect(); layer.style.left = (r.left + scrollX) + 'px'; layer.style.top = (r.bottom + scrollY) + 'px'; document.body.appendChild(layer); }
        function closeMentions() { document.querySelectorAll('[data-testid=mentions-contextual-layer]').forEach(l => l.remove()); }
        var privateLink = null, mention = false, asked = 0, busy = false, loading = 0;
        document.addEventListener('click', function (e) {
          var t = e.target, a;
          if (a = t.closest('a.see_more_link')) { e.preventDefault(); a.closest('.text_exposed_root').classList.add('text_exposed'); }
          else if (a = t.closest('span[data-full] > a')) { e.preventDefault(); var s = a.parentNode; s.innerHTML = s.dataset.full; s.removeAttribute('data-full'); }
          else if (a = t.closest('[data-load-comments]')) {
            e.preventDefault();
            get(a.dataset.loadComments).then(j => { a.parentNode.querySelector('ul').insertAdjacentHTML('afterbegin', j.html); a.outerHTML = j.pager; });
          }
          else if (a = t.closest('[data-load-replies]')) { e.preventDefault(); get(a.dataset.loadReplies).then(j => a.outerHTML = j.html); }
          else if (a = t.closest('a[data-testid="UFI2Comment/reply-link"]')) {
            e.preventDefault();
            var li = a.closest('li'), list = li.querySelector('[data-testid="UFI2CommentsList/root_depth_1"]');
            if (!list) { list = document.createElement('div'); list.dataset.testid = 'UFI2CommentsList/root_depth_1'; li.appendChild(list); }
            var box = list.querySelector('.reply-composer [role=textbox]');
            if (!box) {
              list.insertAdjacentHTML('beforeend', '<span class="reply-composer"><div class="notranslate" contenteditable="true" role="textbox"></div></span>');
              box = list.lastChild.firstChild;
              box.dataset.ctoken = a.closest('[data-ctoken]').dataset.ctoken;
            }
            box.focus();
          }
          else if (a = t.closest('button[data-testid="UFI2CommentMenu/toggle"]')) {
            document.querySelectorAll('.uiContextualLayer').forEach(l => l.remove());
            var layer = document.createElement('div');
            layer.className = 'uiContextualLayer';
            layer.dataset.ctoken = a.closest('[data-ctoken]').dataset.ctoken;
            layer.innerHTML = '<ul role="menu"><li><a role="menuitem" href="#">Delete\u2026</a></li></ul>';
            layerAt(layer, a);
          }
          else if (a = t.closest('.uiContextualLayer a[role=menuitem]')) {
            e.preventDefault();
            var layer = a.closest('.uiContextualLayer');
            layer.remove();
            dialog('<h3>Delete Comment?</h3><p>Are you sure you want to delete this comment?</p><a href="#" role="button" data-close>Cancel</a> '
              + '<a href="#" role="button" data-testid="ufi_hide_dialog_delete_button">Delete</a>').dataset.ctoken = layer.dataset.ctoken;
          }
          else if (a = t.closest('a[data-testid=ufi_hide_dialog_delete_button]')) {
            e.preventDefault();
            var ctoken = a.closest('[role=dialog]').dataset.ctoken;
            a.closest('[role=dialog]').remove();
            send('/ajax/ufi/delete?ctoken=' + encodeURIComponent(ctoken), {}).then(j => {
              var root = [...document.querySelectorAll('[data-testid="UFI2Comment/root_depth_0"]')].find(r => r.dataset.ctoken == ctoken);
              root.hidden = true;
              var replies = root.parentNode.querySelector('[data-testid="UFI2CommentsList/root_depth_1"]');
              if (replies) replies.remove();
            });
          }
          else if (a = t.closest('a[data-private-reply]')) {
            e.preventDefault();
            privateLink = a;
            dialog('<form method="post"><div>Send a private message</div><textarea name="message"></textarea> <button type="submit" class="layerConfirm">Send</button></form>')
              .firstChild.setAttribute('action', a.getAttribute('href'));
          }
          else if (a = t.closest('[data-close], a.layerCancel')) { e.preventDefault(); a.closest('[role=dialog]').remove(); }
          else if (a = t.closest('[data-mention]')) choose(a);
          else if (a = t.closest('._24tx > [data-thread]')) openThread(a.dataset.thread);
        });
        document.addEventListener('mousedown', function (e) { if (e.target.closest('[data-mention]')) e.preventDefault(); });
        document.addEventListener('submit', function (e) {
          var f = e.target;
          e.preventDefault();
          if (f.id == 'reply_form') {
            var box = f.querySelector('textarea'), text = box.value;
            box.value = '';
            if (text.trim()) send(location.pathname.replace(/\/$/, '') + '/send?thread=' + encodeURIComponent(current()), { message: text })
              .then(j => document.getElementById('messages').insertAdjacentHTML('beforeend', j.html));
          } else if ((f.getAttribute('action') || '').indexOf('/messaging/private_reply/') >= 0 && f.message.value.trim()) {
            send(f.getAttribute('action'), { message: f.message.value }).then(j => {
              f.closest('[role=dialog]').innerHTML = '<div>Message sent.</div><a href="#" role="button" class="layerCancel">Close</a>';
              privateLink.remove();
            });
          }
        });

        // Composers hold text and mentions (a span with the person's id); what is sent writes a mention as "@[id:name]".
        function value(node) {
          return [...node.childNodes].map(n => n.nodeType == 3 ? n.data : n.dataset && n.dataset.id ? '@[' + n.dataset.id + ':' + n.textContent + ']' : value(n)).join('').replace(/\u00a0/g, ' ');
        }
        document.addEventListener('keydown', function (e) {
          var box = e.target.closest && e.target.closest('[contenteditable=true]');
          if (!box) return;
          if (e.key == 'Escape') { mention = false; closeMentions(); return; }
          if (e.key != 'Enter' || e.shiftKey) return;
          e.preventDefault();
          var text = value(box).trim();
          if (!text) return;
          box.innerHTML = '';
          mention = false;
          closeMentions();
          if (box.dataset.post) send('/ajax/ufi/comment?post=' + encodeURIComponent(box.dataset.post), { comment_text: text })
            .then(j => box.closest('.userContentWrapper').querySelector('[data-testid="UFI2CommentsList/root_depth_0"] > ul').insertAdjacentHTML('beforeend', j.html));
          else send('/ajax/ufi/comment?ctoken=' + encodeURIComponent(box.dataset.ctoken), { comment_text: text })
            .then(j => box.closest('.reply-composer').insertAdjacentHTML('beforebegin', j.html));
        });
        function typed() {
          var s = getSelection(), r = s.rangeCount ? s.getRangeAt(0) : null;
          if (!r || r.startContainer.nodeType != 3) return null;
          var before = r.startContainer.data.slice(0, r.startOffset), at = before.lastIndexOf('@');
          return at < 0 ? null : { node: r.startContainer, at: at, end: r.startOffset, name: before.slice(at + 1).replace(/\u00a0/g, ' ').trim() };
        }
        document.addEventListener('input', function (e) {
          var box = e.target.closest && e.target.closest('[data-post][contenteditable]');
          if (!box) return;
          if (e.inputType == 'insertText' && e.data == '@') mention = true;
          var q = mention ? typed() : null, n = ++asked;
          if (!q || !q.name) { closeMentions(); return; }
          get('/ajax/mentions?q=' + encodeURIComponent(q.name)).then(people => {
            if (n != asked || !mention) return;
            closeMentions();
            if (!people.length) return;
            var layer = document.createElement('div');
            layer.dataset.testid = 'mentions-contextual-layer';
            layer.innerHTML = '<ul role="listbox">' + people.map(p => '<li role="option" data-mention="' + esc(p.id) + '"><div><div class="_pic"></div><div><div><div><div>'
              + esc(p.name) + '</div></div></div></div></div></li>').join('') + '</ul>';
            layerAt(layer, box);
          });
        });
        function choose(li) {
          var q = typed();
          closeMentions();
          if (!q || !mention) return;
          mention = false;
          var r = document.createRange(), span = document.createElement('span');
          r.setStart(q.node, q.at);
          r.setEnd(q.node, q.end);
          r.deleteContents();
          span.contentEditable = 'false';
          span.dataset.id = li.dataset.mention;
          span.textContent = li.textContent;
          r.insertNode(span);
          r.setStartAfter(span);
          r.collapse(true);
          getSelection().removeAllRanges();
          getSelection().addRange(r);
        }

        // Search results.
        setInterval(function () {
          var feed = document.querySelector('[data-more]');
          if (!feed || !feed.dataset.more || busy || innerHeight + scrollY < document.documentElement.scrollHeight - 2) return;
          busy = true;
          get(feed.dataset.more).then(j => {
            feed.insertAdjacentHTML('beforeend', j.html);
            feed.dataset.more = j.more;
            if (!j.more) document.getElementById('browse_end_of_results_footer').classList.add('hidden_elem');
            busy = false;
          });
        }, 300);

        // Inbox.
        function current() { return document.getElementById('conversation').dataset.thread; }
        function load(p) {
          var form = document.getElementById('reply_form');
          loading++;
          form.hidden = true;
          return p.finally(() => form.hidden = --loading > 0);
        }
        function openThread(id) {
          var pane = document.getElementById('conversation'), base = location.pathname.replace(/\/$/, '');
          history.pushState(null, '', base + '/?selected_item_id=' + encodeURIComponent(id));
          pane.dataset.thread = id;
          pane.querySelectorAll('#thread_details, #messages').forEach(n => n.remove());
          load(get(base + '/thread?thread=' + encodeURIComponent(id)).then(j => { if (current() == id) pane.insertAdjacentHTML('afterbegin', j.html); }));
        }
        var threads = document.querySelector('._24tx');
        if (threads) threads.addEventListener('scroll', function () {
          if (!threads.dataset.moreThreads || busy || threads.scrollTop + threads.clientHeight < threads.scrollHeight - 2) return;
          busy = true;
          var shown = [...threads.children].map(r => r.dataset.thread).join(',');
          load(get(location.pathname.replace(/\/$/, '') + '/more?shown=' + encodeURIComponent(shown)).then(j => {
            threads.insertAdjacentHTML('beforeend', j.html);
            threads.dataset.moreThreads = j.more ? '1' : '';
            busy = false;
          }));
        });
        """;
}
