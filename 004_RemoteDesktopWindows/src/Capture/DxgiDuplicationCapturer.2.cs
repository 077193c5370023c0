using System.Runtime.InteropServices;
using System.Collections.Generic;
using RemoteDesktop.Core.Capture;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;
using static Vortice.DXGI.DXGI;

namespace RemoteDesktop.Windows.Capture;

/// <summary>
/// DXGI Desktop Duplication ile donanım hızlandırmalı, düşük-gecikmeli ekran yakalama.
/// Her kare bir staging dokusu üzerinden CPU belleğine kopyalanır.
/// </summary>
public sealed class DxgiDuplicationCapturer : IScreenCapturer, IDisposable
{
    /// <summary>
    /// These HRESULTs are above int.MaxValue, so unchecked casts are needed to compare them with
    /// r.Code.
    /// </summary>
    private const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);
    private const int DXGI_ERROR_ACCESS_LOST = unchecked((int)0x887A0026);

    /// <summary>
    /// Serializes frame capture, monitor switching and disposal, which all replace or use the same
    /// COM objects.
    /// </summary>
    private readonly object _gate = new();

    private ID3D11Device _device;
    private ID3D11DeviceContext _context;
    private IDXGIOutput1 _output;
    private IDXGIOutputDuplication _duplication;
    private ID3D11Texture2D _staging;
    private readonly record struct Built(
        ID3D11Device Device,
        ID3D11DeviceContext Context,
        IDXGIOutput1 Output,
        IDXGIOutputDuplication Duplication,
        int Width,
        int Height);

    private IReadOnlyList<MonitorInfo> _monitors;
    private int _current;

    public int ScreenWidth { get; private set; }
    public int ScreenHeight { get; private set; }

    /// <summary>
    /// Yakalayıcıyı kurar; kurulamazsa nedenini <paramref name="failure"/> ile döndürür
    /// (ör. uzak oturumlarda Desktop Duplication kurulamayabilir).
    /// </summary>
    public static DxgiDuplicationCapturer? TryCreate(out string? failure)
    {
        DxgiDuplicationCapturer? c = null;
        try { failure = null; c = new DxgiDuplicationCapturer(); return c; }
        catch (Exception ex)
        {
            c?.Dispose();
            failure = ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }

    public static DxgiDuplicationCapturer? TryCreate() => TryCreate(out _);

    private DxgiDuplicationCapturer()
    {
        _monitors = MonitorEnumerator.All();
        int primary = MonitorEnumerator.PrimaryIndex(_monitors);
        // If no primary monitor is found, the build targets the output at origin (0,0).
        int tx = primary >= 0 ? _monitors[primary].X : 0;
        int ty = primary >= 0 ? _monitors[primary].Y : 0;
        Built built = BuildForTarget(tx, ty);
        _device = built.Device; _context = built.Context; _output = built.Output;
        _duplication = built.Duplication;
        ScreenWidth = built.Width; ScreenHeight = built.Height;
        _current = primary >= 0 ? primary : 0;
    }

    /// <summary>
    /// The count is never below 1, which matches the single descriptor GetMonitors returns for an
    /// empty list.
    /// </summary>
    public int MonitorCount => Math.Max(1, _monitors.Count);

    public int CurrentMonitor => _current;

    public (int, int) CurrentMonitorOrigin
    {
        get
        {
            if (_current < 0 || _current >= _monitors.Count) return (0, 0);
            return (_monitors[_current].X, _monitors[_current].Y);
        }
    }

    public IReadOnlyList<MonitorDescriptor> GetMonitors()
    {
        // With no enumerated monitors, a single primary descriptor is built from the current
        // capture size.
        if (_monitors.Count == 0)
            return new[] { new MonitorDescriptor(0, ScreenWidth, ScreenHeight, true) };
        var result = new MonitorDescriptor[_monitors.Count];
        for (int i = 0; i < _monitors.Count; i++)
        {
            MonitorInfo m = _monitors[i];
            result[i] = new MonitorDescriptor(i, m.Width, m.Height, m.IsPrimary);
        }
        return result;
    }

    /// <summary>
    /// Hedef monitöre geçer; yeni hat kurulamazsa mevcut yakalama olduğu gibi kalır.
    /// </summary>
    public void SelectMonitor(int index)
    {
        lock (_gate)
        {
            // The monitor list is refreshed first, so the index is checked against the current
            // layout and not the one seen at construction.
            _monitors = MonitorEnumerator.All();
            if (index < 0 || index >= _monitors.Count || index == _current) return;
            MonitorInfo target = _monitors[index];
            Built built;
            try { built = BuildForTarget(target.X, target.Y); }
            catch (Exception) { return; }
            // The new pipeline is built before anything is disposed, so a failed build returns
            // above and leaves the current capture untouched. Reversing this order would leave the
            // capturer with nothing to capture from.
            DisposeDuplication();
            _staging?.Dispose();
            // Nulling the staging texture makes EnsureStaging create a new one at the new
            // monitor's size on the next frame.
            _staging = null;
            _output.Dispose();
            _context.Dispose();
            _device.Dispose();
            _device = built.Device; _context = built.Context; _output = built.Output;
            _duplication = built.Duplication;
            ScreenWidth = built.Width; ScreenHeight = built.Height;
            _current = index;
        }
    }

    /// <summary>
    /// Hedef çıkışı bulur; D3D11 adaptöre duplication aktarımı bazı GPU/sürücü/çıkış
    /// ikilileri için DXGI_ERROR_UNSUPPORTED verir — adaptörler sırayla denenir.
    /// </summary>
    private static Built BuildForTarget(int x, int y)
    {
        using var factory = CreateDXGIFactory1<IDXGIFactory1>();
        var chosen = new List<(IDXGIAdapter1 Adapter, IDXGIOutput Out, string Name)>();
        // EnumAdapters1 fails once the index passes the last adapter, and that ends the loop.
        for (uint ai = 0; factory.EnumAdapters1(ai, out var adapter).Success; ai++)
        {
            var matched = false;
            for (uint oi = 0; ((IDXGIAdapter)adapter).EnumOutputs(oi, out var outp).Success; oi++)
            {
                // An output is matched by its desktop top-left corner, which is the monitor origin
                // passed in.
                if (outp.Description.DesktopCoordinates.Left == x
                    && outp.Description.DesktopCoordinates.Top == y)
                {
                    chosen.Add((adapter, outp, (adapter.Description1.Description ?? "?").Trim()));
                    matched = true;
                }
                else outp.Dispose();
            }
            // Matched adapters stay in chosen and are disposed in the finally block.
            if (!matched) adapter.Dispose();   // eşleşmeyen adaptör hemen bırakılır
        }
        if (chosen.Count == 0)
            throw new NotSupportedException($"DXGI: hedef çıkış bulunamadı ({x},{y}).");

        var errors = new List<string>();
        try
        {
            foreach (var (adapter, outp, name) in chosen)
            {
                ID3D11Device? device = null; ID3D11DeviceContext? context = null; IDXGIOutput1? output = null; IDXGIOutputDuplication? dup = null;
                try
                {
                    // When an explicit adapter is passed, D3D11CreateDevice requires
                    // DriverType.Unknown.
                    var hr = D3D11CreateDevice(adapter, DriverType.Unknown,
                                               DeviceCreationFlags.BgraSupport, null,
                                               out device, out context);
                    hr.CheckError();
                    output = outp.QueryInterface<IDXGIOutput1>();
                    // Desktop duplication-only attempt: do NOT request FP16 formats.
                    // Retain DuplicateOutput as the fallback for GPUs/drivers lacking IDXGIOutput5.
                    dup = Duplicate(output, device);
                    var desc = dup.Description;
                    // Rotated modes are rejected because the copy assumes an unrotated Width x
                    // Height image. Throwing here moves on to the next adapter.
                    if (desc.Rotation != Vortice.DXGI.ModeRotation.Unspecified
                        && desc.Rotation != Vortice.DXGI.ModeRotation.Identity)
                        throw new NotSupportedException("döndürülmüş ekran: " + desc.Rotation);
                    return new Built(device,
                        context,
                        output,
                        dup,
                        (int)desc.ModeDescription.Width,
                        (int)desc.ModeDescription.Height);
                }
                catch (Exception ex)
                {
                    // Hatayı satır sonlarından arındırarak biriktir.
                    errors.Add($"[{name}] {ex.GetType().Name}: "
                        + ex.Message.Replace('\r', ' ').Replace('\n', ' ').Trim());
                    dup?.Dispose();
                    output?.Dispose();
                    context?.Dispose();
                    device?.Dispose();
                }
            }
        }
        finally
        {
            // Aday adaptör ve çıkışları temizle; başarılı yol kendi IDXGIOutput1 referansını tutar.
            foreach (var (ad, dispO, _) in chosen) { dispO.Dispose(); ad.Dispose(); }
        }
        // This is reached only when every candidate adapter failed. The message lists each
        // adapter's error.
        throw new NotSupportedException("DXGI: hiçbir adaptör çoğaltamadı → "
            + string.Join(" || ", errors));
    }

    public CapturedFrame? TryCaptureFrame(int timeoutMs = 100)
    {
        lock (_gate)
        {
            if (_duplication is null && !TryRecreateDuplication()) return null; // erişimi kaybetmiş; henüz yeniden kurulmadı
            var r = _duplication.AcquireNextFrame((uint)Math.Max(0, timeoutMs), out var info, out IDXGIResource? resource);
            // Diag: imleç durumunu saniyede en fazla bir kez logla.
            long ts = Environment.TickCount64;
            // Logs at most once every 1000 ms.
            if (ts - _cursorDiagLast >= 1000)
            {
                _cursorDiagLast = ts;
                RemoteDesktop.Windows.Storage.CursorDiag.Log(
                    $"DXGI pointer: Visible={info.PointerPosition.Visible} "
                    + $"pos=({info.PointerPosition.Position.X},{info.PointerPosition.Position.Y}) "
                    + $"lastMouseUpd={info.LastMouseUpdateTime}");
            }
            // A timeout acquires no frame, so there is nothing to release here.
            if (r.Code == DXGI_ERROR_WAIT_TIMEOUT) return null;            // statik ekran: yeni kare yok
            // The duplication is dropped after access is lost, and the next TryCaptureFrame call
            // rebuilds it on the same device and output.
            if (r.Code == DXGI_ERROR_ACCESS_LOST) { DisposeDuplication(); return null; }
            if (r.Failure) { resource?.Dispose(); return null; }
            try
            {
                var (moves, dirty) = ReadDamage(info);
                using var texture = resource!.QueryInterface<ID3D11Texture2D>();
                byte[] data = CopyToCpu(texture);
                // Genişlik/yükseklik her zaman geçerli ekranın tam boyutudur.
                return new CapturedFrame(ScreenWidth, ScreenHeight, data, dirty, moves);
            }
            catch { return null; }
            finally
            {
                resource?.Dispose();
                // ReleaseFrame runs on every path after a successful acquire, including failed
                // copies. Otherwise the next AcquireNextFrame cannot get a new frame.
                try { _duplication?.ReleaseFrame(); } catch { }
            }
        }
    }

    /// <summary>
    /// Kare başına hasar: DXGI'nın bildirdiği taşıma (move) ve kirli (dirty) dikdörtgenler.
    /// </summary>
    private (IReadOnlyList<ScreenMove> Moves, IReadOnlyList<ScreenRect> Dirty) ReadDamage(
        OutduplFrameInfo info)
    {
        int metaBytes = (int)info.TotalMetadataBufferSize;
        if (metaBytes <= 0) return (System.Array.Empty<ScreenMove>(), System.Array.Empty<ScreenRect>());
        int rectSize = Marshal.SizeOf<OutduplMoveRect>();
        // The metadata buffer holds both move and dirty rects, so its total size is an upper bound
        // for the move rects. For example, 100 bytes with 24-byte move rects gives 100/24+1 = 5
        // slots.
        var moveBuf = new OutduplMoveRect[metaBytes / rectSize + 1];
        uint moveRectBytes = 0;
        if (_duplication.GetFrameMoveRects((uint)metaBytes, moveBuf, out moveRectBytes).Failure)
            return (System.Array.Empty<ScreenMove>(), System.Array.Empty<ScreenRect>());
        // The dirty rects get whatever metadata the move rects did not use. For example, 100 - 24
        // = 76 bytes gives 76/16+1 = 5 RawRect slots of 16 bytes each.
        int dirtyBytes = metaBytes - (int)moveRectBytes;
        var dirtyBuf = new RawRect[Math.Max(1, dirtyBytes / 16 + 1)];
        uint dirtyRectBytes = 0;
        if (dirtyBytes > 0
            && _duplication.GetFrameDirtyRects((uint)dirtyBytes, dirtyBuf, out dirtyRectBytes).Failure)
            dirtyRectBytes = 0;
        // The count comes from the bytes actually written, not from the buffer length.
        int moveCount = (int)((uint)moveRectBytes / (uint)rectSize);
        var moves = new ScreenMove[moveCount];
        for (int i = 0; i < moveCount; i++)
        {
            var m = moveBuf[i];
            moves[i] = new ScreenMove(m.SourcePoint.X, m.SourcePoint.Y,
                new ScreenRect(m.DestinationRect.Left, m.DestinationRect.Top,
                    m.DestinationRect.Right - m.DestinationRect.Left,
                    m.DestinationRect.Bottom - m.DestinationRect.Top));
        }
        int dirtyCount = (int)(dirtyRectBytes / 16);
        var dirty = new ScreenRect[dirtyCount];
        for (int i = 0; i < dirtyCount; i++)
        {
            var r = dirtyBuf[i];
            dirty[i] = new ScreenRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        }
        return (moves, dirty);
    }

    private long _cursorDiagLast;

    private unsafe byte[] CopyToCpu(ID3D11Texture2D texture)
    {
        EnsureStaging();
        // Kırpma yok: tam ScreenWidth*ScreenHeight piksellik, hedef monitör-yerel ofsetli (0,0)
        // görüntüsü alınıyor.
        _context.CopyResource(_staging, texture);
        var mapped = _context.Map(_staging, 0, MapMode.Read);
        try
        {
            // The output rows are tightly packed. The mapped RowPitch can be larger than Width*4,
            // so rows are copied one at a time. For example, at 1920 wide each row is 7680 bytes,
            // read from every RowPitch offset.
            var bytes = new byte[ScreenWidth * ScreenHeight * 4];
            var src = (byte*)mapped.DataPointer;
            int rowBytes = ScreenWidth * 4;
            for (int y = 0; y < ScreenHeight; y++)
                Marshal.Copy((nint)src + y * (nint)mapped.RowPitch, bytes, y * rowBytes, rowBytes);
            return bytes;
        }
        finally { _context.Unmap(_staging, 0); }
    }

    private void EnsureStaging()
    {
        // The staging texture is created once per screen size and reused for every frame.
        if (_staging is not null) return;
        var desc = new Texture2DDescription
        {
            Width = (uint)ScreenWidth, Height = (uint)ScreenHeight,
            MipLevels = 1, ArraySize = 1,
            Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None
        };
        _staging = _device.CreateTexture2D(desc);
    }

    private bool TryRecreateDuplication()
    {
        // On failure _duplication stays null, so every later capture call tries again.
        try { _duplication = Duplicate(_output, _device); return true; }
        catch { return false; }
    }

    /// <summary>Masaüstü çoğaltma: mümkünse BGRA biçimiyle IDXGIOutput5 yolu,
    /// olmazsa eski DuplicateOutput yolu.</summary>
    private static IDXGIOutputDuplication Duplicate(IDXGIOutput1 output, ID3D11Device device)
    {
        // Only BGRA is requested, which matches the B8G8R8A8 staging texture that CopyResource
        // copies into.
        var formats = new Vortice.DXGI.Format[] {
            Vortice.DXGI.Format.B8G8R8A8_UNorm };
        try
        {
            using var output5 = output.QueryInterface<Vortice.DXGI.IDXGIOutput5>();
            return output5.DuplicateOutput1(device, 0, formats);
        }
        catch
        {
            // This path is taken when IDXGIOutput5 is not available or DuplicateOutput1 throws.
            return output.DuplicateOutput(device);
        }
    }

    private void DisposeDuplication()
    {
        // Exceptions from Dispose are ignored so that the field is always cleared.
        try { _duplication?.Dispose(); } catch { }
        _duplication = null;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            DisposeDuplication();
            _staging?.Dispose();
            _output?.Dispose();
            _context?.Dispose();
            _device?.Dispose();
        }
    }
}
