/*
 * PanelLink packs the registered arrays into a UDP packet and sends it to loopback every 16 ms
 * until Clear. It is shared by the plug-in and by the two exes that read its Subjects and Port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

public static class PanelLink
{
    public const int Port = 39032;
    public const int Format = 0x31565052;

    private static readonly int HostPid = Process.GetCurrentProcess().Id;
    /// <summary>
    /// Subjects and Fields both hold 22 names in matching order, so Register and ReadHost produce
    /// arrays in the same layout.
    /// </summary>
    public static readonly string[] Subjects =
        ("true kmph kmphd am amabs bc bcd sap mr mrd bp er hour min sec " +
         "door doorl doorr power brake ats csc").Split(' ');
    private static readonly string[] Fields =
        ("True Abs DigitalAbsKph Am AbsAm Bc DigitalBc Sap Mr DigitalMr Bp Er Hour " +
         "Min Sec Door LeftDoors RightDoors Power Brake Ats ConstSpeed").Split(' ');

    private static readonly object Gate = new object();
    private static System.Threading.Timer heartbeat;
    private static string path;
    private static string vehicle;
    private static double[][] values;
    private static double brightness = 1.0;
    private static UdpClient socket;

    /// <summary>
    /// Reads the arrays straight from named bus fields. Any failure clears the link instead of
    /// throwing.
    /// </summary>
    public static void Register(string panelPath, string vehiclePath, object bus)
    {
        try
        {
            string panel = string.IsNullOrEmpty(panelPath) ? "" : Path.GetFullPath(panelPath);
            string v = Path.GetFullPath(vehiclePath);
            double[][] arrays = new double[Fields.Length][];
            for (int i = 0; i < Fields.Length; i++)
                arrays[i] = (double[])bus.GetType().GetField(Fields[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(bus);
            RegisterValues(panel, v, arrays);
        }
        catch (Exception) { Clear(); }
    }

    public static void RegisterValues(string panelPath, string vehiclePath, double[][] arrays)
    {
        lock (Gate)
        {
            values = arrays;
            path = panelPath;
            vehicle = vehiclePath;
            // Due time 0 sends the first packet at once. Change restarts a timer that Clear
            // stopped.
            if (heartbeat == null)
                heartbeat = new System.Threading.Timer(Post, null, 0, 16);
            else
                heartbeat.Change(0, 16);
        }
    }

    public static void SetBrightness(double value)
    {
        // Interlocked keeps the 64-bit write whole on 32-bit processes. The matching
        // CompareExchange in Send reads it the same way.
        Interlocked.Exchange(ref brightness, value);
    }

    public static void Clear()
    {
        lock (Gate)
        {
            // A null path means already cleared, so repeated Clear calls send only one empty
            // packet.
            if (path == null)
                return;
            path = null; vehicle = null; values = null;
            if (heartbeat != null)
                heartbeat.Change(Timeout.Infinite, Timeout.Infinite);
            // This final packet carries an empty path and no arrays, so the receiver can tell the
            // vehicle is gone.
            Send();
        }
    }

    private static void Post(object state)
    {
        // Takes the lock so a tick racing with Clear cannot send after the fields are nulled.
        lock (Gate) if (path != null) Send();
    }

    private static void Send()
    {
        try
        {
            if (socket == null)
                socket = new UdpClient();
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Format);
                // BinaryWriter writes each string with a length prefix in UTF-8.
                writer.Write(path == "" ? "-" : path ?? "");
                writer.Write(Interlocked.CompareExchange(ref brightness, 0.0, 0.0));
                // Each array is written as an int count followed by that many doubles. A null
                // array counts as 0.
                if (values != null)
                    foreach (double[] array in values)
                    {
                        int length = array == null ? 0 : array.Length;
                        writer.Write(length);
                        for (int i = 0; i < length; i++)
                            writer.Write(array[i]);
                    }
                // The vehicle path and host process id follow the arrays only in non-empty
                // packets.
                if (values != null)
                {
                    writer.Write(vehicle);
                    writer.Write(HostPid);
                }
                // GetBuffer may be longer than the data written, so only stream.Length bytes are
                // sent.
                socket.Send(stream.GetBuffer(), (int)stream.Length, new IPEndPoint(IPAddress.Loopback, Port));
            }
        }
        catch (Exception) { }
    }
}
