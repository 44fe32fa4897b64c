/*
 * Polls the simulator's open windows every 200 ms from Tick, recognises its main form by type name
 * and assembly identity, and walks private members by reflection to reach the scenario, its
 * definition and a value source. For each subject it fetches a double array and passes the set to
 * PanelLink. PanelLink packs the arrays into a UDP packet and sends it to loopback every 16 ms
 * until Clear. Unchanged references between polls skip re-registration, and Stop clears the link
 * only after a successful registration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Mackoy.Bvets;
using Microsoft.Win32;

public sealed class PanelViewConnection : IInputDevice
{
    private const BindingFlags Instance =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private object lastScenario;
    private object lastDefinition;
    private object lastBus;
    private bool active;
    private int nextRead;

    public event InputEventHandler LeverMoved { add { } remove { } }
    public event InputEventHandler KeyDown { add { } remove { } }
    public event InputEventHandler KeyUp { add { } remove { } }

    public void Load(string settingsPath) { }

    public void Dispose()
    {
        Stop();
    }

    public void SetAxisRanges(int[][] ranges) { }

    public void Configure(IWin32Window owner)
    {
        MessageBox.Show(
            owner,
            "PanelViewを起動し、BVEでシナリオを開いてください。",
            "PanelView連携");
    }

    public void Tick()
    {
        int now = Environment.TickCount;
        // Signed subtraction keeps the check correct when TickCount wraps. A nextRead of 0 means
        // no read has happened yet.
        if (now - nextRead < 0 && nextRead != 0)
            return;
        nextRead = now + 200;

        try
        {
            // Returns as soon as one form is recognised. If no form matches, or any reflection
            // step throws, the link is cleared.
            foreach (Form form in Application.OpenForms)
            {
                if (ReadHost(form))
                    return;
            }

            Stop();
        }
        catch (Exception)
        {
            Stop();
        }
    }

    private static object Field(object instance, string name)
    {
        // GetField returns null for a missing name, so a renamed member throws here and Tick's
        // catch turns that into Stop.
        return instance == null ? null : instance.GetType().GetField(name, Instance).GetValue(instance);
    }

    private static object Call(object instance, string name)
    {
        return instance == null ? null : instance.GetType().GetMethod(name, Instance, null, Type.EmptyTypes, null).Invoke(instance, null);
    }

    /// <summary>
    /// Returns false only for forms that are not the host. True means the host was handled, even
    /// when nothing could be registered.
    /// </summary>
    internal bool ReadHost(object host)
    {
        Type type = host.GetType();
        Version v = type.Assembly.GetName().Version;
        if (type.Name != "bz" || type.Assembly.GetName().Name != "BveTs" ||
            v != new Version(5, 8, 7554, 391) && v != new Version(6, 0, 7554, 619))
            return false;

        object scenario = Field(host, "n");
        object definition = Field(host, "q");
        // Field passes null through, so a missing link anywhere in this chain yields a null bus
        // instead of throwing.
        object bus = Field(Field(Field(scenario, "f"), "l"), "f");
        if (bus == null || definition == null)
        {
            Stop();
            return true;
        }
        // Same scenario, definition and bus as the last successful poll means the arrays already
        // registered still apply.
        if (ReferenceEquals(lastScenario, scenario) &&
            ReferenceEquals(lastDefinition, definition) &&
            ReferenceEquals(lastBus, bus))
            return true;

        string vehicle = (string)Call(Call(Call(definition, "g"), "a"), "d");
        if (string.IsNullOrEmpty(vehicle))
        {
            Stop();
            return true;
        }

        Type helper = type.Assembly.GetType("es", true);
        MethodInfo method = helper.GetMethod(
            "a", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
            null, new Type[] { bus.GetType(), typeof(string) }, null);
        // One array per subject, in Subjects order, so the receiver can match arrays by position.
        double[][] values = new double[PanelLink.Subjects.Length][];
        for (int i = 0; i < values.Length; i++)
            values[i] = (double[])method.Invoke(null, new object[] { bus, PanelLink.Subjects[i] });
        // An empty panel path is sent as "-", which marks an active vehicle with no panel path.
        PanelLink.RegisterValues("", Path.GetFullPath(vehicle), values);

        try
        {
            // The viewer is started only if a layout file sits next to the vehicle file and no
            // PanelView process runs. The registry value must name an existing file called exactly
            // PanelView.exe.
            if (File.Exists(vehicle + ".panelview") &&
                Process.GetProcessesByName("PanelView").Length == 0)
            {
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey key = machine.OpenSubKey(@"SOFTWARE\Pelvinia\BVE Navi"))
                {
                    string exe = key == null ? null : key.GetValue("Viewer") as string;
                    if (!string.IsNullOrEmpty(exe) && File.Exists(exe) &&
                        Path.GetFileName(exe) == "PanelView.exe")
                    {
                        ProcessStartInfo start = new ProcessStartInfo(exe);
                        start.UseShellExecute = false;
                        Process.Start(start);
                    }
                }
            }
        }
        catch (Exception) { }

        lastScenario = scenario;
        lastDefinition = definition;
        lastBus = bus;
        active = true;
        return true;
    }

    private void Stop()
    {
        // Clear runs only if this instance registered. Otherwise it would send an empty packet on
        // every unmatched poll.
        if (active)
            PanelLink.Clear();
        active = false;
        lastScenario = lastDefinition = lastBus = null;
    }
}
