/*
 * Runs 16 kHz mono PCM16 microphone audio through the Windows voice-capture echo-cancellation DMO,
 * using a second input stream as the echo reference. TryCreate refuses to build the DMO in an
 * elevated process or when a per-user class override exists. Otherwise it creates the DMO
 * in-process, sets its mode properties and the media types on input streams 0 and 1 and output
 * stream 0, and allocates streaming resources. Process feeds one 10 ms block per stream under a
 * shared timestamp, pulls whatever output the DMO yields into a queue, and returns up to one block
 * of cleaned samples.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Windows.Audio;

internal sealed class VoiceCaptureDsp : IDisposable
{
    public const int BlockSamples = 160; // 10 ms (16 kHz mono)
    private const int Rate = 16000;

    private static readonly Guid ClsidWmaAec = new("745057c7-f353-4f2d-a7ee-58434477730e");
    private static readonly Guid IidMediaObject = new("d8ad0f58-5494-4102-97c5-ec798e59bcf4");
    private static readonly Guid FmtAec = new("6f52c567-0360-4bd2-9617-ccbf1421c939");
    private const int E_ACCESSDENIED = unchecked((int)0x80070005);

    // Gerçek işaretçi boyutuyla ODB ara belleği düzeni (x64'te 32 bayt); dwStatus işaretçiden hemen sonra gelir.
    internal static (int Total, int Flags) OutputBufferLayout(int pointerSize)
    {
        // Because + binds tighter than &, the sum is rounded down to a multiple of 8. With 8-byte
        // pointers: (8+4+7) & ~7 = 16, plus 16 gives Total 32 and Flags 8. With 4-byte pointers:
        // (4+4+7) & ~7 = 8, giving Total 24 and Flags 4.
        int status = pointerSize;
        return (((status + 4) + 7 & ~7) + 16, pointerSize);
    }
    /// <summary>
    /// Computed once for the running process's pointer size and used by every Process call to lay
    /// out the output buffer descriptor.
    /// </summary>
    private static readonly (int Total, int Flags) OdbLayout = OutputBufferLayout(IntPtr.Size);

    /// <summary>
    /// Yükseltilmiş süreçte ya da HKCU CLSID geçersiz kılması varken DMO oluşturulmaz
    /// (E_ACCESSDENIED döner). </summary>
    public static VoiceCaptureDsp? TryCreate(out int hr)
        => TryCreate(out hr,
            Desktop.ProcessToken.IsHigh,
            HkcuOverridePresent());

    internal static bool HkcuOverridePresent()
    {
        try
        {
            // Looks for the DMO's class id among the current user's class registrations, written
            // as the braced upper-case GUID that registry key names use.
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Classes\CLSID\{" + ClsidWmaAec.ToString().ToUpperInvariant() + "}");
            return k is not null;
        }
        catch (Exception)
        {
            // Varsayılan olarak güvenli: emin değiliz → DMO'YU OLUŞTURMA.
            return true;
        }
    }

    internal static VoiceCaptureDsp? TryCreate(
        out int hr, bool elevated, bool hkcuOverride)
    {
        hr = 0;
        if (elevated || hkcuOverride)
        {
            hr = E_ACCESSDENIED;
            return null;
        }
        Interop.IMediaObject? dmo = null;
        try
        {
            var clsid = ClsidWmaAec;
            var iid = IidMediaObject;
            // Context 1 asks for an in-process server; any nonzero HRESULT goes back to the caller
            // unchanged through hr.
            hr = Interop.CoCreateInstance(ref clsid, IntPtr.Zero, 1 /* INPROC */, ref iid, out var unk);
            if (hr != 0) return null;
            // The runtime wrapper takes its own reference, so the raw pointer from
            // CoCreateInstance is released in finally whether or not the wrap succeeds.
            try { dmo = (Interop.IMediaObject)Marshal.GetObjectForIUnknown(unk); }
            finally { Marshal.Release(unk); }

            // Each step's HRESULT is kept in hr. The first nonzero one releases the DMO and
            // returns null, leaving that code for the caller. Streaming resources are allocated
            // only after both input types and the output type are set.
            var store = (Interop.IPropertyStore)dmo;
            if ((hr = SetProp(store, 2 /*SYSTEM_MODE*/, 3 /*VT_I4*/, 0)) != 0) return Fail(dmo);
            if ((hr = SetProp(store, 3 /*DEVICE_INDEXES*/, 11 /*VT_BOOL*/, 0)) != 0) return Fail(dmo);
            if ((hr = SetType(dmo, true, 0)) != 0) return Fail(dmo);
            if ((hr = SetType(dmo, true, 1)) != 0) return Fail(dmo);
            if ((hr = SetType(dmo, false, 0)) != 0) return Fail(dmo);
            if ((hr = dmo.AllocateStreamingResources()) != 0) return Fail(dmo);
            return new VoiceCaptureDsp(dmo);
        }
        catch (Exception e)
        {
            // Exceptions from the casts or COM calls report their HResult, falling back to E_FAIL
            // when it is zero.
            hr = e.HResult != 0 ? e.HResult : unchecked((int)0x80004005);
            if (dmo is not null) Fail(dmo);
            return null;
        }
    }

    /// <summary>
    /// Always returns null, so callers can release and fail in one return statement.
    /// </summary>
    private static VoiceCaptureDsp? Fail(Interop.IMediaObject dmo)
    {
        try { Marshal.FinalReleaseComObject(dmo); } catch (Exception) { /* best-effort */ }
        return null;
    }

    private readonly Interop.IMediaObject _dmo;
    /// <summary>
    /// Each input buffer holds 320 bytes, exactly one 160-sample PCM16 block. The output buffer
    /// holds 2560 bytes, which is 1280 samples or 80 ms at 16 kHz.
    /// </summary>
    private readonly Interop.MediaBuffer _inMic = new(320);
    private readonly Interop.MediaBuffer _inRef = new(320);
    private readonly Interop.MediaBuffer _out = new(2560);
    private readonly IntPtr _pMic, _pRef, _pOut, _odb;
    /// <summary>
    /// Holds cleaned samples between calls, since the output passes of one Process call may yield
    /// more or fewer samples than one block.
    /// </summary>
    private readonly Queue<short> _pending = new();
    /// <summary>
    /// Input timestamp in 100 ns units; it advances by 100,000 (10 ms) per block and is shared by
    /// both input streams.
    /// </summary>
    private long _ts;
    private bool _disposed;

    private VoiceCaptureDsp(Interop.IMediaObject dmo)
    {
        _dmo = dmo;
        // COM-callable pointers to the managed buffers are made once and reused for every
        // ProcessInput and ProcessOutput call; Dispose releases them.
        _pMic = Marshal.GetComInterfaceForObject(_inMic, typeof(Interop.IMediaBuffer));
        _pRef = Marshal.GetComInterfaceForObject(_inRef, typeof(Interop.IMediaBuffer));
        _pOut = Marshal.GetComInterfaceForObject(_out, typeof(Interop.IMediaBuffer));
        // Unmanaged output buffer descriptor: the buffer pointer sits at offset 0, the flags at
        // OdbLayout.Flags, and the remaining words are zeroed before each pass.
        _odb = Marshal.AllocHGlobal(OdbLayout.Total);
    }

    /// <summary>
    /// Mikrofon + referans PCM16 blok başına 10 ms mono (160 örnek @16 kHz). Yankı arındırılmış PCM16'yı yazar
    /// <paramref name="out10ms"/> ve yazılan örnek sayısına geri döner (hazır olmayabilir).
    /// </summary>
    public int Process(ReadOnlySpan<short> mic10ms, ReadOnlySpan<short> ref10ms, Span<short> out10ms)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(VoiceCaptureDsp));
        // The length check guarantees that Fill writes exactly 320 bytes, matching the input
        // buffers' capacity.
        if (mic10ms.Length != BlockSamples || ref10ms.Length != BlockSamples)
            throw new ArgumentException("blok 160 örnek (10 ms) olmalı");
        _inMic.Fill(mic10ms);
        _inRef.Fill(ref10ms);
        // Both streams get the value captured before the counter advances, so the first block is
        // stamped 0 and the next 100,000.
        long ts = _ts;
        _ts += 10_000_000L / 100; // 10 ms
        Check(_dmo.ProcessInput(0, _pMic, 0, ts, 10_000_000L / 100), "ProcessInput(mik)");
        Check(_dmo.ProcessInput(1, _pRef, 0, ts, 10_000_000L / 100), "ProcessInput(ref)");

        // Pulls output at most 16 times per call. It stops when the DMO returns 1 (no more data),
        // another positive code, an empty buffer, or a pass without the incomplete flag. Negative
        // HRESULTs throw through Check.
        for (int guard = 0; guard < 16; guard++)
        {
            // Each pass starts from an empty output buffer and a descriptor with zero flags and
            // status, so values from the previous pass are never read back.
            _out.Length = 0;
            Marshal.WriteIntPtr(_odb, 0, _pOut);
            Marshal.WriteInt32(_odb, OdbLayout.Flags, 0);
            for (int off = OdbLayout.Flags + 4; off < OdbLayout.Total; off += 4)
                Marshal.WriteInt32(_odb, off, 0); // dwStatus + dwReserved
            int hr = _dmo.ProcessOutput(0, 1, _odb, out _);
            if (hr == 1) break;
            Check(hr, "ProcessOutput");
            if (hr != 0) break;
            if (_out.Length == 0) break;
            // Appends _out.Length bytes to the pending queue as Length / 2 samples.
            _out.Drain(_pending, _out.Length);
            if ((Marshal.ReadInt32(_odb, OdbLayout.Flags) & 0x0100_0000) == 0) break; // DMO_OUTPUT_DATA_BUFFERF_INCOMPLETE değil
        }

        // Üst sınır: kuyruk ~200 ms (3200 örnek) ile sınırlanır.
        while (_pending.Count > 3200) _pending.Dequeue();
        // When the queue is short, fewer samples are written, possibly 0, and the rest of out10ms
        // is left untouched. For example, 100 pending samples and a 160-sample span give n = 100.
        int n = Math.Min(out10ms.Length, _pending.Count);
        for (int i = 0; i < n; i++) out10ms[i] = _pending.Dequeue();
        return n;
    }

    /// <summary>
    /// Only negative HRESULTs count as failures; 0 and positive success codes pass.
    /// </summary>
    private static void Check(int hr, string what)
    {
        if (hr < 0) throw new InvalidOperationException($"{what} 0x{hr:X8}");
    }

    public void Dispose()
    {
        // A second Dispose does nothing, and Process checks the same flag to refuse work after
        // disposal.
        if (_disposed) return;
        _disposed = true;
        // Each step is wrapped on its own so one failure does not skip the rest. The DMO is
        // flushed and released before the buffer memory it was given is freed.
        try { _dmo.Flush(); } catch (Exception) { /* best-effort */ }
        try { _dmo.FreeStreamingResources(); } catch (Exception) { /* best-effort */ }
        try { Marshal.FinalReleaseComObject(_dmo); } catch { /* best-effort */ }
        foreach (var p in new[] { _pMic, _pRef, _pOut })
            try { Marshal.Release(p); } catch (Exception) { /* best-effort */ }
        _inMic.Free(); _inRef.Free(); _out.Free();
        Marshal.FreeHGlobal(_odb);
    }

    private static int SetProp(Interop.IPropertyStore ps, uint pid, int vt, int value)
    {
        // The property id is paired with the fixed AEC format id. The value is stored as a 32-bit
        // int or, for VT_BOOL, as -1 for true and 0 for false.
        var key = new Interop.PROPERTYKEY { fmtid = FmtAec, pid = pid };
        var v = new Interop.PROPVARIANT { vt = (ushort)vt };
        if (vt == 11 /*VT_BOOL*/) v.b = value != 0 ? (short)-1 : (short)0;
        else v.i = value;
        return ps.SetValue(ref key, ref v);
    }

    private static int SetType(Interop.IMediaObject dmo, bool input, int stream)
    {
        // 18 bytes is the WAVEFORMATEX size with no extra format bytes; every stream gets this
        // same 16 kHz mono 16-bit format.
        IntPtr pWfx = Marshal.AllocHGlobal(18);
        try
        {
            Marshal.WriteInt16(pWfx, 0, (short)1);          // WAVE_FORMAT_PCM
            Marshal.WriteInt16(pWfx, 2, (short)1);          // nChannels
            Marshal.WriteInt32(pWfx, 4, Rate);              // nSamplesPerSec
            // 32000 = 16000 samples per second × 2 bytes per sample.
            Marshal.WriteInt32(pWfx, 8, 32000);             // nAvgBytesPerSec
            Marshal.WriteInt16(pWfx, 12, (short)2);         // nBlockAlign
            Marshal.WriteInt16(pWfx, 14, (short)16);        // wBitsPerSample
            Marshal.WriteInt16(pWfx, 16, (short)0);         // cbSize

            var mt = new Interop.DMO_MEDIA_TYPE
            {
                majortype = new Guid("73647561-0000-0010-8000-00AA00389B71"), // MEDIATYPE_Audio
                subtype = new Guid("00000001-0000-0010-8000-00AA00389B71"),   // MEDIASUBTYPE_PCM
                bFixedSizeSamples = 1,
                lSampleSize = 2,
                formattype = new Guid("05589f81-c356-11ce-bf01-00aa0055595a"), // FORMAT_WaveFormatEx
                cbFormat = 18,
                pbFormat = pWfx,
            };
            // Both the format block and the media type block are freed in finally as soon as the
            // Set call returns.
            IntPtr pType = Marshal.AllocHGlobal(Marshal.SizeOf<Interop.DMO_MEDIA_TYPE>());
            try
            {
                Marshal.StructureToPtr(mt, pType, false);
                return input ? dmo.SetInputType(stream, pType, 0) : dmo.SetOutputType(stream, pType, 0);
            }
            finally { Marshal.FreeHGlobal(pType); }
        }
        finally { Marshal.FreeHGlobal(pWfx); }
    }

    private static class Interop
    {
        [DllImport("ole32.dll")]
        internal static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, uint ctx, ref Guid iid, out IntPtr obj);

        /// <summary>
        /// Methods are declared in native order because COM dispatch goes by slot position.
        /// </summary>
        [ComImport, Guid("59eff8b9-938c-4a26-82f2-95cb84cdc837"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IMediaBuffer
        {
            [PreserveSig] int SetLength(int len);
            [PreserveSig] int GetMaxLength(out int max);
            [PreserveSig] int GetBufferAndLength(IntPtr ppBuffer, IntPtr pLength);
        }

        // Mediaobj.h sırası
        [ComImport, Guid("d8ad0f58-5494-4102-97c5-ec798e59bcf4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IMediaObject
        {
            [PreserveSig] int GetStreamCount(out int inputs, out int outputs);
            [PreserveSig] int GetInputStreamInfo(int i, out int flags);
            [PreserveSig] int GetOutputStreamInfo(int i, out int flags);
            [PreserveSig] int GetInputType(int i, int typeIndex, IntPtr pmt);
            [PreserveSig] int GetOutputType(int i, int typeIndex, IntPtr pmt);
            [PreserveSig] int SetInputType(int i, IntPtr pmt, int flags);
            [PreserveSig] int SetOutputType(int i, IntPtr pmt, int flags);
            [PreserveSig] int GetInputCurrentType(int i, IntPtr pmt);
            [PreserveSig] int GetOutputCurrentType(int i, IntPtr pmt);
            [PreserveSig] int GetInputSizeInfo(int i, out int size, out int maxLookahead, out int align);
            [PreserveSig] int GetOutputSizeInfo(int i, out int size, out int align);
            [PreserveSig] int GetInputMaxLatency(int i, out long lat);
            [PreserveSig] int SetInputMaxLatency(int i, long lat);
            [PreserveSig] int Flush();
            [PreserveSig] int Discontinuity(int i);
            [PreserveSig] int AllocateStreamingResources();
            [PreserveSig] int FreeStreamingResources();
            [PreserveSig] int GetInputStatus(int i, out int flags);
            [PreserveSig] int ProcessInput(int i, IntPtr buffer, int flags, long timestamp, long length);
            [PreserveSig] int ProcessOutput(int flags, int count, IntPtr buffers, out int status);
            [PreserveSig] int Lock(int l);
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct PROPERTYKEY
        {
            public Guid fmtid;
            public uint pid;
        }

        /// <summary>
        /// The explicit 24-byte layout keeps vt at offset 0 and places both value fields at offset
        /// 8, where the native variant keeps its data.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        internal struct PROPVARIANT
        {
            [FieldOffset(0)] public ushort vt;
            [FieldOffset(8)] public int i;
            [FieldOffset(8)] public short b; // VT_BOOL
        }

        [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IPropertyStore
        {
            [PreserveSig] int GetCount(out uint n);
            [PreserveSig] int GetAt(uint i, out PROPERTYKEY k);
            [PreserveSig] int GetValue(ref PROPERTYKEY k, out PROPVARIANT v);
            [PreserveSig] int SetValue(ref PROPERTYKEY k, ref PROPVARIANT v);
            [PreserveSig] int Commit();
        }

        /// <summary>
        /// Sequential layout follows the native media type; SetType leaves bTemporalCompression and
        /// pUnk at zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DMO_MEDIA_TYPE
        {
            public Guid majortype;
            public Guid subtype;
            public int bFixedSizeSamples;
            public int bTemporalCompression;
            public int lSampleSize;
            public Guid formattype;
            public IntPtr pUnk;
            public int cbFormat;
            public IntPtr pbFormat;
        }

        // DMO'ya verilen, belleği kendisine ait IMediaBuffer. SetLength > max → E_INVALIDARG.
        [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
        internal sealed class MediaBuffer : IMediaBuffer
        {
            private readonly IntPtr _mem;
            private readonly int _max;
            /// <summary>
            /// Data length in bytes, set by Fill, by SetLength from the DMO, or reset to 0 by
            /// Process before each output pass.
            /// </summary>
            public int Length;
            public MediaBuffer(int max) { _max = max; _mem = Marshal.AllocHGlobal(max); }
            public int SetLength(int len) { if (len > _max) return unchecked((int)0x80070057); Length = len; return 0; }
            public int GetMaxLength(out int max) { max = _max; return 0; }
            public int GetBufferAndLength(IntPtr ppBuffer, IntPtr pLength)
            {
                // Null out-pointers are accepted and simply skipped.
                if (ppBuffer != IntPtr.Zero) Marshal.WriteIntPtr(ppBuffer, _mem);
                if (pLength != IntPtr.Zero) Marshal.WriteInt32(pLength, Length);
                return 0;
            }
            public void Free() => Marshal.FreeHGlobal(_mem);
            public void Fill(ReadOnlySpan<short> s)
            {
                // Copies through a temporary array; Length is in bytes, so 160 samples give 320.
                var a = s.ToArray();
                Marshal.Copy(a, 0, _mem, a.Length);
                Length = a.Length * 2;
            }
            public void Drain(Queue<short> dst, int bytes)
            {
                // Reads bytes / 2 samples from the start of the buffer and appends them in order.
                var a = new short[bytes / 2];
                Marshal.Copy(_mem, a, 0, a.Length);
                foreach (var v in a) dst.Enqueue(v);
            }
        }
    }
}
