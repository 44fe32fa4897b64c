/*
 * Shows one panel window: on a splash it draws an inverted-grey logo, otherwise the loaded panel
 * document drawn from the viewer's live data, or the viewer's status text when no document is
 * loaded. The constructor places the window on a screen chosen from the frame spec. It restores
 * saved bounds from a file keyed by a hash, saves them again after each resize, and builds the
 * right-click menu whose actions call back into the shared Viewer. Closing the last window ends
 * the viewer unless a rebuild is under way.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal class Display : Form {
  static Bitmap logo;
  internal PanelDocument doc;
  Viewer v;
  int index;
  Rectangle before;
  bool full;
  FrameSpec frame;

  /// <summary>
  /// Each colour channel becomes 1 minus a weighted sum of the source red, green and blue, so all
  /// three channels are equal and bright areas turn dark; alpha passes through unchanged.
  /// </summary>
  internal static Bitmap CreateStartupLogo(Image source) {
    Bitmap bitmap = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
    using (Graphics graphics = Graphics.FromImage(bitmap))
    using (ImageAttributes attributes = new ImageAttributes()) {
      attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new[] {
        new[] { -.226F, -.226F, -.226F, 0, 0 },
        new[] { -.754F, -.754F, -.754F, 0, 0 },
        new[] { -.076F, -.076F, -.076F, 0, 0 },
        new[] { 0F, 0F, 0F, 1F, 0F },
        new[] { 1F, 1F, 1F, 0F, 1F }
      }));

      graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
    }
    return bitmap;
  }

  public Display(Viewer viewer, int i, FrameSpec spec, string file) {
    GuideBox.SetIcon(this, 5);
    if (logo == null)
      using (Stream stream = typeof(Display).Assembly.GetManifestResourceStream("PanelView.Logo"))
      if (stream != null)
      using (Image image = Image.FromStream(stream))
        logo = CreateStartupLogo(image);

    v = viewer;
    index = i;
    frame = spec;
    Text = "PanelView" + (spec == null ? "" : "\u3000" + (i + 1));
    BackColor = Color.Black;
    DoubleBuffered = ResizeRedraw = true;
    ClientSize = new Size(780, 400);
    StartPosition = FormStartPosition.CenterScreen;
    if (file != null) {
      doc = new PanelDocument(file);
      doc.Viewport = spec.Box;
      Screen[] all = Screen.AllScreens;
      // If no screen matches the spec's name, windows cycle through the screens; for example, with
      // two screens, index 0 falls back to the second one.
      Screen target = all.FirstOrDefault(x => x.DeviceName == spec.ScreenName) ?? all[(i + 1) % all.Length];
      var b = target.WorkingArea;
      StartPosition = FormStartPosition.Manual;
      int w = Math.Min(b.Width * 3 / 4, 960);
      // The width is capped at 960, and the height follows the box's aspect ratio but is kept
      // between 120 and three quarters of the working height; for example, a 1920-wide area and an
      // 800x400 box give 960x480.
      int h = Math.Min(b.Height * 3 / 4, Math.Max(120, (int)((double)w * spec.Box.Height / spec.Box.Width)));
      // Multiplication binds before %, so each window is shifted by (i*32)%120; for example, index
      // 4 gets 128%120 = 8.
      Bounds = new Rectangle(b.X + (b.Width - w) / 2 + i * 32 % 120, b.Y + (b.Height - h) / 2 + i * 32 % 120, w, h);
      string path = PathFor();
      var r = spec.Window;
      if (File.Exists(path)) {
        // A damaged position file is ignored, and the spec's own Window rectangle stays in use.
        try { r = FrameSpec.Parse(File.ReadAllText(path)).Window; }
        catch (Exception) { }
      }
      // Saved bounds are used only if they are at least 100x60 and their top-left corner lies in
      // some screen's working area, which keeps windows from reopening off-screen.
      if (r.Width > 99 && r.Height > 59 && all.Any(x => x.WorkingArea.Contains(r.Location))) Bounds = r;
    }
    var menu = ContextMenuStrip = new ContextMenuStrip();
    var restore = Add("元のサイズに戻す", () => Max(false));
    menu.Opening += (s, a) => restore.Visible = full;
    Add("PanelMakerで編集", () => v.Edit(index));
    Add("メーターパネルを開く…", () => v.Choose(false));
    var register = Add("この車両にメーターパネルを登録…", () => v.Choose(true));
    menu.Opening += (s, a) => register.Enabled = v.car != null;
    // Turning follow on clears both the manual choice and the current car before reloading.
    Add("車両に合わせて自動切り替え", () => { v.follow = !v.follow; if (v.follow) { v.manual = null; v.car = null; } v.Reload(); }).Checked = v.follow;
    var top = Add("常に手前に表示", () => TopMost = !TopMost);
    menu.Opening += (s, a) => top.Checked = TopMost;
    Add("再読み込み", v.Reload).ShortcutKeys = Keys.F5;
    menu.Items.Add(new ToolStripSeparator());
    Add("BVE Naviを開く", () => Process.Start(Path.Combine(GuideBox.Home, "BVE Navi.exe")));
    Add("PanelView の接続設定", () => Connection.Prompt(this, 0, false));
    Add("使い方", () => GuideBox.Open(Handle, 5, true));
    Add("PanelViewについて", () => MessageBox.Show("PanelView\u30001.0.0-rc.2\n© Anrium株式会社／telnevex", "PanelView"));
    Add("この画面を閉じる", Close);
    Add("PanelViewを終了", v.End);
    ResizeEnd += (s, a) => {
      // Only the normal, non-full-screen size is saved, so the borderless full-screen bounds never
      // overwrite the stored position.
      if (!full && frame != null && WindowState == FormWindowState.Normal) try {
        Directory.CreateDirectory(GuideBox.Root);
        frame.Window = Bounds;
        FrameSpec.Write(PathFor(), frame.Row());
      } catch (IOException) { }
    };
    FormClosed += (s, a) => {
      // While the viewer is rebuilding, a closing window stays in the list and does not end the
      // viewer.
      if (v.rebuilding) return;
      v.windows.Remove(this);
      if (v.windows.Count == 0) v.End();
    };
  }

  string PathFor() {
    // The hash gives each combination of vehicle (or manual choice), window index and screen its
    // own file; frame must be non-null here.
    using (var sha = System.Security.Cryptography.SHA256.Create()) return Path.Combine(GuideBox.Root, BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes((v.car ?? v.manual) + "|" + index + "|" + frame.ScreenName))) + ".position");
  }

  protected override void Dispose(bool disposing) {
    if (disposing && doc != null) {
      doc.Dispose();
      doc = null;
    }
    base.Dispose(disposing);
  }

  ToolStripMenuItem Add(string label, Action a) {
    var item = new ToolStripMenuItem(label);
    // Any exception from a menu action is shown in a message box instead of propagating.
    item.Click += (s, e) => {
      try { a(); } catch (Exception ex) { MessageBox.Show(ex.Message + "\nファイルを確認してもう一度お試しください。", "PanelView"); }
    };
    ContextMenuStrip.Items.Add(item);
    return item;
  }

  void Max(bool yes) {
    // The bounds are captured only when entering full screen, so restoring returns to the size
    // used before it.
    if (full == yes) return;
    full = yes;
    if (yes) {
      before = Bounds;
      var s = Screen.FromControl(this).Bounds;
      FormBorderStyle = FormBorderStyle.None;
      Bounds = s;
    } else {
      FormBorderStyle = FormBorderStyle.Sizable;
      Bounds = before;
    }
  }

  protected override void WndProc(ref Message m) {
    // When the message matches, Max(true) replaces the default handling, and base processing is
    // skipped.
    if (m.Msg == 0x112 && ((int)m.WParam & 0xFFF0) == 0xF030) { Max(true); return; }
    base.WndProc(ref m);
  }

  protected override bool ProcessCmdKey(ref Message msg, Keys k) {
    if (full && k == Keys.Escape) { Max(false); return true; }
    return base.ProcessCmdKey(ref msg, k);
  }

  protected override void OnPaint(PaintEventArgs e) {
    if (v.Splash && logo != null) {
      // The logo keeps its aspect ratio at two thirds of the client width, capped at 512; for
      // example, a client 780 wide gives 520, which is capped to 512.
      int w = Math.Min(512, ClientSize.Width * 2 / 3), h = w * logo.Height / logo.Width;
      e.Graphics.DrawImage(logo, (ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
      return;
    }
    if (doc != null) doc.Draw(e.Graphics, ClientSize, v.data, v.light, true);
    else using (var font = new Font("Yu Gothic UI", 14)) TextRenderer.DrawText(e.Graphics, v.Status, font, ClientRectangle, Color.White, TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
  }
}
