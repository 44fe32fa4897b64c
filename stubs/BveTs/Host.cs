/*
 * Stand-in for the simulator (BveTs.exe), which cannot be had here. It rebuilds nothing of the
 * simulator but what PanelViewConnection.ReadHost reaches by reflection: the main form bz with the
 * scenario in n and the definition in q, the chain n.f.l.f to an object holding the live arrays,
 * q.g().a().d() giving the vehicle file named on the command line, and es.a(bus, subject). A
 * timer moves the values (speed, clock, doors, lamps). Like the simulator, it loads the
 * input-device plug-ins from "Input Devices" beside it, calls Load, then Tick on the UI thread,
 * and Dispose when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Mackoy.Bvets;

class Scenario { internal Route f = new Route(); }
class Route { internal Train l = new Train(); }
class Train { internal Bus f = new Bus(); }

class Bus {
    public double[] True = { 1 }, Abs = { 0 }, DigitalAbsKph = { 0 }, Am = { 0 }, AbsAm = { 0 }, Bc = { 0 }, DigitalBc = { 0 }, Sap = { 0 }, Mr = { 0 }, DigitalMr = { 0 }, Bp = { 0 }, Er = { 0 }, Hour = { 0 }, Min = { 0 }, Sec = { 0 }, Door = { 1 }, LeftDoors = { 0 }, RightDoors = { 0 }, Power = { 0 }, Brake = { 0 }, Ats = new double[256], ConstSpeed = { 0 };

    /// <summary>
    /// One run is 60 seconds: the train speeds up to 120 km/h and back to a stop, where the left
    /// doors stand open for the last 6 seconds; the clock starts at 10:00:00.
    /// </summary>
    internal void Move(double t) {
        double phase = t % 60 / 60, speed = 60 * (1 - Math.Cos(2 * Math.PI * phase));
        bool rising = phase < 0.5, stopped = phase > 0.9;
        Abs[0] = DigitalAbsKph[0] = stopped ? 0 : speed;
        Power[0] = rising ? 4 : 0;
        Brake[0] = rising ? 0 : stopped ? 8 : 3;
        Bc[0] = DigitalBc[0] = Brake[0] * 50;
        Am[0] = AbsAm[0] = Power[0] * 100 - Brake[0] * 20;
        Mr[0] = DigitalMr[0] = 800 + 80 * Math.Sin(t / 10);
        Bp[0] = Er[0] = 490 - Bc[0] / 4;
        Sap[0] = Bc[0];
        int clock = 36000 + (int)t;
        Hour[0] = clock / 3600 % 24;
        Min[0] = clock / 60 % 60;
        Sec[0] = clock % 60;
        LeftDoors[0] = stopped ? 1 : 0;
        Door[0] = stopped ? 0 : 1;
        for (int i = 0; i < 16; i++) Ats[i] = ((int)t / 2 + i) % 2;
        ConstSpeed[0] = phase > 0.4 && phase < 0.5 ? 1 : 0;
    }
}

class Definition {
    string vehicle;
    internal Definition(string path) { vehicle = path; }
    Definition g() { return this; }
    Definition a() { return this; }
    string d() { return vehicle; }
}

static class es {
    static readonly string[] Subjects = "true kmph kmphd am amabs bc bcd sap mr mrd bp er hour min sec door doorl doorr power brake ats csc".Split(' ');
    static readonly string[] Fields = "True Abs DigitalAbsKph Am AbsAm Bc DigitalBc Sap Mr DigitalMr Bp Er Hour Min Sec Door LeftDoors RightDoors Power Brake Ats ConstSpeed".Split(' ');

    static double[] a(Bus bus, string subject) {
        return (double[])typeof(Bus).GetField(Fields[Array.IndexOf(Subjects, subject)]).GetValue(bus);
    }
}

class bz : Form {
    Scenario n = new Scenario();
    Definition q;
    List<IInputDevice> devices = new List<IInputDevice>();
    Stopwatch clock = Stopwatch.StartNew();
    Label state = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

    internal bz(string vehicle) {
        q = new Definition(vehicle);
        Text = "BveTs (stand-in)";
        ClientSize = new Size(420, 120);
        Controls.Add(state);
        var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) => {
            n.f.l.f.Move(clock.Elapsed.TotalSeconds);
            state.Text = vehicle + "\n" + Math.Round(n.f.l.f.Abs[0]) + " km/h";
            foreach (IInputDevice device in devices) device.Tick();
        };
        Load += (s, e) => { LoadDevices(); timer.Start(); };
        FormClosed += (s, e) => { timer.Stop(); foreach (IInputDevice device in devices) device.Dispose(); };
    }

    void LoadDevices() {
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Input Devices");
        if (!Directory.Exists(folder)) return;
        foreach (string file in Directory.GetFiles(folder, "*.dll"))
            foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                if (typeof(IInputDevice).IsAssignableFrom(type) && !type.IsAbstract) {
                    var device = (IInputDevice)Activator.CreateInstance(type);
                    device.Load(Path.ChangeExtension(file, ".xml"));
                    devices.Add(device);
                }
    }

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.Run(new bz(args.Length > 0 ? args[0] : null));
    }
}
