/*
 * Runs the launcher window and the program entry point. The window loads the game list into tiles
 * grouped by section. Clicking a tile starts the game, asks for a download link, or downloads a
 * zip and unpacks it into the install folder. Downloads, extraction, update checks and folder
 * moves run on thread-pool threads and report back through Busy and Finish, which pass the work to
 * the UI thread. The busyCount field counts those jobs: while it is nonzero, F5 reloads, language
 * restarts and self-updates wait, and closing asks first. Main also handles command-line modes
 * that do one job and exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

class LauncherForm : Form {
  /// <summary>
  /// Path of games.txt beside the executable; Populate reads it through Game.Load, and AskLink
  /// writes links into it through SaveDownload.
  /// </summary>
  private readonly string listFile;
  private readonly FlowLayoutPanel flow;
  private readonly Panel header;
  private readonly Label status;
  /// <summary>
  /// Number of games from the last Populate, drawn in the header as "1 game" or "{0} games".
  /// </summary>
  private int gameCount;
  /// <summary>
  /// Count of running download, update and move jobs. It is raised right before each job starts and
  /// lowered once in Finish, so every started job has to reach Finish exactly once, or the launcher
  /// stays busy until restarted.
  /// </summary>
  private int busyCount;
  /// <summary>
  /// Release entries shown as update cards; starts from the local copy and is replaced when the
  /// background fetch returns.
  /// </summary>
  private List<ReleaseEntry> history;
  /// <summary>
  /// Heading above the update cards, or null when there is no history; the log button scrolls to
  /// it.
  /// </summary>
  private SectionLabel logLabel;
  /// <summary>
  /// Path of a downloaded launcher update that waits for an idle, visible window or for the form to
  /// close.
  /// </summary>
  private string pendingUpdate;
  /// <summary>
  /// The single open context menu, shared by the language button and the tile menus; it is disposed
  /// before the next one is built, so menus don't pile up.
  /// </summary>
  private ContextMenuStrip lastMenu;

  [DllImport("dwmapi.dll")]
  private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);

  [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
  private static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

  [DllImport("user32.dll")]
  private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

  /// <summary>
  /// Calls SelfUpdate.WriteGameList on listFile before Populate reads the file, then builds the
  /// header, status bar and tile panel, loads the games and starts the background fetches.
  /// </summary>
  public LauncherForm() {
    listFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "games.txt");
    SelfUpdate.WriteGameList(listFile);
    Text = "ZallaNex";
    BackColor = Theme.Bg;
    ForeColor = Theme.Ink;
    ClientSize = new Size(1170, 640);
    MinimumSize = new Size(420, 360);
    StartPosition = FormStartPosition.CenterScreen;
    KeyPreview = true;
    DoubleBuffered = true;
    // If the icon can't be pulled from the executable, the form keeps its default icon.
    try {
      Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    } catch {
    }

    header = new Panel { Dock = DockStyle.Top, Height = 124, BackColor = Theme.Bg };
    // Each button's X is header.Width minus an offset, and it is anchored right, so what the
    // offset fixes is the gap to the header's right edge after docking. For example, the log
    // button leaves 166-140 = 26 px, the drive button 326-150 = 176 px, the language button
    // 486-150 = 336 px and the friends button 626-130 = 496 px.
    var logButton = new ToyBtn {
      Name = "UpdateLogButton", Text = L.T("Update log"), Size = new Size(140, 44),
      Location = new Point(header.Width - 166, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right, TabStop = true
    };
    var language = new ToyBtn {
      Name = "LanguageButton", Text = L.Name, Size = new Size(150, 44),
      Location = new Point(header.Width - 486, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right, TabStop = true
    };
    var driveButton = new ToyBtn {
      Name = "ChangeDriveButton", Text = L.T("Change drive"), Size = new Size(150, 44),
      Location = new Point(header.Width - 326, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right, TabStop = true
    };
    driveButton.Click += (sender, args) => {
      // Acts on the first tile that has a download link, not on a tile the user picked.
      Tile tile = flow.Controls.OfType<Tile>().FirstOrDefault(t => t.Game.Download != null);
      if (tile != null)
        ChangeLocation(tile);
    };
    // Rebuilds the language menu on each click. Picking a different code sets L.Lang and restarts
    // the app only when no job is running; otherwise only L.Lang changes.
    language.Click += (sender, args) => {
      if (lastMenu != null)
        lastMenu.Dispose();
      var menu = lastMenu = new ContextMenuStrip {
        Renderer = new ToyMenuRenderer(), Font = Theme.Mono(10f), ShowImageMargin = false,
        BackColor = Theme.Card, ForeColor = Theme.Ink
      };
      for (int i = 0; i < L.Codes.Length; i++) {
        // Copied into a loop-local variable so each menu lambda captures its own code; the
        // for-loop counter is shared by every lambda made in the loop.
        string code = L.Codes[i];
        var item = (ToolStripMenuItem)menu.Items.Add(L.Names[i], null, (s, e) => {
          if (code == L.Lang)
            return;
          L.Lang = code;
          if (busyCount == 0)
            Application.Restart();
        });
        item.Checked = code == L.Lang;
      }
      menu.Show(language, new Point(0, language.Height));
    };
    header.Controls.Add(language);

    var friendsButton = new ToyBtn {
      Name = "FriendsButton", Text = L.T("Friends"), Size = new Size(130, 44),
      Location = new Point(header.Width - 626, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right, TabStop = true
    };
    // Keeps one friends window: if one is open it is brought forward instead of creating another.
    friendsButton.Click += (sender, args) => {
      if (FriendsForm.Open != null) {
        FriendsForm.Open.Activate();
        return;
      }
      new FriendsForm().Show(this);
    };
    header.Controls.Add(friendsButton);

    // AutoScrollPosition reads back negative while the panel is scrolled, and logLabel.Top is
    // relative to the visible area. Top minus Y is therefore the label's offset in the content,
    // less 8 px of margin. Example: Y = -300 and Top = 500 set the scroll to 792.
    logButton.Click += (sender, args) => {
      if (logLabel != null) {
        flow.ScrollControlIntoView(logLabel);
        flow.AutoScrollPosition = new Point(0, logLabel.Top - flow.AutoScrollPosition.Y - 8);
        flow.Invalidate();
      }
    };
    header.Controls.Add(driveButton);
    header.Controls.Add(logButton);
    header.Paint += PaintHeader;
    // DoubleBuffered is protected on Control, so it is set through reflection to stop the header
    // flickering when it repaints.
    typeof(Panel).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(header, true, null);

    status = new Label {
      Dock = DockStyle.Bottom, Height = 36, ForeColor = Theme.Dim, BackColor = Theme.Bg2, Font = Theme.Mono(10f),
      TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(28, 0, 0, 0), UseCompatibleTextRendering = true,
      Text = L.T("Click a game to play. Right-click it for more options.")
    };

    flow = new FlowLayoutPanel {
      Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(28, 8, 14, 20),
      FlowDirection = FlowDirection.LeftToRight, WrapContents = true
    };
    typeof(Panel).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(flow, true, null);
    // The backdrop is offset by the header height and the scroll position so it lines up with the
    // header's backdrop and moves with the content. That is why scroll and wheel events below
    // force a full repaint.
    flow.Paint += (s, e) => Theme.Backdrop(e.Graphics, e.ClipRectangle, new Point(0, -header.Height + flow.AutoScrollPosition.Y), ClientSize);
    // Asks uxtheme to draw this panel's scrollbars with the named dark theme once its window
    // handle exists.
    flow.HandleCreated += (s, e) => SetWindowTheme(flow.Handle, "DarkMode_Explorer", null);
    flow.Scroll += (s, e) => flow.Invalidate();
    flow.MouseWheel += (s, e) => flow.Invalidate();
    // Section labels and update cards take their width from the panel, so they are resized
    // whenever the panel is.
    flow.Resize += (s, e) => {
      SizeSectionLabels();
      flow.Invalidate();
    };

    // WinForms docks controls in reverse of the order they are added, so the Fill panel is added
    // first and gets whatever space the bottom status bar and top header leave.
    Controls.Add(flow);
    Controls.Add(status);
    Controls.Add(header);

    // The local history is shown at once. The fetched one replaces it later, and its callback is
    // passed through BeginInvoke before it touches the field or any controls.
    history = ReleaseHistory.Local();
    Populate();
    SelfUpdate.CheckAsync(this);
    ReleaseHistory.FetchAsync(entries => {
      BeginInvoke(new Action(() => {
        history = entries;
        ShowHistory();
      }));
    });
    JT7Friends.Start(this);
    JT7CloudSaves.CatchUp(Status);
  }

  /// <summary>
  /// Public entry point for other classes to report text; SetStatus moves the call to the UI thread
  /// when needed.
  /// </summary>
  public void Status(string text) {
    SetStatus(text);
  }

  /// <summary>
  /// Finds the tile whose target file is Playtime_Multiplayer.exe and returns its install folder
  /// only when that game is installed; otherwise it returns null.
  /// </summary>
  public string PlaytimeInstall() {
    Tile tile = flow.Controls.OfType<Tile>().FirstOrDefault(t =>
      t.Game.Target != null && Path.GetFileName(t.Game.Target).Equals("Playtime_Multiplayer.exe", StringComparison.OrdinalIgnoreCase));
    if (tile == null || !tile.Game.Exists)
      return null;
    return tile.Game.Install;
  }

  /// <summary>
  /// Goes through Activate, so the busy, missing-file and download rules apply just as for a click.
  /// </summary>
  public void PlayPlaytime() {
    Tile tile = flow.Controls.OfType<Tile>().FirstOrDefault(t =>
      t.Game.Target != null && Path.GetFileName(t.Game.Target).Equals("Playtime_Multiplayer.exe", StringComparison.OrdinalIgnoreCase));
    if (tile != null)
      Activate(tile);
  }

  /// <summary>
  /// Removes the old cards and heading, then adds the heading and one card per entry, each on its
  /// own row. Only the first card gets true as its second argument. Both Populate and the history
  /// fetch call this.
  /// </summary>
  private void ShowHistory() {
    flow.SuspendLayout();
    foreach (Control old in flow.Controls.Cast<Control>().Where(c => c is UpdateCard || c == logLabel).ToList()) {
      flow.Controls.Remove(old);
      old.Dispose();
    }
    logLabel = null;
    // With null or empty history no heading is added, logLabel stays null, and the log button does
    // nothing.
    if (history != null && history.Count > 0) {
      logLabel = new SectionLabel { Text = L.T("Update log"), Height = 54, Margin = new Padding(0, 22, 0, 6) };
      flow.Controls.Add(logLabel);
      flow.SetFlowBreak(logLabel, true);
      for (int i = 0; i < history.Count; i++) {
        var card = new UpdateCard(history[i], i == 0);
        flow.Controls.Add(card);
        flow.SetFlowBreak(card, true);
      }
    }
    SizeSectionLabels();
    flow.ResumeLayout();
    flow.Invalidate();
  }

  /// <summary>
  /// Can be called from any thread. The path is always remembered, but the update is applied right
  /// away only when no job runs and the window is visible. It runs on a pool thread so the UI stays
  /// responsive; on success the app exits. Otherwise OnShown, Finish or OnFormClosing retry later.
  /// </summary>
  public void UpdateReady(string newExe) {
    if (InvokeRequired) {
      BeginInvoke(new Action<string>(UpdateReady), newExe);
      return;
    }
    pendingUpdate = newExe;
    if (busyCount == 0 && Visible) {
      SetStatus(L.T("Updating ZallaNex…"));
      // Cleared before the background attempt so OnShown or Finish can't start a second attempt
      // meanwhile; it is restored only if the attempt fails and the file is still there.
      pendingUpdate = null;
      ThreadPool.QueueUserWorkItem(_ => {
        if (SelfUpdate.Apply(newExe, true)) {
          BeginInvoke(new Action(Application.Exit));
          return;
        }
        BeginInvoke(new Action(() => {
          pendingUpdate = File.Exists(newExe) ? newExe : null;
          SetStatus(L.T("A ZallaNex update is ready. It installs when the launcher closes."));
        }));
      });
      return;
    }
    SetStatus(L.T("A ZallaNex update is ready. It installs when the launcher closes."));
  }

  /// <summary>
  /// Theme.Quiet is set by Snapshot, so the off-screen render window doesn't take focus.
  /// </summary>
  protected override bool ShowWithoutActivation {
    get { return Theme.Quiet; }
  }

  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    // Sets DWM attribute 20 to 1 on each new window handle. The return value is ignored, so a
    // system that refuses it just keeps its usual frame.
    int dark = 1;
    DwmSetWindowAttribute(Handle, 20, ref dark, 4);
  }

  /// <summary>
  /// An update that arrived while the form was still hidden was only stored, because UpdateReady
  /// requires Visible; it is picked up here.
  /// </summary>
  protected override void OnShown(EventArgs e) {
    base.OnShown(e);
    if (busyCount == 0 && pendingUpdate != null)
      UpdateReady(pendingUpdate);
  }

  /// <summary>
  /// Reload is refused while jobs run, because Populate disposes every tile and running jobs still
  /// hold and update their tile.
  /// </summary>
  protected override void OnKeyDown(KeyEventArgs e) {
    if (e.KeyCode == Keys.F5 && busyCount == 0) {
      Populate();
      SetStatus(L.T("Reloaded games.txt"));
    }
    base.OnKeyDown(e);
  }

  /// <summary>
  /// A pending update is applied without restarting (argument false), only when idle and only if
  /// nothing has cancelled the close yet. While jobs run the user must confirm. The pool threads
  /// doing those jobs are background threads and don't keep the process alive.
  /// </summary>
  protected override void OnFormClosing(FormClosingEventArgs e) {
    if (!e.Cancel && busyCount == 0 && pendingUpdate != null) {
      SelfUpdate.Apply(pendingUpdate, false);
      pendingUpdate = null;
    }
    if (busyCount > 0 && MessageBox.Show(this, L.T("A game is still downloading. Close ZallaNex and stop it?"), "ZallaNex",
        MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
      e.Cancel = true;
    base.OnFormClosing(e);
  }

  /// <summary>
  /// Draws the backdrop from the window origin, which matches the offset the tile panel uses, then
  /// the logo, title and game count, and a 16 px tape strip along the bottom edge.
  /// </summary>
  private void PaintHeader(object sender, PaintEventArgs e) {
    Graphics g = e.Graphics;
    Theme.Backdrop(g, header.ClientRectangle, Point.Empty, ClientSize);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    Theme.Logo(g, new RectangleF(26f, 18f, 76f, 76f), false);
    using (Font title = Theme.Fun(26f))
    using (Font small = Theme.Mono(10.5f))
    using (var ink = new SolidBrush(Theme.Ink))
    using (var dim = new SolidBrush(Theme.Dim)) {
      g.DrawString("ZallaNex", title, ink, 112f, 22f);
      g.DrawString(gameCount == 1 ? L.T("1 game") : L.T("{0} games", gameCount), small, dim, 118f, 74f);
    }
    Theme.Tape(g, new RectangleF(0f, header.Height - 16, header.Width, 16f));
  }

  /// <summary>
  /// Disposes all tiles, labels and cards, then reloads games.txt. A section heading is added each
  /// time the section changes from the previous game. Update checks are started only after layout
  /// and the history cards are in place.
  /// </summary>
  private void Populate() {
    flow.SuspendLayout();
    // A snapshot list is taken first because disposing a control removes it from its parent's
    // collection while it is being enumerated.
    foreach (Control old in flow.Controls.Cast<Control>().ToList())
      old.Dispose();
    flow.Controls.Clear();

    List<Game> games = Game.Load(listFile);
    gameCount = games.Count;
    var toCheck = new List<Tile>();
    string section = null;
    foreach (Game game in games) {
      // Compares only with the previous game, so the order in the file decides the grouping:
      // sections A, A, B, A produce three headings.
      if (game.Section != section) {
        section = game.Section;
        var label = new SectionLabel { Text = L.T(section), Height = 54, Margin = new Padding(0, 10, 0, 6) };
        flow.Controls.Add(label);
        flow.SetFlowBreak(label, true);
      }
      var tile = new Tile(game);
      // Left button starts or installs the game; right button opens the tile menu at the cursor,
      // in tile coordinates.
      tile.MouseUp += (s, e) => {
        var clicked = (Tile)s;
        if (e.Button == MouseButtons.Left) {
          Activate(clicked);
          return;
        }
        if (e.Button == MouseButtons.Right)
          ShowMenu(clicked, e.Location);
      };
      flow.Controls.Add(tile);
      // Installed games with an update link get an update check; every other game goes to
      // JT7Vpn.EnsureAsync with false straight away. Checked games reach that call later through
      // Finish.
      if (game.Exists && game.Update != null)
        toCheck.Add(tile);
      else
        JT7Vpn.EnsureAsync(game, SetStatus, false);
    }
    if (games.Count == 0) {
      flow.Controls.Add(new Label {
        Text = L.T("No games found in {0}", listFile), ForeColor = Theme.Dim, AutoSize = true,
        BackColor = Color.Transparent, Font = Theme.Mono(10f), UseCompatibleTextRendering = true
      });
    }
    SizeSectionLabels();
    flow.ResumeLayout();
    ShowHistory();
    // Repaints the header and the tile panel so the header shows the new game count.
    foreach (Control control in Controls) {
      if (control is Panel)
        control.Invalidate();
    }
    // Each check raises busyCount, so several games can be checking at once.
    foreach (Tile tile in toCheck)
      CheckUpdate(tile);
  }

  /// <summary>
  /// Usable width is the panel's client width minus its padding (28+14) and 4 px. Example: client
  /// width 1170 gives 1124; labels get 1124 (never below 100) and cards get min(1110, 1000) = 1000.
  /// The "No games found" label is sized here too, since it is a Label.
  /// </summary>
  private void SizeSectionLabels() {
    int width = flow.ClientSize.Width - flow.Padding.Horizontal - 4;
    foreach (Control control in flow.Controls) {
      if (control is Label || control is SectionLabel)
        control.Width = Math.Max(100, width);
      var card = control as UpdateCard;
      if (card != null)
        card.Fit(Math.Min(width - 14, 1000));
    }
  }

  /// <summary>
  /// Marshals to the UI thread so any background job can call it.
  /// </summary>
  private void SetStatus(string text) {
    if (InvokeRequired) {
      BeginInvoke(new Action<string>(SetStatus), text);
      return;
    }
    status.Text = text;
  }

  /// <summary>
  /// Tile.Progress below zero means the tile is idle. Actions that start or need a job are disabled
  /// while it is busy.
  /// </summary>
  private void ShowMenu(Tile tile, Point at) {
    Game game = tile.Game;
    if (lastMenu != null)
      lastMenu.Dispose();
    var menu = lastMenu = new ContextMenuStrip {
      Renderer = new ToyMenuRenderer(), Font = Theme.Mono(10f), ShowImageMargin = false,
      BackColor = Theme.Card, ForeColor = Theme.Ink
    };
    menu.Items.Add(game.Exists ? L.T("Play") : L.T("Download"), null, (s, e) => Activate(tile)).Enabled = tile.Progress < 0;
    menu.Items.Add(L.T("Set download link…"), null, (s, e) => AskLink(tile, false)).Enabled = tile.Progress < 0;
    menu.Items.Add(L.T("Check for updates"), null, (s, e) => CheckUpdate(tile)).Enabled =
      tile.Progress < 0 && game.Exists && game.Update != null;
    // The network item appears only when the Vpn file exists inside the install folder; any error
    // from those path checks counts as absent.
    bool hasVpn = false;
    try {
      hasVpn = game.Vpn != null && game.Install != null && File.Exists(Path.Combine(game.Install, game.Vpn));
    } catch {
    }
    if (hasVpn) {
      menu.Items.Add(L.T("Set up multiplayer network"), null, (s, e) => JT7Vpn.EnsureAsync(game, SetStatus, true)).Enabled = game.Exists;
    }
    menu.Items.Add(L.T("Reinstall from download link"), null, (s, e) => StartDownload(tile)).Enabled =
      tile.Progress < 0 && game.Download != null;
    if (game.Download != null) {
      menu.Items.Add(game.Exists ? L.T("Move to another drive…") : L.T("Change install location…"), null,
        (s, e) => ChangeLocation(tile)).Enabled = tile.Progress < 0;
    }
    // Quote characters are removed from the path before it is wrapped in quotes, so explorer gets
    // a single argument.
    menu.Items.Add(L.T("Open install folder"), null, (s, e) => {
      if (Directory.Exists(game.Install)) {
        Process.Start("explorer.exe", "\"" + game.Install.Replace("\"", "") + "\"");
        return;
      }
      SetStatus(L.T("{0} isn't installed yet. It goes in {1}", game.Name, game.Install));
    });
    menu.Show(tile, at);
  }

  /// <summary>
  /// Ignored while the tile has a job. A game that isn't installed gets a link prompt or a
  /// download. A game whose data file is missing and that has a link gets a reinstall prompt. Any
  /// other game is launched through the shell, so HTML games open in the browser.
  /// </summary>
  private void Activate(Tile tile) {
    Game game = tile.Game;
    if (tile.Progress >= 0)
      return;
    if (!game.Exists) {
      if (game.Download == null) {
        AskLink(tile, true);
        return;
      }
      StartDownload(tile);
      return;
    }
    // Without a download link a missing data file doesn't stop the launch; the game is started
    // anyway.
    if (game.DataMissing && game.Download != null) {
      DialogResult answer = MessageBox.Show(this,
        L.T("The game's main data file is missing or didn't finish installing, so the game can't start.\n\nThis happens when the drive runs out of space during the install, the download stops early, or an antivirus removes the file.\n\nReinstall the game now? You need about 30 GB free on drive {0}.",
          Path.GetPathRoot(Path.GetFullPath(game.Install))),
        game.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
      if (answer == DialogResult.Yes)
        StartDownload(tile);
      return;
    }
    try {
      game.ApplyUserIni();
      // For Playtime_Multiplayer.exe, JT7CloudSaves.BeforePlay runs on a pool thread first. The
      // launch itself happens back on the UI thread, and BeforePlay's message, if not null,
      // replaces the usual "Launched" text.
      if (Path.GetFileName(game.Target).Equals("Playtime_Multiplayer.exe", StringComparison.OrdinalIgnoreCase)) {
        SetStatus(L.T("Checking your saves on QUABELOR Online…"));
        ThreadPool.QueueUserWorkItem(_ => {
          string message = JT7CloudSaves.BeforePlay();
          BeginInvoke(new Action(() => {
            try {
              Process.Start(new ProcessStartInfo(game.Target) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(game.Target) });
              SetStatus(message ?? L.T("Launched {0}", game.Name));
              JT7CloudSaves.WatchGame(Status);
            } catch (Exception ex) {
              SetStatus(game.Name + ": " + ex.Message);
            }
          }));
        });
        return;
      }
      Process.Start(new ProcessStartInfo(game.Target) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(game.Target) });
      SetStatus(game.Kind == "html" ? L.T("Opened {0} in your browser", game.Name) : L.T("Launched {0}", game.Name));
    } catch (Exception ex) {
      SetStatus(game.Name + ": " + ex.Message);
    }
  }

  /// <summary>
  /// Modal dialog pre-filled with the current link. The link is saved to games.txt before any
  /// download starts, and a failed save stops the download.
  /// </summary>
  private void AskLink(Tile tile, bool thenDownload) {
    Game game = tile.Game;
    using (var dialog = new Form {
      Text = L.T("Download link | {0}", game.Name), BackColor = Theme.Bg, ForeColor = Theme.Ink,
      FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
      StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(560, 162), ShowInTaskbar = false
    }) {
      var hint = new Label {
        Text = L.T("Paste a direct link to the game's .zip. Google Drive, Dropbox, OneDrive and plain https links work."),
        Location = new Point(18, 16), Size = new Size(524, 40), Font = Theme.Mono(10f), UseCompatibleTextRendering = true
      };
      var box = new TextBox {
        Text = game.Download ?? "", Location = new Point(20, 62), Width = 520, Font = Theme.Mono(10.5f),
        BackColor = Theme.Card, ForeColor = Theme.Ink, BorderStyle = BorderStyle.FixedSingle
      };
      var ok = new ToyBtn {
        Text = thenDownload ? L.T("Download") : L.T("Save"), DialogResult = DialogResult.OK,
        Location = new Point(320, 106), Size = new Size(110, 42)
      }.Red();
      var cancel = new ToyBtn {
        Text = L.T("Cancel"), DialogResult = DialogResult.Cancel,
        Location = new Point(440, 106), Size = new Size(100, 42)
      }.Plain();
      dialog.Controls.AddRange(new Control[] { hint, box, ok, cancel });
      dialog.AcceptButton = ok;
      dialog.CancelButton = cancel;
      if (dialog.ShowDialog(this) != DialogResult.OK)
        return;

      string url = box.Text.Trim();
      Uri uri;
      if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" && uri.Scheme != "http") {
        SetStatus(L.T("That doesn't look like a web link: {0}", url));
        return;
      }
      try {
        game.SaveDownload(listFile, url);
      } catch (Exception ex) {
        SetStatus(L.T("Couldn't save the link to games.txt: {0}", ex.Message));
        return;
      }
      tile.Invalidate();
      SetStatus(L.T("Saved the download link for {0}", game.Name));
      if (thenDownload)
        StartDownload(tile);
    }
  }

  private static string DirectLink(string url) {
    Match drive = Regex.Match(url, "drive\\.google\\.com/(?:file/d/|open\\?id=|uc\\?(?:.*&)?id=)([\\w-]+)");
    if (drive.Success)
      return "https://drive.usercontent.google.com/download?id=" + drive.Groups[1].Value + "&export=download&confirm=t";
    if (url.Contains("dropbox.com")) {
      url = Regex.Replace(url, "([?&])dl=0", "$1dl=1");
      if (!url.Contains("dl=1"))
        return url + (url.Contains("?") ? "&" : "?") + "dl=1";
      return url;
    }
    if (url.Contains("1drv.ms") || url.Contains("onedrive.live.com") || url.Contains("sharepoint.com")) {
      if (!url.Contains("download=1"))
        return url + (url.Contains("?") ? "&" : "?") + "download=1";
    }
    return url;
  }

  /// <summary>
  /// Marshals to the UI thread; progress runs 0 to 1 and note is the tile's caption.
  /// </summary>
  private void Busy(Tile tile, double progress, string note) {
    if (InvokeRequired) {
      BeginInvoke(new Action<Tile, double, string>(Busy), tile, progress, note);
      return;
    }
    tile.Progress = progress;
    tile.Note = note;
    tile.Invalidate();
  }

  /// <summary>
  /// Game zips go to a folder at the root of the install drive when the temp folder is on another
  /// drive; update zips always use the temp folder. Runs of other characters in the name become
  /// "_": "My Game!" gives "My_Game_-game.zip".
  /// </summary>
  private static string TempZip(Game game, string kind) {
    string folder = Path.Combine(Path.GetTempPath(), "ZallaNex");
    string installRoot = Path.GetPathRoot(Path.GetFullPath(game.Install));
    if (kind == "game" && !string.Equals(installRoot, Path.GetPathRoot(Path.GetFullPath(folder)), StringComparison.OrdinalIgnoreCase))
      folder = Path.Combine(installRoot, "ZallaNex-download");
    string zip = Path.Combine(folder, Regex.Replace(game.Name, "[^\\w-]+", "_") + "-" + kind + ".zip");
    Directory.CreateDirectory(Path.GetDirectoryName(zip));
    return zip;
  }

  /// <summary>
  /// Downloads into zip + ".part" and renames it to zip only when complete, so a failed run leaves
  /// the .part for the next call to resume. WebException and IOException are retried up to 30
  /// attempts, waiting 2, 4, … up to 30 s. A web page instead of a zip fails at once and deletes
  /// the .part.
  /// </summary>
  private void Fetch(Tile tile, string url, string zip, double upTo, Action<string> done) {
    ThreadPool.QueueUserWorkItem(_ => {
      string part = zip + ".part";
      for (int attempt = 1; ; attempt++) {
        try {
          FetchOnce(tile, DirectLink(url), part, upTo);
          if (File.Exists(zip))
            File.Delete(zip);
          File.Move(part, zip);
          break;
        } catch (InvalidDataException ex) {
          try {
            File.Delete(part);
          } catch {
          }
          Finish(tile, zip, ex.Message);
          return;
        } catch (Exception ex) {
          // Any other exception type, or the 30th failed attempt, ends the job through Finish; the
          // .part file is kept so the next click resumes.
          if (!(ex is WebException) && !(ex is IOException) || attempt >= 30) {
            Finish(tile, zip, L.T("Download failed: {0}. Click again to continue where it stopped.", ex.Message.TrimEnd('.')));
            return;
          }
          int wait = Math.Min(30, 2 * attempt);
          // Keeps the bar where it is; a tile that isn't busy yet starts from 0.
          Busy(tile, tile.Progress < 0 ? 0d : tile.Progress, L.T("Connection dropped, resuming in {0} s…", wait));
          Thread.Sleep(wait * 1000);
        }
      }
      // A zip file begins with the bytes "PK", so anything else is rejected. The done callback
      // runs on this pool thread, and an exception from it also ends in Finish with its message.
      try {
        using (FileStream stream = File.OpenRead(zip)) {
          if (stream.Length < 4 || stream.ReadByte() != 'P' || stream.ReadByte() != 'K')
            throw new InvalidDataException(L.T("the link gave a web page, not a .zip. Check the link is shared with \"Anyone with the link\"."));
        }
        done(zip);
      } catch (Exception ex) {
        Finish(tile, zip, ex.Message);
      }
    });
  }

  /// <summary>
  /// Resumes with a Range request from the .part length. A 416 reply to a range request counts as
  /// already complete, so the caller renames the file. If the server sends 200 instead of 206, the
  /// file is started again from zero.
  /// </summary>
  private void FetchOnce(Tile tile, string url, string part, double upTo) {
    long have = File.Exists(part) ? new FileInfo(part).Length : 0L;
    var request = (HttpWebRequest)WebRequest.Create(url);
    request.UserAgent = "ZallaNex/1.0";
    request.Timeout = 30000;
    request.ReadWriteTimeout = 60000;
    if (have > 0)
      request.AddRange(have);

    HttpWebResponse response;
    try {
      response = (HttpWebResponse)request.GetResponse();
    } catch (WebException ex) {
      var failed = ex.Response as HttpWebResponse;
      if (failed != null && failed.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0)
        return;
      throw;
    }

    using (response) {
      string type = response.ContentType ?? "";
      if (type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException(L.T("the link gave a web page, not a .zip. Check the link is shared with \"Anyone with the link\"."));
      bool resumed = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
      if (!resumed)
        have = 0;
      // Total is the bytes already held plus this response's length, or -1 when the length is
      // unknown. Example: 2e9 held plus a 3e9 body gives 5e9, and at 4e9 received with upTo 0.9
      // the bar shows 0.72.
      long total = response.ContentLength >= 0 ? have + response.ContentLength : -1L;
      using (Stream input = response.GetResponseStream())
      using (var output = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1048576)) {
        var buffer = new byte[1048576];
        long received = have;
        int lastTick = Environment.TickCount;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
          output.Write(buffer, 0, read);
          received += read;
          // Reports at most about four times a second; int subtraction still works when TickCount
          // wraps around. With an unknown total the bar stays at a fixed 0.02.
          if (Environment.TickCount - lastTick > 250) {
            lastTick = Environment.TickCount;
            Busy(tile,
              total > 0 ? (double)received / total * upTo : 0.02,
              total > 0
                ? L.T("Downloading… {0:0.00} / {1:0.00} GB", received / 1e9, total / 1e9)
                : L.T("Downloading… {0:0.00} GB", received / 1e9));
          }
        }
        // A body shorter than announced throws IOException, which Fetch retries as a resume.
        if (total > 0 && received < total)
          throw new IOException(L.T("the connection closed early"));
      }
    }
  }

  /// <summary>
  /// The root gets a trailing separator so the later StartsWith test doesn't also match a sibling
  /// folder such as "C:\Game2" for root "C:\Game". Directory entries are skipped, and folders are
  /// created from the file paths.
  /// </summary>
  private void Extract(Tile tile, string zip, string root, bool stripTop, double from) {
    root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    Directory.CreateDirectory(root);
    using (ZipArchive archive = ZipFile.OpenRead(zip)) {
      List<ZipArchiveEntry> files = archive.Entries.Where(en => !en.FullName.EndsWith("/")).ToList();
      string prefix = "";
      string first = files.Count > 0 ? files[0].FullName.Replace('\\', '/') : "";
      int slash = first.IndexOf('/');
      // Drops a shared top folder only if every file starts with the first file's top folder.
      // Example: "Pack/a.exe" and "Pack/data/b.pak" become "a.exe" and "data\b.pak", but an extra
      // top-level "readme.txt" keeps the names unchanged.
      if (stripTop && slash > 0) {
        string top = first.Substring(0, slash + 1);
        if (files.All(en => en.FullName.Replace('\\', '/').StartsWith(top)))
          prefix = top;
      }
      // Called before any file is written, with the same root and prefix used for the file names
      // below.
      GameReleaseGuard.Validate(archive, root, prefix);

      for (int i = 0; i < files.Count; i++) {
        string name = files[i].FullName.Replace('\\', '/').Substring(prefix.Length);
        string target = Path.GetFullPath(Path.Combine(root, name.Replace('/', '\\')));
        // Entries whose path resolves outside the root, for example through "..", are skipped.
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
          continue;
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        try {
          // Files under 200,000,000 bytes are extracted in one call. Larger ones are copied in 1
          // MiB blocks so progress can be shown, and their timestamp is then set from the entry.
          if (files[i].Length < 200000000L) {
            files[i].ExtractToFile(target, true);
          } else {
            long size = files[i].Length;
            long written = 0;
            int lastTick = Environment.TickCount;
            var buffer = new byte[1048576];
            using (Stream input = files[i].Open())
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1048576)) {
              int read;
              while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                output.Write(buffer, 0, read);
                written += read;
                if (Environment.TickCount - lastTick > 500) {
                  lastTick = Environment.TickCount;
                  // Progress spreads the remaining range over the file count. Example: from 0.9,
                  // 10 files, file index 4 half written gives 0.9 + 0.1 × 4.5 / 10 = 0.945.
                  Busy(tile, from + (1d - from) * (i + (double)written / size) / files.Count,
                    L.T("Installing the game data… {0:0.0} / {1:0.0} GB", written / 1e9, size / 1e9));
                }
              }
            }
            File.SetLastWriteTime(target, files[i].LastWriteTime.DateTime);
          }
        } catch (IOException ex) {
          // The low 16 bits of HResult are checked for the two codes this code treats as a full
          // drive; the partial file is then deleted. Every other IOException is reported as the
          // file being in use.
          int code = ex.HResult & 0xFFFF;
          if (code == 112 || code == 39) {
            try {
              File.Delete(target);
            } catch {
            }
            throw new IOException(L.T("drive {0} ran out of space while installing. Free up about 30 GB and click the game to try again.", Path.GetPathRoot(root)));
          }
          throw new IOException(L.T("{0} is in use. Close the game and try again.", Path.GetFileName(target)));
        }
        // Updates the file count on every tenth file.
        if (i % 10 == 0)
          Busy(tile, from + (1d - from) * i / files.Count, L.T("Installing… {0}/{1} files", i, files.Count));
      }
    }
    RemoveOld(root);
  }

  /// <summary>
  /// Deletes files and folders listed in the removed.txt file under the "QUABELOR" folder, one
  /// relative path per line; a trailing "/" marks a folder, which is deleted recursively. Errors on
  /// single lines are ignored.
  /// </summary>
  private static void RemoveOld(string root) {
    string list = Path.Combine(root, "QUABELOR", "removed.txt");
    if (!File.Exists(list))
      return;
    root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    foreach (string raw in File.ReadAllLines(list)) {
      string line = raw.Trim().Replace('\\', '/');
      string[] parts = line.TrimEnd('/').Split('/');
      // Lines are skipped if they are blank, comments, contain a colon, are outside
      // "Playtime_Multiplayer/" or have fewer than three segments. For example
      // "Playtime_Multiplayer/Content/Old.bin" is deleted, while "Playtime_Multiplayer/a" is
      // skipped.
      if (line.Length == 0 || line.StartsWith("#") || line.Contains(":") ||
          !line.StartsWith("Playtime_Multiplayer/", StringComparison.OrdinalIgnoreCase) || parts.Length < 3)
        continue;
      // Empty and ".." segments are refused, and so are paths passing through any Saved or Paks
      // folder.
      if (parts.Any(p => p.Length == 0 || p == ".." || p.Equals("Saved", StringComparison.OrdinalIgnoreCase) || p.Equals("Paks", StringComparison.OrdinalIgnoreCase)))
        continue;
      string path = Path.GetFullPath(Path.Combine(root, line.TrimEnd('/').Replace('/', '\\')));
      // A second check after resolving: the path must lie strictly below the root, not equal it.
      if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || path.Length <= root.Length)
        continue;
      try {
        if (line.EndsWith("/")) {
          if (Directory.Exists(path))
            Directory.Delete(path, true);
        } else if (File.Exists(path)) {
          File.Delete(path);
        }
      } catch {
      }
    }
  }

  /// <summary>
  /// Returns 64 lowercase hex characters, the form stored in the update hash file and compared in
  /// CheckUpdate.
  /// </summary>
  private static string Sha256(string file) {
    using (SHA256 sha = SHA256.Create())
    using (FileStream stream = File.OpenRead(file)) {
      return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
  }

  /// <summary>
  /// Any failure reading the drive counts as unlimited space, so the space checks then pass.
  /// </summary>
  private static long FreeSpace(string path) {
    try {
      return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
    } catch {
      return long.MaxValue;
    }
  }

  /// <summary>
  /// Catches only errors from the synchronous part; the background copy reports through Finish.
  /// Errors are written to crash.log as well as shown.
  /// </summary>
  private void ChangeLocation(Tile tile) {
    try {
      ChangeLocationUnsafe(tile);
    } catch (Exception ex) {
      CrashLog(ex);
      MessageBox.Show(this, L.T("Couldn't move {0}: {1}\n\nThe game wasn't changed. Try another drive or folder.", tile.Game.Name, ex.Message),
        tile.Game.Name, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
    }
  }

  private static string WineHome() {
    if (!WineHost.IsWine)
      return null;
    try {
      string home = (Environment.GetEnvironmentVariable("HOME") ?? "").Replace('/', '\\').TrimEnd('\\');
      if (home.StartsWith("\\") && Directory.Exists("Z:" + home))
        return "Z:" + home;
      if (Directory.Exists("Z:\\home")) {
        string mine = Path.Combine("Z:\\home", Environment.UserName ?? "");
        if (!string.Equals(Environment.UserName, "steamuser", StringComparison.OrdinalIgnoreCase) && Directory.Exists(mine))
          return mine;
        string any = Directory.GetDirectories("Z:\\home")
          .FirstOrDefault(d => !string.Equals(Path.GetFileName(d), "lost+found", StringComparison.OrdinalIgnoreCase));
        if (any != null)
          return any;
      }
    } catch {
    }
    return null;
  }

  /// <summary>
  /// A folder picker chooses the target. The target is checked before anything moves: it must be
  /// rooted, different from the current folder, not nested inside it either way, and empty. A game
  /// that isn't installed only has its new place recorded.
  /// </summary>
  private void ChangeLocationUnsafe(Tile tile) {
    Game game = tile.Game;
    if (tile.Progress >= 0)
      return;
    string home = WineHome();
    string target;
    using (var dialog = new FolderBrowserDialog {
      Description = game.Exists
        ? L.T("Pick the drive or folder to move {0} to. It goes in a \"{1}\" folder there.", game.Name, Path.GetFileName(game.Install))
        : L.T("Pick the drive or folder to install {0} on. It goes in a \"{1}\" folder there.", game.Name, Path.GetFileName(game.Install)),
      ShowNewFolderButton = true
    }) {
      if (home != null)
        dialog.SelectedPath = home;
      if (dialog.ShowDialog(this) != DialogResult.OK)
        return;
      target = dialog.SelectedPath.Replace('/', '\\').TrimEnd('\\');
    }
    // In the folder picker, an empty choice, bare Z: or Z:\home is replaced by the home folder
    // found earlier.
    if (home != null) {
      if (target.Length == 0 || string.Equals(target, "Z:", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(target, "Z:\\home", StringComparison.OrdinalIgnoreCase))
        target = home;
    }
    if (target.Length == 0 || !Path.IsPathRooted(target)) {
      MessageBox.Show(this, L.T("Pick a drive or a folder on one, like D:\\ or E:\\Games."), game.Name, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
      return;
    }

    string folderName = Path.GetFileName(Path.GetFullPath(game.Install).TrimEnd('\\'));
    // The install folder's own name is appended unless the pick already ends with it. A bare "D:"
    // first becomes "D:\", because Combine would otherwise build the drive-relative "D:Foo".
    // Example: "C:\Games\Foo" moved to "D:" goes to "D:\Foo".
    if (!target.EndsWith("\\" + folderName, StringComparison.OrdinalIgnoreCase))
      target = Path.Combine(target.Length == 2 ? target + "\\" : target, folderName);
    string from = Path.GetFullPath(game.Install).TrimEnd('\\');
    if (string.Equals(Path.GetFullPath(target).TrimEnd('\\'), from, StringComparison.OrdinalIgnoreCase)) {
      SetStatus(L.T("{0} is already in {1}", game.Name, from));
      return;
    }
    if (from.StartsWith(Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
        Path.GetFullPath(target).StartsWith(from + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
      SetStatus(L.T("Pick a folder outside the game's own folder."));
      return;
    }
    if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) {
      MessageBox.Show(this, L.T("{0} already has files in it. Pick an empty folder or a drive.", target), game.Name, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      return;
    }
    if (!game.Exists) {
      InstallPlaces.Set(game.Name, target);
      game.MoveTo(target);
      SetStatus(L.T("{0} will install in {1}. Click it to download.", game.Name, target));
      return;
    }
    // Refuses while any process whose name starts with Playtime_Multiplayer runs, whichever game
    // is being moved; processes whose name can't be read are ignored.
    if (Process.GetProcesses().Any(p => {
      try {
        return p.ProcessName.StartsWith("Playtime_Multiplayer", StringComparison.OrdinalIgnoreCase);
      } catch {
        return false;
      }
    })) {
      MessageBox.Show(this, L.T("Close the game first, then move it."), game.Name, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
      return;
    }

    string[] files = Directory.GetFiles(from, "*", SearchOption.AllDirectories);
    long total = files.Sum(f => new FileInfo(f).Length);
    bool sameDrive = string.Equals(Path.GetPathRoot(from), Path.GetPathRoot(Path.GetFullPath(target)), StringComparison.OrdinalIgnoreCase);
    // Moves across drives need free space for every file plus 500,000,000 bytes; a same-drive move
    // is a rename and needs none.
    if (!sameDrive && FreeSpace(target) < total + 500000000L) {
      MessageBox.Show(this, L.T("Drive {0} needs {1:0.0} GB free to hold the game. Free up some space or pick another drive.",
          Path.GetPathRoot(Path.GetFullPath(target)), total / 1e9),
        game.Name, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      return;
    }
    if (MessageBox.Show(this, L.T("Move {0} ({1:0.0} GB) from {2} to {3}?\n\nThe game stays playable from its old place until the move finishes.",
          game.Name, total / 1e9, from, target),
        game.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
      return;

    busyCount++;
    Busy(tile, 0d, L.T("Moving…"));
    SetStatus(L.T("Moving {0} to {1}… Keep the launcher open.", game.Name, target));
    ThreadPool.QueueUserWorkItem(_ => {
      try {
        // A same-drive move renames the folder. Directory.Move fails if the destination exists, so
        // an existing target is removed first; the earlier empty check ensures the non-recursive
        // delete only removes an empty folder.
        if (sameDrive) {
          Directory.CreateDirectory(Path.GetDirectoryName(target));
          if (Directory.Exists(target))
            Directory.Delete(target);
          Directory.Move(from, target);
        } else {
          long copied = 0;
          var buffer = new byte[4194304];
          DateTime lastReport = DateTime.MinValue;
          try {
            foreach (string source in files) {
              // Keeps the path below the old folder. Example: "C:\Games\Foo\bin\a.exe" with from
              // "C:\Games\Foo" gives "bin\a.exe" under the target.
              string dest = Path.Combine(target, source.Substring(from.Length + 1));
              Directory.CreateDirectory(Path.GetDirectoryName(dest));
              using (FileStream input = File.OpenRead(source))
              using (FileStream output = File.Create(dest)) {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                  output.Write(buffer, 0, read);
                  copied += read;
                  if ((DateTime.Now - lastReport).TotalMilliseconds > 300) {
                    lastReport = DateTime.Now;
                    Busy(tile, total > 0 ? (double)copied / total : 0d, L.T("Moving… {0:0.0} / {1:0.0} GB", copied / 1e9, total / 1e9));
                  }
                }
              }
              File.SetLastWriteTimeUtc(dest, File.GetLastWriteTimeUtc(source));
            }
          } catch {
            try {
              Directory.Delete(target, true);
            } catch {
            }
            throw;
          }
        }
        // The new place is recorded only after every file is in place. The old copy is removed
        // only after a cross-drive copy; if that removal fails, the leftover folder is named in
        // the message.
        InstallPlaces.Set(game.Name, target);
        game.MoveTo(target);
        string leftOver = null;
        if (!sameDrive) {
          try {
            Directory.Delete(from, true);
          } catch {
            leftOver = from;
          }
        }
        Finish(tile, null, null, leftOver == null
          ? L.T("{0} moved to {1}.", game.Name, target)
          : L.T("{0} moved to {1}. Some old files in {2} couldn't be removed; you can delete that folder.", game.Name, target, leftOver));
        // The firewall refresh is started on the UI thread.
        if (game.Vpn != null)
          BeginInvoke(new Action(() => JT7Vpn.RefreshFirewallAsync(game, SetStatus)));
      } catch (Exception ex) {
        Finish(tile, null, L.T("couldn't move it: {0}. The game is still in {1}.", ex.Message, from));
      }
    });
  }

  /// <summary>
  /// For the Playtime game the space needed is checked first. Bytes already in the zip or .part
  /// reduce the download share. Same drive with nothing downloaded needs 14.5e9 + 13.5e9 = 28e9
  /// bytes; with 10e9 held it needs 18e9. On separate drives the install drive needs 13.5e9.
  /// </summary>
  private void StartDownload(Tile tile) {
    Game game = tile.Game;
    if (game.IsPlaytime) {
      string zip = TempZip(game, "game");
      long have = File.Exists(zip) ? new FileInfo(zip).Length : 0L;
      if (File.Exists(zip + ".part"))
        have += new FileInfo(zip + ".part").Length;
      bool sameDrive = string.Equals(Path.GetPathRoot(Path.GetFullPath(zip)), Path.GetPathRoot(Path.GetFullPath(game.Install)), StringComparison.OrdinalIgnoreCase);
      long needed = Math.Max(0L, 14500000000L - have) + (sameDrive ? 13500000000L : 0L);
      if (FreeSpace(zip) < needed || !sameDrive && FreeSpace(game.Install) < 13500000000L) {
        string drive = Path.GetPathRoot(Path.GetFullPath(game.Install));
        SetStatus(L.T("{0}: not enough space to install. Free up about 30 GB on drive {1} and click it again.", game.Name, drive));
        MessageBox.Show(this, L.T("There isn't enough space to install the game. It needs about 30 GB free on drive {0} while it installs, and about 13 GB after.\n\nFree up some space and click the game again. The download picks up where it stopped.", drive),
          game.Name, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        return;
      }
    }
    busyCount++;
    Busy(tile, 0d, L.T("Connecting…"));
    SetStatus(L.T("Downloading {0}… The window can stay open in the background.", game.Name));
    // The download fills the bar to 0.9 and extraction fills the rest; the callback runs on a pool
    // thread, and its exceptions reach Finish.
    Fetch(tile, game.Download, TempZip(game, "game"), 0.9, zip => {
      Busy(tile, 0.9, L.T("Installing…"));
      Extract(tile, zip, game.Install, true, 0.9);
      if (!game.Exists)
        throw new FileNotFoundException(L.T("installed, but {0} wasn't in the zip where games.txt expects it: {1}", Path.GetFileName(game.Target), game.Target));
      if (game.DataMissing)
        throw new IOException(L.T("the game's main data file didn't install. If your antivirus blocked a file, allow it and click the game to install again."));
      // Deleting the stored hash makes the next update check skip the ETag shortcut and apply the
      // update zip over the fresh install.
      try {
        File.Delete(game.UpdateHashFile);
      } catch {
      }
      Finish(tile, zip, null, L.T("{0} is installed. Click it to play.", game.Name));
      // Posted after Finish, which was itself posted from this pool thread, so the UI thread runs
      // Finish first and the tile is idle when CheckUpdate tests Progress.
      if (game.Update != null)
        BeginInvoke(new Action<Tile>(CheckUpdate), tile);
    });
  }

  /// <summary>
  /// Sends a HEAD request for the ETag; any failure leaves the ETag null. A matching saved ETag is
  /// trusted only while the hash file also exists, and then only the removed.txt cleanup runs.
  /// Otherwise the update zip is downloaded, and it is extracted only if its SHA-256 differs from
  /// the stored one.
  /// </summary>
  private void CheckUpdate(Tile tile) {
    Game game = tile.Game;
    if (tile.Progress >= 0 || game.Update == null || !game.Exists)
      return;
    busyCount++;
    Busy(tile, 0d, L.T("Checking for updates…"));
    string etagFile = game.UpdateHashFile + ".etag";
    ThreadPool.QueueUserWorkItem(_ => {
      string etag = null;
      try {
        var request = (HttpWebRequest)WebRequest.Create(game.Update);
        request.Method = "HEAD";
        request.Timeout = 15000;
        request.UserAgent = "ZallaNex/1.0";
        using (var response = (HttpWebResponse)request.GetResponse()) {
          etag = response.Headers["ETag"];
        }
      } catch {
      }
      string knownEtag = null;
      try {
        if (File.Exists(etagFile) && File.Exists(game.UpdateHashFile))
          knownEtag = File.ReadAllText(etagFile).Trim();
      } catch {
      }
      if (!string.IsNullOrEmpty(etag) && etag == knownEtag) {
        RemoveOld(game.Install);
        // No error and no message, so the status bar keeps its current text.
        Finish(tile, null, null);
        return;
      }
      BeginInvoke(new Action(() => {
        Fetch(tile, game.Update, TempZip(game, "update"), 0.6, zip => {
          string hash = Sha256(zip);
          string installed = File.Exists(game.UpdateHashFile) ? File.ReadAllText(game.UpdateHashFile).Trim() : "";
          if (hash != installed) {
            Busy(tile, 0.6, L.T("Updating…"));
            // Update zips are extracted without removing a top folder, from 0.6 of the bar upward.
            Extract(tile, zip, game.Install, false, 0.6);
            Directory.CreateDirectory(Path.GetDirectoryName(game.UpdateHashFile));
            File.WriteAllText(game.UpdateHashFile, hash);
          }
          try {
            if (!string.IsNullOrEmpty(etag))
              File.WriteAllText(etagFile, etag);
          } catch {
          }
          // An unchanged zip finishes with no message; only a real change reports "was updated".
          Finish(tile, zip, null, hash == installed ? null : L.T("{0} was updated.", game.Name));
        });
      }));
    });
  }

  /// <summary>
  /// The single end point for every job; callable from any thread. Only the finished zip is
  /// deleted, never the .part, which is why a failed download can resume. A failed install deletes
  /// the complete zip, so the next try downloads again. An error is shown with the game name in
  /// front; otherwise the done text is shown.
  /// </summary>
  private void Finish(Tile tile, string zip, string error, string done = null) {
    if (InvokeRequired) {
      BeginInvoke(new Action<Tile, string, string, string>(Finish), tile, zip, error, done);
      return;
    }
    if (zip != null) {
      try {
        File.Delete(zip);
      } catch {
      }
    }
    busyCount--;
    tile.Progress = -1d;
    tile.Note = null;
    tile.LoadIcon();
    tile.Invalidate();
    if (error != null)
      SetStatus(tile.Game.Name + ": " + error);
    else if (done != null)
      SetStatus(done);
    // Once the last job ends, a waiting launcher update is applied.
    if (busyCount == 0 && pendingUpdate != null && Visible)
      UpdateReady(pendingUpdate);
    JT7Vpn.EnsureAsync(tile.Game, SetStatus, false);
  }

  /// <summary>
  /// Renders a window fully transparent and off-screen into a PNG. "busy" marks the first installed
  /// tile in each container at 42%, and "log" clicks the log button. Messages are pumped for 3 s
  /// and then 0.5 s so layout, painting and the background fetches can settle before the capture.
  /// </summary>
  private static void Snapshot(string png, string what) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Theme.Quiet = true;
    var form = new LauncherForm();
    form.ShowInTaskbar = false;
    form.StartPosition = FormStartPosition.Manual;
    form.Location = new Point(-32000, -32000);
    form.Opacity = 0d;
    form.Show();
    form.PerformLayout();

    if (what == "busy") {
      foreach (Control parent in form.Controls) {
        foreach (Control child in parent.Controls) {
          var tile = child as Tile;
          if (tile != null && tile.Game.Exists) {
            tile.Progress = 0.42;
            // break leaves only the inner loop, so each top-level control can mark one tile.
            tile.Note = "Downloading... 42%";
            break;
          }
        }
      }
    }

    DateTime until = DateTime.Now.AddSeconds(3);
    while (DateTime.Now < until) {
      Application.DoEvents();
      Thread.Sleep(30);
    }

    if (what == "log") {
      foreach (Control parent in form.Controls) {
        foreach (Control child in parent.Controls) {
          if (child is ToyBtn && child.Name == "UpdateLogButton") {
            ((ToyBtn)child).PerformClick();
            break;
          }
        }
      }
    }

    until = DateTime.Now.AddSeconds(0.5);
    while (DateTime.Now < until) {
      Application.DoEvents();
      Thread.Sleep(30);
    }

    using (var shot = new Bitmap(form.Width, form.Height)) {
      using (Graphics g = Graphics.FromImage(shot)) {
        IntPtr hdc = g.GetHdc();
        // Draws the window into the bitmap's device context with flag 2; the context must be
        // released before the bitmap is saved.
        PrintWindow(form.Handle, hdc, 2);
        g.ReleaseHdc(hdc);
      }
      shot.Save(png, ImageFormat.Png);
    }
    form.Close();
    form.Dispose();
  }

  /// <summary>
  /// Appends a timestamped exception and a blank line to crash.log under the local application data
  /// folder. Any failure is swallowed, so logging can't throw inside an exception handler. A null
  /// exception writes only the timestamp.
  /// </summary>
  private static void CrashLog(Exception ex) {
    try {
      string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZallaNex");
      Directory.CreateDirectory(folder);
      File.AppendAllText(Path.Combine(folder, "crash.log"),
        string.Concat(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), " ", ex, Environment.NewLine, Environment.NewLine));
    } catch {
    }
  }

  [STAThread]
  static void Main(string[] args) {
    // Command modes are checked before any UI setup and exit at once: --make-icon needs exactly
    // one path, --snapshot takes a file and an optional mode (default "main"), and --network-setup
    // takes one argument.
    if (args.Length == 2 && args[0] == "--make-icon") {
      Theme.WriteIcon(args[1]);
      return;
    }
    if (args.Length >= 2 && args[0] == "--snapshot") {
      Snapshot(args[1], args.Length > 2 ? args[2] : "main");
      return;
    }
    if (args.Length == 2 && args[0] == "--network-setup") {
      JT7Vpn.RunSetupJob(args[1]);
      return;
    }
    // Adds TLS 1.2 to the allowed protocols without removing the others.
    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    // Exceptions on the UI thread are logged and shown, and the app keeps running. Exceptions on
    // other threads are only logged, and .NET still ends the process after those.
    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
    Application.ThreadException += (s, e) => {
      CrashLog(e.Exception);
      MessageBox.Show(L.T("Something went wrong: {0}\n\nQUABELOR Launcher kept running. If it happens again, send a bug report from the website.", e.Exception.Message),
        "ZallaNex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
    };
    AppDomain.CurrentDomain.UnhandledException += (s, e) => CrashLog(e.ExceptionObject as Exception);
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new LauncherForm());
  }
}
