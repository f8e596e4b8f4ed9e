/*
 * Gets the game's multiplayer network ready off the UI thread: it reads an auth key from the
 * game's key file, asks Tailscale for an IPv4 address, and when there is none downloads the
 * installer and hands the install to an elevated copy of the launcher. The two sides talk through
 * a job file in the temp folder: the normal side writes mode, installer, key and program path as
 * four lines, starts the launcher with "--network-setup" behind the elevation prompt, waits, and
 * reads a ".done" file holding "ok" or an error. The elevated side installs and brings up
 * Tailscale only in "setup" mode, and in both modes replaces the firewall rule for the game
 * program. Under Wine nothing is installed; the user is told what to do instead.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

// The multiplayer network: Tailscale, joined with the key that ships in the game's files, and the game let through the Windows
// firewall. Installing needs admin rights, so that half runs as "ZallaNex.exe --network-setup JOB" behind the Windows prompt.
static class JT7Vpn
{
    /// <summary>
    /// Guards asked, as several background checks may run at the same time.
    /// </summary>
    static readonly object gate = new object();
    static bool asked;                      // the quiet check asks at most once a session

    /// <summary>
    /// Address, RefreshFirewallAsync and the elevated job all rely on this path to find Tailscale.
    /// </summary>
    static string TailscaleExe
    {
        get { return Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? "", "Tailscale", "tailscale.exe"); }
    }

    // The network address Tailscale has, or null when it isn't installed or connected.
    static string Address()
    {
        if (!File.Exists(TailscaleExe)) return null;
        try {
            // Only the first output line counts, and only if it parses as an IP address; a failure
            // to start or read the process gives null.
            using (var p = Process.Start(new ProcessStartInfo(TailscaleExe, "ip -4") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true })) {
                string line = (p.StandardOutput.ReadToEnd().Split('\n').FirstOrDefault() ?? "").Trim();
                p.WaitForExit();
                IPAddress ip;
                return IPAddress.TryParse(line, out ip) ? line : null;
            }
        } catch { return null; }
    }

    internal static void EnsureAsync(Game game, Action<string> status, bool force)
    {
        // Games with no key-file field, or not installed, get no network setup.
        if (game.Vpn == null || !game.Exists) return;
        ThreadPool.QueueUserWorkItem(delegate {
            string keyFile = Path.Combine(game.Install, game.Vpn);
            // A quiet run (force false) stops without a word; only a forced run says why it
            // stopped.
            if (!File.Exists(keyFile)) {
                if (force) status(L.T("Multiplayer network: no key yet. {0} isn't in the game files.", game.Vpn));
                return;
            }
            // The key is the first trimmed line starting with tskey-; other lines are ignored.
            string key = File.ReadAllLines(keyFile).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("tskey-"));
            if (key == null) {
                if (force) status(L.T("Multiplayer network: {0} has no tskey- line.", game.Vpn));
                return;
            }
            string ip = Address();
            if (ip != null) {
                if (force) status(L.T("Multiplayer network is ready: {0}", ip));
                return;
            }
            // asked is set before any prompt, so later quiet checks this session stop here even if
            // this attempt fails; a forced run always goes on.
            lock (gate) {
                if (!force && asked) return;
                asked = true;
            }
            if (WineHost.IsWine) {
                // Under Wine a Z:\System\Library folder is taken as a Mac host; otherwise Linux
                // users are pointed at another script.
                if (!Directory.Exists(@"Z:\System\Library")) { status(L.T("Multiplayer network: on Linux, use the JT7 Launcher for Linux, jt7-launcher.sh.")); return; }
                try { Process.Start("https://tailscale.com/download/mac"); } catch {}
                status(L.T("Multiplayer on Mac: install the Tailscale app from the page that just opened, open it once, then right-click the tile › Set up multiplayer network."));
                return;
            }
            // One fixed temp path, overwritten by each download.
            string installer = Path.Combine(Path.GetTempPath(), "ZallaNex", "tailscale-setup.msi");
            try {
                status(L.T("Downloading the multiplayer network, Tailscale…"));
                Directory.CreateDirectory(Path.GetDirectoryName(installer));
                // An environment variable can point the download at another installer.
                using (var web = new WebClient())
                    web.DownloadFile(Environment.GetEnvironmentVariable("ZALLANEX_TAILSCALE_URL")
                                     ?? "https://pkgs.tailscale.com/stable/tailscale-setup-latest-amd64.msi", installer);
            } catch (Exception e) {
                status(L.T("Multiplayer network setup failed: {0}", e.Message));
                return;
            }
            status(L.T("Setting up the multiplayer network: click Yes on the Windows prompt."));
            // Blocks this pool thread until the elevated job has ended.
            string result = Elevated("setup", installer, key, game.Target);
            if (result == null) { status(L.T("Multiplayer network skipped. Right-click the game › Set up multiplayer network to do it later.")); return; }
            // A live address counts as ready whatever the job said; without one, "ok" means
            // installed but not connected, and anything else is the error text.
            ip = Address();
            if (ip != null) status(L.T("Multiplayer network ready: {0}. Friends can join your games.", ip));
            else if (result == "ok") status(L.T("Multiplayer network installed, but it isn't connected yet."));
            else status(L.T("Multiplayer network setup failed: {0}", result));
        });
    }

    // After a move the firewall rule has to name the program's new path.
    internal static void RefreshFirewallAsync(Game game, Action<string> status)
    {
        if (WineHost.IsWine || !File.Exists(TailscaleExe)) return;
        ThreadPool.QueueUserWorkItem(delegate {
            status(L.T("Updating the multiplayer firewall for the new place: click Yes on the Windows prompt."));
            // Empty installer and key keep the job's four-line layout; firewall mode reads only
            // the program path.
            status(Elevated("firewall", "", "", game.Target) == "ok"
                   ? L.T("Multiplayer firewall updated for the new place.")
                   : L.T("Firewall not updated. Right-click the game › Set up multiplayer network if friends can't join you."));
        });
    }

    // Runs the job elevated and waits for it: "ok", the reason it failed, or null when the Windows prompt was refused.
    static string Elevated(string mode, string installer, string key, string program)
    {
        // A new name per job keeps concurrent jobs from sharing files.
        string job = Path.Combine(Path.GetTempPath(), "ZallaNex", "network-" + Guid.NewGuid().ToString("N") + ".txt");
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(job));
            File.WriteAllLines(job, new[] { mode, installer, key, program });
            try {
                // runas with shell execute brings up the elevation prompt; the job path is quoted
                // so spaces in the temp path survive.
                using (var p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--network-setup \"" + job + "\"") { UseShellExecute = true, Verb = "runas" }))
                    p.WaitForExit();
            } catch (Win32Exception e) {
                if (e.NativeErrorCode == 1223) return null;                                     // the user said no
                throw;
            }
            // No .done file means the elevated side ended before writing its result.
            return File.Exists(job + ".done") ? File.ReadAllText(job + ".done") : L.T("the setup ended without a result");
        } catch (Exception e) {
            return e.Message;
        } finally {
            // Both files are removed whatever happened, and a failed delete is ignored.
            try { File.Delete(job); File.Delete(job + ".done"); } catch {}
        }
    }

    // The elevated half: install Tailscale quietly and bring it up with the key (setup), then let the game through the firewall.
    internal static void RunSetupJob(string jobFile)
    {
        // Stays "ok" unless a step throws; the .done file is written either way so the waiting
        // side always gets an outcome.
        string result = "ok";
        try {
            string[] job = File.ReadAllLines(jobFile);
            if (job[0] == "setup") {
                Run("msiexec", "/i \"" + job[1] + "\" /quiet /norestart");
                Run(TailscaleExe, "up --authkey=" + job[2] + " --unattended");
            }
            // Deleting first keeps a single rule under this name; the delete fails when no rule
            // exists yet, so its exit code is not checked.
            Run("netsh", "advfirewall firewall delete rule name=\"QUABELOR Playtime\"", true);
            Run("netsh", "advfirewall firewall add rule name=\"QUABELOR Playtime\" dir=in action=allow program=\"" + job[3] + "\" enable=yes");
        } catch (Exception e) {
            result = e.Message;
        }
        File.WriteAllText(jobFile + ".done", result);
    }

    /// <summary>
    /// Waits for the process; a non-zero exit throws, naming the program and code, unless mayFail.
    /// </summary>
    static void Run(string file, string args, bool mayFail = false)
    {
        using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true })) {
            p.WaitForExit();
            if (p.ExitCode != 0 && !mayFail) throw new InvalidOperationException(Path.GetFileName(file) + " ended with code " + p.ExitCode);
        }
    }
}

// Wine keeps its own key in the registry; Windows never has it.
static class WineHost
{
    /// <summary>
    /// Checked once, when the class is first used.
    /// </summary>
    internal static readonly bool IsWine = Detect();

    static bool Detect()
    {
        // Any registry error counts as not Wine.
        try {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wine")) return key != null;
        } catch { return false; }
    }
}
