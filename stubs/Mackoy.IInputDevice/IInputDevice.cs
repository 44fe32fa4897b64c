/*
 * Stand-in for Mackoy.IInputDevice.dll, the simulator's own assembly that input-device plug-ins
 * implement and that no package registry serves. It holds only the members PanelViewConnection
 * implements, so the plug-in builds and the stand-in host in stubs/BveTs can load it.
 */
using System;
using System.Windows.Forms;

namespace Mackoy.Bvets
{
    public delegate void InputEventHandler(object sender, InputEventArgs e);

    public class InputEventArgs : EventArgs { }

    public interface IInputDevice : IDisposable
    {
        event InputEventHandler LeverMoved;
        event InputEventHandler KeyDown;
        event InputEventHandler KeyUp;
        void Load(string settingsPath);
        void SetAxisRanges(int[][] ranges);
        void Configure(IWin32Window owner);
        void Tick();
    }
}
