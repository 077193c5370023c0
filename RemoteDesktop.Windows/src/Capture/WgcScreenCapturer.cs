using System.Diagnostics;
using System.Runtime.InteropServices;
using RemoteDesktop.Core.Capture;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT;
using WgcFramePool = Windows.Graphics.Capture.Direct3D11CaptureFramePool;
using WgcItem = Windows.Graphics.Capture.GraphicsCaptureItem;
using WgcSession = Windows.Graphics.Capture.GraphicsCaptureSession;
using DxPixelFormat = Windows.Graphics.DirectX.DirectXPixelFormat;
using DxDevice = Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice;

namespace RemoteDesktop.Windows.Capture;

/// <summary>
/// Windows.Graphics.Capture (WGC) tabanlı ekran yakalayıcı. Donanım hızlandırmalı Direct3D 11 frame pool;
/// çerçeveler GPU'da bir staging dokusuna kopyalanır, Map edilip BGRA dizisine aktarılır.
/// Çift staging ile GPU→CPU kopyası bir çerçeve geriden okunur.
/// </summary>
public sealed partial class WgcScreenCapturer : IScreenCapturer
{
    // --- WinRT interop arayüzleri (COM view) ---
    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        [PreserveSig]
        int GetInterface(ref Guid iid, out nint o);
    }

    // --- GraphicsCaptureItem için COM view arayüzü (IGraphicsCaptureItemInterop) ---
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        [PreserveSig]
        int CreateForWindow(nint window, ref Guid iid, out nint result);

        [PreserveSig]
        int CreateForMonitor(nint monitor, ref Guid iid, out nint result);
    }

    private static readonly Guid IID_IGraphicsCaptureItem =
        new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    [DllImport("d3d11.dll", PreserveSig = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    private const uint MONITOR_DEFAULTTOPRIMARY = 1;
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("combase.dll", PreserveSig = true, CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string sourceString, int length, out nint hstring);

    [DllImport("combase.dll", PreserveSig = true)]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll", PreserveSig = true)]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly DxDevice _winrtDevice;
    private WgcItem _item;
    private WgcFramePool _framePool;
    private WgcSession? _session;
    private ID3D11Texture2D? _stagingA;
    private ID3D11Texture2D? _stagingB;
    private bool _writeIsA = true;
    private bool _readyIsA;
    private bool _hasReady;
    private int _readyW;
    private int _readyH;
    private IReadOnlyList<MonitorInfo> _monitors;
    private int _current;
    private readonly object _gate = new();
    private readonly ManualResetEventSlim _frameArrived = new(false);

    public int ScreenWidth { get; private set; }
    public int ScreenHeight { get; private set; }

    public WgcScreenCapturer()
    {
        if (!WgcSession.IsSupported())
            throw new NotSupportedException("Windows.Graphics.Capture bu makinede desteklenmiyor.");

        // The WinRT device handed to the frame pool wraps this same device, so frame textures and
        // the staging copies live on one device, which CopyResource requires.
        var hr = D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null, out _device, out _context);
        hr.CheckError();

        using (var dxgiDevice = _device.QueryInterface<IDXGIDevice>())
        {
            int hrInterop = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out nint winrtPtr);
            if (hrInterop < 0)
                Marshal.ThrowExceptionForHR(hrInterop);
            try
            {
                _winrtDevice = WinRT.MarshalInspectable<DxDevice>.FromAbi(winrtPtr);
            }
            finally
            {
                // The out pointer holds a reference owned here; it is released once the WinRT
                // wrapper exists.
                // FromAbi takes its own reference, so the one returned by the native call is
                // released here whatever happens.
                Marshal.Release(winrtPtr);
            }
        }

        _monitors = MonitorEnumerator.All();
        InitSession(MonitorEnumerator.PrimaryIndex(_monitors));
    }

    /// <summary>
    /// Never reports fewer than one monitor, so the running capture is still selectable when
    /// enumeration finds nothing.
    /// Never less than one, matching GetMonitors, which reports one monitor of the current size
    /// when enumeration found none.
    /// </summary>
    public int MonitorCount => Math.Max(1, _monitors.Count);

    public int CurrentMonitor => _current;

    public (int X, int Y) CurrentMonitorOrigin =>
        _current >= 0 && _current < _monitors.Count
            ? (_monitors[_current].X, _monitors[_current].Y)
            : (0, 0);

    public IReadOnlyList<MonitorDescriptor> GetMonitors()
    {
        // With no enumerated monitors, one primary entry sized from the live capture item is
        // returned.
        if (_monitors.Count == 0)
            return new[] { new MonitorDescriptor(0, ScreenWidth, ScreenHeight, true) };
        var result = new MonitorDescriptor[_monitors.Count];
        for (int i = 0; i < _monitors.Count; i++)
        {
            var m = _monitors[i];
            result[i] = new MonitorDescriptor(i, m.Width, m.Height, m.IsPrimary);
        }
        return result;
    }

    public void SelectMonitor(int index)
    {
        lock (_gate)
        {
            // Re-enumerated on every call so the index refers to the current layout; an
            // out-of-range index or the current one keeps the running session.
            // The monitor list is read again before the index is checked, so a monitor unplugged
            // since the last call is rejected rather than used.
            _monitors = MonitorEnumerator.All();
            if (index < 0 || index >= _monitors.Count || index == _current)
                return;
            InitSession(index);
        }
    }

    /// <summary>
    /// Builds and starts the new item, pool and session before anything old is touched.
    /// </summary>
    private void InitSession(int index)
    {
        var item = CreateItemForMonitor(MonitorHandle(index));
        // Two buffers at the item's size; free-threaded so FrameArrived fires on a worker thread
        // without a dispatcher.
        // Two buffers in a free-threaded pool: FrameArrived fires on a worker thread and only sets
        // the event, while frames are pulled under _gate.
        var framePool = WgcFramePool.CreateFreeThreaded(_winrtDevice, DxPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        framePool.FrameArrived += (_, _) => _frameArrived.Set();
        var session = framePool.CreateCaptureSession(item);
        // Failure to set the property is ignored so capture still starts, with the cursor
        // included.
        // Some Windows builds lack this property; on them capture runs with the default cursor
        // setting.
        try { session.IsCursorCaptureEnabled = false; } catch (Exception) { }
        session.StartCapture();

        // Old objects go only after the new session runs; staging textures are rebuilt at the new
        // size and any pending frame from the old monitor is dropped.
        // The old session, pool and stagings are dropped only after the new session has started,
        // so if creating it throws, the old capture keeps working.
        _session?.Dispose();
        _framePool?.Dispose();
        _stagingA?.Dispose();
        _stagingA = null;
        _stagingB?.Dispose();
        _stagingB = null;
        // Stagings are rebuilt at the new monitor size on the next frame, and a pending frame of
        // the old size is discarded.
        _hasReady = false;
        _item = item;
        _framePool = framePool;
        _session = session;
        ScreenWidth = item.Size.Width;
        ScreenHeight = item.Size.Height;
        // Falls back to 0, matching MonitorHandle's primary-monitor fallback.
        _current = index >= 0 && index < _monitors.Count ? index : 0;
    }

    /// <summary>
    /// The handle is resolved from the centre point of the stored rectangle; an index out of range
    /// falls back to the primary monitor.
    /// </summary>
    private nint MonitorHandle(int index)
    {
        if (index >= 0 && index < _monitors.Count)
        {
            var m = _monitors[index];
            // Uses the monitor's centre, e.g. X 1920 and width 2560 give 3200; the nearest lookup
            // still answers if the layout shifted since enumeration.
            return MonitorFromPoint(new POINT { X = m.X + m.Width / 2, Y = m.Y + m.Height / 2 }, MONITOR_DEFAULTTONEAREST);
        }
        return MonitorFromPoint(new POINT { X = 0, Y = 0 }, MONITOR_DEFAULTTOPRIMARY);
    }

    // Son çağrıda WGC çerçeve beklemesine ve GPU→CPU kopyalarına harcanan süre (mikrosaniye).
    public long LastWaitMicros { get; private set; }

    public long LastCopyMicros { get; private set; }

    /// <summary>
    /// Multiplies before dividing to keep sub-millisecond precision: at 10,000,000 ticks per
    /// second, 25,000 ticks give 2,500 µs.
    /// Converts Stopwatch ticks to microseconds; the multiply comes first so short intervals do not
    /// round down to zero.
    /// </summary>
    private static long Micros(long from) =>
        ((Stopwatch.GetTimestamp() - from) * 1_000_000) / Stopwatch.Frequency;

    /// <summary>
    /// Returns the frame captured one call earlier; the newest stays in staging until the next
    /// frame or until the wait ends, when FlushPending returns it. Null only when nothing arrived
    /// and nothing is pending.
    /// </summary>
    public CapturedFrame? TryCaptureFrame(int timeoutMs = 100)
    {
        lock (_gate)
        {
            long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
            LastWaitMicros = 0;
            LastCopyMicros = 0;
            while (true)
            {
                // Reset before polling, so a signal raised after TryGetNextFrame returns null
                // still wakes the wait below; resetting afterwards could lose it.
                // Reset comes before polling the pool, so a frame that lands after the poll still
                // sets the event and ends the wait at once.
                _frameArrived.Reset();
                using (var frame = _framePool.TryGetNextFrame())
                {
                    if (frame is not null)
                    {
                        var copyStart = Stopwatch.GetTimestamp();
                        // The first frame after a start or a flush has no earlier one to return:
                        // it stays pending while the wait goes on, as any newest frame does.
                        try { if (CopyFrameToBgra(frame) is { } copied) return copied; }
                        finally { LastCopyMicros += Micros(copyStart); }
                    }
                }

                // Recomputed each pass so all waits together stay within timeoutMs; a timeout of 0
                // polls once.
                int remaining = (int)(deadline - Environment.TickCount64);
                // When time runs out, the frame still held in the ready staging is handed back
                // instead of nothing; null only if no frame is pending.
                if (remaining <= 0)
                    return FlushPending();

                long waitStart = Stopwatch.GetTimestamp();
                bool signaled = _frameArrived.Wait(remaining);
                LastWaitMicros += Micros(waitStart);
                if (!signaled)
                    return FlushPending();
            }
        }
    }

    private CapturedFrame? CopyFrameToBgra(global::Windows.Graphics.Capture.Direct3D11CaptureFrame frame)
    {
        var access = frame.Surface.As<IDirect3DDxgiInterfaceAccess>();
        var iid = typeof(ID3D11Texture2D).GUID;
        int hr = access.GetInterface(ref iid, out nint texPtr);
        if (hr < 0)
            Marshal.ThrowExceptionForHR(hr);

        using var source = new ID3D11Texture2D(texPtr);
        EnsureStagings();

        // Copies into the write staging while the other one, filled on the previous call, is
        // mapped; mapping the texture just written would stall until the GPU copy finished.
        _context.CopyResource(_writeIsA ? _stagingA! : _stagingB!, source);

        // Each call returns the frame copied on the previous call, not this one, so the GPU copy
        // just issued has a full frame to finish before it is mapped and read.
        CapturedFrame? frameBgra = _hasReady
            ? MapStagingToBgra(_readyIsA ? _stagingA! : _stagingB!, _readyW, _readyH)
            : null;

        // The staging just written becomes the ready one and writes move to the other, so a
        // staging is never mapped while the next copy is going into it.
        _readyIsA = _writeIsA;
        // Stagings are recreated per session at ScreenWidth × ScreenHeight, so these match the
        // texture just written.
        _readyW = ScreenWidth;
        _readyH = ScreenHeight;
        _hasReady = true;
        _writeIsA = !_writeIsA;
        return frameBgra;
    }

    private CapturedFrame? FlushPending()
    {
        if (!_hasReady)
            return null;
        // Cleared before mapping so the same frame is never returned twice.
        _hasReady = false;
        var copyStart = Stopwatch.GetTimestamp();
        try { return MapStagingToBgra(_readyIsA ? _stagingA! : _stagingB!, _readyW, _readyH); }
        finally { LastCopyMicros += Micros(copyStart); }
    }

    private unsafe CapturedFrame MapStagingToBgra(ID3D11Texture2D staging, int w, int h)
    {
        var map = _context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            var dest = new byte[w * h * 4];
            int rowBytes = w * 4;
            var src = (byte*)map.DataPointer;
            // Single copy only when rows carry no padding; otherwise each row is copied and the
            // pitch padding skipped, e.g. width 1366 gives 5464 bytes per row inside a larger
            // RowPitch.
            // Rows are copied one by one when the driver pads each row; with 1920 pixels the dense
            // stride is 7680 bytes, but RowPitch may be larger.
            if ((nuint)map.RowPitch == (nuint)rowBytes)
            {
                Marshal.Copy((nint)src, dest, 0, dest.Length);
            }
            else
            {
                for (int row = 0; row < h; row++)
                    Marshal.Copy((nint)(src + (nint)((nuint)row * (nuint)map.RowPitch)), dest, row * rowBytes, rowBytes);
            }
            return new CapturedFrame(w, h, dest);
        }
        finally
        {
            _context.Unmap(staging, 0);
        }
    }

    private void EnsureStagings()
    {
        // Both stagings are created and cleared together, so checking A is enough.
        if (_stagingA is not null)
            return;

        var desc = new Texture2DDescription
        {
            Width = (uint)ScreenWidth,
            Height = (uint)ScreenHeight,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None
        };

        _stagingA = _device.CreateTexture2D(desc);
        _stagingB = _device.CreateTexture2D(desc);
        // A fresh pair holds no copied frame yet.
        _writeIsA = true;
        _hasReady = false;
    }

    public void Dispose()
    {
        _session?.Dispose();
        _framePool?.Dispose();
        _winrtDevice?.Dispose();
        _frameArrived.Dispose();
        _stagingA?.Dispose();
        _stagingB?.Dispose();
        _context?.Dispose();
        _device?.Dispose();
    }
}
