using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class MakerTests
{
    static T Get<T>(Maker maker, string field) { return (T)typeof(Maker).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(maker); }
    static void Save(Maker maker) { typeof(Maker).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(maker, null); }
    // PerformClick does nothing on a form that is not shown, so the click is raised directly.
    static void Click(Control root, string text)
    {
        var button = root.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().First(b => b.Text == text);
        Raise(button, "OnClick", EventArgs.Empty);
    }

    [Fact]
    public void PanelMakerSavesTheFramesAndUndoBringsBackTheEarlierSet()
    {
        string car = Car.Make();
        using (var maker = new Maker(false, car))
        {
            maker.LoadCar(car, 0);
            Click(maker, "＋ 画面を追加");
            Save(maker);
            var first = File.ReadAllText(FrameSpec.FileName(car));
            Assert.Equal(2, FrameSpec.Read(car).Count);
            Assert.True(File.Exists(VehiclePanelDefinition.ReadDedicatedPanel(car)));

            Get<CanvasBox>(maker, "canvas").SetBox(new Rectangle(10, 20, 100, 50));
            Save(maker);
            Assert.Equal(new Rectangle(10, 20, 100, 50), FrameSpec.Read(car)[1].Box);
            FrameSpec.Undo(car);
            Assert.Equal(first, File.ReadAllText(FrameSpec.FileName(car)));
            Assert.Throws<IOException>(() => FrameSpec.Undo(car));
        }
    }

    [Fact]
    public void AnUnreadableVehicleLeavesTheLoadedOneInPlace()
    {
        string car = Car.Make(), empty = Path.Combine(Path.GetDirectoryName(car), "empty.txt"), lost = Path.Combine(Path.GetDirectoryName(car), "lost.txt");
        File.WriteAllText(empty, "");
        File.WriteAllText(lost, "BveTs Vehicle 2.00\nPanel = missing.txt\n");
        using (var maker = new Maker(false, null))
        {
            maker.LoadCar(car, 5);
            Assert.Equal("車両ファイルを読み込めません。", Assert.Throws<InvalidDataException>(() => maker.LoadCar(empty, 0)).Message);
            Assert.Equal("運転台の画像を指定したパネルが見つかりません。", Assert.Throws<IOException>(() => maker.LoadCar(lost, 0)).Message);
            Assert.Equal(car, maker.Car);
        }
    }

    [Fact]
    public void CanvasBoxKeepsTheFrameInsideTheAreaAndAtTheRatio()
    {
        int changes = 0;
        using (var canvas = new CanvasBox { Area = new RectangleF(0, 0, 1000, 500), Size = new Size(1000, 500), Active = new FrameSpec(), Changed = () => changes++ })
        {
            canvas.SetBox(new Rectangle(-50, 450, 300, 200));
            Assert.Equal(new Rectangle(0, 300, 300, 200), canvas.Active.Box);
            canvas.Ratio = 16.0 / 9;
            Assert.Equal(new Rectangle(112, 0, 888, 500), canvas.Fit(new Rectangle(200, 0, 1200, 100)));

            // Dragging the bottom-right handle 100 pixels right sizes from the top-left corner.
            canvas.SetBox(new Rectangle(100, 100, 160, 90));
            Raise(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 260, 190, 0));
            Raise(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 360, 190, 0));
            Raise(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 360, 190, 0));
            Assert.Equal(new Rectangle(100, 100, 260, 146), canvas.Active.Box);
            Raise(canvas, "OnKeyDown", new KeyEventArgs(Keys.Left | Keys.Shift));
            Assert.Equal(new Point(90, 100), canvas.Active.Box.Location);
            Assert.Equal(4, changes);
        }
    }

    static void Raise(Control control, string name, EventArgs args)
    {
        typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });
    }

    [Fact]
    public void FrameRowsAreCheckedWhenRead()
    {
        var spec = FrameSpec.Parse("1,2,640,360,5,6,700,400,DISPLAY2");
        Assert.Equal("1,2,640,360,5,6,700,400,DISPLAY2", spec.Row());
        Assert.Throws<InvalidDataException>(() => FrameSpec.Parse("0,0,0,360,0,0,0,0,"));
        Assert.Throws<FormatException>(() => FrameSpec.Parse("a,0,10,10,0,0,0,0,"));
    }
}
