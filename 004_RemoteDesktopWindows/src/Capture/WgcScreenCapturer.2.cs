using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using RemoteDesktop.Core.Capture;
using WinRT;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinrtDevice = global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice;

namespace RemoteDesktop.Windows.Capture;

public sealed partial class WgcScreenCapturer : IScreenCapturer
{
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        int CreateForWindow(
            IntPtr window,
            [In] ref Guid iid,
            [Out] out IntPtr result);

        int CreateForMonitor(
            IntPtr monitor,
            [In] ref Guid iid,
            [Out] out IntPtr result);
    }

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        int GetInterface([In] ref Guid iid, out IntPtr interfacePointer);
    }

    private static readonly Guid IID_IGraphicsCaptureItem =
        new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    private const uint MONITOR_DEFAULTTOPRIMARY = 1;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string sourceString,
        int length,
        out IntPtr hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(
        IntPtr activatableClassId,
        ref Guid iid,
        out IntPtr factory);

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly WinrtDevice _winrtDevice;
    private GraphicsCaptureItem _item;
    private Direct3D11CaptureFramePool _framePool;
    private GraphicsCaptureSession _session;
    private ID3D11Texture2D? _stagingA;
    private ID3D11Texture2D? _stagingB;
    private bool _writeIsA = true;
    private bool _readyIsA;
    private bool _hasReady;
    private int _readyW, _readyH;

    private readonly object _gate = new();
    private readonly ManualResetEventSlim _frameArrived = new(false);
    private IReadOnlyList<MonitorInfo> _monitors;
    private int _current;

    public int ScreenWidth { get; private set; }
    public int ScreenHeight { get; private set; }

    public WgcScreenCapturer()
    {
        if (!GraphicsCaptureSession.IsSupported())
            throw new NotSupportedException("Windows.Graphics.Capture bu makinede desteklenmiyor.");

        D3D11.D3D11CreateDevice(
            null,
            DriverType.Hardware,
            DeviceCreationFlags.BgraSupport,
            null,
            out _device,
            out _context).CheckError();

        using (var dxgi = _device.QueryInterface<IDXGIDevice>())
        {
            int hr = CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var inspectable);
            Marshal.ThrowExceptionForHR(hr);
            try
            {
                // FromAbi takes its own reference, so the one returned by the native call is
                // released here whatever happens.
                _winrtDevice = MarshalInspectable<WinrtDevice>.FromAbi(inspectable);
            }
            finally
            {
                Marshal.Release(inspectable);
            }
        }

        _monitors = MonitorEnumerator.All();
        InitSession(MonitorEnumerator.PrimaryIndex(_monitors));
    }

    /// <summary>
    /// Never less than one, matching GetMonitors, which reports one monitor of the current size
    /// when enumeration found none.
    /// </summary>
    public int MonitorCount => Math.Max(1, _monitors.Count);
    public int CurrentMonitor => _current;
    public (int x, int y) CurrentMonitorOrigin =>
        (_current >= 0 && _current < _monitors.Count) ? (_monitors[_current].X, _monitors[_current].Y) : (0, 0);

    public IReadOnlyList<MonitorDescriptor> GetMonitors()
    {
        if (_monitors.Count == 0)
            return new[] { new MonitorDescriptor(0, ScreenWidth, ScreenHeight, Primary: true) };
        var arr = new MonitorDescriptor[_monitors.Count];
        for (int i = 0; i < _monitors.Count; i++)
        {
            var m = _monitors[i];
            arr[i] = new MonitorDescriptor(i, m.Width, m.Height, m.IsPrimary);
        }
        return arr;
    }

    public void SelectMonitor(int index)
    {
        lock (_gate)
        {
            _monitors = MonitorEnumerator.All();
            // The monitor list is read again before the index is checked, so a monitor unplugged
            // since the last call is rejected rather than used.
            if (index < 0 || index >= _monitors.Count || index == _current) return;
            InitSession(index);
        }
    }

    private void InitSession(int index)
    {
        var item = CreateItemForMonitor(MonitorHandle(index));
        // Two buffers in a free-threaded pool: FrameArrived fires on a worker thread and only sets
        // the event, while frames are pulled under _gate.
        var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        pool.FrameArrived += (_, _) => _frameArrived.Set();
        var session = pool.CreateCaptureSession(item);
        // Some Windows builds lack this property; on them capture runs with the default cursor
        // setting.
        try { session.IsCursorCaptureEnabled = false; } catch { }
        session.StartCapture();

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
        _framePool = pool;
        _session = session;
        ScreenWidth = item.Size.Width;
        ScreenHeight = item.Size.Height;
        _current = (index >= 0 && index < _monitors.Count) ? index : 0;
    }

    /// <summary>
    /// The handle is resolved from the centre point of the stored rectangle; an index out of range
    /// falls back to the primary monitor.
    /// </summary>
    private IntPtr MonitorHandle(int index)
    {
        if (index >= 0 && index < _monitors.Count)
        {
            var m = _monitors[index];
            return MonitorFromPoint(
                new POINT { X = m.X + m.Width / 2, Y = m.Y + m.Height / 2 }, MONITOR_DEFAULTTONEAREST);
        }
        return MonitorFromPoint(new POINT { X = 0, Y = 0 }, MONITOR_DEFAULTTOPRIMARY);
    }

    public long LastWaitMicros { get; private set; }
    public long LastCopyMicros { get; private set; }

    /// <summary>
    /// Converts Stopwatch ticks to microseconds; the multiply comes first so short intervals do not
    /// round down to zero.
    /// </summary>
    private static long Micros(long from) =>
        (Stopwatch.GetTimestamp() - from) * 1_000_000 / Stopwatch.Frequency;

    public CapturedFrame? TryCaptureFrame(int timeoutMs = 100)
    {
        lock (_gate)
        {
            long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
            LastWaitMicros = 0;
            LastCopyMicros = 0;

            while (true)
            {
                // Reset comes before polling the pool, so a frame that lands after the poll still
                // sets the event and ends the wait at once.
                _frameArrived.Reset();

                int remain;
                using (var frame = _framePool.TryGetNextFrame())
                {
                    if (frame != null)
                    {
                        long c0 = Stopwatch.GetTimestamp();
                        try { return CopyFrameToBgra(frame); }
                        finally { LastCopyMicros += Micros(c0); }
                    }
                }

                remain = (int)(deadline - Environment.TickCount64);
                // When time runs out, the frame still held in the ready staging is handed back
                // instead of nothing; null only if no frame is pending.
                if (remain <= 0) return FlushPending();

                long w0 = Stopwatch.GetTimestamp();
                bool arrived = _frameArrived.Wait(remain);
                LastWaitMicros += Micros(w0);

                if (!arrived) return FlushPending();
            }
        }
    }

    private CapturedFrame? CopyFrameToBgra(Direct3D11CaptureFrame frame)
    {
        var access = frame.Surface.As<IDirect3DDxgiInterfaceAccess>();
        var iid = typeof(ID3D11Texture2D).GUID;
        int hr = access.GetInterface(ref iid, out var unk);
        Marshal.ThrowExceptionForHR(hr);

        using var srcTexture = new ID3D11Texture2D(unk);
        EnsureStagings();
        var dst = _writeIsA ? _stagingA! : _stagingB!;
        _context.CopyResource(dst, srcTexture);

        // Each call returns the frame copied on the previous call, not this one, so the GPU copy
        // just issued has a full frame to finish before it is mapped and read.
        CapturedFrame? result = _hasReady
            ? MapStagingToBgra(_readyIsA ? _stagingA! : _stagingB!, _readyW, _readyH)
            : null;

        // The staging just written becomes the ready one and writes move to the other, so a
        // staging is never mapped while the next copy is going into it.
        _readyIsA = _writeIsA;
        _readyW = ScreenWidth;
        _readyH = ScreenHeight;
        _hasReady = true;
        _writeIsA = !_writeIsA;
        return result;
    }

    private CapturedFrame? FlushPending()
    {
        if (!_hasReady) return null;
        _hasReady = false;
        long c0 = Stopwatch.GetTimestamp();
        try { return MapStagingToBgra(_readyIsA ? _stagingA! : _stagingB!, _readyW, _readyH); }
        finally { LastCopyMicros += Micros(c0); }
    }

    private unsafe CapturedFrame MapStagingToBgra(ID3D11Texture2D staging, int w, int h)
    {
        var mapped = _context.Map(staging, 0, MapMode.Read);
        try
        {
            var managed = new byte[w * h * 4];
            int dstStride = w * 4;
            var src = (byte*)mapped.DataPointer;
            // Rows are copied one by one when the driver pads each row; with 1920 pixels the dense
            // stride is 7680 bytes, but RowPitch may be larger.
            if (mapped.RowPitch == (uint)dstStride)
            {
                Marshal.Copy((IntPtr)src, managed, 0, managed.Length);
            }
            else
            {
                for (int y = 0; y < h; y++)
                    Marshal.Copy((IntPtr)(src + y * (long)mapped.RowPitch), managed, y * dstStride, dstStride);
            }
            return new CapturedFrame(w, h, managed);
        }
        finally
        {
            _context.Unmap(staging, 0);
        }
    }

    private void EnsureStagings()
    {
        // Both stagings are made together and cleared together, so checking A alone is enough.
        if (_stagingA != null) return;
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
            MiscFlags = ResourceOptionFlags.None,
        };
        _stagingA = _device.CreateTexture2D(desc);
        _stagingB = _device.CreateTexture2D(desc);
        _writeIsA = true;
        _hasReady = false;
    }

    public void Dispose()
    {
        _session?.Dispose();
        _framePool?.Dispose();
        _frameArrived.Dispose();
        _stagingA?.Dispose();
        _stagingB?.Dispose();
        _context?.Dispose();
        _device?.Dispose();
    }
}
