/*
 * Keeps small text preference files in a per-user folder under local application data, which
 * DirectoryOverride can replace, and derives the default aspect ratio and a fitted rectangle from
 * them. Read turns unreadable files into an empty string, and Write goes through a temporary file
 * so the existing file is replaced only after the new text is fully written.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

internal static class PanelPreferences {
    static string folder = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "R13-Independent-PanelView");

    /// <summary>
    /// Fallback ratio of 2560:1080 used when no valid default-ratio preference exists.
    /// </summary>
    internal const int DefaultWidth = 2560, DefaultHeight = 1080;
    internal static string DirectoryOverride { set { folder = value; } }
    /// <summary>
    /// Missing folders and files are IOException subclasses, so they also return ""; other
    /// exceptions propagate.
    /// </summary>
    internal static string Read(string name) {
        try { return File.ReadAllText(Path.Combine(folder, name), Encoding.UTF8); }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }
    /// <summary>
    /// The temp file sits in the same folder under a random name; finally removes it if the replace
    /// or move failed.
    /// </summary>
    internal static void Write(string name, string value) {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name), temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
        try {
            File.WriteAllText(temp, value, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Expects "width,height,third", such as "16,9,1"; width and height must lie in 1–16384, and
    /// otherwise {2560, 1080, 1} is returned. The third number is not range-checked.
    /// </summary>
    internal static int[] DefaultRatio() {
        int[] ratio;
        return !ReadNumbers(Read("default-ratio"), 3, out ratio) || ratio[0] <= 0 || ratio[0] > 16384 ||
            ratio[1] <= 0 || ratio[1] > 16384 ? new[] { DefaultWidth, DefaultHeight, 1 } : ratio;
    }
    static bool ReadNumbers(string text, int count, out int[] numbers) {
        string[] parts = text.Split(','); numbers = new int[count];
        if (parts.Length != count) return false;
        for (int i = 0; i < count; i++) if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out numbers[i])) return false;
        return true;
    }
    /// <summary>
    /// Rounds the area inward to whole pixels and returns the largest rectangle of the given ratio
    /// that fits, centred horizontally and either centred or bottom-aligned vertically. Area
    /// 1000×500 with ratio 2.37 gives 1000×422 at y 39, or at y 78 with bottom.
    /// </summary>
    internal static Rectangle Fit(RectangleF area, double ratio, bool bottom) {
        int left = (int)Math.Ceiling(area.Left), top = (int)Math.Ceiling(area.Top), right = (int)Math.Floor(area.Right), bottomEdge = (int)Math.Floor(area.Bottom);
        int width = right - left, height = bottomEdge - top;
        int drawW = Math.Max(1, Math.Min(width, (int)Math.Round(height * ratio))), drawH = Math.Max(1, Math.Min(height, (int)Math.Round(width / ratio)));
        return new Rectangle(left + (width - drawW) / 2, bottom ? bottomEdge - drawH : top + (height - drawH) / 2, drawW, drawH);
    }
}
