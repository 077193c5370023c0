using RemoteDesktop.Core.Capture;
using RemoteDesktop.Windows.Storage;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RemoteDesktop.Windows.Capture;

/// <summary>DXGI Desktop Duplication ile yüksek FPS ekran yakalama (GDI'den çok daha hızlı).</summary>
/// <remarks>
/// DXGI Desktop Duplication ile donanım hızlandırmalı, düşük-gecikmeli ekran yakalama.
/// Her kare bir staging dokusu üzerinden CPU belleğine kopyalanır.
/// </remarks>
public sealed class DxgiDuplicationCapturer : IScreenCapturer
{
    /// <summary>
    /// These are HRESULT codes compared against AcquireNextFrame's result, not exceptions.
    /// These HRESULTs are above int.MaxValue, so unchecked casts are needed to compare them with
    /// r.Code.
    /// </summary>
    private const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);
    private const int DXGI_ERROR_ACCESS_LOST = unchecked((int)0x887A0026);

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutput1? _output;
    private IDXGIOutputDuplication? _duplication;
    private IDXGIResource? _acquired;
    /// <summary>
    /// Two slots let the pipeline map one frame while the next copy is pending.
    /// </summary>
    private readonly ID3D11Texture2D?[] _staging = new ID3D11Texture2D?[2];
    /// <summary>
    /// Serializes frame capture, monitor switching and disposal, which all replace or use the same
    /// COM objects.
    /// </summary>
    private readonly object _gate = new();

    private readonly DxgiFramePipeline _pipeline;

    private long _cursorDiagLast;

    public int ScreenWidth { get; private set; }
    public int ScreenHeight { get; private set; }

    /// <summary>
    /// Yakalayıcıyı kurar; kurulamazsa nedenini <paramref name="failure"/> ile döndürür
    /// (ör. uzak oturumlarda Desktop Duplication kurulamayabilir).
    /// </summary>
    public static DxgiDuplicationCapturer? TryCreate(out string? failure)
    {
        DxgiDuplicationCapturer? capturer = null;
        try
        {
            failure = null;
            capturer = new DxgiDuplicationCapturer();
            return capturer;
        }
        catch (Exception ex)
        {
            capturer?.Dispose();
            failure = $"{ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }

    public static DxgiDuplicationCapturer? TryCreate() => TryCreate(out _);

    private DxgiDuplicationCapturer()
    {
        // İlk ekran = Windows'un "ekran 1"i (bkz. MonitorEnumerator.PrimaryIndex).
        _monitors = MonitorEnumerator.All();
        // If no primary monitor is found, the index is negative and capture targets the desktop
        // origin (0,0).
        int primary = MonitorEnumerator.PrimaryIndex(_monitors);
        int px = primary >= 0 ? _monitors[primary].X : 0;
        int py = primary >= 0 ? _monitors[primary].Y : 0;

        var built = BuildForTarget(px, py);
        _device = built.Device;
        _context = built.Context;
        _output = built.Output;
        _duplication = built.Duplication;
        ScreenWidth = built.Width;
        ScreenHeight = built.Height;
        _current = primary >= 0 ? primary : 0;

        _pipeline = new DxgiFramePipeline(
            AcquireFrame,
            CopyToSlot,
            ReleaseAcquired,
            MapSlot,
            NowMs);
    }

    /// <summary>Monotonik milisaniye (zaman atlamalarına dayanıklı).</summary>
    private static long NowMs() => global::System.Diagnostics.Stopwatch.GetTimestamp() * 1000
        / global::System.Diagnostics.Stopwatch.Frequency;

    /// <summary>Monitör sayısı (en az 1).</summary>
    /// <remarks>
    /// The count is never below 1, which matches the single descriptor GetMonitors returns for an
    /// empty list.
    /// </remarks>
    public int MonitorCount => Math.Max(1, _monitors.Count);

    private IReadOnlyList<MonitorInfo> _monitors;
    private int _current;
    public int CurrentMonitor => _current;
    public (int X, int Y) CurrentMonitorOrigin =>
        _current >= 0 && _current < _monitors.Count ? (_monitors[_current].X, _monitors[_current].Y) : (0, 0);

    public IReadOnlyList<MonitorDescriptor> GetMonitors()
    {
        // With no enumerated monitors, one primary entry with the current capture size is
        // reported.
        if (_monitors.Count == 0)
            return [new MonitorDescriptor(0, ScreenWidth, ScreenHeight, true)];
        var result = new MonitorDescriptor[_monitors.Count];
        for (int i = 0; i < _monitors.Count; i++)
            result[i] = new MonitorDescriptor(i, _monitors[i].Width, _monitors[i].Height, _monitors[i].IsPrimary);
        return result;
    }

    /// <summary>
    /// Verilen monitörü yakalar (X konumuyla eşleştirilir). Başarısızsa mevcut duplication korunur.
    /// Hedef monitöre geçer; yeni hat kurulamazsa mevcut yakalama olduğu gibi kalır.
    /// </summary>
    public void SelectMonitor(int index)
    {
        lock (_gate)
        {
            // Un-mirror sonrası gelen monitörlerdeki yeni X konumları.
            _monitors = MonitorEnumerator.All();
            // The monitor list is re-read before the bounds check, so the index refers to current
            // positions. Selecting the current index rebuilds nothing.
            if (index < 0 || index >= _monitors.Count || index == _current) return;
            var info = _monitors[index];
            Built b;
            try
            {
                // The new device and duplication are built before anything is torn down. If
                // building fails, the current capture stays untouched.
                // The new pipeline is built before anything is disposed, so a failed build returns
                // above and leaves the current capture untouched. Reversing this order would leave the
                // capturer with nothing to capture from.
                b = BuildForTarget(info.X, info.Y);
            }
            catch { return; }

            // Teardown order matters: duplication first, then staging textures sized for the old
            // screen, then the frames the pipeline still holds, and only then output, context and
            // device.
            DisposeDuplication();
            // Nulling the staging texture makes EnsureStaging create a new one at the new
            // monitor's size on the next frame.
            DisposeStaging();
            _pipeline.Restart(); // bekleyen kareler eski doku boyutundaydı
            _output?.Dispose();
            _context?.Dispose();
            _device?.Dispose();

            _device = b.Device;
            _context = b.Context;
            _output = b.Output;
            _duplication = b.Duplication;
            ScreenWidth = b.Width;
            ScreenHeight = b.Height;
            _current = index;
        }
    }

    /// <summary>Konuma denk gelen (origin = (x,y)) DXGI çıkışından cihaz+duplication kurar.</summary>
    /// <remarks>
    /// Hedef çıkışı bulur; D3D11 adaptöre duplication aktarımı bazı GPU/sürücü/çıkış
    /// ikilileri için DXGI_ERROR_UNSUPPORTED verir — adaptörler sırayla denenir.
    /// </remarks>
    private static Built BuildForTarget(int x, int y)
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // Origin'i eşleşen her çıkış aday olur; ilk çoğaltabilen kullanılır.
        var targets = new List<(IDXGIAdapter1 Adapter, IDXGIOutput Output, string Name)>();
        // EnumAdapters1 fails once the index passes the last adapter, and that ends the loop.
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
        {
            bool keep = false;
            for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
            {
                var r = output.Description.DesktopCoordinates;
                // Outputs are matched by the top-left corner of their desktop rectangle only.
                // Several adapters may report the same output, so each one becomes a candidate.
                if (r.Left == x && r.Top == y)
                {
                    targets.Add((adapter, output, (adapter.Description1.Description ?? "?").Trim()));
                    keep = true;
                }
                else
                {
                    output.Dispose();
                }
            }
            // An adapter that owns a matching output stays alive until the finally block below.
            // Eşleşmeyen adaptör hemen bırakılır.
            if (!keep) adapter.Dispose();
        }
        if (targets.Count == 0)
            throw new NotSupportedException($"DXGI: hedef çıkış bulunamadı ({x},{y}).");

        var dupErrors = new List<string>();
        try
        {
            foreach (var (adapter, output, name) in targets)
            {
                ID3D11Device? device = null;
                ID3D11DeviceContext? context = null;
                IDXGIOutput1? output1 = null;
                IDXGIOutputDuplication? duplication = null;
                try
                {
                    // When an explicit adapter is passed, D3D11CreateDevice requires
                    // DriverType.Unknown.
                    D3D11.D3D11CreateDevice(
                        adapter,
                        DriverType.Unknown,
                        DeviceCreationFlags.BgraSupport,
                        null,
                        out device,
                        out context).CheckError();
                    output1 = output.QueryInterface<IDXGIOutput1>();
                    // Desktop duplication-only attempt: do NOT request FP16 formats.
                    // Retain DuplicateOutput as the fallback for GPUs/drivers lacking IDXGIOutput5.
                    duplication = Duplicate(output1, device!);
                    var dd = duplication.Description;
                    // Only unrotated modes are accepted, because rows are copied as Width x Height
                    // in desktop orientation.
                    // Throwing here moves on to the next adapter.
                    if (dd.Rotation is not (ModeRotation.Identity or ModeRotation.Unspecified))
                        throw new NotSupportedException($"döndürülmüş ekran: {dd.Rotation}");
                    return new Built(
                        device!, context!, output1, duplication,
                        (int)dd.ModeDescription.Width, (int)dd.ModeDescription.Height);
                }
                catch (Exception ex)
                {
                    // Line breaks are flattened so that the joined error list stays on one line.
                    // Hatayı satır sonlarından arındırarak biriktir.
                    dupErrors.Add($"[{name}] {ex.GetType().Name}: {ex.Message.Replace('\r', ' ').Replace('\n', ' ').Trim()}");
                    duplication?.Dispose();
                    output1?.Dispose();
                    context?.Dispose();
                    device?.Dispose();
                    continue;
                }
            }
        }
        finally
        {
            // The enumerated output and adapter references are released even on success. Built
            // holds its own IDXGIOutput1 obtained by QueryInterface.
            // Aday adaptör ve çıkışları temizle; başarılı yol kendi IDXGIOutput1 referansını tutar.
            foreach (var (adapter, output, _) in targets)
            {
                output.Dispose();
                adapter.Dispose();
            }
        }

        // This is reached only when every candidate adapter failed. The message lists each
        // adapter's error.
        throw new NotSupportedException("DXGI: hiçbir adaptör çoğaltamadı → " + string.Join(" || ", dupErrors));
    }

    /// <summary>Duplication + cihaz + kanıtlanmış boyut.</summary>
    private readonly record struct Built(
        ID3D11Device Device,
        ID3D11DeviceContext Context,
        IDXGIOutput1 Output,
        IDXGIOutputDuplication Duplication,
        int Width,
        int Height);

    public CapturedFrame? TryCaptureFrame(int timeoutMs = 100)
    {
        lock (_gate)
        {
            // Duplication is null only after a fatal capture. Rebuilding can fail again, for
            // example while the desktop is switching, and then the call yields no frame.
            if (_duplication is null && !TryRecreateDuplication())
                return null; // erişimi kaybetmiş; henüz yeniden kurulmadı

            var result = _pipeline.Capture(timeoutMs, out bool fatal);
            // After a fatal result the duplication is dropped, and the next call rebuilds it
            // through TryRecreateDuplication.
            if (fatal) DisposeDuplication();
            if (result is null) return null;
            // Genişlik/yükseklik her zaman geçerli ekranın tam boyutudur.
            return new CapturedFrame(ScreenWidth, ScreenHeight, result.Bgra, result.Dirty, result.Moves);
        }
    }

    /// <summary>Dirty alanı başına 16 bayt (RawRect).</summary>
    private const int DirtyRectRecordSize = 16;

    private DxgiFramePipeline.Acquired AcquireFrame(uint timeoutMs)
    {
        var hr = _duplication!.AcquireNextFrame(timeoutMs, out var info, out IDXGIResource? resource);
        long now = Environment.TickCount64;
        // Pointer diagnostics are logged at most once per second.
        // Diag: imleç durumunu saniyede en fazla bir kez logla.
        if (now - _cursorDiagLast >= 1000)
        {
            _cursorDiagLast = now;
            CursorDiag.Log($"DXGI pointer: Visible={info.PointerPosition.Visible} "
                + $"pos=({info.PointerPosition.Position.X},{info.PointerPosition.Position.Y}) "
                + $"lastMouseUpd={info.LastMouseUpdateTime}");
        }
        // A timeout acquires no frame, so there is nothing to release here.
        // Statik ekran: yeni kare yok.
        if (hr.Code == DXGI_ERROR_WAIT_TIMEOUT)
            return new DxgiFramePipeline.Acquired(DxgiFramePipeline.AcquireStatus.Timeout, null, null);
        // The duplication is dropped after access is lost, and the next TryCaptureFrame call
        // rebuilds it on the same device and output.
        if (hr.Code == DXGI_ERROR_ACCESS_LOST)
            return new DxgiFramePipeline.Acquired(DxgiFramePipeline.AcquireStatus.AccessLost, null, null);
        if (hr.Failure)
        {
            resource?.Dispose();
            return new DxgiFramePipeline.Acquired(DxgiFramePipeline.AcquireStatus.Failed, null, null);
        }

        try
        {
            var (moves, dirty) = ReadDamage(info);
            // The resource stays held until ReleaseAcquired, which pairs it with ReleaseFrame. The
            // next AcquireNextFrame needs that release first.
            _acquired = resource;
            return new DxgiFramePipeline.Acquired(DxgiFramePipeline.AcquireStatus.Frame, dirty, moves);
        }
        catch (Exception)
        {
            // When reading damage fails, the frame is released here because the pipeline never
            // sees it as acquired.
            resource!.Dispose();
            try { _duplication?.ReleaseFrame(); } catch (Exception) { }
            return new DxgiFramePipeline.Acquired(DxgiFramePipeline.AcquireStatus.Failed, null, null);
        }
    }

    /// <summary>Yakalanmış dokuyu verilen slotun staging dokusuna kopyalar.</summary>
    private void CopyToSlot(int slot)
    {
        using var tex = _acquired!.QueryInterface<ID3D11Texture2D>();
        var desc = tex.Description;
        // After a mode change the acquired texture can differ from the staging size. Throwing here
        // stops a copy into a texture of the wrong size.
        if (desc.Width != ScreenWidth || desc.Height != ScreenHeight)
            throw new InvalidOperationException(
                $"DXGI doku boyutu {desc.Width}x{desc.Height}, beklenen {ScreenWidth}x{ScreenHeight}");

        // Flush submits the copy right away, so it can run before the slot is mapped.
        _context!.CopyResource(EnsureStaging(slot), tex);
        // GPU'ya hemen ver.
        _context.Flush();
    }

    private void ReleaseAcquired()
    {
        try { _acquired?.Dispose(); } catch (Exception) { }
        _acquired = null;
        // ReleaseFrame runs on every path after a successful acquire, including failed
        // copies. Otherwise the next AcquireNextFrame cannot get a new frame.
        try { _duplication?.ReleaseFrame(); } catch (Exception) { }
    }

    /// <summary>Move + dirty alanlarını okur.</summary>
    /// <remarks>
    /// Kare başına hasar: DXGI'nın bildirdiği taşıma (move) ve kirli (dirty) dikdörtgenler.
    /// </remarks>
    private (IReadOnlyList<ScreenMove> Moves, IReadOnlyList<ScreenRect> Dirty) ReadDamage(OutduplFrameInfo info)
    {
        int total = (int)info.TotalMetadataBufferSize;
        if (total <= 0)
            return ([], []);

        // The move buffer has one element more than total divided by the record size, so it is
        // never smaller than the whole metadata buffer. For example, 24-byte records and total 100
        // give 5 elements (120 bytes).
        // The metadata buffer holds both move and dirty rects, so its total size is an upper bound
        // for the move rects.
        int rectSize = System.Runtime.InteropServices.Marshal.SizeOf<OutduplMoveRect>();
        var moveRects = new OutduplMoveRect[total / rectSize + 1];
        uint moveBytes;
        if (_duplication!.GetFrameMoveRects((uint)total, moveRects, out moveBytes).Failure)
            return ([], []);

        // Move records take the front of the metadata and dirty records take what is left. If
        // there are no move bytes, all of it is dirty data.
        // The dirty rects get whatever metadata the move rects did not use. For example, 100 - 24
        // = 76 bytes gives 76/16+1 = 5 RawRect slots of 16 bytes each.
        int remaining = total - (int)moveBytes;
        // Math.Max keeps the array non-empty even when nothing remains.
        var dirtyRects = new Vortice.RawRect[Math.Max(1, remaining / DirtyRectRecordSize + 1)];
        uint dirtyBytes = 0;
        // If the dirty query fails, the frame keeps its moves and reports no dirty areas.
        if (remaining > 0 && _duplication.GetFrameDirtyRects((uint)remaining, dirtyRects, out dirtyBytes).Failure)
            dirtyBytes = 0;

        // The count comes from the bytes actually written, not from the buffer length.
        int moveCount = (int)(moveBytes / (uint)rectSize);
        var moves = new ScreenMove[moveCount];
        for (int i = 0; i < moveCount; i++)
        {
            var m = moveRects[i];
            var d = m.DestinationRect;
            moves[i] = new ScreenMove(
                m.SourcePoint.X, m.SourcePoint.Y,
                new ScreenRect(d.Left, d.Top, d.Right - d.Left, d.Bottom - d.Top));
        }

        int dirtyCount = (int)(dirtyBytes / DirtyRectRecordSize);
        var dirty = new ScreenRect[dirtyCount];
        for (int i = 0; i < dirtyCount; i++)
        {
            var r = dirtyRects[i];
            dirty[i] = new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        }

        return (moves, dirty);
    }

    /// <summary>Haritalanan dokunun satır boşluksuz BGRA kopyası; Map bekleme süresiyle.</summary>
    private unsafe DxgiFramePipeline.Mapped MapSlot(int slot)
    {
        // Kırpma yok: tam ScreenWidth*ScreenHeight piksellik, hedef monitör-yerel ofsetli (0,0)
        // görüntüsü alınıyor.
        var staging = _staging[slot]!;
        var sw = global::System.Diagnostics.Stopwatch.StartNew();
        // Map blocks until the GPU copy queued by CopyToSlot has finished, so waitMs measures that
        // stall.
        var map = _context!.Map(staging, 0u, MapMode.Read);
        double waitMs = sw.Elapsed.TotalMilliseconds;
        try
        {
            // The copy is tightly packed, with no row padding. For example, 1920x1080 gives 7680
            // bytes per row and 8,294,400 bytes in all, while the mapped RowPitch may be wider
            // than 7680.
            // The output rows are tightly packed. The mapped RowPitch can be larger than Width*4,
            // so rows are copied one at a time. For example, at 1920 wide each row is 7680 bytes,
            // read from every RowPitch offset.
            var pixels = new byte[ScreenWidth * ScreenHeight * 4];
            byte* src = (byte*)map.DataPointer;
            int rowBytes = ScreenWidth * 4;
            for (int row = 0; row < ScreenHeight; row++)
                System.Runtime.InteropServices.Marshal.Copy(
                    (nint)(src + row * (long)map.RowPitch),
                    pixels,
                    row * rowBytes,
                    rowBytes);
            return new DxgiFramePipeline.Mapped(pixels, waitMs);
        }
        finally
        {
            // Unmap runs even if the copy throws, so the staging slot can be mapped again later.
            _context.Unmap(staging, 0u);
        }
    }

    /// <summary>Pending slot staging texture (lazily created).</summary>
    /// <remarks>The staging texture is created once per screen size and reused for every frame.</remarks>
    private ID3D11Texture2D EnsureStaging(int slot)
    {
        var tex = _staging[slot];
        if (tex is not null) return tex;
        var desc = new Texture2DDescription
        {
            Width = (uint)ScreenWidth,
            Height = (uint)ScreenHeight,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None,
        };
        // The texture is created at the current ScreenWidth/ScreenHeight, so any size change must
        // go through DisposeStaging.
        return _staging[slot] = _device!.CreateTexture2D(desc);
    }

    private void DisposeStaging()
    {
        for (int i = 0; i < _staging.Length; i++)
        {
            try { _staging[i]?.Dispose(); } catch (Exception) { }
            _staging[i] = null;
        }
    }

    private bool TryRecreateDuplication()
    {
        IDXGIOutputDuplication? d = null;
        try
        {
            d = Duplicate(_output!, _device!);
            var dd = d.Description;
            if (dd.Rotation is not (ModeRotation.Identity or ModeRotation.Unspecified))
                throw new NotSupportedException($"döndürülmüş ekran: {dd.Rotation}");
            ScreenWidth = (int)dd.ModeDescription.Width;
            ScreenHeight = (int)dd.ModeDescription.Height;
            // Staging textures were created for the old resolution, so they are dropped and
            // recreated lazily at the new size.
            DisposeStaging();
            _duplication = d;
            _pipeline.Restart(); // çözünürlük değişmiş olabilir
            return true;
        }
        // On failure _duplication stays null, so every later capture call tries again.
        catch (Exception) { d?.Dispose(); return false; }
    }

    /// <summary>
    /// Önce IDXGIOutput5.DuplicateOutput1 ile açıkça B8G8R8A8 istenir; desteklenmezse
    /// IDXGIOutput1.DuplicateOutput'a düşülür.
    /// Masaüstü çoğaltma: mümkünse BGRA biçimiyle IDXGIOutput5 yolu,
    /// olmazsa eski DuplicateOutput yolu.
    /// </summary>
    private static IDXGIOutputDuplication Duplicate(IDXGIOutput1 output, ID3D11Device device)
    {
        try
        {
            using var o5 = output.QueryInterface<IDXGIOutput5>();
            // BGRA is requested explicitly to match the staging format. If IDXGIOutput5 or this
            // call fails, the plain DuplicateOutput path is used.
            // Only BGRA is requested, which matches the B8G8R8A8 staging texture that CopyResource
            // copies into.
            return o5.DuplicateOutput1(device, 0u, new[] { Format.B8G8R8A8_UNorm });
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
        try { _duplication?.Dispose(); } catch (Exception) { }
        _duplication = null;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            DisposeDuplication();
            _pipeline?.Restart();
            DisposeStaging();
            _output?.Dispose();
            _context?.Dispose();
            _device?.Dispose();
        }
    }
}
