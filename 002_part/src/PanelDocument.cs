/*
 * Loads a cab panel definition, turns its bracketed sections into key/value items with loaded and
 * colour-keyed images, and paints them scaled into a target size from arrays of live values. The
 * constructor parses the file, takes the panel bounds and background images from the [This]
 * section, configures lamp, needle, number and gauge sections, and sorts them by layer. Needle
 * angles move only through UpdateNeedles, which advances a damped spring model; once a needle has
 * an angle, Draw paints that stored angle, so UpdateNeedles must run before Draw for needles to
 * move. Background rasters, overlays and loaded images belong to the instance and are released by
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class PanelDocument : IDisposable {
    private const double Radians = Math.PI / 180.0;
    private readonly string folder;
    private readonly List<Item> items = new List<Item>();
    private readonly RectangleF area;
    private readonly Item background;
    /// <summary>
    /// Wrap mode TileFlipXY makes bilinear sampling at an image's border mirror edge pixels instead
    /// of blending them with transparent space beyond the image.
    /// </summary>
    private readonly ImageAttributes imageEdges = CreateImageEdges();
    /// <summary>
    /// Day and night backgrounds already rastered at device size; blendedCache holds their mix for
    /// blendLevel, and -1 means no mix has been rendered yet.
    /// </summary>
    private Bitmap dayCache;
    private Bitmap nightCache;
    private Bitmap blendedCache;
    private int blendLevel = -1;
    /// <summary>
    /// Each path plus transparent-colour pair is loaded once and shared by every item that uses it;
    /// Dispose frees these bitmaps.
    /// </summary>
    private readonly Dictionary<string, Bitmap> images = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Size, viewport and scale that the background rasters were made for; a change in any of them
    /// forces a re-raster.
    /// </summary>
    private RectangleF cachedArea;
    private float cachedScale;
    private Size cachedSize;
    /// <summary>
    /// Geometry the lamp overlays were rendered for; Draw discards overlays when it changes.
    /// </summary>
    private Size overlaySize;
    private RectangleF overlayArea;
    private float overlayScale;

    internal RectangleF Area { get { return area; } }
    /// <summary>
    /// Panel-coordinate region that Draw fits into the target size; it starts equal to Area.
    /// </summary>
    internal RectangleF Viewport { get; set; }

    /// <summary>
    /// Reads only the bounds, without loading images, and throws InvalidDataException when there is
    /// no [This] section.
    /// </summary>
    internal static RectangleF ReadArea(string path) {
        return ReadArea(Parse(path).FirstOrDefault(item => item.Kind == "this"));
    }

    /// <summary>
    /// Left and top default to 0, and right and bottom default to resolution (1024 if absent), so
    /// resolution = 800 alone gives 0,0 to 800,800; an empty or inverted box throws.
    /// </summary>
    private static RectangleF ReadArea(Item background) {
        if (background == null) throw new InvalidDataException("[This] がありません。");
        int left = (int)background.Num("left", 0);
        int top = (int)background.Num("top", 0);
        float resolution = (float)background.Num("resolution", 1024);
        float right = (float)background.Num("right", resolution);
        float bottom = (float)background.Num("bottom", resolution);
        if (right <= left || bottom <= top) throw new InvalidDataException("[This] の上下左右の座標を確認してください。");
        return RectangleF.FromLTRB(left, top, right, bottom);
    }

    public PanelDocument(string path) {
        folder = Path.GetDirectoryName(Path.GetFullPath(path));
        // On any failure, images loaded so far are disposed before the exception is rethrown.
        try {
            var sections = Parse(path);
            background = sections.FirstOrDefault(item => item.Kind == "this");
            area = ReadArea(background);
            Viewport = area;
            background.Day = LoadImage(background, background, "daytimeimage");
            background.Night = LoadImage(background, background, "nighttimeimage");
            foreach (var item in sections) {
                // The background stays in the list with Layer 0, so the layer sort decides when it
                // is painted relative to other items.
                if (item == background) { items.Add(item); continue; }
                // Sections of any other kind are dropped.
                if (item.Kind != "pilotlamp" && item.Kind != "needle" && item.Kind != "digitalnumber" && item.Kind != "digitalgauge") continue;
                item.Layer = item.Num("layer", 0);
                item.Day = LoadImage(item, background, "daytimeimage");
                item.Night = LoadImage(item, background, "nighttimeimage");
                item.Pos = item.Point("location", PointF.Empty);
                // Origin defaults to the image centre, and radius defaults to Origin.Y, so a
                // needle draws at 1:1 unless a radius is given.
                item.Origin = item.Point("origin", item.Day == null ? PointF.Empty : new PointF(item.Day.Width / 2f, item.Day.Height / 2f));
                item.Radius = item.Num("radius", item.Day == null ? 0 : item.Origin.Y);
                item.Start = item.Num("initialangle", -120);
                item.End = item.Num("lastangle", 120);
                item.Low = item.Num("minimum", 0);
                item.High = item.Num("maximum", 1000);
                // Frequency and damping are clamped; a frequency of 0 makes UpdateNeedles snap the
                // needle straight to its target.
                item.Frequency = Math.Max(0, Math.Min(94.24778, item.Num("naturalfreq", 1)));
                item.Damping = Math.Max(0, Math.Min(100, item.Num("dampingratio", 1)));
                item.Interval = (int)item.Num("interval", 0);
                item.Step = (int)item.Num("step", 0);
                string stopValue = item.Read("stoppin", "");
                item.Stop = stopValue == "1" || stopValue.Equals("true", StringComparison.OrdinalIgnoreCase);
                item.Tint = ParseColor(item.Read("color", "#FFFFFF"), Color.White);
                // A subject such as "ats12" splits into "ats" (looked up in PanelLink.Subjects, -1
                // if absent) and index 12; with no digits the index stays 0, and a non-matching
                // subject leaves Source at -1.
                var subject = Regex.Match(item.Read("subject", "true").ToLowerInvariant(), "^([^0-9]+)([0-9]*)$");
                if (subject.Success) {
                    item.Source = Array.IndexOf(PanelLink.Subjects, subject.Groups[1].Value);
                    int.TryParse(subject.Groups[2].Value, out item.Index);
                }
                // Source 0 always reads as 1, so these lamps are always lit; lamps of at least
                // 2097152 pixels (e.g. 2048×1024) are rendered once into a device-size overlay
                // rather than drawn every frame.
                item.CacheOverlay = item.Kind == "pilotlamp" && item.Source == 0 && item.Day != null && (long)item.Day.Width * item.Day.Height >= 2097152;
                items.Add(item);
            }
            // Ascending order, so lower layers paint first and higher layers cover them; the sort is
            // stable, so items on one layer keep their file order.
            var sorted = items.OrderBy(item => item.Layer).ToList();
            items.Clear();
            items.AddRange(sorted);
        } catch {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Union of Area, the background image box and each item's image box placed at its Pos; a
    /// digital number counts one Interval-tall cell, not its whole strip.
    /// </summary>
    internal RectangleF EditorArea() {
        var editable = area;
        if (background.Day != null) editable = RectangleF.Union(area, new RectangleF(0, 0, background.Day.Width, background.Day.Height));
        foreach (var item in items) {
            var image = item.Day ?? item.Night;
            if (image != null) {
                float height = item.Kind == "digitalnumber" && item.Interval > 0 ? item.Interval : image.Height;
                editable = RectangleF.Union(editable, new RectangleF(item.Pos, new SizeF(image.Width, height)));
            }
        }
        return editable;
    }

    /// <summary>
    /// A ';' cuts the rest of a line, and so does a '#', except the '#' that starts a colour value
    /// after color or transparentcolor: "color = #FF0000 # red" keeps "#FF0000". Keys are
    /// lowercased, values are trimmed and lose surrounding quotes, a repeated key overwrites the
    /// earlier one, and lines before the first section are ignored.
    /// </summary>
    private static List<Item> Parse(string path) {
        Encoding encoding;
        string[] lines = Regex.Split(PanelText.Read(path, out encoding), "\\r\\n|\\n|\\r");
        var sections = new List<Item>();
        Item current = null;
        foreach (string rawLine in lines) {
            string raw = rawLine.Split(';')[0];
            Match transparent = Regex.Match(raw, @"^\s*(?:color|transparentcolor)\s*=\s*#[0-9a-f]{6}(?=\s|#|$)", RegexOptions.IgnoreCase);
            int commentAt = raw.IndexOf('#', transparent.Success ? transparent.Length : 0);
            if (commentAt >= 0) raw = raw.Substring(0, commentAt);
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) {
                current = new Item { Kind = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant() };
                sections.Add(current);
            }
            int separator = line.IndexOf('=');
            if (current != null && separator > 0)
                current[line.Substring(0, separator).Trim().ToLowerInvariant()] = line.Substring(separator + 1).Trim().Trim('"');
        }
        return sections;
    }

    /// <summary>
    /// Only the low 24 bits are used and alpha is forced to 255, so "#00FF00" gives opaque green;
    /// text that is not hex returns the fallback.
    /// </summary>
    private static Color ParseColor(string value, Color fallback) {
        int argb;
        if (!int.TryParse(value.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb)) return fallback;
        return Color.FromArgb(255, (argb >> 16) & 255, (argb >> 8) & 255, argb & 255);
    }

    /// <summary>
    /// The name is relative to the panel folder with '/' as separator; a missing file with no
    /// extension is retried as ".bmp". The transparent colour comes from the item, then the
    /// background section, then #0000FF.
    /// </summary>
    private Bitmap LoadImage(Item item, Item defaults, string imageProperty) {
        string name = item.Read(imageProperty);
        if (name.Length == 0) return null;
        string path = Path.Combine(folder, name.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(path) && Path.GetExtension(path).Length == 0) path += ".bmp";
        Color key = ParseColor(item.Read("transparentcolor", defaults.Read("transparentcolor", "#0000FF")), Color.Blue);
        string cacheKey = path + "|" + key.ToArgb();
        Bitmap image;
        if (images.TryGetValue(cacheKey, out image)) return image;
        // The clone is converted to 32-bit ARGB so MakeTransparent can clear the key colour, and
        // disposing the source releases the file.
        using (Bitmap source = new Bitmap(path)) {
            image = source.Clone(new Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format32bppArgb);
        }
        image.MakeTransparent(key);
        images.Add(cacheKey, image);
        return image;
    }

    /// <summary>
    /// Source 0 is a constant 1; null values, an unknown source, a source with no array yet or an
    /// index past the array give 0, and NaN or infinity also become 0.
    /// </summary>
    private static double Value(Item item, double[][] values) {
        if (item.Source == 0) return 1;
        if (values == null || item.Source < 0 || values[item.Source] == null || item.Index >= values[item.Source].Length) return 0;
        double value = values[item.Source][item.Index];
        return double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
    }

    /// <summary>
    /// Linear map with Low at Start and High at End, extrapolating beyond them: Start -120, End
    /// 120, Low 0, High 1000 and value 250 give -60. Equal Low and High return Start to avoid
    /// dividing by zero.
    /// </summary>
    private static double AngleFor(Item item, double value) {
        return item.High == item.Low ? item.Start : item.Start + (item.End - item.Start) * (value - item.Low) / (item.High - item.Low);
    }

    /// <summary>
    /// Lists each distinct ats index used by needles (or by every item when includeDisplays is set)
    /// in ascending order with its current value, or an out-of-range marker; it returns a message
    /// instead when nothing refers to ats or no ats data has arrived.
    /// </summary>
    internal string AtsNeedleStatus(double[][] values, bool includeDisplays = false) {
        int ats = Array.IndexOf(PanelLink.Subjects, "ats");
        int[] indexes = items.Where(item => (includeDisplays || item.Kind == "needle") && item.Source == ats)
            .Select(item => item.Index).Distinct().OrderBy(index => index).ToArray();
        if (indexes.Length == 0) return includeDisplays ? "このパネルにATS番号を参照する計器はありません。" : "このパネルにATS番号を参照する針はありません。";
        if (values == null || values[ats] == null || values[ats].Length == 0)
            return "ATSデータを受信していません。同梱のBVEでシナリオを開いてください。";
        return string.Join(Environment.NewLine, indexes.Select(index => "ats" + index + " = " +
            (index < values[ats].Length ? values[ats][index].ToString(CultureInfo.InvariantCulture) : "範囲外")));
    }

    /// <summary>
    /// Tells whether non-needle items need repainting: a lamp counts only when it switches on or
    /// off, a number only when its integer part changes, and a gauge on any change. Needles are
    /// left to UpdateNeedles.
    /// </summary>
    internal bool DisplayValuesChanged(double[][] previous, double[][] current) {
        if (ReferenceEquals(previous, current)) return false;
        foreach (var item in items) {
            if (item == background || item.Kind == "needle") continue;
            double a = Value(item, previous), b = Value(item, current);
            if (item.Kind == "pilotlamp" && (a != 0) == (b != 0)) continue;
            if (item.Kind == "digitalnumber" && (int)a == (int)b) continue;
            if (a != b) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true when any needle angle, or its readiness, changed.
    /// </summary>
    internal bool UpdateNeedles(double[][] values, double elapsed) {
        bool changed = false;
        foreach (var item in items) {
            if (item.Kind != "needle") continue;
            double old = item.Angle;
            bool oldReady = item.AngleReady;
            double target = AngleFor(item, Value(item, values));
            // A full-circle dial, such as Start 0 and End 360, wraps around instead of stopping at
            // its ends.
            bool wrap = item.Start != item.End && (item.End - item.Start) % 360 == 0;
            double lower = Math.Min(item.Start, item.End), upper = Math.Max(item.Start, item.End);
            // Snaps without motion on first use, when there are no values, or when frequency is 0;
            // AngleReady becomes true only once values exist, so later calls animate from this
            // angle.
            if (!item.AngleReady || values == null || item.Frequency <= 0) {
                item.Angle = item.Stop && !wrap ? Math.Max(lower, Math.Min(upper, target)) : target;
                item.Velocity = 0;
                item.AngleReady = values != null;
                changed |= old != item.Angle || oldReady != item.AngleReady;
                continue;
            }

            // Moves the target to the nearest equivalent angle: angle 350 and target 10 give a
            // remainder of 20, so the target becomes 370 and the needle takes the short way.
            if (wrap) target = item.Angle + Math.IEEERemainder(target - item.Angle, 360);
            // Settles within a millionth to avoid endless tiny steps.
            if (Math.Abs(item.Angle - target) < 0.000001 && Math.Abs(item.Velocity) < 0.000001) {
                item.Angle = target;
                item.Velocity = 0;
            } else {
                StepNeedle(item, target, elapsed);
            }
            // The stop clamp comes after the motion step, and the velocity is cleared so the
            // needle rests at the stop instead of pushing past it.
            if (item.Stop && !wrap && (item.Angle < lower || item.Angle > upper)) {
                item.Angle = Math.Max(lower, Math.Min(upper, item.Angle));
                item.Velocity = 0;
            }
            changed |= old != item.Angle;
        }
        return changed;
    }

    /// <summary>
    /// Advances x'' + 2ζωx' + ω²x = 0 in closed form over elapsed time, with x = angle − target, so
    /// a long gap between frames cannot make the motion unstable. Under-damped, over-damped and
    /// critical cases are separated with a 1e-6 tolerance on ζ.
    /// </summary>
    private static void StepNeedle(Item item, double target, double elapsed) {
        double frequency = item.Frequency;
        double displacement = item.Angle - target;
        double velocity = item.Velocity;
        double zeta = item.Damping;
        double attenuation = zeta * frequency;
        // Oscillates at ω√(1−ζ²) inside an envelope that decays at ζω.
        if (zeta < 1 - 0.000001) {
            double damped = frequency * Math.Sqrt(1 - zeta * zeta);
            double amplitude = (velocity + attenuation * displacement) / damped;
            double cos = Math.Cos(damped * elapsed), sin = Math.Sin(damped * elapsed);
            double scale = Math.Exp(-attenuation * elapsed);
            item.Angle = target + scale * (displacement * cos + amplitude * sin);
            item.Velocity = scale * (velocity * cos - (attenuation * amplitude + damped * displacement) * sin);
        } else if (zeta > 1 + 0.000001) {
            // The two decay rates are −ω(ζ±√(ζ²−1)), and their product is ω²; writing the slow one
            // as −ω/root avoids subtracting nearly equal numbers.
            double root = zeta + Math.Sqrt(zeta - 1) * Math.Sqrt(zeta + 1);
            double slow = -frequency / root, fast = -frequency * root;
            // The weights meet the start state: first + second = displacement and slow·first +
            // fast·second = velocity.
            double second = (velocity - slow * displacement) / (fast - slow);
            double first = displacement - second;
            double slowTerm = first * Math.Exp(slow * elapsed), fastTerm = second * Math.Exp(fast * elapsed);
            item.Angle = target + slowTerm + fastTerm;
            item.Velocity = slow * slowTerm + fast * fastTerm;
        } else {
            // Critical damping: x = (x0 + (v0 + ωx0)t)e^(−ωt).
            double scale = Math.Exp(-frequency * elapsed);
            double impulse = velocity + frequency * displacement;
            item.Angle = target + scale * (displacement + impulse * elapsed);
            item.Velocity = scale * (velocity - frequency * impulse * elapsed);
        }
    }

    /// <summary>
    /// With fit, the viewport keeps its aspect ratio and is centred: a 1024×1024 viewport in
    /// 1920×1080 gets scale min(1.875, 1.0547) = 1.0547. Brightness 1 is full day and 0 full night.
    /// </summary>
    internal void Draw(Graphics g, Size size, double[][] values, double brightness, bool fit = true) {
        RectangleF drawing = Viewport;
        if (size.Width <= 0 || size.Height <= 0) return;
        float scale = fit ? Math.Min(size.Width / drawing.Width, size.Height / drawing.Height) : 1f;
        // A viewport with a negative or zero size gives no usable scale.
        if (scale <= 0) return;
        if (overlaySize != size || overlayArea != drawing || overlayScale != scale) {
            DisposeOverlays();
            overlaySize = size;
            overlayArea = drawing;
            overlayScale = scale;
        }
        GraphicsState state = g.Save();
        ApplyPanelTransform(g, size, drawing, scale);
        foreach (var item in items) {
            // The background and overlays are already at device pixels, so they are drawn with the
            // caller's transform restored and the panel transform is reapplied afterwards; drawing
            // them inside the panel transform would transform them twice.
            if (item == background) {
                g.Restore(state);
                DrawBackground(g, size, drawing, scale, brightness);
                state = g.Save();
                ApplyPanelTransform(g, size, drawing, scale);
                continue;
            }
            if (item.CacheOverlay) {
                g.Restore(state);
                DrawOverlay(g, item, size, drawing, scale, brightness);
                state = g.Save();
                ApplyPanelTransform(g, size, drawing, scale);
                continue;
            }
            DrawItem(g, item, values, brightness);
        }
        g.Restore(state);
    }

    /// <summary>
    /// A lamp with no night image stays at full brightness. The overlay is re-rendered only when it
    /// is missing or the brightness has changed, and null values still light it because its Source
    /// is 0.
    /// </summary>
    private void DrawOverlay(Graphics g, Item item, Size size, RectangleF area, float scale, double brightness) {
        if (item.Night == null) brightness = 1;
        if (item.Overlay == null || item.OverlayBrightness != brightness) {
            if (item.Overlay == null)
                item.Overlay = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            using (Graphics overlay = Graphics.FromImage(item.Overlay)) {
                overlay.Clear(Color.Transparent);
                ApplyPanelTransform(overlay, size, area, scale);
                DrawItem(overlay, item, null, brightness);
            }
            item.OverlayBrightness = brightness;
        }
        g.DrawImageUnscaled(item.Overlay, Point.Empty);
    }

    private void DisposeOverlays() {
        foreach (var item in items) {
            if (item.Overlay == null) continue;
            item.Overlay.Dispose();
            item.Overlay = null;
        }
    }

    /// <summary>
    /// GDI+ prepends each transform, so a point is first shifted by the viewport's top-left, then
    /// scaled, then centred. With viewport left 100 and width 300 at scale 2 in a 1000-pixel width,
    /// panel x 100 maps to 0, then 0, then (1000 − 600)/2 = 200. The clip hides anything outside
    /// the viewport.
    /// </summary>
    private static void ApplyPanelTransform(Graphics g, Size size, RectangleF area, float scale) {
        g.TranslateTransform((size.Width - area.Width * scale) / 2f, (size.Height - area.Height * scale) / 2f);
        g.ScaleTransform(scale, scale);
        g.TranslateTransform(-area.Left, -area.Top);
        g.SetClip(area);
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.SmoothingMode = SmoothingMode.AntiAlias;
    }

    /// <summary>
    /// A lamp draws only while its value is nonzero. A digital number picks cell digit × Interval
    /// from a vertical strip: Height 200 and Interval 20 give 10 cells, and 7.9 draws the cell at y
    /// 140. Digits outside the strip draw nothing.
    /// </summary>
    private void DrawItem(Graphics g, Item item, double[][] values, double brightness) {
        double value = Value(item, values);
        if (item.Kind == "pilotlamp") {
            if (value != 0 && item.Day != null) DrawImage(g, item, item.Pos.X, item.Pos.Y, item.Day.Width, item.Day.Height, 0, brightness);
            return;
        }
        if (item.Kind == "digitalnumber") {
            int digit = (int)value;
            if (item.Day != null && item.Interval > 0 && digit >= 0 && digit < item.Day.Height / item.Interval)
                DrawImage(g, item, item.Pos.X, item.Pos.Y, item.Day.Width, item.Interval, digit * item.Interval, brightness);
            return;
        }
        if (item.Stop || item.Kind == "digitalgauge") value = Math.Max(item.Low, Math.Min(item.High, value));
        // Quantises downwards: step 5 turns 37 into 35.
        if (item.Step > 0) value = Math.Floor(value / item.Step) * item.Step;
        double angle = item.Kind == "needle" && item.AngleReady ? item.Angle : AngleFor(item, value);
        if (item.Kind == "needle" && item.Day != null) {
            GraphicsState state = g.Save();
            g.TranslateTransform(item.Pos.X, item.Pos.Y);
            g.RotateTransform((float)angle);
            // Scales the image so the origin-to-tip length Origin.Y becomes Radius.
            float ratio = item.Origin.Y > 0 && item.Radius > 0 ? (float)(item.Radius / item.Origin.Y) : 1f;
            g.ScaleTransform(ratio, ratio);
            DrawImage(g, item, -item.Origin.X, -item.Origin.Y, item.Day.Width, item.Day.Height, 0, brightness);
            g.Restore(state);
        } else if (item.Kind == "digitalgauge" && item.Radius > 0 && Math.Abs(angle - item.Start) > 0.001) {
            using (SolidBrush brush = new SolidBrush(item.Tint)) {
                float radius = (float)item.Radius;
                g.FillPie(brush, item.Pos.X - radius, item.Pos.Y - radius, 2 * radius, 2 * radius, (float)(item.Start - 90), (float)(angle - item.Start));
            }
        }
    }

    /// <summary>
    /// Draws the day raster at brightness ≥ 1 or when there is no night image, and the night raster
    /// at ≤ 0. Between those, the day raster is laid over the night raster with alpha level/255,
    /// and the level is limited to 1–254 so the mix is re-rendered only when that level changes:
    /// brightness 0.5 gives level 128.
    /// </summary>
    private void DrawBackground(Graphics g, Size size, RectangleF area, float scale, double brightness) {
        if (background.Day == null) return;
        if (dayCache == null || cachedSize != size || cachedArea != area || cachedScale != scale) {
            DisposeBackground();
            dayCache = RasterBackground(background.Day, size, area, scale);
            if (background.Night != null) nightCache = RasterBackground(background.Night, size, area, scale);
            cachedSize = size;
            cachedArea = area;
            cachedScale = scale;
        }
        if (nightCache == null || brightness >= 1) {
            g.DrawImageUnscaled(dayCache, Point.Empty);
        } else if (brightness <= 0) {
            g.DrawImageUnscaled(nightCache, Point.Empty);
        } else {
            int level = Math.Max(1, Math.Min(254, (int)Math.Round(brightness * 255)));
            if (blendedCache == null) blendedCache = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            if (blendLevel != level) {
                using (Graphics target = Graphics.FromImage(blendedCache))
                using (ImageAttributes attributes = new ImageAttributes()) {
                    target.Clear(Color.Transparent);
                    target.DrawImageUnscaled(nightCache, Point.Empty);
                    // The day raster is copied at the same size, so no resampling is needed.
                    target.InterpolationMode = InterpolationMode.NearestNeighbor;
                    attributes.SetColorMatrix(new ColorMatrix { Matrix33 = level / 255f });
                    target.DrawImage(dayCache, new Rectangle(Point.Empty, size), 0, 0, size.Width, size.Height,
                        GraphicsUnit.Pixel, attributes);
                }
                blendLevel = level;
            }
            g.DrawImageUnscaled(blendedCache, Point.Empty);
        }
    }

    /// <summary>
    /// Source and destination both use the day image's size, so the night raster lines up pixel for
    /// pixel with the day raster; the transform matches ApplyPanelTransform.
    /// </summary>
    private Bitmap RasterBackground(Bitmap source, Size size, RectangleF area, float scale) {
        var cache = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        using (Graphics target = Graphics.FromImage(cache)) {
            target.TranslateTransform((size.Width - area.Width * scale) / 2f, (size.Height - area.Height * scale) / 2f);
            target.ScaleTransform(scale, scale);
            target.TranslateTransform(-area.Left, -area.Top);
            target.SetClip(area);
            target.InterpolationMode = InterpolationMode.HighQualityBilinear;
            target.PixelOffsetMode = PixelOffsetMode.Half;
            Rectangle rectangle = new Rectangle(0, 0, background.Day.Width, background.Day.Height);
            target.DrawImage(source, rectangle, 0, 0, rectangle.Width, rectangle.Height, GraphicsUnit.Pixel, imageEdges);
        }
        return cache;
    }

    /// <summary>
    /// The fields are nulled and blendLevel reset so the next DrawBackground rebuilds everything.
    /// </summary>
    private void DisposeBackground() {
        if (dayCache != null) dayCache.Dispose();
        if (nightCache != null) nightCache.Dispose();
        if (blendedCache != null) blendedCache.Dispose();
        blendedCache = null;
        blendLevel = -1;
        dayCache = null;
        nightCache = null;
    }

    /// <summary>
    /// Each call returns a new instance that the caller must dispose.
    /// </summary>
    private static ImageAttributes CreateImageEdges() {
        var attributes = new ImageAttributes();
        attributes.SetWrapMode(WrapMode.TileFlipXY);
        return attributes;
    }

    /// <summary>
    /// The three points map the source strip (0, sourceY, width, height) onto the destination's
    /// upper-left, upper-right and lower-left corners. The night image goes down first; the day
    /// image is then drawn over it with alpha equal to brightness and RGB scaled by Tint. Tint
    /// #FF8000, for example, keeps red, halves green and removes blue.
    /// </summary>
    private void DrawImage(Graphics g, Item item, float x, float y, int width, int height, int sourceY, double brightness) {
        var destination = new[] { new PointF(x, y), new PointF(x + width, y), new PointF(x, y + height) };
        var source = new RectangleF(0, sourceY, width, height);
        ImageAttributes outsideEdges = item.Kind == "needle" ? null : imageEdges;
        if (item.Night != null && brightness < 1)
            g.DrawImage(item.Night, destination, source, GraphicsUnit.Pixel, outsideEdges);
        // Fast path: with no night blending and a white tint, the colour matrix would change
        // nothing.
        if ((item.Night == null || brightness >= 1) && item.Tint == Color.White) {
            g.DrawImage(item.Day, destination, source, GraphicsUnit.Pixel, outsideEdges);
            return;
        }
        using (ImageAttributes attributes = item.Kind == "needle" ? new ImageAttributes() : CreateImageEdges()) {
            attributes.SetColorMatrix(new ColorMatrix {
                Matrix00 = item.Tint.R / 255f,
                Matrix11 = item.Tint.G / 255f,
                Matrix22 = item.Tint.B / 255f,
                Matrix33 = item.Night == null ? 1f : (float)brightness
            });
            g.DrawImage(item.Day, destination, source, GraphicsUnit.Pixel, attributes);
        }
    }

    /// <summary>
    /// Item bitmaps all come from the images dictionary, so freeing that dictionary releases every
    /// loaded image; the constructor also calls this on failure.
    /// </summary>
    public void Dispose() {
        DisposeBackground();
        DisposeOverlays();
        imageEdges.Dispose();
        foreach (var image in images.Values) image.Dispose();
        images.Clear();
    }

    /// <summary>
    /// Raw lowercased key/value pairs of one section, plus the settings parsed from them and the
    /// needle's animation state; Source −1 means no known subject.
    /// </summary>
    private sealed class Item : Dictionary<string, string> {
        public string Kind;
        public Bitmap Day, Night;
        public int Index;
        public PointF Pos, Origin;
        public double Low, High, Start, End, Radius, Layer;
        public int Interval, Step, Source = -1;
        public bool Stop;
        public Color Tint = Color.White;
        public double Frequency, Damping, Angle, Velocity;
        public bool AngleReady;
        public bool CacheOverlay;
        public Bitmap Overlay;
        public double OverlayBrightness;
        public string Read(string key, string fallback = "") { string value; return TryGetValue(key, out value) ? value : fallback; }
        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same in any locale; text that is
        /// missing, unparsable, NaN or infinite returns the fallback.
        /// </summary>
        public double Num(string key, double fallback) {
            double value;
            return double.TryParse(Read(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                !double.IsNaN(value) && !double.IsInfinity(value) ? value : fallback;
        }
        /// <summary>
        /// Expects exactly two comma-separated numbers, so "120.5,40" gives (120.5, 40); anything
        /// else returns the fallback.
        /// </summary>
        public PointF Point(string key, PointF fallback) {
            string[] parts = Read(key).Split(',');
            float x, y;
            return parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && !float.IsInfinity(x) && !float.IsInfinity(y) && !float.IsNaN(x) && !float.IsNaN(y) ? new PointF(x, y) : fallback;
        }
    }
}
