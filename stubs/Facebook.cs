// Stands in for Facebook's web site as a browser sees it (www layout): login, and a group's pending
// member requests with approve, decline, the "Answered Questions" filter and loading on scroll.
// https://127.0.0.1:8443 (Chromium maps *.facebook.com here) and http://127.0.0.1:8080.
// State loads from the JSON file given with --facebook-data; actions change it in memory.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

public partial class Facebook {
    public partial class State {
        public List<User> Users { get; set; } = [];
        public List<Group> Groups { get; set; } = [];
        /// <summary>Session token (the xs cookie) to user id.</summary>
        [JsonIgnore] public Dictionary<string, string> Sessions { get; } = [];

        public User? User(string id) => Users.Find(u => u.Id == id);
        public Group? Group(string id) => Groups.Find(g => g.Id == id || g.NumericId == id);
    }

    public partial class User {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Email { get; set; }
        public string? Password { get; set; }
    }

    public partial class Group {
        public string Id { get; set; } = "";
        public string? NumericId { get; set; }
        public string Name { get; set; } = "";
        public List<string> Members { get; set; } = [];
        public List<MemberRequest> Requests { get; set; } = [];
    }

    public partial class MemberRequest {
        public string UserId { get; set; } = "";
        public string? InviterId { get; set; }
        public long Time { get; set; }
        public int? FriendCount { get; set; }
        public int? FriendsInGroup { get; set; }
        public int? GroupsInCommon { get; set; }
        public int? OtherGroups { get; set; }
        public List<string> Info { get; set; } = [];
        public List<QuestionAnswer> Answers { get; set; } = [];
        public bool CannotApprove { get; set; }

        public bool HasAnswer => Answers.Any(a => !string.IsNullOrWhiteSpace(a.Answer));
    }

    public class QuestionAnswer {
        public string Question { get; set; } = "";
        public string Answer { get; set; } = "";
    }

    /// <summary>The whole state; lock it while reading or changing it.</summary>
    public static State Data { get; private set; } = new();

    /// <summary>Hosts served with the www layout, on any port.</summary>
    public static readonly string[] WwwHosts = ["www.facebook.com", "facebook.com", "localhost", "127.0.0.1"];

    const int PageSize = 10;

