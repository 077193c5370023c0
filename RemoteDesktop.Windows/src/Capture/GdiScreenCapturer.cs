using System.Runtime.InteropServices;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Windows.Desktop;
using RemoteDesktop.Windows.Input;

namespace RemoteDesktop.Windows.Capture;

/// <summary>
/// The last-resort capturer: copies the monitor with GDI BitBlt into a 32-bit DIB section on the CPU.
/// Slow, but it works where neither Desktop Duplication nor Windows.Graphics.Capture does. GDI has no
/// change notification, so a frame identical to the last one delivered is not returned again; the
/// call polls until something changes or the timeout ends. Every frame is a whole frame.
/// </summary>
public sealed class GdiScreenCapturer : IScreenCapturer
{
    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;
    private const uint SRCCOPY = 0x00CC0020;
    // Includes layered (semi-transparent) windows in the copy.
    private const uint CAPTUREBLT = 0x40000000;
    private const uint DIB_RGB_COLORS = 0;
    private const int PollMs = 33;

    [DllImport("user32.dll")] private static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hWnd, nint hDC);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint dest, int x, int y, int width, int height, nint src, int srcX, int srcY, uint rop);
    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref CursorFactory.BITMAPINFOHEADER header, uint usage, out nint bits, nint section, uint offset);

    private readonly object _gate = new();
    private IReadOnlyList<MonitorInfo> _monitors;
    private int _current;
    private MonitorInfo _target;
    // The memory DC and the DIB section it holds, sized to _target; rebuilt when the monitor changes.
    private nint _memDc, _dib, _oldBitmap, _bits;
    private byte[]? _last;
    private bool _disposed;

    public GdiScreenCapturer()
    {
        _monitors = MonitorEnumerator.All();
        SetTarget(Math.Max(0, MonitorEnumerator.PrimaryIndex(_monitors)));
    }

    public int ScreenWidth => _target.Width;
    public int ScreenHeight => _target.Height;

    /// <summary>Never below 1: with no enumerated monitor the primary screen is captured.</summary>
    public int MonitorCount => Math.Max(1, _monitors.Count);

    public int CurrentMonitor => _current;

    public (int X, int Y) CurrentMonitorOrigin => (_target.X, _target.Y);

    public IReadOnlyList<MonitorDescriptor> GetMonitors()
    {
        if (_monitors.Count == 0)
            return [new MonitorDescriptor(0, ScreenWidth, ScreenHeight, true)];
        var result = new MonitorDescriptor[_monitors.Count];
        for (int i = 0; i < _monitors.Count; i++)
            result[i] = new MonitorDescriptor(i, _monitors[i].Width, _monitors[i].Height, _monitors[i].IsPrimary);
        return result;
    }

    public void SelectMonitor(int index)
    {
        lock (_gate)
        {
            // Re-read first, so the index refers to the current layout.
            _monitors = MonitorEnumerator.All();
            if (index < 0 || index >= _monitors.Count || index == _current) return;
            SetTarget(index);
        }
    }

    /// <summary>Points capture at monitor <paramref name="index"/>; the bitmap is made on the next capture.</summary>
    private void SetTarget(int index)
    {
        FreeBitmap();
        _last = null;
        if (index < _monitors.Count)
        {
            _current = index;
            _target = _monitors[index];
        }
        else
        {
            _current = 0;
            _target = new MonitorInfo(0, 0, GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN), true);
        }
    }

    public CapturedFrame? TryCaptureFrame(int timeoutMs = 100)
    {
        lock (_gate)
        {
            if (_disposed) return null;
            long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
            while (true)
            {
                var pixels = Copy();
                // A failed copy (for example on the secure desktop) yields no frame.
                if (pixels is null) return null;
                if (_last is null || !pixels.AsSpan().SequenceEqual(_last))
                {
                    _last = pixels;
                    return new CapturedFrame(ScreenWidth, ScreenHeight, pixels);
                }
                int remaining = (int)(deadline - Environment.TickCount64);
                if (remaining <= 0) return null;
                Thread.Sleep(Math.Min(remaining, PollMs));
            }
        }
    }

    /// <summary>One BitBlt of the target monitor, as tightly packed top-down BGRA; null on failure.</summary>
    private byte[]? Copy()
    {
        int w = ScreenWidth, h = ScreenHeight;
        if (w <= 0 || h <= 0) return null;
        // GDI reads the desktop the thread is attached to, so the thread follows the input desktop.
        InputDesktop.Follow();
        var screen = GetDC(0);
        if (screen == 0) return null;
        try
        {
            if (_memDc == 0 && !CreateBitmap(screen, w, h)) return null;
            if (!BitBlt(_memDc, 0, 0, w, h, screen, _target.X, _target.Y, SRCCOPY | CAPTUREBLT)) return null;
        }
        finally { ReleaseDC(0, screen); }
        // The DIB's memory is read directly, so GDI must have finished drawing into it.
        GdiFlush();
        var pixels = new byte[w * h * 4];
        Marshal.Copy(_bits, pixels, 0, pixels.Length);
        // GDI leaves the fourth byte undefined (usually 0); frames are opaque.
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        return pixels;
    }

    private bool CreateBitmap(nint screen, int w, int h)
    {
        var header = new CursorFactory.BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<CursorFactory.BITMAPINFOHEADER>(),
            biWidth = w,
            biHeight = -h, // negative = top-down rows, as CapturedFrame expects
            biPlanes = 1,
            biBitCount = 32,
        };
        _memDc = CreateCompatibleDC(screen);
        if (_memDc != 0)
            _dib = CreateDIBSection(screen, ref header, DIB_RGB_COLORS, out _bits, 0, 0);
        if (_memDc == 0 || _dib == 0)
        {
            FreeBitmap();
            return false;
        }
        _oldBitmap = SelectObject(_memDc, _dib);
        return true;
    }

    private void FreeBitmap()
    {
        // The DIB is selected out before it is deleted; a selected bitmap cannot be deleted.
        if (_memDc != 0 && _oldBitmap != 0) SelectObject(_memDc, _oldBitmap);
        if (_dib != 0) DeleteObject(_dib);
        if (_memDc != 0) DeleteDC(_memDc);
        _memDc = _dib = _oldBitmap = _bits = 0;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            FreeBitmap();
        }
    }
}
