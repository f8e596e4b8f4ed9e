/*
 * Integration tests that start a separate service process on a local port and drive the friends,
 * cloud-save, release-history, invite and multiplayer-network code against it. ServiceFixture
 * starts the process once for the OnlineTests class and waits until the port accepts connections.
 * Tests choose the account by rewriting the shared session file, so each test signs in before its
 * own calls. InviteTests starts its own fixture after the launcher window exists and reaches
 * private members of JT7Friends by reflection. NetworkTests use no service; they point the setup
 * job at helper programs through PATH and other environment variables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Runs the online-service stand-in (stubs/) on the port of ZALLANEX_SERVER, which the test command sets.
public class ServiceFixture : IDisposable
{
    /// <summary>
    /// A new temp folder for each fixture, passed to the process as its data folder; tests write
    /// files such as releases.json here for the service to return.
    /// </summary>
    public readonly string Files = Path.Combine(Path.GetTempPath(), "zallanex-files-" + Guid.NewGuid().ToString("N"));
    readonly Process service;

    public ServiceFixture()
    {
        Directory.CreateDirectory(Files);
        // The port is taken from JT7Friends.Server, so the process listens where the client's
        // calls go.
        int port = new Uri(JT7Friends.Server).Port;
        // Arguments in order: executable path, port, data folder, then name=token pairs for the
        // accounts the tests sign in as.
        service = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" alice=alice-token bob=bob-token",
            Path.Combine(Environment.GetEnvironmentVariable("ZALLANEX_STUBS"), "OnlineService.exe"), port, Files)) { UseShellExecute = false });
        // Tries to connect up to 100 times, 100 ms apart (about ten seconds). If no try succeeds,
        // the constructor still returns and tests fail at their first call.
        for (int i = 0; i < 100; i++) {
            try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// WaitForExit after Kill makes sure the process has ended before another fixture starts on the
    /// same port.
    /// </summary>
    public void Dispose() { service.Kill(); service.WaitForExit(); }
}

public class OnlineTests : IClassFixture<ServiceFixture>
{
    readonly ServiceFixture fixture;
    /// <summary>
    /// Shared by every test class here; whatever name and token it holds decide which account each
    /// call runs as.
    /// </summary>
    internal static readonly string SessionFile = Path.Combine(JT7Friends.Saved, "QUABELOR_online_session.txt");
    static readonly string Saves = Path.Combine(JT7Friends.Saved, "SaveGames");

    public OnlineTests(ServiceFixture fixture)
    {
        this.fixture = fixture;
        Directory.CreateDirectory(Saves);
        // Empties the save folder so each test starts with only the slots it writes itself.
        foreach (string f in Directory.GetFiles(Saves)) File.Delete(f);
    }

    internal static void SignIn(string name, string token)
    {
        Directory.CreateDirectory(JT7Friends.Saved);
        File.WriteAllText(SessionFile, "name=" + name + "\ntoken=" + token + " \r\n");
    }

    // Runs the windows' messages, as the program's loop does, until done() holds or the seconds pass.
    internal static bool Pump(Func<bool> done, int seconds = 10)
    {
        // The deadline comes from the wall clock; done() is checked after each DoEvents, then the
        // loop sleeps 30 ms.
        for (DateTime until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(30)) {
            Application.DoEvents();
            if (done()) return true;
        }
        return false;
    }

    static IEnumerable<Control> All(Control parent)
    {
        // Flattens the tree depth-first: each control comes before its own descendants.
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }

    static bool Friends(string who)
    {
        // Asks the service for the signed-in account's friends and checks whether any entry has
        // that username.
        return JT7Friends.List(JT7Friends.Call("GET", "/friends", null), "friends").Any(f => JT7Friends.Str(f, "username") == who);
    }

    /// <summary>
    /// Whole seconds since the Unix epoch, truncated toward zero: 90.9 seconds gives 90. The input
    /// must already be UTC.
    /// </summary>
    static long Unix(DateTime utc) { return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

    [Fact]
    public void ServerCallsNeedAGoodSignIn()
    {
        File.Delete(SessionFile);
        // With no session file, the call fails before any request is sent, asking the player to
        // sign in.
        Assert.Contains("Sign in to QUABELOR Online", Assert.Throws<InvalidOperationException>(() => JT7Friends.Call("GET", "/friends", null)).Message);
        SignIn("alice", "stale-token");
        // A token the service does not know gives the ran-out message instead.
        Assert.Contains("sign-in ran out", Assert.Throws<InvalidOperationException>(() => JT7Friends.Call("GET", "/friends", null)).Message);
        SignIn("alice", "alice-token");
        // With a good sign-in, the service's own error text comes back as the exception message,
        // unchanged.
        Assert.Equal("No player is called nobody.", Assert.Throws<InvalidOperationException>(() =>
            JT7Friends.Call("POST", "/friends/add", new Dictionary<string, object> { {"username", "nobody"} })).Message);
    }

    [Fact]
    public void FriendsWindowListsARequestAndAcceptMakesFriends()
    {
        SignIn("bob", "bob-token");
        // Removing first keeps the test independent of friendships left by earlier tests on the
        // same fixture; bob then sends alice a request.
        JT7Friends.Call("POST", "/friends/remove", new Dictionary<string, object> { {"username", "alice"} });
        JT7Friends.Call("POST", "/friends/add", new Dictionary<string, object> { {"username", "alice"} });
        // Switching to alice lets the window show bob's request as incoming.
        SignIn("alice", "alice-token");
        var window = new FriendsForm();
        window.Show();
        try {
            Button accept = null;
            // The window fills in after its own load, so messages are pumped until an Accept
            // button appears; the lambda stores it in accept.
            Assert.True(Pump(() => (accept = All(window).OfType<Button>().FirstOrDefault(b => b.Text == "Accept")) != null));
            // The request row holds exactly these two labels, in this order.
            Assert.Equal(new[] { "bob", "wants to be friends" }, accept.Parent.Controls.OfType<Label>().Select(l => l.Text));
            Assert.False(Friends("bob"));
            // Before the click, bob is not yet a friend; after it, he must show up in alice's
            // list.
            accept.PerformClick();
            Assert.True(Pump(() => Friends("bob")));
        } finally {
            // Closing in finally keeps a failed assertion from leaving the window open.
            window.Close();
        }
    }

    [Fact]
    public void NewerSaveOnTheServiceComesDownBeforePlayAndTheLocalOneIsKept()
    {
        SignIn("alice", "alice-token");
        string slot = Path.Combine(Saves, "Down.sav");
        File.WriteAllText(slot, "old");
        // Sixty seconds ahead, so the service copy is newer than the local file just written.
        long newer = Unix(DateTime.UtcNow) + 60;
        JT7Friends.Call("POST", "/saves/Down.sav", new Dictionary<string, object> { {"modified", newer}, {"data", Convert.ToBase64String(new byte[] { 110, 101, 119 })} });
        Assert.Equal("1 newer save came down from QUABELOR Online.", JT7CloudSaves.BeforePlay());
        Assert.Equal("new", File.ReadAllText(slot));
        // The replaced local content is kept next to the slot with a .bak suffix.
        Assert.Equal("old", File.ReadAllText(slot + ".bak"));
        // The slot's write time is set to the service's modified value, so the next check finds
        // nothing newer.
        Assert.Equal(newer, Unix(File.GetLastWriteTimeUtc(slot)));
        // Nothing newer gives null; with no session file it is also null, not an exception.
        Assert.Null(JT7CloudSaves.BeforePlay());
        File.Delete(SessionFile);
        Assert.Null(JT7CloudSaves.BeforePlay());
    }

    [Fact]
    public void SaveChangedWhileClosedGoesUpAtStart()
    {
        SignIn("bob", "bob-token");
        File.WriteAllText(Path.Combine(Saves, "Up.sav"), "local progress");
        // The .bak file must not be uploaded: the service ends up with a single save.
        File.WriteAllText(Path.Combine(Saves, "Up.sav.bak"), "not a save");
        var said = new List<string>();
        var done = new ManualResetEvent(false);
        // CatchUp reports through the callback, so the test blocks on the event for up to ten
        // seconds.
        JT7CloudSaves.CatchUp(text => { said.Add(text); done.Set(); });
        Assert.True(done.WaitOne(10000));
        Assert.Equal("1 save went up to QUABELOR Online.", said[0]);
        var got = JT7Friends.Call("GET", "/saves/Up.sav", null);
        Assert.Equal("local progress", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(JT7Friends.Str(got, "data"))));
        Assert.Single(JT7Friends.List(JT7Friends.Call("GET", "/saves", null), "saves"));
    }

    [Fact]
    public void ReleaseHistoryIsFetchedThenCached()
    {
        // Entries are listed newest first, and the order is expected to survive both fetch and
        // cache.
        File.WriteAllText(Path.Combine(fixture.Files, "releases.json"),
            "{\"releases\": [{\"version\": \"1.1.0\", \"date\": \"2026-11-02\", \"notes\": [\"Friends window\", \"Cloud saves\"]}, {\"version\": \"1.0.0\", \"date\": \"2026-08-01\", \"notes\": []}]}");
        List<ReleaseEntry> fetched = null;
        var done = new ManualResetEvent(false);
        ReleaseHistory.FetchAsync(entries => { fetched = entries; done.Set(); });
        Assert.True(done.WaitOne(10000));
        Assert.Equal(new DateTime(2026, 11, 2), fetched[0].Date);
        Assert.Equal(new[] { "Friends window", "Cloud saves" }, fetched[0].Notes);
        // Local reads what FetchAsync stored, without calling the service.
        List<ReleaseEntry> cached = ReleaseHistory.Local();
        Assert.Equal(new[] { "1.1.0", "1.0.0" }, cached.ConvertAll(e => e.Version));
    }
}

public class InviteTests
{
    static readonly string Request = Path.Combine(JT7Friends.Saved, "QUABELOR_online_request.txt");
    /// <summary>
    /// Private static members are found by name; if either is renamed, these lookups return null
    /// and the tests fail.
    /// </summary>
    static readonly FieldInfo LastInvite = typeof(JT7Friends).GetField("lastInvite", BindingFlags.NonPublic | BindingFlags.Static);
    static readonly MethodInfo CheckInvites = typeof(JT7Friends).GetMethod("CheckInvites", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Signs in as name with the token name + "-token", then posts one key/value pair as that
    /// account.
    /// </summary>
    static void As(string name, string path, string key, object value)
    {
        OnlineTests.SignIn(name, name + "-token");
        JT7Friends.Call("POST", path, new Dictionary<string, object> { {key, value} });
    }

    // alice hosts a lobby on the game's version and invites bob, who is then the one signed in.
    static void Invite(string version)
    {
        OnlineTests.SignIn("alice", "alice-token");
        // The lobby's version is what a join is later compared with the joiner's installed
        // version.
        JT7Friends.Call("POST", "/lobbies", new Dictionary<string, object> { {"mode", "Theater_Main"}, {"version", version}, {"address", "100.64.0.7"}, {"port", 7777} });
        JT7Friends.Call("POST", "/friends/invite", new Dictionary<string, object> { {"username", "bob"} });
        OnlineTests.SignIn("bob", "bob-token");
    }

    [Fact]
    public void InviteIsAnnouncedOnceAndJoiningHandsTheLobbyToTheGame()
    {
        string place = Path.Combine(Path.GetTempPath(), "zallanex-pt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(place, "QUABELOR"));
        File.WriteAllText(Path.Combine(place, "Playtime_Multiplayer.exe"), "");
        // The installed game reports version 1.2.0 through this file; the executable only needs to
        // exist.
        File.WriteAllText(Path.Combine(place, "QUABELOR", "release.json"), "{\"version\": \"1.2.0\"}");
        InstallPlaces.Set("Project Playtime Multiplayer", place);
        File.Delete(OnlineTests.SessionFile);
        File.Delete(Request);
        // The service starts once the window is up: the launcher hands what it fetches at start to its window.
        LauncherForm form = GameTests.Launcher();
        // The launcher's private status label shows the results of joins.
        var status = (Label)typeof(LauncherForm).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        try {
            using (new ServiceFixture()) {
                // Each account sends the other a request, which makes them friends before the
                // invite.
                As("alice", "/friends/add", "username", "bob");
                As("bob", "/friends/add", "username", "alice");
                Invite("1.2.0");
                CheckInvites.Invoke(null, null);
                Assert.True(OnlineTests.Pump(() => LastInvite.GetValue(null) != null));
                var invite = (Dictionary<string, object>)LastInvite.GetValue(null);
                Assert.Equal("alice", JT7Friends.Str(invite, "from"));
                // After clearing, a second check over two seconds must not set it again, so an
                // invite is announced once.
                LastInvite.SetValue(null, null);
                CheckInvites.Invoke(null, null);
                OnlineTests.Pump(() => false, 2);
                Assert.Null(LastInvite.GetValue(null));

                // With matching versions, Join writes the request file and the status names the
                // game being started.
                JT7Friends.Join(invite);
                Assert.True(OnlineTests.Pump(() => status.Text.Contains("Project Playtime Multiplayer")));
                // The request carries the joining account, action, lobby address and port, and
                // host, in this order.
                Assert.Contains("account=bob\naction=join\naddress=100.64.0.7\nport=7777\nhost=alice\n", File.ReadAllText(Request));

                File.Delete(Request);
                // A host on 1.3.0 against the local 1.2.0 gives the update message, and no request
                // file is written.
                Invite("1.3.0");
                JT7Friends.Join((Dictionary<string, object>)JT7Friends.List(JT7Friends.Call("GET", "/invites", null), "invites")[0]);
                Assert.Equal("alice is on version 1.3.0 and you're on 1.2.0. Update both games in the launcher, then join.", status.Text);
                Assert.False(File.Exists(Request));
            }
        } finally {
            form.Close();
        }
    }
}

public class NetworkTests
{
    static string Said(Game game)
    {
        string said = null;
        var done = new ManualResetEvent(false);
        // Returns null if the callback does not run within ten seconds.
        JT7Vpn.EnsureAsync(game, text => { said = text; done.Set(); }, true);
        done.WaitOne(10000);
        return said;
    }

    [Fact]
    public void KeyFileProblemsAreReportedWhenAsked()
    {
        string dir = Path.Combine(Path.GetTempPath(), "zallanex-net-" + Guid.NewGuid().ToString("N")), list = Path.Combine(dir, "games.txt");
        Directory.CreateDirectory(Path.Combine(dir, "PT", "QUABELOR"));
        // Pipe-separated game line; its last field names the key file, relative to the game's
        // install folder.
        File.WriteAllText(list, "P | PT\\Playtime_Multiplayer.exe | | | QUABELOR\\net.txt");
        Game game = Game.Load(list)[0];
        File.WriteAllText(game.Target, "");
        Assert.Equal("Multiplayer network: no key yet. QUABELOR\\net.txt isn't in the game files.", Said(game));
        File.WriteAllText(Path.Combine(game.Install, "QUABELOR", "net.txt"), "# no key here\n");
        // The file exists but has no line with the key prefix, which gives a different message.
        Assert.Equal("Multiplayer network: QUABELOR\\net.txt has no tskey- line.", Said(game));
    }

    [Fact]
    public void SetupJobInstallsConnectsAndOpensTheFirewall()
    {
        string dir = Path.Combine(Path.GetTempPath(), "zallanex-job-" + Guid.NewGuid().ToString("N")), job = Path.Combine(dir, "job.txt");
        Directory.CreateDirectory(dir);
        string path = Environment.GetEnvironmentVariable("PATH");
        // The parent of the stubs folder goes first on PATH so the job's commands run the helper
        // programs there. ProgramFiles and the log variable send their output into dir.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Environment.GetEnvironmentVariable("ZALLANEX_STUBS"), "..")) + ":" + path);
        Environment.SetEnvironmentVariable("ProgramFiles", dir);
        Environment.SetEnvironmentVariable("ZALLANEX_STUB_LOG", Path.Combine(dir, "log"));
        try {
            // Job lines in order: verb, installer path, key, and the program to allow through the
            // firewall.
            File.WriteAllLines(job, new[] { "setup", Path.Combine(dir, "setup.msi"), "tskey-abc", "/games/PT/Playtime_Multiplayer.exe" });
            JT7Vpn.RunSetupJob(job);
            Assert.Equal("ok", File.ReadAllText(job + ".done"));
            Assert.Contains("up --authkey=tskey-abc", File.ReadAllText(Path.Combine(dir, "Tailscale", "state")));
            Assert.Contains("add rule name=QUABELOR Playtime dir=in action=allow program=/games/PT/Playtime_Multiplayer.exe", File.ReadAllText(Path.Combine(dir, "log")));
            // With no commands found, the job must record something other than "ok" in the .done
            // file.
            Environment.SetEnvironmentVariable("PATH", "/nowhere");
            JT7Vpn.RunSetupJob(job);
            Assert.NotEqual("ok", File.ReadAllText(job + ".done"));
        } finally {
            // Only PATH is restored; ProgramFiles and the log variable stay set for the rest of
            // the run.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