    public static void Map(WebApplication app, string? dataFile) {
        if (dataFile != null) {
            // The file is read once at startup. Approvals and declines change only memory and are
            // gone when the process ends, while the real site keeps them.
            Data = JsonSerializer.Deserialize<State>(File.ReadAllText(dataFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        }
        var site = app.Listen("https://127.0.0.1:8443", "http://127.0.0.1:8080");
        // For tests: replace the whole state, or read it.
        site.MapPost("/_stub/load", async (HttpRequest r) => { Data = (await r.ReadFromJsonAsync<State>())!; return Results.Ok(); });
        site.MapGet("/_stub/state", () => { lock (Data) return Results.Json(Data); });
        var www = site.MapGroup("").RequireHost(WwwHosts);

        www.MapGet("/", (HttpContext c) => {
            lock (Data) {
                var user = LoggedIn(c);
                if (user == null) return LoginPage(c, "");
                var groups = Data.Groups.Where(g => g.Members.Contains(user.Id))
                    .Select(g => $"<li><a href=\"/groups/{H(g.Id)}/requests\">{H(g.Name)}</a> ({g.Requests.Count} pending)</li>");
                return Page(c, "Facebook", "<h2>Your groups</h2><ul>" + string.Concat(groups) + "</ul>");
            }
        });

        www.MapPost("/login", async (HttpContext c) => {
            var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : FormCollection.Empty;
            string email = form["email"].ToString().Trim(), pass = form["pass"].ToString();
            var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
            User? user;
            lock (Data) {
                user = Data.Users.Find(u => (string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase) || u.Id == email) && u.Password != null && u.Password == pass);
                if (user == null) return LoginPage(c, "The email or password that you've entered is incorrect.");
                Data.Sessions[token] = user.Id;
            }
            var domain = c.Request.Host.Host.EndsWith("facebook.com") ? ".facebook.com" : null;
            c.Response.Cookies.Append("c_user", user.Id, new CookieOptions { Domain = domain, Secure = c.Request.IsHttps });
            c.Response.Cookies.Append("xs", token, new CookieOptions { Domain = domain, Secure = c.Request.IsHttps, HttpOnly = true });
            return Results.Redirect("/");
        });

        www.MapGet("/groups/{id}/requests", (HttpContext c, string id, string? answered) => {
            lock (Data) {
                var group = Data.Group(id);
                if (LoggedIn(c) == null || group == null) return NotFound(c);
                var pending = Pending(group, answered == "1", []);
                var items = string.Concat(pending.Take(PageSize).Select(Item));
                var path = $"/groups/{H(id)}/requests";
                var body = $"""
                    <h1 id="seo_h1_tag"><a href="/groups/{H(group.Id)}/">{H(group.Name)}</a></h1>
                    <div class="uiPopover"><a role="button" href="#" onclick="document.getElementById('qmenu').hidden = false; return false;"><span>Questions</span></a>
                    <ul role="menu" id="qmenu" hidden><li><a href="{path}?answered=1"><span><span>Answered Questions</span></span></a></li><li><a href="{path}"><span><span>All Requests</span></span></a></li></ul></div>
                    <div id="member_requests_pagelet"><h3>{pending.Count} Member Requests</h3><ul class="uiList" id="requests">{items}</ul></div>
                    <div id="more">{(pending.Count > PageSize ? "Loading more..." : "")}</div>
                    <script>{Script.Replace("MORE", pending.Count > PageSize ? "true" : "false")}</script>
                    """;
                return Page(c, group.Name, body);
            }
        });

        // The next requests for the scrolled list: those not yet shown (ids in ?shown=a,b,c).
        www.MapGet("/groups/{id}/requests/more", (HttpContext c, string id, string? answered, string? shown) => {
            lock (Data) {
                var group = Data.Group(id);
                if (LoggedIn(c) == null || group == null) return Results.NotFound();
                var pending = Pending(group, answered == "1", (shown ?? "").Split(','));
                return Results.Json(new { html = string.Concat(pending.Take(PageSize).Select(Item)), more = pending.Count > PageSize });
            }
        });

        www.MapPost("/groups/{id}/requests/{userId}/{verb}", (HttpContext c, string id, string userId, string verb) => {
            lock (Data) {
                var group = Data.Group(id);
                var request = group?.Requests.Find(r => r.UserId == userId);
                if (LoggedIn(c) == null || group == null || request == null || verb is not ("approve" or "decline")) return Results.NotFound();
                if (verb == "approve" && request.CannotApprove) {
                    return Results.Json(new { ok = false, message = "This person can't be added to the group right now. Please try again later." });
                }
                group.Requests.Remove(request);
                if (verb == "approve" && !group.Members.Contains(userId)) group.Members.Add(userId);
                return Results.Json(new { ok = true });
            }
        });
    }

    /// <summary>The user of the session in the c_user and xs cookies, or null.</summary>
    public static User? LoggedIn(HttpContext c) {
        var id = c.Request.Cookies["c_user"];
        var token = c.Request.Cookies["xs"];
        lock (Data) {
            return token != null && Data.Sessions.TryGetValue(token, out var owner) && owner == id ? Data.User(owner) : null;
        }
    }

    /// <summary>Escapes markup only, so text such as "·" stays as it is in the page.</summary>
    public static string H(string? s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>A www page; logged in, it has the top bar with the profile icon.</summary>
    public static IResult Page(HttpContext c, string title, string body, int status = 200) {
        var user = LoggedIn(c);
        var bar = user == null ? "" : $"<div id=\"bluebar\"><a href=\"/\">facebook</a> <div data-click=\"profile_icon\"><a href=\"https://www.facebook.com/profile.php?id={H(user.Id)}\">{H(user.Name)}</a></div></div>";
        var html = $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{H(title)}</title><style>{Css}</style></head><body>{bar}<div id=\"content\">{body}</div></body></html>";
        return Results.Content(html, "text/html; charset=utf-8", Encoding.UTF8, status);
    }

    public static IResult NotFound(HttpContext c) => Page(c, "Page Not Found", "<h2>This content isn't available right now</h2>", 404);

    static IResult LoginPage(HttpContext c, string error) => Page(c, "Facebook - Log In or Sign Up", $"""
        <form id="login_form" action="/login" method="post">
        <div class="error">{H(error)}</div>
        <input type="text" class="inputtext" name="email" id="email" placeholder="Email or Phone">
        <input type="password" class="inputtext" name="pass" id="pass" placeholder="Password">
        <label class="uiButton uiButtonConfirm" id="loginbutton"><input value="Log In" type="submit"></label>
        </form>
        """);

    static List<MemberRequest> Pending(Group group, bool answeredOnly, string[] shown) =>
        group.Requests.Where(r => (!answeredOnly || r.HasAnswer) && !shown.Contains(r.UserId)).ToList();

    static string Item(MemberRequest r) {
        var name = Data.User(r.UserId)?.Name ?? r.UserId;
        var profile = "https://www.facebook.com/profile.php?id=" + H(r.UserId);
        var lines = new List<string>();
        if (r.FriendCount != null) lines.Add(Count(r.FriendCount.Value, "Friend") + (r.FriendsInGroup != null ? " · " + Count(r.FriendsInGroup.Value, "Friend") + " in Group" : ""));
        if (r.GroupsInCommon > 0) lines.Add(Count(r.GroupsInCommon.Value, "Group") + " in Common" + (r.OtherGroups != null ? " · " + Count(r.OtherGroups.Value, "Other Group") : ""));
        else if (r.OtherGroups != null) lines.Add(Count(r.OtherGroups.Value, "Group"));
        lines.AddRange(r.Info);
        var invited = r.InviterId == null ? "" : $"<li>Invited by <a href=\"https://www.facebook.com/profile.php?id={H(r.InviterId)}\">{H(Data.User(r.InviterId)?.Name ?? r.InviterId)}</a></li>";
        var time = DateTimeOffset.FromUnixTimeSeconds(r.Time);
        var answers = r.Answers.Count == 0 ? "" : "<div class=\"_4wsr\"><ul class=\"uiList\">"
            + string.Concat(r.Answers.Select(a => $"<li><div>{H(a.Question)}</div><text>{H(a.Answer)}</text></li>")) + "</ul></div>";
        return $"""
            <li data-testid="{H(r.UserId)}"><div class="_42ef"><div><div><a class="avatar" href="{profile}"></a></div><div><a href="{profile}">{H(name)}</a></div></div></div>
            <abbr class="livetimestamp" data-utime="{r.Time}" title="{time:yyyy-MM-dd HH:mm}">{time.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture)}</abbr>
            <div class="_z_4"><ul>{string.Concat(lines.Select(l => "<li>" + H(l) + "</li>"))}{invited}</ul></div>
            {answers}
            <button type="button" data-testid="approve_pending_member" onclick="act(this, 'approve')">Approve</button> <button type="button" name="decline" onclick="act(this, 'decline')">Decline</button></li>
            """;
    }

    static string Count(int n, string noun) => n.ToString("N0", CultureInfo.InvariantCulture) + " " + noun + (n == 1 ? "" : "s");

    const string Css = """
        body { font-family: sans-serif; margin: 0; } #bluebar { background: #3b5998; color: #fff; padding: 8px; display: flex; gap: 16px; }
        #bluebar a { color: #fff; } #content { padding: 16px; } #requests > li { border-bottom: 1px solid #ddd; padding: 12px 0; list-style: none; }
        .avatar { display: inline-block; width: 40px; height: 40px; background: #ccc; } .dialog { position: fixed; top: 30%; left: 30%; background: #fff;
        border: 1px solid #888; padding: 24px; z-index: 10; } .error { color: #c00; } #login_form input { display: block; margin: 6px 0; }
        """;

    // Approve/decline post the action and drop the row; a refused approval opens a dialog. While the
    // bottom of the page is in view, the next requests not yet shown are appended.
    const string Script = """
        var more = MORE, busy = false, base = location.pathname.replace(/\/$/, '');
        var answered = new URLSearchParams(location.search).get('answered') == '1' ? '&answered=1' : '';
        function act(button, verb) {
          var li = button.closest('li[data-testid]');
          fetch(base + '/' + encodeURIComponent(li.dataset.testid) + '/' + verb, { method: 'POST' }).then(r => r.json()).then(j => {
            if (j.ok) { li.remove(); return; }
            var d = document.createElement('div');
            d.className = 'dialog';
            d.setAttribute('role', 'dialog');
            d.innerHTML = '<div></div><a action="cancel" href="#">Cancel</a>';
            d.firstChild.textContent = j.message;
            d.lastChild.onclick = function () { d.remove(); return false; };
            document.body.appendChild(d);
          });
        }
        setInterval(function () {
          if (!more || busy || innerHeight + scrollY < document.documentElement.scrollHeight - 2) return;
          busy = true;
          var shown = [...document.querySelectorAll('#requests > li')].map(li => li.dataset.testid).join(',');
          fetch(base + '/more?shown=' + encodeURIComponent(shown) + answered).then(r => r.json()).then(j => {
            document.getElementById('requests').insertAdjacentHTML('beforeend', j.html);
            more = j.more;
            if (!more) document.getElementById('more').textContent = '';
            busy = false;
          });
        }, 300);
        """;
}
