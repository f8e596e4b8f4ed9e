/*
 * Tests the launcher's game list, its install and update helpers, its link and icon helpers and
 * its translations against real files in fresh temporary folders. Private members of LauncherForm
 * are reached through reflection, so exceptions thrown inside them arrive wrapped in
 * TargetInvocationException. Parallel runs are switched off, because several tests touch state
 * shared beyond one test: InstallPlaces, the current user's game settings file, L.Lang and a shown
 * launcher window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    /// <summary>
    /// Each call makes a new empty folder named with a GUID, so no test sees another's files.
    /// </summary>
    static string Folder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "zallanex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Calls a private static method of LauncherForm by name. A wrong name makes GetMethod give
    /// null, so the call fails with NullReferenceException.
    /// </summary>
    static object Private(string method, params object[] args)
    {
        return typeof(LauncherForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    [Fact]
    public void LoadReadsSectionsFieldsAndKindsInFileOrder()
    {
        string dir = Folder(), list = Path.Combine(dir, "games.txt");
        File.WriteAllLines(list, new[] {
            "# comment", "[Rewrites & originals]", "Playtime | PT\\Playtime_Multiplayer.exe | https://x.test/pt.zip | | QUABELOR\\net.txt",
            "", "[Web]", "Puzzle | Puzzle\\index.html" });
        List<Game> games = Game.Load(list);
        Assert.Equal(new[] { "Playtime", "Puzzle" }, games.Select(g => g.Name));
        Assert.Equal(new[] { "Rewrites & originals", "Web" }, games.Select(g => g.Section));
        Assert.Equal(Path.Combine(dir, "PT"), games[0].Install);
        Assert.Equal(Path.Combine(dir, "PT", "Playtime_Multiplayer.exe"), games[0].Target);
        Assert.Equal("https://x.test/pt.zip", games[0].Download);
        Assert.Null(games[0].Update);
        Assert.Equal("QUABELOR\\net.txt", games[0].Vpn);
        Assert.True(games[0].IsPlaytime);
        Assert.Equal("exe", games[0].Kind);
        Assert.Equal("html", games[1].Kind);
        Assert.Null(games[1].Download);
        Assert.False(games[1].Exists);
        // Exists is checked again on a fresh Load after the target file has been created.
        Directory.CreateDirectory(games[1].Install);
        File.WriteAllText(games[1].Target, "<html/>");
        Assert.True(Game.Load(list)[1].Exists);
    }

    [Fact]
    public void MissingListIsWrittenFromTheDefaultThatShipsWithTheLauncher()
    {
        string list = Path.Combine(Folder(), "games.txt");
        SelfUpdate.WriteGameList(list);
        Game game = Game.Load(list).Single();
        Assert.Equal("Rewrites & originals", game.Section);
        Assert.True(game.IsPlaytime);
        Assert.Null(game.Download);
        Assert.NotNull(game.Vpn);
        File.WriteAllText(list, "[Mine]");
        SelfUpdate.WriteGameList(list);
        Assert.Empty(Game.Load(list));
    }

    [Fact]
    public void SaveDownloadWritesTheLinkIntoItsOwnLineOnly()
    {
        string list = Path.Combine(Folder(), "games.txt");
        // The comment line also contains "Other |". Only Mine's line gains the link, appended as
        // its third field, and the in-memory Game is updated as well.
        File.WriteAllLines(list, new[] { "# Other | keep", "[A]", "Other | O\\o.exe", "Mine | M\\m.exe" });
        Game mine = Game.Load(list)[1];
        mine.SaveDownload(list, "https://host.test/m.zip");
        Assert.Equal(new[] { "# Other | keep", "[A]", "Other | O\\o.exe", "Mine | M\\m.exe | https://host.test/m.zip" }, File.ReadAllLines(list));
        Assert.Equal("https://host.test/m.zip", mine.Download);
        Assert.Equal("https://host.test/m.zip", Game.Load(list)[1].Download);
    }

    [Fact]
    public void MovedGameKeepsItsPlaceAcrossReloads()
    {
        // The GUID keeps this InstallPlaces entry apart from entries made by other tests or
        // earlier runs.
        string dir = Folder(), list = Path.Combine(dir, "games.txt"), name = "Moved " + Guid.NewGuid();
        File.WriteAllLines(list, new[] { name + " | G\\Sub\\g.exe" });
        string place = Path.Combine(dir, "elsewhere", "G");
        // A stored place replaces the folder from the list, and the target keeps its path below
        // it: G\Sub\g.exe becomes place\Sub\g.exe.
        InstallPlaces.Set(name, place);
        Game game = Game.Load(list)[0];
        Assert.Equal(place, game.Install);
        Assert.Equal(Path.Combine(place, "Sub", "g.exe"), game.Target);
    }

    /// <summary>
    /// DataMissing stays true while the pak file is absent or zero bytes long, and turns false once
    /// the pak has content.
    /// </summary>
    [Fact]
    public void DataMissingWhenThePlaytimePakIsAbsentOrEmpty()
    {
        string dir = Folder(), list = Path.Combine(dir, "games.txt");
        File.WriteAllLines(list, new[] { "P | PT\\Playtime_Multiplayer.exe" });
        Game game = Game.Load(list)[0];
        Directory.CreateDirectory(game.Install);
        File.WriteAllText(game.Target, "");
        Assert.True(game.DataMissing);
        string paks = Path.Combine(game.Install, "Playtime_Multiplayer", "Content", "Paks");
        Directory.CreateDirectory(paks);
        File.WriteAllText(Path.Combine(paks, "Playtime_Multiplayer-WindowsNoEditor.pak"), "");
        Assert.True(game.DataMissing);
        File.WriteAllText(Path.Combine(paks, "Playtime_Multiplayer-WindowsNoEditor.pak"), "data");
        Assert.False(game.DataMissing);
    }

    [Fact]
    public void UserIniIsCopiedOnlyWhenThePlayerHasNone()
    {
        string dir = Folder(), list = Path.Combine(dir, "games.txt");
        File.WriteAllLines(list, new[] { "P | PT\\Playtime_Multiplayer.exe" });
        Game game = Game.Load(list)[0];
        Directory.CreateDirectory(Path.Combine(game.Install, "QUABELOR"));
        File.WriteAllText(Path.Combine(game.Install, "QUABELOR", "user.ini"), "[from install]");
        // This is the current user's real settings file, so any existing copy is deleted first.
        // Afterwards the file keeps whatever the test last wrote.
        string mine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Playtime_Multiplayer", "Saved", "Config", "WindowsNoEditor", "GameUserSettings.ini");
        if (File.Exists(mine)) File.Delete(mine);
        game.ApplyUserIni();
        Assert.Equal("[from install]", File.ReadAllText(mine));
        File.WriteAllText(mine, "[player's own]");
        game.ApplyUserIni();
        Assert.Equal("[player's own]", File.ReadAllText(mine));
    }

    /// <summary>
    /// Builds a zip whose entries all sit under "Top/". It holds an optional QUABELOR/release.json
    /// and an exe whose text is "exe". The archive is disposed before ToArray, so its directory is
    /// written into the bytes.
    /// </summary>
    static byte[] ZipBytes(string release)
    {
        var data = new MemoryStream();
        using (var zip = new ZipArchive(data, ZipArchiveMode.Create, true)) {
            if (release != null)
                using (var w = new StreamWriter(zip.CreateEntry("Top/QUABELOR/release.json").Open())) w.Write(release);
            using (var w = new StreamWriter(zip.CreateEntry("Top/Playtime_Multiplayer.exe").Open())) w.Write("exe");
        }
        return data.ToArray();
    }

    static ZipArchive Zip(string release) { return new ZipArchive(new MemoryStream(ZipBytes(release)), ZipArchiveMode.Read); }

    // The launcher's window as the program opens it; Close (not Dispose) runs its FormClosed, which takes the tray icon away.
    internal static LauncherForm Launcher()
    {
        var form = new LauncherForm();
        form.Show();
        return form;
    }

    [Fact]
    public void InstallDropsTheZipsTopFolderAndRefusesAnOlderRelease()
    {
        string dir = Folder(), zip = Path.Combine(dir, "game.zip"), install = Path.Combine(dir, "PT"), exe = Path.Combine(install, "Playtime_Multiplayer.exe");
        MethodInfo extract = typeof(LauncherForm).GetMethod("Extract", BindingFlags.NonPublic | BindingFlags.Instance);
        // The Playtime tile found below must report this folder as its install place, which the
        // first assertion checks.
        InstallPlaces.Set("Project Playtime Multiplayer", install);
        LauncherForm form = Launcher();
        try {
            Tile tile = form.Controls.Cast<System.Windows.Forms.Control>().SelectMany(c => c.Controls.OfType<Tile>()).Single(t => t.Game.IsPlaytime);
            Assert.Equal(install, tile.Game.Install);
            File.WriteAllBytes(zip, ZipBytes("{\"version\": \"1.1.0\"}"));
            // On the first install, the zip's top folder is dropped, so the exe lands directly in
            // the install folder and no Top folder remains.
            extract.Invoke(form, new object[] { tile, zip, install, true, 0.9 });
            Assert.Equal("exe", File.ReadAllText(exe));
            Assert.False(Directory.Exists(Path.Combine(install, "Top")));
            // Marks 1.2.0 as installed and changes the exe. Extracting the 1.1.0 zip must then
            // fail with InvalidDataException and leave both files as they were.
            File.WriteAllText(Path.Combine(install, "QUABELOR", "release.json"), "{\"version\": \"1.2.0\"}");
            File.WriteAllText(exe, "mine");
            var refused = Assert.Throws<TargetInvocationException>(() => extract.Invoke(form, new object[] { tile, zip, install, true, 0.9 }));
            Assert.IsType<InvalidDataException>(refused.InnerException);
            Assert.Contains("older than your installed version (1.2.0)", refused.InnerException.Message);
            Assert.Equal("mine", File.ReadAllText(exe));
            Assert.Equal("{\"version\": \"1.2.0\"}", File.ReadAllText(Path.Combine(install, "QUABELOR", "release.json")));
        } finally {
            form.Close();
        }
    }

    [Fact]
    public void ReleaseGuardRefusesBadOlderOrLesserDownloads()
    {
        string root = Folder();
        // Any version passes while no release.json is installed. Against an installed 1.2.0 with
        // battle-royale, a zip without release.json passes, and so does 1.3.0 keeping the feature.
        // A non-numeric version is refused, and so is a version that drops the feature, with a
        // message naming Battle Royale.
        GameReleaseGuard.Validate(Zip("{\"version\": \"0.1\"}"), root, "Top/");                     // nothing installed yet
        Directory.CreateDirectory(Path.Combine(root, "QUABELOR"));
        File.WriteAllText(Path.Combine(root, "QUABELOR", "release.json"), "{\"version\": \"1.2.0\", \"features\": [\"battle-royale\"]}");
        GameReleaseGuard.Validate(Zip(null), root, "Top/");
        GameReleaseGuard.Validate(Zip("{\"version\": \"1.3.0\", \"features\": [\"battle-royale\"]}"), root, "Top/");
        Assert.Contains("invalid version", Assert.Throws<InvalidDataException>(() => GameReleaseGuard.Validate(Zip("{\"version\": \"new\"}"), root, "Top/")).Message);
        Assert.Contains("Battle Royale", Assert.Throws<InvalidDataException>(() => GameReleaseGuard.Validate(Zip("{\"version\": \"1.3.0\"}"), root, "Top/")).Message);
    }

    [Fact]
    public void RemoveOldDeletesListedFilesButNeverSavesOrPaks()
    {
        string root = Folder();
        foreach (string f in new[] { "Playtime_Multiplayer/Binaries/old.dll", "Playtime_Multiplayer/Binaries/Old/a.txt", "Playtime_Multiplayer/Saved/s.sav", "Playtime_Multiplayer/Content/Paks/p.pak", "QUABELOR/x" }) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, f)));
            File.WriteAllText(Path.Combine(root, f), "x");
        }
        // Entries may use either slash, and a trailing slash names a folder. Listed files under
        // Saved or Content/Paks survive, and so does a path that climbs out with "..".
        File.WriteAllLines(Path.Combine(root, "QUABELOR", "removed.txt"), new[] {
            "Playtime_Multiplayer\\Binaries\\old.dll", "Playtime_Multiplayer/Binaries/Old/", "Playtime_Multiplayer/Saved/s.sav",
            "Playtime_Multiplayer/Content/Paks/p.pak", "Playtime_Multiplayer/../QUABELOR/x" });
        Private("RemoveOld", root);
        Assert.False(File.Exists(Path.Combine(root, "Playtime_Multiplayer/Binaries/old.dll")));
        Assert.False(Directory.Exists(Path.Combine(root, "Playtime_Multiplayer/Binaries/Old")));
        Assert.True(File.Exists(Path.Combine(root, "Playtime_Multiplayer/Saved/s.sav")));
        Assert.True(File.Exists(Path.Combine(root, "Playtime_Multiplayer/Content/Paks/p.pak")));
        Assert.True(File.Exists(Path.Combine(root, "QUABELOR/x")));
    }

    [Fact]
    public void SharedLinksAreMadeDirect()
    {
        // Drive share links become direct downloads, Dropbox switches dl=0 to dl=1, OneDrive short
        // links gain download=1, and any other link is returned unchanged.
        Assert.Equal("https://drive.usercontent.google.com/download?id=AbC-1&export=download&confirm=t",
            Private("DirectLink", "https://drive.google.com/file/d/AbC-1/view?usp=sharing"));
        Assert.Equal("https://www.dropbox.com/s/k/g.zip?dl=1", Private("DirectLink", "https://www.dropbox.com/s/k/g.zip?dl=0"));
        Assert.Equal("https://1drv.ms/u/s!x?download=1", Private("DirectLink", "https://1drv.ms/u/s!x"));
        Assert.Equal("http://127.0.0.1/files/g.zip", Private("DirectLink", "http://127.0.0.1/files/g.zip"));
    }

    [Fact]
    public void LauncherIconHoldsEverySizeAndTheLogo()
    {
        string ico = Path.Combine(Folder(), "x.ico");
        Theme.WriteIcon(ico);
        byte[] data = File.ReadAllBytes(ico);
        // Bytes 4–5 of an ICO header hold the number of images, which must be 7 here.
        Assert.Equal(7, BitConverter.ToInt16(data, 4));
        using (var icon = new System.Drawing.Icon(ico, 48, 48))
        using (var bitmap = icon.ToBitmap()) {
            Assert.Equal(48, bitmap.Width);
            // At 48 pixels, the point (12, 24) lies inside the yellow logo.
            System.Drawing.Color middle = bitmap.GetPixel(12, 24);
            Assert.Equal(Theme.Yellow.ToArgb(), middle.ToArgb());
        }
    }

    [Fact]
    public void SpanishFindsTheTextsThatNameTheLauncherAndItsService()
    {
        // L.Lang is global, so the test restores it in finally even when an assertion fails.
        string before = L.Lang;
        try {
            L.Lang = "es";
            Assert.Equal("Amigos", L.T("Friends"));
            Assert.StartsWith("Primero inicia sesión en QUABELOR Online", L.T("Sign in to QUABELOR Online in the game first (main menu, QUABELOR Online)."));
            Assert.Equal("Actualizando ZallaNex…", L.T("Updating ZallaNex…"));
            L.Lang = "pt";
            Assert.Equal("Nome do seu amigo no QUABELOR Online", L.T("Friend's QUABELOR Online name"));
        } finally {
            L.Lang = before;
        }
    }
}
