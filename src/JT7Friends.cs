/*
 * Connects the launcher to an online service for friends, game invites and joining a friend's
 * lobby, all under the account from the game's saved session file. Start sets up a tray icon,
 * polls for invites every 20 seconds and opens the game port in the background. Call is the single
 * HTTP path, and both classes build on it. JT7Friends announces new invites in a tray balloon.
 * FriendsForm lists friends, requests and invites, and sends each action through Act so the list
 * reloads afterwards. Joining writes a request file into the game's Saved folder, then starts the
 * game if it is not already running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Playing with a friend: friends list, game invites and join, all over the shiny server. The launcher asks the server as the account
// the game signed in with (the same sign-in file the game wrote), so nobody can invite or join as anyone else.
static class JT7Friends
{
    /// <summary>
    /// The service base URL can be overridden through an environment variable, and request paths
    /// such as "/invites" are appended to it directly.
    /// </summary>
    internal static readonly string Server = Environment.GetEnvironmentVariable("ZALLANEX_SERVER") ?? "https://online-service.example";
    /// <summary>
    /// Shared with the game: the session file is read from this folder and the join request is
    /// written into it.
    /// </summary>
    internal static readonly string Saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                @"Playtime_Multiplayer\Saved");
    static LauncherForm form;
    static NotifyIcon tray;
    static System.Windows.Forms.Timer timer;
    /// <summary>
    /// Keys of invites already announced, built as "from/created", so each invite raises a balloon
    /// at most once per launcher run.
    /// </summary>
    static readonly HashSet<string> told = new HashSet<string>();
    /// <summary>
    /// Set on the UI thread when a balloon is shown, so clicking the balloon joins the invite it
    /// announced.
    /// </summary>
    static Dictionary<string, object> lastInvite;

    /// <summary>
    /// Must be called once with the main form. It keeps the form for status text, for Invoke and
    /// for launching the game.
    /// </summary>
    internal static void Start(LauncherForm owner)
    {
        form = owner;
        tray = new NotifyIcon { Icon = owner.Icon ?? SystemIcons.Application, Text = "ZallaNex", Visible = true };
        // The tray icon is disposed in two places, because either event can be the one that fires
        // at shutdown.
        tray.BalloonTipClicked += (s, e) => { if (lastInvite != null) Join(lastInvite); };
        tray.DoubleClick += (s, e) => { form.Show(); form.WindowState = FormWindowState.Normal; form.Activate(); };
        owner.FormClosed += (s, e) => { tray.Visible = false; tray.Dispose(); };
        // Mono's Application.Exit (the restart after a language change) skips FormClosed, so application exit hides it too.
        Application.ApplicationExit += (s, e) => { tray.Visible = false; tray.Dispose(); };

        // The first CheckInvites runs straight away. After that the timer repeats it every 20
        // seconds on the UI thread, and each check does its network work on the thread pool.
        timer = new System.Windows.Forms.Timer { Interval = 20000 };
        timer.Tick += (s, e) => CheckInvites();
        timer.Start();
        CheckInvites();

        // Ask the router to let the game in, so the friend joining the lobby can reach it. Quietly does nothing when it won't.
        ThreadPool.QueueUserWorkItem(delegate { OpenGamePort(); });
    }

    // Map the game's port (7777) to this machine with UPnP. Windows' built-in support does this, no stored credentials.
    static void OpenGamePort()
    {
        try {
            string lan;
            // Connecting a UDP socket sends nothing, but it makes the OS choose the outgoing
            // interface, so LocalEndPoint gives this machine's LAN address for the mapping.
            using (var sock = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp)) {
                sock.Connect("8.8.8.8", 53);
                lan = ((IPEndPoint)sock.LocalEndPoint).Address.ToString();
            }
            // The NAT object is reached through COM late binding by ProgID, so every member is
            // invoked by name through reflection.
            var t = Type.GetTypeFromProgID("HNetCfg.NATUPnP");
            if (t == null) return;                                                                             // no UPnP gateway on this network
            var nat = Activator.CreateInstance(t);
            var map = nat.GetType().InvokeMember("StaticPortMappingCollection", System.Reflection.BindingFlags.GetProperty, null, nat, null);
            if (map == null) return;
            // An older mapping for the same port and protocol is removed first so that Add does
            // not clash with it. The failure when there is none is ignored.
            try { map.GetType().InvokeMember("Remove", System.Reflection.BindingFlags.InvokeMethod, null, map, new object[] { 7777, "UDP" }); } catch {}
            // Arguments in order: external port, protocol, internal port, LAN client address,
            // enabled, description. Any failure in the whole method is swallowed, so the launcher
            // carries on without the mapping.
            map.GetType().InvokeMember("Add", System.Reflection.BindingFlags.InvokeMethod, null, map,
                new object[] { 7777, "UDP", 7777, lan, true, "QUABELOR Project Playtime" });
        } catch {}
    }

    /* ---------------------------------------------------------------- the server */

    // {name, token} from the game's saved sign-in, or null when there's no current one.
    internal static string[] Session()
    {
        // A missing or unreadable file counts as signed out, so this returns null instead of
        // throwing.
        try {
            string name = null, token = null;
            // Reads key=value lines. For example, "name= abc " gives "abc", and a later line with
            // the same key overwrites an earlier one.
            foreach (string line in File.ReadAllLines(Path.Combine(Saved, "QUABELOR_online_session.txt"))) {
                if (line.StartsWith("name=")) name = line.Substring(5).Trim();
                else if (line.StartsWith("token=")) token = line.Substring(6).Trim();
            }
            // A token is required. Without a name line the name becomes "" so callers can still
            // index session[0].
            return string.IsNullOrEmpty(token) ? null : new[] { name ?? "", token };
        } catch { return null; }
    }

    // One server call, returning the parsed JSON as nested dictionaries/arrays. Throws with a readable message on failure.
    internal static Dictionary<string, object> Call(string method, string path, object body)
    {
        // The session is read fresh on every call, so signing in or out in the game takes effect
        // at once.
        var session = Session();
        if (session == null) throw new InvalidOperationException(L.T("Sign in to QUABELOR Online in the game first (main menu, QUABELOR Online)."));
        var req = (HttpWebRequest)WebRequest.Create(Server + path);
        req.Method = method;
        req.Timeout = 15000;
        // The saved token is sent as a bearer token, and the service works out the account from
        // it.
        req.Headers["Authorization"] = "Bearer " + session[1];
        req.UserAgent = "ZallaNex";
        var js = new JavaScriptSerializer();
        // A body is sent only when one is given, serialized as UTF-8 JSON. GET calls pass null and
        // send no body.
        if (body != null) {
            byte[] data = Encoding.UTF8.GetBytes(js.Serialize(body));
            req.ContentType = "application/json";
            using (var stream = req.GetRequestStream()) stream.Write(data, 0, data.Length);
        }
        try {
            // A reply that is not a JSON object, such as an array or null, becomes an empty
            // dictionary, so callers can always look keys up through List and Str.
            using (var res = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                return js.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
        } catch (WebException e) {
            // A WebException without a response means the request never got an HTTP answer, such
            // as a timeout or DNS failure.
            var res = e.Response as HttpWebResponse;
            if (res == null) throw new InvalidOperationException(L.T("QUABELOR Online didn't answer. Check your internet connection."));
            string message = null;
            try {
                using (var reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) {
                    var answer = js.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                    // Uses the service's own "error" text when the error body is a JSON object. A
                    // body that cannot be parsed is ignored.
                    if (answer != null && answer.ContainsKey("error")) message = Convert.ToString(answer["error"]);
                }
            } catch {}
            // A 401 always gets the sign-in-expired message, whatever the body said. Otherwise the
            // message falls back to the exception's own text.
            if (res.StatusCode == HttpStatusCode.Unauthorized) message = L.T("Your QUABELOR Online sign-in ran out. Sign in again in the game.");
            throw new InvalidOperationException(message ?? e.Message);
        }
    }

    // A list out of the parsed JSON (the serializer hands back object[] of dictionaries).
    internal static object[] List(Dictionary<string, object> d, string key)
    {
        object v;
        // Returns an empty array when the dictionary is null, the key is missing or the value is
        // not an array, so a foreach over the result never fails.
        return d != null && d.TryGetValue(key, out v) && v is object[] ? (object[])v : new object[0];
    }

    internal static string Str(object d, string key)
    {
        var dict = d as Dictionary<string, object>;
        object v;
        // Takes object so it can be given raw JSON values. Anything that is not a dictionary, or a
        // missing or null value, gives "". Numbers and bools are converted to text.
        return dict != null && dict.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
    }

    static string MapName(string mode)
    {
        // Turns a lobby's mode value into a display name. Two mode values share one name, and any
        // unknown mode reads as a bot game.
        switch (mode) {
            case "Theater_Main":       return L.T("Theater");
            case "PlaytimeWorkingQuarters_Main":
            case "PlaytimeFactory_Main": return L.T("Playtime Working Quarters");
            case "ThePlaytimeFactory_Main": return L.T("The Playtime Factory");
            case "0_Main_RecycleMill": return L.T("Recycle Mill");
        }
        return L.T("bot game");
    }

    /* ---------------------------------------------------------------- invites */

    static void CheckInvites()
    {
        // Skips the thread-pool work entirely while there is no saved session.
        if (Session() == null) return;
        // Poll failures are silent. The next tick simply tries again.
        ThreadPool.QueueUserWorkItem(delegate {
            Dictionary<string, object> r;
            try { r = Call("GET", "/invites", null); } catch { return; }
            foreach (var inv in List(r, "invites").OfType<Dictionary<string, object>>()) {
                string who = Str(inv, "from"), when = Str(inv, "created");
                string key = who + "/" + when;
                // Already-announced invites are skipped. The first new one is recorded and shown.
                if (!told.Add(key)) continue;
                var lobby = inv["lobby"] as Dictionary<string, object>;
                form.BeginInvoke((Action)(() => {
                    lastInvite = inv;
                    tray.ShowBalloonTip(15000, L.T("Game invite"),
                        L.T("{0} invited you to their {1} lobby. Click here to join.", who, MapName(Str(lobby, "mode"))),
                        ToolTipIcon.Info);
                    if (FriendsForm.Open != null) FriendsForm.Open.Reload();
                }));
                // Only one new invite is announced per poll. Later new ones are not yet in told,
                // so they are announced on later ticks: three new invites take three polls, about
                // 40 seconds.
                break;
            }
        });
    }

    // The launcher's own record of the installed version (written when you install or update).
    static string InstalledVersion()
    {
        try {
            // PlaytimeInstall comes from the main form. A null install folder or any read or parse
            // error gives "", which turns off the version check in Join.
            string dir = form.PlaytimeInstall();
            if (dir == null) return "";
            // release.json sits in the QUABELOR subfolder of the install, and only its "version"
            // field is used.
            var rel = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(dir, "QUABELOR\\release.json"))) as Dictionary<string, object>;
            return Str(rel, "version");
        } catch { return ""; }
    }

    internal static void Join(Dictionary<string, object> inv)
    {
        // The invite's "lobby" object supplies the lobby id for the join call and the version for
        // the check below.
        var lobby = inv["lobby"] as Dictionary<string, object>;
        string host = Str(inv, "from");
        string lobbyVer = Str(lobby, "version"), mine = InstalledVersion();
        // Blocks only on a known mismatch. For example, lobby "1.2" against installed "1.3" stops
        // here, while an empty value on either side lets the join go ahead.
        if (lobbyVer != "" && mine != "" && lobbyVer != mine) {
            form.Status(L.T("{0} is on version {1} and you're on {2}. Update both games in the launcher, then join.",
                          host, lobbyVer, mine));
            return;
        }
        form.Status(L.T("Joining {0}'s game…", host));
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                // A failed call or a reply without "lobby" ends up in the catch below as a status
                // line prefixed with the host's name.
                var result = Call("POST", "/lobbies/" + Str(lobby, "id") + "/join", null);
                var joined = result["lobby"] as Dictionary<string, object>;
                string[] s = Session();
                Directory.CreateDirectory(Saved);
                // The game picks this file up at its main menu. It holds one key=value per line:
                // the account, the action, the address and port returned by the join call, the
                // host, and the time as Unix seconds.
                File.WriteAllText(Path.Combine(Saved, "QUABELOR_online_request.txt"),
                    "account=" + s[0] + "\naction=join" +
                    "\naddress=" + Str(joined, "address") +
                    "\nport=" + Str(joined, "port") +
                    "\nhost=" + host +
                    "\nat=" + (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + "\n");
                // dismiss the invite now that we're taking it
                try { Call("POST", "/invites/dismiss", new Dictionary<string, object> { {"from", host} }); } catch {}
                form.BeginInvoke((Action)(() => {
                    // Checks both process names the game can run under. The game is launched only
                    // when neither is running.
                    bool running = Process.GetProcessesByName("Playtime_Multiplayer").Length > 0
                                || Process.GetProcessesByName("Playtime_Multiplayer-Win64-Shipping").Length > 0;
                    if (!running) form.PlayPlaytime();                 // the game reads the request when it comes up at the main menu
                    form.Status(running ? L.T("Joining {0}'s game. It connects when the game is at the main menu.", host)
                                        : L.T("Starting the game to join {0}'s game…", host));
                }));
            } catch (Exception e) {
                form.Status(host + ": " + e.Message);
            }
        });
    }
}

