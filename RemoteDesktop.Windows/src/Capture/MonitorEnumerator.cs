using System.Runtime.InteropServices;

namespace RemoteDesktop.Windows.Capture;

/// <summary>
/// Lists the monitors attached to the desktop with EnumDisplayMonitors and GetMonitorInfo. Index 0
/// is Windows' "display 1": the list is ordered by the number in the device name (\\.\DISPLAY1,
/// \\.\DISPLAY2, …).
/// </summary>
public static class MonitorEnumerator
{
    private const uint MONITORINFOF_PRIMARY = 1;

    private delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfoW(nint hMonitor, ref MONITORINFOEX info);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    /// <summary>Every monitor, display 1 first. Empty when enumeration fails.</summary>
    public static IReadOnlyList<MonitorInfo> All()
    {
        var found = new List<(string Device, MonitorInfo Info)>();
        EnumDisplayMonitors(0, 0, (nint hMonitor, nint _, ref RECT _, nint _) =>
        {
            var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            // A monitor that cannot be queried is skipped; enumeration goes on.
            if (GetMonitorInfoW(hMonitor, ref mi))
            {
                var r = mi.rcMonitor;
                found.Add((mi.szDevice ?? "", new MonitorInfo(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                    (mi.dwFlags & MONITORINFOF_PRIMARY) != 0)));
            }
            return true;
        }, 0);
        // OrderBy is stable, so devices without a number keep their enumeration order, after the
        // numbered ones.
        return found.OrderBy(f => DisplayNumber(f.Device)).Select(f => f.Info).ToList();
    }

    /// <summary>Index of the primary monitor, or -1 when the list has none.</summary>
    public static int PrimaryIndex(IReadOnlyList<MonitorInfo> monitors)
    {
        for (int i = 0; i < monitors.Count; i++)
            if (monitors[i].IsPrimary) return i;
        return -1;
    }

    /// <summary>The trailing number of "\\.\DISPLAY12" (12); int.MaxValue when there is none.</summary>
    private static int DisplayNumber(string device)
    {
        int start = device.Length;
        while (start > 0 && char.IsAsciiDigit(device[start - 1])) start--;
        return int.TryParse(device.AsSpan(start), out var n) ? n : int.MaxValue;
    }
}
