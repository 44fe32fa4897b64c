/*
 * The editing surface of Maker. It draws the vehicle's panel document scaled to fit Area, the
 * boxes of the other frames dotted while Guides is on, and the active frame with white handles at
 * its corners. Dragging inside the frame moves it, dragging a handle sizes it from the opposite
 * corner (height following Ratio when that is above 0), and the arrow keys move it by one pixel,
 * ten with Shift. Every change goes through SetBox, which keeps the box within Area and calls
 * Changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class CanvasBox : Control {
    internal PanelDocument Doc;
    internal RectangleF Area { get; set; }
    internal FrameSpec Active;
    internal IEnumerable<Rectangle> Others = new Rectangle[0];
    internal bool Guides = true;
    internal double Ratio;
    internal Action Changed;
    /// <summary>
    /// Corner being dragged, clockwise from the top left, 4 while moving, -1 when idle.
    /// </summary>
    int handle = -1;
    Point grab;
    Rectangle start;

    public CanvasBox() {
        DoubleBuffered = ResizeRedraw = true;
        BackColor = Color.FromArgb(48, 48, 48);
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
    }

    float Zoom { get { return Area.Width <= 0 || Area.Height <= 0 ? 0 : Math.Min(ClientSize.Width / Area.Width, ClientSize.Height / Area.Height); } }

    /// <summary>
    /// Same placement as PanelDocument.Draw with fit: the area is scaled and centred.
    /// </summary>
    RectangleF ToScreen(Rectangle r) {
        float s = Zoom;
        return new RectangleF((ClientSize.Width - Area.Width * s) / 2 + (r.X - Area.X) * s, (ClientSize.Height - Area.Height * s) / 2 + (r.Y - Area.Y) * s, r.Width * s, r.Height * s);
    }

    static PointF[] Corners(RectangleF r) {
        return new[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) };
    }

    internal void SetBox(Rectangle r) {
        if (Active == null) return;
        Active.Box = Fit(r);
        Invalidate();
        if (Changed != null) Changed();
    }

    /// <summary>
    /// Shrinks the box to the whole pixels of Area and then moves it inside. With a ratio the
    /// height follows the width: a 1000×500 area at 16:9 turns a 1200-wide box into 888×500.
    /// </summary>
    internal Rectangle Fit(Rectangle r) {
        int left = (int)Math.Ceiling(Area.Left), top = (int)Math.Ceiling(Area.Top), right = (int)Math.Floor(Area.Right), bottom = (int)Math.Floor(Area.Bottom);
        int w = Math.Max(1, Math.Min(r.Width, right - left)), h = Math.Max(1, Math.Min(r.Height, bottom - top));
        if (Ratio > 0) {
            w = Math.Max(1, Math.Min(w, (int)((bottom - top) * Ratio)));
            h = Math.Max(1, Math.Min(bottom - top, (int)Math.Round(w / Ratio)));
        }
        return new Rectangle(Math.Max(left, Math.Min(r.X, right - w)), Math.Max(top, Math.Min(r.Y, bottom - h)), w, h);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        Focus();
        if (Active == null || Zoom <= 0 || e.Button != MouseButtons.Left) return;
        RectangleF box = ToScreen(Active.Box);
        PointF[] corners = Corners(box);
        handle = Array.FindIndex(corners, c => Math.Abs(c.X - e.X) <= 6 && Math.Abs(c.Y - e.Y) <= 6);
        if (handle < 0 && box.Contains(e.Location)) handle = 4;
        grab = e.Location;
        start = Active.Box;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (handle < 0 || Active == null) return;
        float s = Zoom;
        if (handle == 4) {
            SetBox(new Rectangle(start.X + (int)Math.Round((e.X - grab.X) / s), start.Y + (int)Math.Round((e.Y - grab.Y) / s), start.Width, start.Height));
            return;
        }
        // The opposite corner stays where it was; corners 0 and 3 lie left of it, 0 and 1 above.
        PointF anchor = Corners(start)[(handle + 2) % 4];
        bool leftSide = handle == 0 || handle == 3, upper = handle < 2;
        double w = Math.Max(1, start.Width + (leftSide ? -1 : 1) * (e.X - grab.X) / s);
        double h = Ratio > 0 ? w / Ratio : Math.Max(1, start.Height + (upper ? -1 : 1) * (e.Y - grab.Y) / s);
        int width = (int)Math.Round(w), height = Math.Max(1, (int)Math.Round(h));
        SetBox(new Rectangle(leftSide ? (int)anchor.X - width : (int)anchor.X, upper ? (int)anchor.Y - height : (int)anchor.Y, width, height));
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        handle = -1;
    }

    protected override bool IsInputKey(Keys keyData) {
        Keys key = keyData & Keys.KeyCode;
        return key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (Active == null) return;
        int step = e.Shift ? 10 : 1;
        int dx = e.KeyCode == Keys.Left ? -step : e.KeyCode == Keys.Right ? step : 0, dy = e.KeyCode == Keys.Up ? -step : e.KeyCode == Keys.Down ? step : 0;
        if (dx == 0 && dy == 0) return;
        Rectangle r = Active.Box;
        r.Offset(dx, dy);
        SetBox(r);
        e.Handled = true;
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (Zoom <= 0) return;
        if (Doc != null) {
            Doc.Viewport = Area;
            Doc.Draw(e.Graphics, ClientSize, null, 1, true);
        }
        e.Graphics.SmoothingMode = SmoothingMode.None;
        if (Guides)
            using (var dotted = new Pen(Color.White) { DashStyle = DashStyle.Dot })
                foreach (Rectangle other in Others) { RectangleF r = ToScreen(other); e.Graphics.DrawRectangle(dotted, r.X, r.Y, r.Width, r.Height); }
        if (Active == null) return;
        RectangleF box = ToScreen(Active.Box);
        using (var frame = new Pen(GuideBox.Teal, 2)) e.Graphics.DrawRectangle(frame, box.X, box.Y, box.Width, box.Height);
        foreach (PointF c in Corners(box)) {
            e.Graphics.FillRectangle(Brushes.White, c.X - 4, c.Y - 4, 8, 8);
            e.Graphics.DrawRectangle(Pens.Black, c.X - 4, c.Y - 4, 8, 8);
        }
    }
}