// The friends list: add a friend, accept or decline requests, invite to your lobby, join theirs. Talks to JT7Friends' server.
class FriendsForm : Form
{
    /// <summary>
    /// The one open friends window, or null. JT7Friends uses it to reload the list when an invite
    /// arrives.
    /// </summary>
    public static FriendsForm Open;
    readonly FlowLayoutPanel list;
    readonly Label note;
    readonly TextBox addBox;
    /// <summary>
    /// When the note bar last got a real message. Fill keeps that message for 12 seconds before
    /// putting back the hosting hint.
    /// </summary>
    DateTime said;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wp, string lp);

    public FriendsForm()
    {
        Text = L.T("Friends"); BackColor = Theme.Bg; ForeColor = Theme.Ink;
        ClientSize = new Size(560, 600); MinimumSize = new Size(380, 360);
        StartPosition = FormStartPosition.CenterParent; Font = Theme.Mono(10.5f);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

        var top = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.Bg2, Padding = new Padding(14, 12, 14, 12) };
        addBox = new TextBox { BackColor = Theme.Card, ForeColor = Theme.Ink, BorderStyle = BorderStyle.FixedSingle,
                               Font = Theme.Mono(12f), Location = new Point(14, 18), Width = 300, MaxLength = 24,
                               Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        var add = new ToyBtn { Text = L.T("Add friend"), Size = new Size(150, 40), Location = new Point(330, 12),
                               Anchor = AnchorStyles.Top | AnchorStyles.Right };
        add.Click += (s, e) => AddFriend();
        addBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AddFriend(); } };
        top.Controls.Add(addBox); top.Controls.Add(add);
        // Keeps the Add button 14 pixels from the right edge and stretches the text box to end 14
        // pixels before it.
        top.Resize += (s, e) => { add.Left = top.Width - add.Width - 14; addBox.Width = add.Left - 28; };

        note = new Label { Dock = DockStyle.Bottom, Height = 48, ForeColor = Theme.Dim, BackColor = Theme.Bg2,
                           Padding = new Padding(14, 0, 14, 0), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true };
        list = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown,
                                     WrapContents = false, Padding = new Padding(14, 10, 14, 10), BackColor = Theme.Bg };
        // Rows are laid out top-down without wrapping, so each row's width follows the panel on
        // every resize.
        list.Resize += (s, e) => { foreach (Control c in list.Controls) c.Width = list.ClientSize.Width - 32; };
        Controls.Add(list); Controls.Add(note); Controls.Add(top);

        // Open is cleared on close so JT7Friends stops reloading a disposed form.
        Open = this;
        FormClosed += (s, e) => { Open = null; };
        // The list refreshes every 15 seconds while the window is open. The timer is disposed when
        // the window closes.
        var refresh = new System.Windows.Forms.Timer { Interval = 15000 };
        refresh.Tick += (s, e) => Reload();
        refresh.Start();
        FormClosed += (s, e) => refresh.Dispose();
        Shown += (s, e) => Reload();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4);
        SendMessage(addBox.Handle, 0x1501, (IntPtr)1, L.T("Friend's QUABELOR Online name"));
    }

    /* ------------------------------------------------------------- actions */

    // A line for the note-bar, safe to call from a server task (marshals to the form's thread).
    void Say(string text)
    {
        // Called from thread-pool work, so it must cope with the form having been closed in the
        // meantime.
        if (IsDisposed) return;
        // Re-enters itself on the UI thread when called from a worker thread.
        if (InvokeRequired) { BeginInvoke((Action<string>)Say, text); return; }
        // Empty text leaves the note bar and its timestamp unchanged. Actions that return ""
        // therefore just refresh the list.
        if (text != "") { note.Text = text; said = DateTime.Now; }
    }

    void AddFriend()
    {
        string name = addBox.Text.Trim();
        if (name == "") return;
        // The text box is cleared right away, before the server answers. The result or error text
        // is then shown through Act.
        Act(delegate {
            var r = JT7Friends.Call("POST", "/friends/add", new Dictionary<string, object> { {"username", name} });
            return JT7Friends.Str(r, "state") == "friends"
                ? L.T("You and {0} are now friends.", name)
                : L.T("Friend request sent to {0}.", name);
        });
        addBox.Text = "";
    }

    // A server call off the UI thread, then refresh the list.
    void Act(Func<string> work)
    {
        // Each action runs on the thread pool. An exception's message becomes the note text, and
        // the list is reloaded whether the action worked or not.
        ThreadPool.QueueUserWorkItem(delegate {
            string msg; try { msg = work(); } catch (Exception e) { msg = e.Message; }
            Say(msg);
            if (!IsDisposed) BeginInvoke((Action)Reload);
        });
    }

    public void Reload()
    {
        ThreadPool.QueueUserWorkItem(delegate {
            Dictionary<string, object> f, inv;
            // Friends and invites are fetched one after the other. If either call fails, only the
            // error is shown and the current rows stay as they are.
            try { f = JT7Friends.Call("GET", "/friends", null); inv = JT7Friends.Call("GET", "/invites", null); }
            catch (Exception e) { Say(e.Message); return; }
            if (!IsDisposed) BeginInvoke((Action)(() => Fill(f, inv)));
        });
    }

    /* ------------------------------------------------------------- drawing */

    Control Row(string title, string sub, Color dot, params ToyBtn[] buttons)
    {
        // Builds one 58-pixel card: a colored dot, a title line and a detail line, with the
        // buttons right-aligned.
        var panel = new Panel { Height = 58, Width = list.ClientSize.Width - 32, BackColor = Theme.Card, Margin = new Padding(0, 0, 0, 8) };
        int right = 10;
        // Buttons are placed from right to left. For example, on a 500-wide panel two 96-wide
        // buttons go at Left 394 and 290, right ends at 218, and the labels get 500-218-34 = 248
        // pixels.
        foreach (var b in buttons.Reverse()) {
            b.Size = new Size(Math.Max(96, TextRenderer.MeasureText(b.Text, b.Font).Width + 26), 38);
            b.Top = 10;
            b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            b.Left = panel.Width - right - b.Width;
            right += b.Width + 8;
            panel.Controls.Add(b);
        }
        var swatch = new Panel { Size = new Size(10, 10), Location = new Point(12, 24), BackColor = dot };
        // The labels stop before the buttons and end in an ellipsis when the text is too long.
        // Their right anchor makes them grow and shrink with the row.
        var name = new Label { Text = title, Location = new Point(30, 8), AutoSize = false, Width = panel.Width - right - 34, Height = 22,
                               Font = Theme.Fun(12f), ForeColor = Theme.Ink, UseCompatibleTextRendering = true, AutoEllipsis = true,
                               Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        var detail = new Label { Text = sub, Location = new Point(30, 32), AutoSize = false, Width = panel.Width - right - 34, Height = 20,
                                 ForeColor = Theme.Dim, UseCompatibleTextRendering = true, AutoEllipsis = true,
                                 Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        panel.Controls.Add(swatch); panel.Controls.Add(name); panel.Controls.Add(detail);
        return panel;
    }

    static ToyBtn Btn(string text, Action click, bool plain = false)
    {
        var b = new ToyBtn { Text = text, Font = Theme.Fun(11f) };
        if (plain) b.Plain();
        b.Click += (s, e) => click();
        return b;
    }

    void Fill(Dictionary<string, object> f, Dictionary<string, object> inv)
    {
        list.SuspendLayout();
        // Old rows are disposed before the list is cleared, since clearing alone only detaches
        // them.
        foreach (Control c in list.Controls.Cast<Control>().ToList()) c.Dispose();
        list.Controls.Clear();

        // The service reports a non-null "hosting" value while this account hosts a lobby. Invite
        // buttons appear only then.
        bool hosting = inv.ContainsKey("hosting") && inv["hosting"] != null;

        // invites worth knowing about first
        foreach (var invite in JT7Friends.List(inv, "invites").OfType<Dictionary<string, object>>()) {
            string who = JT7Friends.Str(invite, "from");
            list.Controls.Add(Row(L.T("{0} invited you", who), L.T("to their lobby, open now"), Theme.Yellow,
                Btn(L.T("Join"), () => JT7Friends.Join(invite)),
                Btn(L.T("Dismiss"), () => Act(delegate { JT7Friends.Call("POST", "/invites/dismiss", new Dictionary<string, object> { {"from", who} }); return ""; }), true)));
        }

        // Rows go in a fixed order: invites, incoming requests, friends, then outgoing requests. A
        // missing "requests" object gives no request rows.
        var reqs = f.ContainsKey("requests") ? f["requests"] as Dictionary<string, object> : null;
        foreach (object incoming in JT7Friends.List(reqs, "incoming")) {
            string who = Convert.ToString(incoming);
            list.Controls.Add(Row(who, L.T("wants to be friends"), Theme.Blue,
                Btn(L.T("Accept"), () => Act(delegate { JT7Friends.Call("POST", "/friends/accept", new Dictionary<string, object> { {"username", who} });
                                                        return L.T("You and {0} are now friends.", who); })),
                Btn(L.T("Decline"), () => Act(delegate { JT7Friends.Call("POST", "/friends/remove", new Dictionary<string, object> { {"username", who} }); return ""; }), true)));
        }

        var friends = JT7Friends.List(f, "friends").OfType<Dictionary<string, object>>().ToList();
        foreach (var fr in friends) {
            string who = JT7Friends.Str(fr, "username");
            // A friend counts as online only when "online" is a real JSON true. A missing value or
            // any other type shows the grey dot.
            bool online = fr.ContainsKey("online") && fr["online"] is bool && (bool)fr["online"];
            var bits = new[] { JT7Friends.Str(fr, "youtube"), JT7Friends.Str(fr, "x") }.Where(x => x != "").ToArray();
            string badge = JT7Friends.Str(fr, "badge");
            // For example, username "abc" with badge "VIP" and one social handle "chan" gives the
            // title "abc  [VIP]  ·  chan".
            string title = who + (badge != "" ? "  [" + badge + "]" : "") + (bits.Length > 0 ? "  ·  " + string.Join("  ·  ", bits) : "");
            var buttons = new List<ToyBtn>();
            // Removing a friend asks for confirmation first. Declining a request and cancelling an
            // outgoing one go straight to the same remove call.
            if (hosting) buttons.Add(Btn(L.T("Invite"), () => Act(delegate { JT7Friends.Call("POST", "/friends/invite", new Dictionary<string, object> { {"username", who} });
                                                                              return L.T("{0} got your invite.", who); })));
            buttons.Add(Btn(L.T("Remove"), () => { if (MessageBox.Show(this, L.T("Remove {0} from your friends?", who), Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                                                       Act(delegate { JT7Friends.Call("POST", "/friends/remove", new Dictionary<string, object> { {"username", who} }); return ""; }); }, true));
            list.Controls.Add(Row(title, L.T("Level {0}", JT7Friends.Str(fr, "level")) + "  ·  " + JT7Friends.Str(fr, "status"),
                online ? Color.FromArgb(80, 200, 120) : Theme.Line, buttons.ToArray()));
        }

        foreach (object outgoing in JT7Friends.List(reqs, "outgoing")) {
            string who = Convert.ToString(outgoing);
            list.Controls.Add(Row(who, L.T("waiting for them to accept"), Theme.Line,
                Btn(L.T("Cancel"), () => Act(delegate { JT7Friends.Call("POST", "/friends/remove", new Dictionary<string, object> { {"username", who} }); return ""; }), true)));
        }

        // A hint label takes the place of rows only when no invite, request or friend row was
        // added.
        if (list.Controls.Count == 0)
            list.Controls.Add(new Label { Text = L.T("No friends yet. Type a friend's QUABELOR Online name above and press Add friend."),
                                          ForeColor = Theme.Dim, AutoSize = false, Width = list.ClientSize.Width - 32, Height = 60, UseCompatibleTextRendering = true });
        list.ResumeLayout();

        // The hint replaces the note only when it is empty or its message is older than 12
        // seconds, so fresh action results stay visible across the 15-second refreshes.
        if (note.Text == "" || DateTime.Now - said > TimeSpan.FromSeconds(12))
            note.Text = hosting ? L.T("You're hosting a lobby. Press Invite and your friend gets a notification.")
                                : L.T("Host a lobby in the game's QUABELOR Online menu to invite friends to it.");
    }
}
