/*
 * Owns the PanelView windows. It receives the plug-in's packets on the loopback port of PanelLink,
 * follows the vehicle they name, and opens one Display per frame of that vehicle's layout, or one
 * Display that shows Status when there is nothing to draw. A timer on the UI thread reads every
 * waiting packet, moves the needles and repaints the windows whose values changed. Main starts it;
 * a vehicle path on the command line shows that car without the simulator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

internal class Viewer : ApplicationContext {
  const string Waiting = "BVEの接続を待っています。\nBVEの設定で「入力デバイス」の「PanelViewConnection」にチェックを入れ、シナリオを開いてください。";
  const string NoLayout = "この車両のメーターパネルはまだありません。\n右クリックして「PanelMakerで編集」を選ぶか、メーターパネルを登録してください。";
  /// <summary>
  /// Vehicle being shown; manual is a panel file opened by hand, which wins over the vehicle.
  /// </summary>
  internal string car, manual;
  internal bool follow = true, rebuilding;
  internal List<Display> windows = new List<Display>();
  internal bool Splash = true;
  /// <summary>
  /// Latest arrays in PanelLink.Fields order and the brightness, 1 for day and 0 for night.
  /// </summary>
  internal double[][] data;
  internal double light = 1;
  internal string Status = Waiting;
  UdpClient socket;
  Timer timer = new Timer { Interval = 16 };
  Stopwatch clock = Stopwatch.StartNew();
  double last;
  double[][] drawn;
  int host;
  volatile bool edited;

  public Viewer(string vehicle) {
    socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, PanelLink.Port));
    if (vehicle != null) { car = Path.GetFullPath(vehicle); follow = false; }
    Reload();
    timer.Tick += (s, e) => Tick();
    timer.Start();
  }

  [STAThread]
  static void Main(string[] args) {
    Application.EnableVisualStyles();
    Viewer viewer;
    try { viewer = new Viewer(args.Length > 0 ? args[0] : null); }
    catch (SocketException) { MessageBox.Show("PanelViewはすでに起動しています。", "PanelView"); return; }
    Application.Run(viewer);
  }

  /// <summary>
  /// Reads every packet waiting on the socket. A packet that does not parse is dropped whole.
  /// </summary>
  internal void Receive() {
    while (socket.Available > 0) {
      IPEndPoint from = null;
      byte[] packet = socket.Receive(ref from);
      try { Read(packet); } catch (Exception) { }
    }
  }

  /// <summary>
  /// The layout PanelLink.Send writes: format, panel path, brightness, then (unless the path is
  /// empty, which clears the link) one count and that many doubles per field, the vehicle path
  /// and the host's process id. Nothing is applied before the whole packet has been read.
  /// </summary>
  void Read(byte[] packet) {
    using (var reader = new BinaryReader(new MemoryStream(packet), Encoding.UTF8)) {
      if (reader.ReadInt32() != PanelLink.Format) throw new InvalidDataException();
      string path = reader.ReadString();
      double brightness = reader.ReadDouble();
      if (path == "") {
        if (reader.BaseStream.Position != packet.Length) throw new InvalidDataException();
        data = null;
        if (follow && car != null) { car = null; Reload(); }
        return;
      }
      var arrays = new double[PanelLink.Subjects.Length][];
      for (int i = 0; i < arrays.Length; i++) {
        int count = reader.ReadInt32();
        if (count < 0 || count > (packet.Length - reader.BaseStream.Position) / 8) throw new InvalidDataException();
        arrays[i] = new double[count];
        for (int j = 0; j < count; j++) arrays[i][j] = reader.ReadDouble();
      }
      string vehicle = reader.ReadString();
      int pid = reader.ReadInt32();
      if (reader.BaseStream.Position != packet.Length || vehicle == "") throw new InvalidDataException();
      data = arrays;
      light = brightness;
      if (pid != host) {
        host = pid;
        // The sender's exe proves the connection for BVE Navi's check screen.
        try { using (var process = Process.GetProcessById(pid)) Connection.Received(process.MainModule.FileName); } catch (Exception) { }
      }
      if (follow && !string.Equals(vehicle, car, StringComparison.OrdinalIgnoreCase)) { car = vehicle; manual = null; Reload(); }
    }
  }

  void Tick() {
    Receive();
    if (edited) { edited = false; Reload(); }
    if (Splash && clock.ElapsedMilliseconds > 1500) { Splash = false; foreach (Display d in windows) d.Invalidate(); }
    double now = clock.Elapsed.TotalSeconds, elapsed = now - last;
    last = now;
    foreach (Display d in windows)
      if (d.doc != null && (d.doc.UpdateNeedles(data, elapsed) | d.doc.DisplayValuesChanged(drawn, data))) d.Invalidate();
    drawn = data;
  }

  /// <summary>
  /// Closes the windows and opens them again from the current choice. A layout or panel that
  /// cannot be read leaves one window with the reason as its status.
  /// </summary>
  internal void Reload() {
    rebuilding = true;
    foreach (Display d in windows.ToArray()) d.Close();
    windows.Clear();
    rebuilding = false;
    try {
      string file = manual ?? (car == null ? "" : VehiclePanelDefinition.ReadDedicatedPanel(car));
      List<FrameSpec> frames = manual != null ? new List<FrameSpec> { new FrameSpec { Box = Rectangle.Round(PanelDocument.ReadArea(manual)) } } : car == null ? new List<FrameSpec>() : FrameSpec.Read(car);
      Status = car == null && manual == null ? Waiting : NoLayout;
      if (File.Exists(file)) for (int i = 0; i < frames.Count; i++) windows.Add(new Display(this, i, frames[i], file));
    } catch (Exception ex) {
      rebuilding = true;
      foreach (Display d in windows) d.Close();
      windows.Clear();
      rebuilding = false;
      Status = ex.Message;
    }
    if (windows.Count == 0) windows.Add(new Display(this, 0, null, null));
    drawn = null;
    foreach (Display d in windows) d.Show();
  }

  /// <summary>
  /// Opens PanelMaker on this car's frame and reloads when it closes.
  /// </summary>
  internal void Edit(int index) {
    if (car == null) throw new InvalidOperationException("車両のデータを受信してから編集してください。");
    var process = new Process { StartInfo = new ProcessStartInfo(Path.Combine(GuideBox.Home, "BVE Navi.exe"), "--panel \"" + car + "\" " + index), EnableRaisingEvents = true };
    process.Exited += (s, e) => { edited = true; process.Dispose(); };
    process.Start();
  }

  /// <summary>
  /// Shows a panel file picked by the user; with register it becomes this car's panel instead.
  /// </summary>
  internal void Choose(bool register) {
    using (var dialog = new OpenFileDialog { Title = "メーターパネルを開く", Filter = "パネルファイル|*.txt" }) {
      if (dialog.ShowDialog() != DialogResult.OK) return;
      PanelDocument.ReadArea(dialog.FileName);
      if (register) {
        if (car == null) return;
        FrameSpec.Write(VehiclePanelDefinition.SettingsPath(car), dialog.FileName);
        manual = null;
      } else { manual = dialog.FileName; follow = false; }
    }
    Reload();
  }

  internal void End() {
    timer.Stop();
    rebuilding = true;
    foreach (Display d in windows.ToArray()) d.Close();
    windows.Clear();
    socket.Close();
    ExitThread();
  }
}
