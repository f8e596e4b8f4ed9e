// Stand-in for the Playtime game (Playtime_Multiplayer.exe), a managed program that Mono starts when the launcher does.
// It records in played.txt beside itself that it started, takes a join request the launcher left for it, and writes a save
// under Saved\SaveGames for the cloud saves to back up.
using System;
using System.IO;

class PlaytimeMultiplayer
{
    static void Main()
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Playtime_Multiplayer", "Saved");
        File.AppendAllText(Path.Combine(here, "played.txt"), "started " + DateTime.Now.ToString("s") + "\n");
        string request = Path.Combine(saved, "QUABELOR_online_request.txt");
        if (File.Exists(request)) {
            string join = File.ReadAllText(request).Replace("\n", " ").Trim();
            File.Delete(request);
            File.AppendAllText(Path.Combine(here, "played.txt"), "joined " + join + "\n");
        }
        Directory.CreateDirectory(Path.Combine(saved, "SaveGames"));
        File.WriteAllText(Path.Combine(saved, "SaveGames", "Slot1.sav"), "progress saved " + DateTime.Now.ToString("s") + "\n");
    }
}
