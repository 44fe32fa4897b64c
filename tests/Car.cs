using System;
using System.Drawing;
using System.IO;

/// <summary>
/// A vehicle made by hand in a new temporary folder: vehicle.txt names panel.txt, whose [This]
/// spans a 400×300 cab image.
/// </summary>
static class Car
{
    public static string Make(string panelText = null)
    {
        string folder = Path.Combine(Path.GetTempPath(), "navi-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "vehicle.txt"), "BveTs Vehicle 2.00\r\nPanel = panel.txt\r\n");
        File.WriteAllText(Path.Combine(folder, "panel.txt"), panelText ?? "BveTs Instrument Panel 2.00\r\n\r\n[This]\r\nResolution = 400\r\nLeft = 0 ; edge\r\nTop = 0\r\nRight = 400\r\nBottom = 300\r\nDaytimeImage = cab.png\r\n");
        using (var image = new Bitmap(400, 300)) image.Save(Path.Combine(folder, "cab.png"));
        return Path.Combine(folder, "vehicle.txt");
    }
}
