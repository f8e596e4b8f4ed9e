using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Runs the online-service stand-in (stubs/) on the port of ZALLANEX_SERVER, which the test command sets.
public class ServiceFixture : IDisposable
{
    public readonly string Files = Path.Combine(Path.GetTempPath(), "zallanex-files-" + Guid.NewGuid().ToString("N"));
    readonly Process service;

    public ServiceFixture()
    {
        Directory.CreateDirectory(Files);
        int port = new Uri(JT7Friends.Server).Port;
        service = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" alice=alice-token bob=bob-token",
            Path.Combine(Environment.GetEnvironmentVariable("ZALLANEX_STUBS"), "OnlineService.exe"), port, Files)) { UseShellExecute = false });
        for (int i = 0; i < 100; i++) {
            try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public void Dispose() { service.Kill(); }
}

public class OnlineTests : IClassFixture<ServiceFixture>
{
    readonly ServiceFixture fixture;
    static readonly string SessionFile = Path.Combine(JT7Friends.Saved, "QUABELOR_online_session.txt");
    static readonly string Saves = Path.Combine(JT7Friends.Saved, "SaveGames");

    public OnlineTests(ServiceFixture fixture)
    {
        this.fixture = fixture;
        Directory.CreateDirectory(Saves);
        foreach (string f in Directory.GetFiles(Saves)) File.Delete(f);
    }

    static void SignIn(string name, string token)
    {
        Directory.CreateDirectory(JT7Friends.Saved);
        File.WriteAllText(SessionFile, "name=" + name + "\ntoken=" + token + " \r\n");
    }

    static long Unix(DateTime utc) { return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

    [Fact]
    public void ServerCallsNeedAGoodSignIn()
    {
        File.Delete(SessionFile);
        Assert.Contains("Sign in to QUABELOR Online", Assert.Throws<InvalidOperationException>(() => JT7Friends.Call("GET", "/friends", null)).Message);
        SignIn("alice", "stale-token");
        Assert.Contains("sign-in ran out", Assert.Throws<InvalidOperationException>(() => JT7Friends.Call("GET", "/friends", null)).Message);
        SignIn("alice", "alice-token");
        Assert.Equal("No player is called nobody.", Assert.Throws<InvalidOperationException>(() =>
            JT7Friends.Call("POST", "/friends/add", new Dictionary<string, object> { {"username", "nobody"} })).Message);
    }

    [Fact]
    public void NewerSaveOnTheServiceComesDownBeforePlayAndTheLocalOneIsKept()
    {
        SignIn("alice", "alice-token");
        string slot = Path.Combine(Saves, "Down.sav");
        File.WriteAllText(slot, "old");
        long newer = Unix(DateTime.UtcNow) + 60;
        JT7Friends.Call("POST", "/saves/Down.sav", new Dictionary<string, object> { {"modified", newer}, {"data", Convert.ToBase64String(new byte[] { 110, 101, 119 })} });
        Assert.Equal("1 newer save came down from QUABELOR Online.", JT7CloudSaves.BeforePlay());
        Assert.Equal("new", File.ReadAllText(slot));
        Assert.Equal("old", File.ReadAllText(slot + ".bak"));
        Assert.Equal(newer, Unix(File.GetLastWriteTimeUtc(slot)));
        Assert.Null(JT7CloudSaves.BeforePlay());
        File.Delete(SessionFile);
        Assert.Null(JT7CloudSaves.BeforePlay());
    }

    [Fact]
    public void SaveChangedWhileClosedGoesUpAtStart()
    {
        SignIn("bob", "bob-token");
        File.WriteAllText(Path.Combine(Saves, "Up.sav"), "local progress");
        File.WriteAllText(Path.Combine(Saves, "Up.sav.bak"), "not a save");
        var said = new List<string>();
        var done = new ManualResetEvent(false);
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
        File.WriteAllText(Path.Combine(fixture.Files, "releases.json"),
            "{\"releases\": [{\"version\": \"1.1.0\", \"date\": \"2026-11-02\", \"notes\": [\"Friends window\", \"Cloud saves\"]}, {\"version\": \"1.0.0\", \"date\": \"2026-08-01\", \"notes\": []}]}");
        List<ReleaseEntry> fetched = null;
        var done = new ManualResetEvent(false);
        ReleaseHistory.FetchAsync(entries => { fetched = entries; done.Set(); });
        Assert.True(done.WaitOne(10000));
        Assert.Equal(new DateTime(2026, 11, 2), fetched[0].Date);
        Assert.Equal(new[] { "Friends window", "Cloud saves" }, fetched[0].Notes);
        List<ReleaseEntry> cached = ReleaseHistory.Local();
        Assert.Equal(new[] { "1.1.0", "1.0.0" }, cached.ConvertAll(e => e.Version));
    }
}

public class NetworkTests
{
    static string Said(Game game)
    {
        string said = null;
        var done = new ManualResetEvent(false);
        JT7Vpn.EnsureAsync(game, text => { said = text; done.Set(); }, true);
        done.WaitOne(10000);
        return said;
    }

    [Fact]
    public void KeyFileProblemsAreReportedWhenAsked()
    {
        string dir = Path.Combine(Path.GetTempPath(), "zallanex-net-" + Guid.NewGuid().ToString("N")), list = Path.Combine(dir, "games.txt");
        Directory.CreateDirectory(Path.Combine(dir, "PT", "QUABELOR"));
        File.WriteAllText(list, "P | PT\\Playtime_Multiplayer.exe | | | QUABELOR\\net.txt");
        Game game = Game.Load(list)[0];
        File.WriteAllText(game.Target, "");
        Assert.Equal("Multiplayer network: no key yet. QUABELOR\\net.txt isn't in the game files.", Said(game));
        File.WriteAllText(Path.Combine(game.Install, "QUABELOR", "net.txt"), "# no key here\n");
        Assert.Equal("Multiplayer network: QUABELOR\\net.txt has no tskey- line.", Said(game));
    }

    [Fact]
    public void SetupJobInstallsConnectsAndOpensTheFirewall()
    {
        string dir = Path.Combine(Path.GetTempPath(), "zallanex-job-" + Guid.NewGuid().ToString("N")), job = Path.Combine(dir, "job.txt");
        Directory.CreateDirectory(dir);
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Environment.GetEnvironmentVariable("ZALLANEX_STUBS"), "..")) + ":" + path);
        Environment.SetEnvironmentVariable("ProgramFiles", dir);
        Environment.SetEnvironmentVariable("ZALLANEX_STUB_LOG", Path.Combine(dir, "log"));
        try {
            File.WriteAllLines(job, new[] { "setup", Path.Combine(dir, "setup.msi"), "tskey-abc", "/games/PT/Playtime_Multiplayer.exe" });
            JT7Vpn.RunSetupJob(job);
            Assert.Equal("ok", File.ReadAllText(job + ".done"));
            Assert.Contains("up --authkey=tskey-abc", File.ReadAllText(Path.Combine(dir, "Tailscale", "state")));
            Assert.Contains("add rule name=QUABELOR Playtime dir=in action=allow program=/games/PT/Playtime_Multiplayer.exe", File.ReadAllText(Path.Combine(dir, "log")));
            Environment.SetEnvironmentVariable("PATH", "/nowhere");
            JT7Vpn.RunSetupJob(job);
            Assert.NotEqual("ok", File.ReadAllText(job + ".done"));
        } finally {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
