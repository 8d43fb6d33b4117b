using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;

namespace Dalvoza.Services
{
    /// <summary>
    /// The work area (screen minus taskbar) of every attached monitor, in WPF device-independent
    /// units, so a saved window position can be checked against the displays present now.
    /// </summary>
    internal static class NativeDisplays
    {
        public static IReadOnlyList<Rect> WorkAreas()
        {
            var areas = new List<Rect>();
            MonitorEnumProc callback = (IntPtr monitor, IntPtr hdc, IntPtr clip, IntPtr data) =>
            {
                var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                if (GetMonitorInfo(monitor, ref info))
                {
                    // Per-monitor DPI; 96 is 100 %. A failed query keeps the raw pixels.
                    var scale = GetDpiForMonitor(monitor, 0, out var dpiX, out var dpiY) == 0 && dpiX > 0 ? dpiX / 96.0 : 1.0;
                    areas.Add(new Rect(info.Work.Left / scale, info.Work.Top / scale,
                        (info.Work.Right - info.Work.Left) / scale, (info.Work.Bottom - info.Work.Top) / scale));
                }
                return true;
            };
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
            GC.KeepAlive(callback);
            return areas;
        }

        private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr clip, IntPtr data);

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MonitorInfo
        {
            public int Size;
            public NativeRect Monitor;
            public NativeRect Work;
            public uint Flags;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc callback, IntPtr data);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);
    }
}
