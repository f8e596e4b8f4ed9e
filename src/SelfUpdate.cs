/*
 * Keeps the launcher's own files current: it writes the bundled game list from an embedded
 * resource when none exists, asks the online service for a newer launcher and downloads it beside
 * the running one, and swaps executables by renaming. The running file moves to ".old" and the new
 * one takes its name; the next check or swap deletes the ".old" copy. Release history is fetched
 * on a pool thread, parsed into entries, and cached as raw JSON so Local can show it without a
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// The launcher keeps itself current: games.txt when it is missing, and a newer ZallaNex.exe from the online service.
static class SelfUpdate {
  public static void WriteGameList(string listFile) {
    // An existing list is left as it is, so edits to it survive.
    if (File.Exists(listFile))
      return;
    using (Stream list = Assembly.GetExecutingAssembly().GetManifestResourceStream("games.txt"))
    using (FileStream file = File.Create(listFile)) {
      list.CopyTo(file);
    }
  }

  // Asks the service for the newest launcher off the UI thread; a newer one is downloaded beside this one and handed to the form.
  public static void CheckAsync(LauncherForm form) {
    string exe = Application.ExecutablePath;
    ThreadPool.QueueUserWorkItem(_ => {
      try {
        // Removes the copy Apply set aside on the last swap.
        if (File.Exists(exe + ".old"))
          File.Delete(exe + ".old");
        using (var web = new WebClient { Encoding = Encoding.UTF8 }) {
          web.Headers[HttpRequestHeader.UserAgent] = "ZallaNex/1.0";
          var latest = new JavaScriptSerializer().DeserializeObject(web.DownloadString(JT7Friends.Server + "/launcher")) as Dictionary<string, object>;
          // Version compares part by part; an equal or older server version ends the check.
          if (new Version(JT7Friends.Str(latest, "version")) <= Assembly.GetExecutingAssembly().GetName().Version)
            return;
          string fresh = Path.Combine(Path.GetDirectoryName(exe), "ZallaNex.new.exe");
          web.DownloadFile(JT7Friends.Str(latest, "url"), fresh);
          // Any network, parse or file error ends the check silently, without reaching the form.
          form.UpdateReady(fresh);
        }
      } catch {
      }
    });
  }

  // Puts newExe in place of the running launcher, keeping the old one aside until the next start deletes it.
  public static bool Apply(string newExe, bool restart) {
    string exe = Application.ExecutablePath;
    try {
      if (File.Exists(exe + ".old"))
        File.Delete(exe + ".old");
      // The running file is renamed aside rather than overwritten or deleted.
      File.Move(exe, exe + ".old");
      try {
        File.Move(newExe, exe);
      } catch {
        // If the new file can't be moved in, the old one goes back so the launcher path still
        // holds a program.
        File.Move(exe + ".old", exe);
        throw;
      }
      if (restart)
        Process.Start(exe);
      return true;
    } catch {
      // Any failure, including the rollback, gives false.
      return false;
    }
  }
}

class ReleaseEntry {
  public string Version;
  public DateTime Date;
  public List<string> Notes = new List<string>();
}

// The launcher's release history from the online service, cached in %LOCALAPPDATA%\ZallaNex\releases.json.
static class ReleaseHistory {
  private static string Cache {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZallaNex", "releases.json"); }
  }

  public static List<ReleaseEntry> Local() {
    try {
      // A missing or unreadable cache gives an empty list.
      return Parse(File.ReadAllText(Cache));
    } catch {
      return new List<ReleaseEntry>();
    }
  }

  public static void FetchAsync(Action<List<ReleaseEntry>> callback) {
    ThreadPool.QueueUserWorkItem(_ => {
      List<ReleaseEntry> entries;
      try {
        using (var web = new WebClient { Encoding = Encoding.UTF8 }) {
          web.Headers[HttpRequestHeader.UserAgent] = "ZallaNex/1.0";
          string json = web.DownloadString(JT7Friends.Server + "/releases");
          entries = Parse(json);
          Directory.CreateDirectory(Path.GetDirectoryName(Cache));
          // The cache is written only after Parse succeeded, so a bad response never replaces it.
          File.WriteAllText(Cache, json);
        }
      } catch {
        // On failure the callback never runs; when it does, it runs on the pool thread.
        return;
      }
      callback(entries);
    });
  }

  private static List<ReleaseEntry> Parse(string json) {
    var entries = new List<ReleaseEntry>();
    var all = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
    foreach (var release in JT7Friends.List(all, "releases").OfType<Dictionary<string, object>>()) {
      var entry = new ReleaseEntry {
        Version = JT7Friends.Str(release, "version"),
        Date = DateTime.ParseExact(JT7Friends.Str(release, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture)
      };
      foreach (object note in JT7Friends.List(release, "notes"))
        entry.Notes.Add(Convert.ToString(note));
      entries.Add(entry);
    }
    return entries;
  }
}
