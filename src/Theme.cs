/*
 * Holds the launcher's palette and fonts and the drawing routines the custom controls share: a
 * gradient backdrop, a vector logo, hazard tape, and an .ico writer that renders the logo at seven
 * sizes. ToyBtn, SectionLabel and ToyMenuRenderer paint entirely in these colours and fonts
 * instead of the system look. The icon writer builds each image as a header, bottom-up colour rows
 * and a mask, then writes a directory whose offsets are summed from the image lengths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;

// The launcher's look: colours, fonts, the backdrop, the logo and the stripe under the header.
static class Theme {
  public static readonly Color Bg = Color.FromArgb(26, 22, 36);
  public static readonly Color Bg2 = Color.FromArgb(17, 14, 24);
  public static readonly Color Card = Color.FromArgb(40, 34, 54);
  public static readonly Color Ink = Color.FromArgb(246, 240, 228);
  public static readonly Color Dim = Color.FromArgb(160, 152, 176);
  public static readonly Color Line = Color.FromArgb(78, 70, 98);
  public static readonly Color Yellow = Color.FromArgb(255, 204, 44);
  public static readonly Color Blue = Color.FromArgb(66, 146, 255);
  public static readonly Color Red = Color.FromArgb(214, 48, 62);
  public static bool Quiet;

  public static Font Mono(float size) {
    return new Font("Consolas", size, FontStyle.Regular);
  }

  public static Font Fun(float size) {
    return new Font("Segoe UI Black", size, FontStyle.Bold);
  }

  // The window's background is one gradient over the whole client area; offset is where the window's top left lies in g.
  public static void Backdrop(Graphics g, Rectangle clip, Point offset, Size size) {
    // The brush covers the whole window at offset, so a control painting only its clip gets the
    // slice of gradient behind it and edges line up; sizes stay at least 1 since an empty gradient
    // rectangle throws.
    var whole = new Rectangle(offset, new Size(Math.Max(1, size.Width), Math.Max(1, size.Height)));
    using (var brush = new LinearGradientBrush(whole, Color.FromArgb(40, 28, 56), Bg, LinearGradientMode.Vertical)) {
      // TileFlipXY mirrors the gradient outside whole instead of jumping back to the top colour.
      brush.WrapMode = WrapMode.TileFlipXY;
      g.FillRectangle(brush, clip);
    }
  }

  // A yellow badge with a dark Z; plain leaves out the shadow, for small icons.
  public static void Logo(Graphics g, RectangleF r, bool plain) {
    g.SmoothingMode = SmoothingMode.AntiAlias;
    if (!plain) {
      using (var shadow = new SolidBrush(Color.FromArgb(90, 0, 0, 0)))
        g.FillEllipse(shadow, r.X + r.Width * 0.04f, r.Y + r.Height * 0.06f, r.Width * 0.96f, r.Height * 0.94f);
      // The face shrinks to 96% by 94% so the shadow, offset right and down, shows at the edges: a
      // 100-pixel square gives a 96 by 94 face.
      r = new RectangleF(r.X, r.Y, r.Width * 0.96f, r.Height * 0.94f);
    }
    using (var face = new SolidBrush(Yellow))
      g.FillEllipse(face, r);
    // Ring width is 7% of the face, never thinner than one pixel.
    using (var ring = new Pen(Red, Math.Max(1f, r.Width * 0.07f)))
      g.DrawEllipse(ring, r.X + r.Width * 0.06f, r.Y + r.Height * 0.06f, r.Width * 0.88f, r.Height * 0.88f);
    float w = r.Width, h = r.Height;
    // Ten points, as fractions of the face, trace the top bar, the diagonal and the bottom bar of
    // the Z.
    var z = new[] {
      new PointF(r.X + w * 0.28f, r.Y + h * 0.26f), new PointF(r.X + w * 0.72f, r.Y + h * 0.26f),
      new PointF(r.X + w * 0.72f, r.Y + h * 0.38f), new PointF(r.X + w * 0.46f, r.Y + h * 0.62f),
      new PointF(r.X + w * 0.72f, r.Y + h * 0.62f), new PointF(r.X + w * 0.72f, r.Y + h * 0.74f),
      new PointF(r.X + w * 0.28f, r.Y + h * 0.74f), new PointF(r.X + w * 0.28f, r.Y + h * 0.62f),
      new PointF(r.X + w * 0.54f, r.Y + h * 0.38f), new PointF(r.X + w * 0.28f, r.Y + h * 0.38f)
    };
    using (var ink = new SolidBrush(Bg2))
      g.FillPolygon(ink, z);
  }

  // Hazard tape: yellow and dark diagonal bands.
  public static void Tape(Graphics g, RectangleF r) {
    // Foreground Bg2 and background Yellow give the dark and yellow bands.
    using (var brush = new HatchBrush(HatchStyle.WideUpwardDiagonal, Bg2, Yellow))
      g.FillRectangle(brush, r);
  }

  // The logo as a Windows .ico: 32-bit images of 16 to 256 pixels, each with its (empty) AND mask.
  public static void WriteIcon(string path) {
    int[] sizes = { 16, 24, 32, 48, 64, 128, 256 };
    var images = new List<byte[]>();
    foreach (int size in sizes) {
      using (var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb)) {
        using (Graphics g = Graphics.FromImage(bitmap)) {
          g.Clear(Color.Transparent);
          // Sizes below 48 are drawn plain, without the shadow.
          Logo(g, new RectangleF(0f, 0f, size, size), size < 48);
        }
        // Mask rows are one bit per pixel padded to 4 bytes: 16 pixels give (16 + 31) / 32 * 4 = 4
        // bytes, 256 give 32.
        int maskRow = (size + 31) / 32 * 4;
        var data = new MemoryStream();
        var writer = new BinaryWriter(data);
        // A 40-byte bitmap info header; the height is doubled because the mask rows follow the
        // colour rows.
        writer.Write(40);
        writer.Write(size);
        writer.Write(size * 2);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(0);
        // Image byte count: for 16 pixels, 16 * 16 * 4 + 4 * 16 = 1088.
        writer.Write(size * size * 4 + maskRow * size);
        // The last four header fields, resolution and colour counts, stay zero.
        writer.Write(new byte[16]);
        // Rows run bottom-up, each pixel as blue, green, red, alpha.
        for (int y = size - 1; y >= 0; y--) {
          for (int x = 0; x < size; x++) {
            Color c = bitmap.GetPixel(x, y);
            writer.Write(new[] { c.B, c.G, c.R, c.A });
          }
        }
        writer.Write(new byte[maskRow * size]);
        images.Add(data.ToArray());
      }
    }
    using (var writer = new BinaryWriter(File.Create(path))) {
      writer.Write((short)0);
      writer.Write((short)1);
      writer.Write((short)sizes.Length);
      // Image data starts after the 6-byte header and one 16-byte entry per image: 6 + 16 * 7 =
      // 118.
      int offset = 6 + 16 * sizes.Length;
      for (int i = 0; i < sizes.Length; i++) {
        // Width and height take one byte each; 256 % 256 writes 0, which the icon format reads as
        // 256.
        writer.Write((byte)(sizes[i] % 256));
        writer.Write((byte)(sizes[i] % 256));
        writer.Write((short)0);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(images[i].Length);
        writer.Write(offset);
        offset += images[i].Length;
      }
      foreach (byte[] image in images)
        writer.Write(image);
    }
  }
}

// A painted flat button: yellow by default, Plain() dark, Red() red.
class ToyBtn : Button {
  private Color face = Theme.Yellow;
  private Color ink = Theme.Bg2;
  private bool hover;

  public ToyBtn() {
    // User painting with double buffering replaces the system look; TabStop off keeps the button
    // out of keyboard tabbing.
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    FlatStyle = FlatStyle.Flat;
    Font = Theme.Fun(11f);
    Cursor = Cursors.Hand;
    TabStop = false;
  }

  /// <summary>
  /// Plain and Red return the button itself so a style can be chained onto new ToyBtn().
  /// </summary>
  public ToyBtn Plain() {
    face = Theme.Card;
    ink = Theme.Ink;
    Invalidate();
    return this;
  }

  public ToyBtn Red() {
    face = Theme.Red;
    ink = Color.White;
    Invalidate();
    return this;
  }

  protected override void OnMouseEnter(EventArgs e) {
    hover = true;
    Invalidate();
    base.OnMouseEnter(e);
  }

  protected override void OnMouseLeave(EventArgs e) {
    hover = false;
    Invalidate();
    base.OnMouseLeave(e);
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    // The fill stops one pixel short at right and bottom, so clearing to the parent's colour first
    // keeps that strip matching the surroundings.
    g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    // Disabled wins over hover; hover lightens the face by a quarter.
    Color fill = !Enabled ? Theme.Line : hover ? ControlPaint.Light(face, 0.25f) : face;
    var box = new Rectangle(0, 0, Width - 1, Height - 1);
    using (var brush = new SolidBrush(fill))
      g.FillRectangle(brush, box);
    // The inner border turns light only when focused and focus cues are shown.
    using (var pen = new Pen(Focused && ShowFocusCues ? Theme.Ink : Theme.Bg2, 2f))
      g.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
    using (var brush = new SolidBrush(ink))
    using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
      g.DrawString(Text, Font, brush, box, format);
    }
  }
}

// The dark context menus; a checked item (the current language) shows in yellow.
class ToyMenuRenderer : ToolStripProfessionalRenderer {
  protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
    using (var brush = new SolidBrush(Theme.Card))
      e.Graphics.FillRectangle(brush, e.AffectedBounds);
  }

  protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
    using (var pen = new Pen(Theme.Line))
      e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
  }

  protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
    // Only an enabled item under the pointer gets the highlight.
    using (var brush = new SolidBrush(e.Item.Selected && e.Item.Enabled ? Theme.Line : Theme.Card))
      e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
  }

  protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
    var item = e.Item as ToolStripMenuItem;
    // Disabled items are dim whether checked or not; among enabled ones only checked menu items
    // turn yellow.
    e.TextColor = !e.Item.Enabled ? Theme.Dim : item != null && item.Checked ? Theme.Yellow : Theme.Ink;
    base.OnRenderItemText(e);
  }
}

// A section title over the tiles, drawn as it is written (a Label would take "&" as a mnemonic).
class SectionLabel : Control {
  public SectionLabel() {
    // SupportsTransparentBackColor lets BackColor be transparent so the parent's backdrop shows
    // behind the title.
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
      ControlStyles.SupportsTransparentBackColor, true);
    BackColor = Color.Transparent;
    Font = Theme.Fun(17f);
  }

  protected override void OnTextChanged(EventArgs e) {
    // A new text must repaint, as painting here reads Text directly.
    Invalidate();
    base.OnTextChanged(e);
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    // Text sits 10 pixels below the top, and the rule 4 pixels above the bottom, so the control
    // needs height for both.
    using (var ink = new SolidBrush(Theme.Yellow))
      g.DrawString(Text, Font, ink, 0f, 10f);
    using (var line = new Pen(Theme.Line, 2f))
      g.DrawLine(line, 0, Height - 4, Width, Height - 4);
  }
}
