/*
 * Draws two owner-painted cards. The first is a fixed 340×112 card for one Game: its icon, its
 * name, and either a progress bar with a note or a hint that the game is not installed. The public
 * Progress and Note fields are read only in OnPaint, so a change to them shows at the next paint.
 * The second, UpdateCard, draws one release entry. It computes its own height from the wrapped
 * notes, so Fit has to run again whenever its width should change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

// One game in the list: its icon and name, whether it is installed, and while busy the progress bar with its note.
class Tile : Control {
  public readonly Game Game;
  /// <summary>
  /// A value of -1 means idle. OnPaint draws the bar only for values of zero or more.
  /// </summary>
  public double Progress = -1d;
  public string Note;
  private Image icon;

  public Tile(Game game) {
    Game = game;
    // With user painting and double buffering, OnPaint draws the whole card itself, background
    // included, in one buffered pass.
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    Size = new Size(340, 112);
    Margin = new Padding(0, 0, 16, 16);
    Font = Theme.Mono(9.5f);
    Cursor = Cursors.Hand;
    LoadIcon();
  }

  /// <summary>
  /// Builds the new image first and disposes the old one only at the end, so the method can run
  /// again, for example after the game is installed. Any failure while reading the executable's
  /// icon is swallowed, and the drawn badge is used instead.
  /// </summary>
  public void LoadIcon() {
    Image old = icon;
    icon = null;
    try {
      if (Game.Exists && Game.Kind == "exe") {
        using (Icon own = Icon.ExtractAssociatedIcon(Game.Target))
          icon = own.ToBitmap();
      }
    } catch {
    }
    // The fallback badge is a 64×64 circle. It is blue when the game exists and line-coloured when
    // it does not, and it holds the name's first letter in upper case, or "?" for an empty name.
    if (icon == null) {
      var drawn = new Bitmap(64, 64);
      using (Graphics g = Graphics.FromImage(drawn))
      using (var face = new SolidBrush(Game.Exists ? Theme.Blue : Theme.Line))
      using (var ink = new SolidBrush(Theme.Ink))
      using (Font letter = Theme.Fun(26f))
      using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.FillEllipse(face, 2, 2, 60, 60);
        g.DrawString(Game.Name.Length > 0 ? Game.Name.Substring(0, 1).ToUpperInvariant() : "?", letter, ink, new RectangleF(0f, 0f, 64f, 64f), format);
      }
      icon = drawn;
    }
    if (old != null)
      old.Dispose();
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.SmoothingMode = SmoothingMode.AntiAlias;
    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    using (var card = new SolidBrush(Theme.Card))
      g.FillRectangle(card, ClientRectangle);
    using (var edge = new Pen(Game.Exists ? Theme.Yellow : Theme.Line, 2f))
      g.DrawRectangle(edge, 1, 1, Width - 3, Height - 3);
    // The icon is never null here, because LoadIcon runs in the constructor and always ends with
    // an image. The image is scaled into 56×56.
    g.DrawImage(icon, new Rectangle(16, 16, 56, 56));
    using (Font title = Theme.Fun(12.5f))
    using (var ink = new SolidBrush(Theme.Ink))
    using (var dim = new SolidBrush(Theme.Dim))
    using (var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter }) {
      g.DrawString(Game.Name, title, ink, new RectangleF(86f, 14f, Width - 100, 48f), format);
      if (Progress >= 0) {
        var bar = new Rectangle(16, Height - 26, Width - 32, 10);
        using (var back = new SolidBrush(Theme.Bg2))
          g.FillRectangle(back, bar);
        using (var fill = new SolidBrush(Theme.Yellow))
          g.FillRectangle(fill, bar.X, bar.Y, (int)(bar.Width * Math.Min(1d, Progress)), bar.Height);
        g.DrawString(Note ?? "", Font, dim, new RectangleF(16f, Height - 48, Width - 32, 20f), format);
      } else if (!Game.Exists) {
        // The hint depends on whether a download link is already known, since clicking then either
        // downloads or asks for a link.
        string line = Game.Download != null ? L.T("Not installed. Click to download.") : L.T("Not installed. Click to add a download link.");
        g.DrawString(line, Font, dim, new RectangleF(86f, 66f, Width - 100, 40f), format);
      }
    }
  }

  protected override void Dispose(bool disposing) {
    if (disposing && icon != null)
      icon.Dispose();
    base.Dispose(disposing);
  }
}

// One release of the launcher in the update log: its version, its date and its notes; the newest one is marked.
class UpdateCard : Control {
  private readonly ReleaseEntry entry;
  private readonly bool newest;
  /// <summary>
  /// Each card owns its own title font and releases it in Dispose.
  /// </summary>
  private readonly Font title = Theme.Fun(13f);

  public UpdateCard(ReleaseEntry entry, bool newest) {
    this.entry = entry;
    this.newest = newest;
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    Font = Theme.Mono(10f);
    Margin = new Padding(0, 0, 0, 12);
    // The card starts 600 wide until Fit is called with another width.
    Fit(600);
  }

  /// <summary>
  /// Widths under 200 become 200. The height is 70 for the version and date lines, plus each note's
  /// wrapped height and a 4-pixel gap, plus 12 at the bottom. For example, two notes measuring 16
  /// high each give 70 + 20 + 20 + 12 = 122.
  /// </summary>
  public void Fit(int width) {
    Width = Math.Max(200, width);
    int height = 70;
    foreach (string note in entry.Notes)
      height += NoteSize(note).Height + 4;
    Height = height + 12;
  }

  private Size NoteSize(string note) {
    // Measures with the same bullet, font, width and WordBreak flag that OnPaint draws with, so
    // the heights that Fit adds up match the drawn layout.
    return TextRenderer.MeasureText("• " + note, Font, new Size(Width - 48, int.MaxValue), TextFormatFlags.WordBreak);
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    using (var card = new SolidBrush(Theme.Card))
      g.FillRectangle(card, ClientRectangle);
    using (var mark = new SolidBrush(newest ? Theme.Yellow : Theme.Line))
      g.FillRectangle(mark, 0, 0, 6, Height);
    using (var ink = new SolidBrush(newest ? Theme.Yellow : Theme.Ink))
    using (var dim = new SolidBrush(Theme.Dim)) {
      g.DrawString(L.T("Version {0}", entry.Version), title, ink, 24f, 12f);
      g.DrawString(L.Date(entry.Date), Font, dim, 24f, 42f);
      // Starts at 70 and steps by each note's height plus 4, exactly as Fit does, so the last note
      // ends inside the card.
      int y = 70;
      foreach (string note in entry.Notes) {
        Size size = NoteSize(note);
        TextRenderer.DrawText(g, "• " + note, Font, new Rectangle(24, y, Width - 48, size.Height), Theme.Ink, TextFormatFlags.WordBreak);
        y += size.Height + 4;
      }
    }
  }

  protected override void Dispose(bool disposing) {
    if (disposing)
      title.Dispose();
    base.Dispose(disposing);
  }
}
