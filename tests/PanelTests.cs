using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class PanelTests
{
    [Fact]
    public void CabSightSavesTheViewportBesideABackupThatRestores()
    {
        string car = Car.Make(), panel = VehiclePanelDefinition.Load(car, false).OriginalPanel;
        string original = File.ReadAllText(panel);
        string backup = PanelText.SaveBveViewport(panel, new Rectangle(10, 20, 160, 90));
        // The shape Maker.Restore accepts for the marker's file name.
        string name = Path.GetFileName(backup);
        Assert.StartsWith("panel.txt.bve-panel-", name);
        Assert.EndsWith(".bak", name);
        Assert.Equal(Path.GetDirectoryName(panel), Path.GetDirectoryName(backup));
        Assert.Contains("Left = 10 ; edge\r\n", File.ReadAllText(panel));
        Assert.Equal(new RectangleF(10, 20, 160, 90), PanelDocument.ReadArea(panel));
        Assert.Equal(original, File.ReadAllText(backup));
        File.Replace(backup, panel, null);
        Assert.Equal(original, File.ReadAllText(panel));
    }

    [Fact]
    public void ExportAddsMissingKeysAndKeepsTheEncoding()
    {
        string car = Car.Make("BveTs Instrument Panel 2.00:shift_jis\r\n[This]\r\nDaytimeImage = cab.png ; 運転台\r\n");
        string panel = Path.Combine(Path.GetDirectoryName(car), "panel.txt"), copy = panel + ".copy.txt";
        File.WriteAllText(panel, File.ReadAllText(panel), Encoding.GetEncoding(932));
        PanelText.Export(panel, copy, new Rectangle(1, 2, 3, 4));
        Encoding encoding;
        string text = PanelText.Read(copy, out encoding);
        Assert.Equal(932, encoding.CodePage);
        Assert.Equal("BveTs Instrument Panel 2.00:shift_jis\r\n[This]\r\nLeft = 1\r\nTop = 2\r\nRight = 4\r\nBottom = 6\r\nDaytimeImage = cab.png ; 運転台\r\n", text);
        Assert.Throws<IOException>(() => PanelText.Export(panel, copy, Rectangle.Empty));
        File.WriteAllText(panel, "BveTs Instrument Panel 2.00\n[Needle]\n");
        Assert.Throws<InvalidDataException>(() => PanelText.Export(panel, panel + ".2", Rectangle.Empty));
    }

    [Fact]
    public void VehiclePanelsResolveBesideTheVehicle()
    {
        string car = Car.Make(), folder = Path.GetDirectoryName(car);
        Assert.Equal(Path.Combine(folder, "panel.txt"), VehiclePanelDefinition.Load(car, false).OriginalPanel);
        Assert.Equal("", VehiclePanelDefinition.ReadDedicatedPanel(car));
        File.WriteAllText(VehiclePanelDefinition.SettingsPath(car), "p\\Navi-x.txt");
        Assert.Equal(Path.Combine(folder, "p", "Navi-x.txt"), VehiclePanelDefinition.ReadDedicatedPanel(car));
        File.WriteAllText(car, "BveTs Vehicle 2.00\nSound = sound.txt\n");
        Assert.Equal("車両ファイルにパネルの指定がありません。", Assert.Throws<InvalidDataException>(() => VehiclePanelDefinition.Load(car, false)).Message);
    }

    [Fact]
    public void PanelKeepsFileOrderWithinALayerAndReadsMissingValuesAsZero()
    {
        var text = new StringBuilder("BveTs Instrument Panel 2.00\r\n[This]\r\nLeft = 0\r\nTop = 0\r\nRight = 400\r\nBottom = 300\r\nDaytimeImage = cab.png\r\n");
        // Twenty lamps on the background's layer; the first two share a spot, the second on top.
        for (int i = 0; i < 20; i++) text.Append("[PilotLamp]\r\nLocation = " + 10 * Math.Max(0, i - 1) + ",0\r\nDaytimeImage = " + (i == 0 ? "under.png" : "lamp.png") + "\r\n");
        text.Append("[PilotLamp]\r\nSubject = ats3\r\nLocation = 0,200\r\nDaytimeImage = lamp.png\r\n");
        string car = Car.Make(text.ToString()), folder = Path.GetDirectoryName(car);
        Fill(Path.Combine(folder, "cab.png"), 400, 300, Color.Red);
        Fill(Path.Combine(folder, "lamp.png"), 10, 10, Color.Lime);
        Fill(Path.Combine(folder, "under.png"), 10, 10, Color.Yellow);
        using (var panel = new PanelDocument(Path.Combine(folder, "panel.txt")))
        using (var image = new Bitmap(400, 300))
        {
            using (var g = Graphics.FromImage(image)) panel.Draw(g, image.Size, new double[PanelLink.Subjects.Length][], 1);
            for (int i = 0; i < 19; i++) Assert.Equal(Color.Lime.ToArgb(), image.GetPixel(10 * i + 5, 5).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), image.GetPixel(5, 205).ToArgb());
        }
    }

    static void Fill(string path, int width, int height, Color color)
    {
        using (var image = new Bitmap(width, height))
        {
            using (var g = Graphics.FromImage(image)) g.Clear(color);
            image.Save(path);
        }
    }

    [Fact]
    public void PanelViewGuideKeepsItsConnectionStep()
    {
        using (var guide = (Form)Activator.CreateInstance(typeof(GuideBox), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { 5 }, null))
            Assert.Contains(guide.Controls[0].Controls.OfType<Label>(), l => l.Text == "2\u3000「PanelViewConnection」にチェックを入れ、シナリオを開きます。");
    }
}
