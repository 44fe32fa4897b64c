using System;
using System.Drawing;
using System.IO;
using System.Text;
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
}
