using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class NaviTests
{
    [Fact]
    public void MainWindowHoldsEveryNameAppLooksUp()
    {
        XDocument xaml;
        using (var stream = typeof(Maker).Assembly.GetManifestResourceStream("Main.xaml")) xaml = XDocument.Load(stream);
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        var named = xaml.Descendants().Where(e => e.Attribute("Name") != null || e.Attribute(x + "Name") != null)
            .ToDictionary(e => (string)e.Attribute("Name") ?? (string)e.Attribute(x + "Name"), e => e.Name.LocalName);
        string list = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "shared", "main-xaml-names.txt");
        foreach (string line in File.ReadAllLines(list).Where(l => !l.StartsWith("#") && l.Contains(": ")))
        {
            string[] pair = line.Split(new[] { ": " }, StringSplitOptions.None);
            Assert.True(named.ContainsKey(pair[0]), pair[0]);
            if (pair[1] != "UIElement") Assert.Equal(pair[1], named[pair[0]]);
        }
        var styles = xaml.Root.Element(xaml.Root.Name.Namespace + "Window.Resources").Elements().ToList();
        Assert.Contains(styles, s => (string)s.Attribute(x + "Key") == null && (string)s.Attribute("TargetType") == "Button");
        Assert.Contains(styles, s => (string)s.Attribute(x + "Key") == "main");
        Assert.Contains(styles, s => (string)s.Attribute(x + "Key") == "link");
        Assert.NotNull(typeof(Maker).Assembly.GetManifestResourceStream("PanelView.ico"));
    }

    /// <summary>Packs a hand-made vehicle folder with the system 7za and returns the archive.</summary>
    static string Pack(string type, string switches = "")
    {
        string folder = Path.GetDirectoryName(Car.Make()), archive = folder + "." + type;
        var psi = new ProcessStartInfo("7za", "a -t" + (type == "zip" ? "zip" : "7z") + " " + switches + " \"" + archive + "\" \"" + folder + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(psi)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); }
        return archive;
    }

    [Theory]
    [InlineData("zip")]
    [InlineData("7z")]
    public void PackageInspectsAVehicleArchive(string type)
    {
        string archive = Pack(type), folder = Path.GetFileNameWithoutExtension(archive);
        var package = Package.Inspect(archive, "");
        Assert.Equal("車両", package.Kind);
        Assert.Equal(new[] { folder + "\\cab.png", folder + "\\panel.txt", folder + "\\vehicle.txt" }, package.Entries.Keys.OrderBy(n => n));
    }

    [Fact]
    public void PackageReportsPasswordsAndDamage()
    {
        Assert.Throws<Package.PasswordNeeded>(() => Package.Inspect(Pack("7z", "-psecret -mhe=off"), ""));
        string broken = Pack("zip");
        byte[] bytes = File.ReadAllBytes(broken);
        for (int i = 40; i < bytes.Length - 120; i++) bytes[i] ^= 0x5A;
        File.WriteAllBytes(broken, bytes);
        Assert.Equal("このファイルは壊れているようです。もう一度ダウンロードしてください。", Assert.Throws<InvalidDataException>(() => Package.Inspect(broken, "")).Message);
    }
}
