/*
 * Reads a pipe-separated game list into Game objects, grouping them under bracketed section
 * headers and placing each game either in a folder recorded per user or beside the list file. Each
 * Game derives its launch target from its install folder plus the program path below the list's
 * first folder, so MoveTo can only work once that relative path is set. The list can be rewritten
 * in place to store a new download link, and the per-user places file is rewritten whole on every
 * Set. A release guard compares the metadata inside a downloaded zip with the installed copy and
 * throws before anything is written when the download would lower the version or drop a feature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;

// One line of games.txt: Name | Folder\Program.exe | download link | update link | network key file.
class Game {
  public string Name;
  /// <summary>
  /// Text of the nearest [header] line above the game, or empty for games listed before any header.
  /// </summary>
  public string Section;
  /// <summary>
  /// Full path of the game's folder; it changes only through MoveTo, which also recomputes Target.
  /// </summary>
  public string Install;
  public string Target;
  /// <summary>
  /// Download, Update and Vpn hold the third to fifth fields, null when a field is blank or absent.
  /// </summary>
  public string Download;
  public string Update;
  public string Vpn;
  /// <summary>
  /// Program path below the install folder: "Folder\Bin\Game.exe" in the list gives "Bin\Game.exe".
  /// </summary>
  private string program;

  /// <summary>
  /// A missing file gives an empty list; blank lines, # lines, and lines with an empty name or no
  /// program path are skipped.
  /// </summary>
  public static List<Game> Load(string listFile) {
    var games = new List<Game>();
    if (!File.Exists(listFile))
      return games;
    // Default install folders sit beside the list file itself, not in the working directory.
    string home = Path.GetDirectoryName(Path.GetFullPath(listFile));
    string section = "";
    foreach (string raw in File.ReadAllLines(listFile)) {
      string line = raw.Trim();
      if (line.Length == 0 || line.StartsWith("#"))
        continue;
      if (line.StartsWith("[") && line.EndsWith("]")) {
        section = line.Substring(1, line.Length - 2).Trim();
        continue;
      }
      string[] fields = line.Split('|').Select(f => f.Trim()).ToArray();
      // Both slash kinds split the path and empty pieces are dropped, so "Game//Bin\x.exe" gives
      // Game, Bin, x.exe; the first piece names the default folder.
      string[] path = fields.Length > 1 ? fields[1].Split('\\', '/').Where(p => p.Length > 0).ToArray() : new string[0];
      if (fields[0].Length == 0 || path.Length == 0)
        continue;
      var game = new Game {
        Name = fields[0], Section = section, program = Path.Combine(path.Skip(1).ToArray()),
        Download = Field(fields, 2), Update = Field(fields, 3), Vpn = Field(fields, 4)
      };
      // A folder recorded for this name wins over the list's folder; program was set by the
      // initializer, as MoveTo needs.
      game.MoveTo(InstallPlaces.Get(game.Name) ?? Path.Combine(home, path[0]));
      games.Add(game);
    }
    return games;
  }

  private static string Field(string[] fields, int index) {
    return fields.Length > index && fields[index].Length > 0 ? fields[index] : null;
  }

  /// <summary>
  /// Only .html or .htm, in any letter case, gives "html"; every other extension, or none, gives
  /// "exe".
  /// </summary>
  public string Kind {
    get {
      string extension = Path.GetExtension(Target).ToLowerInvariant();
      return extension == ".html" || extension == ".htm" ? "html" : "exe";
    }
  }

  public bool Exists {
    get { return File.Exists(Target); }
  }

  public bool IsPlaytime {
    get { return Path.GetFileName(Target).Equals("Playtime_Multiplayer.exe", StringComparison.OrdinalIgnoreCase); }
  }

  // The Playtime game can't start without its .pak; a full drive or an antivirus can leave it missing or empty.
  public bool DataMissing {
    get {
      if (!IsPlaytime || !Exists)
        return false;
      string paks = Path.Combine(Install, "Playtime_Multiplayer", "Content", "Paks");
      // Data counts as missing when the Paks folder is absent or holds no .pak of at least one
      // byte.
      return !Directory.Exists(paks) || !Directory.GetFiles(paks, "*.pak").Any(f => new FileInfo(f).Length > 0);
    }
  }

  // The SHA-256 of the last update zip applied (its ETag is kept beside it).
  public string UpdateHashFile {
    get { return Path.Combine(Install, "QUABELOR", "update.sha256"); }
  }

  public void MoveTo(string folder) {
    // GetFullPath turns a relative folder into an absolute one, so Install and Target never depend
    // on the working directory later.
    Install = Path.GetFullPath(folder);
    Target = Path.Combine(Install, program);
  }

  /// <summary>
  /// Only the first non-comment, non-header line whose trimmed name equals Name is changed; it is
  /// padded to three fields, gets url third, and is rejoined with " | ".
  /// </summary>
  public void SaveDownload(string listFile, string url) {
    string[] lines = File.ReadAllLines(listFile);
    for (int i = 0; i < lines.Length; i++) {
      string line = lines[i].Trim();
      if (line.StartsWith("#") || line.StartsWith("["))
        continue;
      List<string> fields = line.Split('|').Select(f => f.Trim()).ToList();
      if (fields[0] != Name)
        continue;
      while (fields.Count < 3)
        fields.Add("");
      fields[2] = url;
      lines[i] = string.Join(" | ", fields);
      break;
    }
    File.WriteAllLines(listFile, lines);
    Download = url;
  }

  // The install's own settings (QUABELOR\user.ini) become the player's, unless the player already has some.
  public void ApplyUserIni() {
    string ini = Path.Combine(Install, "QUABELOR", "user.ini");
    string mine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "Playtime_Multiplayer", "Saved", "Config", "WindowsNoEditor", "GameUserSettings.ini");
    // Nothing is copied when the install has no settings file or the player already has one, so
    // existing settings are never replaced.
    if (!File.Exists(ini) || File.Exists(mine))
      return;
    Directory.CreateDirectory(Path.GetDirectoryName(mine));
    File.Copy(ini, mine);
  }
}

// Where the user moved each game, one "name|folder" line each, in %LOCALAPPDATA%\ZallaNex\places.txt.
static class InstallPlaces {
  private static string Places {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZallaNex", "places.txt"); }
  }

  /// <summary>
  /// Each line splits at its first bar, so a folder may contain bars; lines with no bar or a
  /// leading bar are skipped, and a later line for a name replaces an earlier one.
  /// </summary>
  private static Dictionary<string, string> All() {
    var places = new Dictionary<string, string>();
    if (File.Exists(Places)) {
      foreach (string line in File.ReadAllLines(Places)) {
        int bar = line.IndexOf('|');
        if (bar > 0)
          places[line.Substring(0, bar)] = line.Substring(bar + 1);
      }
    }
    return places;
  }

  public static string Get(string name) {
    string folder;
    return All().TryGetValue(name, out folder) ? folder : null;
  }

  /// <summary>
  /// Reads every entry, replaces or adds this one, then writes all of them back.
  /// </summary>
  public static void Set(string name, string folder) {
    Dictionary<string, string> places = All();
    places[name] = folder;
    Directory.CreateDirectory(Path.GetDirectoryName(Places));
    File.WriteAllLines(Places, places.Select(p => p.Key + "|" + p.Value));
  }
}

// Refuses a download that would take the installed game backwards, before anything is written.
static class GameReleaseGuard {
  /// <summary>
  /// prefix is put directly in front of the metadata path inside the zip; a zip without that entry
  /// passes unchecked.
  /// </summary>
  public static void Validate(ZipArchive archive, string root, string prefix) {
    ZipArchiveEntry entry = archive.Entries.FirstOrDefault(e =>
      e.FullName.Replace('\\', '/').Equals(prefix + "QUABELOR/release.json", StringComparison.OrdinalIgnoreCase));
    if (entry == null)
      return;
    Dictionary<string, object> incoming = null;
    Version version = null;
    try {
      using (var reader = new StreamReader(entry.Open()))
        incoming = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
      version = new Version(JT7Friends.Str(incoming, "version"));
    } catch {
    }
    // Incoming metadata that can't be read or parsed, or has no usable version, refuses the
    // download.
    if (version == null)
      throw new InvalidDataException(L.T("This download has invalid version information. Your game was kept unchanged."));

    Dictionary<string, object> installed;
    Version have;
    try {
      installed = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(root, "QUABELOR", "release.json"))) as Dictionary<string, object>;
      have = new Version(JT7Friends.Str(installed, "version"));
    } catch {
      // Without readable installed metadata there is nothing to compare, so the download is
      // allowed.
      return;
    }
    // Version compares part by part as numbers, so 1.10 is newer than 1.9; an equal version
    // passes.
    if (version < have)
      throw new InvalidDataException(L.T("This download is older than your installed version ({0}). Your game was kept unchanged.", have));
    if (Features(installed).Contains("battle-royale") && !Features(incoming).Contains("battle-royale"))
      throw new InvalidDataException(L.T("This download is missing Battle Royale features. Your game was kept unchanged."));
  }

  private static IEnumerable<string> Features(Dictionary<string, object> release) {
    // Each feature is compared as its string form.
    object[] features = JT7Friends.List(release, "features");
    return features.Select(f => Convert.ToString(f));
  }
}
