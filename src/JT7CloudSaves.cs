using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

// The Playtime game's saves (Saved\SaveGames) kept on the server, as the account the game signed in with. A failed call never
// keeps the game from starting.
static class JT7CloudSaves
{
    static readonly string Games = Path.Combine(JT7Friends.Saved, "SaveGames");
    static bool watching;

    static long Unix(DateTime utc)
    {
        return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    // The local saves, by name, with their last write in Unix seconds; the .bak copies BeforePlay keeps are not saves.
    static Dictionary<string, long> Local()
    {
        if (!Directory.Exists(Games)) return new Dictionary<string, long>();
        return Directory.GetFiles(Games).Where(f => !f.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
                        .ToDictionary(f => Path.GetFileName(f), f => Unix(File.GetLastWriteTimeUtc(f)));
    }

    static Dictionary<string, long> Remote()
    {
        return JT7Friends.List(JT7Friends.Call("GET", "/saves", null), "saves").OfType<Dictionary<string, object>>()
                         .ToDictionary(s => JT7Friends.Str(s, "name"), s => Convert.ToInt64(s["modified"]));
    }

    static void Upload(string name, long modified)
    {
        JT7Friends.Call("POST", "/saves/" + Uri.EscapeDataString(name), new Dictionary<string, object> {
            {"modified", modified}, {"data", Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Games, name)))} });
    }

    // Saves newer on the server come down before the game starts; the local one is kept as NAME.bak. Null when none came down.
    internal static string BeforePlay()
    {
        if (JT7Friends.Session() == null) return null;
        try {
            Dictionary<string, long> here = Local();
            int count = 0;
            foreach (var save in Remote()) {
                long mine;
                if (here.TryGetValue(save.Key, out mine) && mine >= save.Value) continue;
                var got = JT7Friends.Call("GET", "/saves/" + Uri.EscapeDataString(save.Key), null);
                string file = Path.Combine(Games, save.Key);
                Directory.CreateDirectory(Games);
                if (File.Exists(file)) File.Copy(file, file + ".bak", true);
                File.WriteAllBytes(file, Convert.FromBase64String(JT7Friends.Str(got, "data")));
                File.SetLastWriteTimeUtc(file, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(save.Value));
                count++;
            }
            if (count == 0) return null;
            return count == 1 ? L.T("1 newer save came down from QUABELOR Online.")
                              : L.T("{0} newer saves came down from QUABELOR Online.", count);
        } catch (Exception e) {
            return L.T("Couldn't check your saves on QUABELOR Online: {0}", e.Message);
        }
    }

    // At start: saves changed while the launcher was closed go up. Silent unless one went up.
    internal static void CatchUp(Action<string> status)
    {
        if (JT7Friends.Session() == null) return;
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                Dictionary<string, long> there = Remote();
                int count = 0;
                foreach (var save in Local()) {
                    long theirs;
                    if (there.TryGetValue(save.Key, out theirs) && theirs >= save.Value) continue;
                    Upload(save.Key, save.Value);
                    count++;
                }
                if (count > 0) status(count == 1 ? L.T("1 save went up to QUABELOR Online.") : L.T("{0} saves went up to QUABELOR Online.", count));
            } catch {}
        });
    }

    // From the game's start on, every save the game writes goes up once it has stopped changing for a poll.
    internal static void WatchGame(Action<string> status)
    {
        if (JT7Friends.Session() == null || watching) return;
        watching = true;
        Dictionary<string, long> sent = Local(), seen = Local();
        new Thread(() => {
            while (true) {
                Thread.Sleep(3000);
                Dictionary<string, long> now = Local();
                foreach (var save in now) {
                    long before, done;
                    if (!seen.TryGetValue(save.Key, out before) || before != save.Value) continue;      // still being written
                    if (sent.TryGetValue(save.Key, out done) && done == save.Value) continue;
                    try {
                        Upload(save.Key, save.Value);
                        sent[save.Key] = save.Value;
                        status(L.T("Backed up {0} to QUABELOR Online.", save.Key));
                    } catch (Exception e) { status(L.T("Couldn't back up {0}: {1}", save.Key, e.Message)); }
                }
                seen = now;
            }
        }) { IsBackground = true }.Start();
    }
}
