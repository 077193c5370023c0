/*
 * Encodes BGRA frames to H.264 through the first synchronous Media Foundation encoder transform
 * found by a sorted enumeration. TryCreate activates that transform, sets the output type and then
 * the input type, and starts streaming; it returns null on any failure. Each Encode call converts
 * the frame into a reused NV12 buffer and wraps it in a timestamped sample. It pushes the sample,
 * then drains all ready output and reports whether a clean point came out. SetTargetBitrate
 * reaches ICodecAPI through its raw vtable. RequestKeyframe only sets a flag that the next Encode
 * consumes. No locking is done.
 */
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.MediaFoundation;
using RemoteDesktop.Core.Codec;

namespace RemoteDesktop.Windows.Codec;

/// <summary>
/// H.264 encoder using the Windows Media Foundation H.264 encoder MFT.
/// Low-latency, Baseline profile. Input BGRA → converted to NV12.
/// </summary>
public sealed class MediaFoundationH264Encoder : IVideoEncoder
{
    /// <summary>
    /// Media Foundation attribute keys, media types and the enumeration category, kept as raw GUIDs
    /// for the attribute setters and MFTEnumEx.
    /// </summary>
    static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
    static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    static readonly Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    static readonly Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
    static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new("f79eac7d-e545-4387-bdee-d647d7bde42a");

    const ushort VT_UI4 = 19;
    const int ICODECAPI_SETVALUE_SLOT = 9; // IUnknown 0,1,2 + ICodecAPI IsSupported=3 .. SetValue=9
    const uint MFT_ENUM_FLAG_SYNCMFT = 0x00000001;
    const uint MFT_ENUM_FLAG_TRANSCODE_ONLY = 0x00000020;
    const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x00000040;
    const uint eAVEncH264VProfile_Base = 66;
    /// <summary>
    /// Message values cast to TMessageType at their ProcessMessage calls.
    /// </summary>
    const int MSG_BEGIN_STREAMING = 0x10000000;
    const int MSG_START_OF_STREAM = 0x10000003;
    const int MSG_DRAIN = 0x00000001;
    // Operation-state results.
    const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);
    /// <summary>
    /// Either of these output stream flags means the transform allocates its own output samples;
    /// TryCreate checks for them.
    /// </summary>
    const uint MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x00000100;
    const uint MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x00000200;

    /// <summary>
    /// Packs two 32-bit values into one attribute value, the first in the high half. For example,
    /// Pack(1920, 1080) sets width 1920 and height 1080, and Pack(30, 1) sets a 30/1 frame rate.
    /// </summary>
    static ulong Pack(uint hi, uint lo) => ((ulong)hi << 32) | lo;

    static readonly Guid IID_ICodecAPI = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");

    /// <summary>
    /// Owned by this instance and released in Dispose.
    /// </summary>
    readonly IMFTransform _mft;
    readonly int _width, _height;
    readonly byte[] _nv12;
    /// <summary>
    /// Starts true, so the first encoded frame is marked as a clean point.
    /// </summary>
    bool _forceKeyframe = true;
    /// <summary>
    /// When true, ProcessOutput is given no sample and the transform supplies one. When false,
    /// DrainOutput allocates a sample for every call.
    /// </summary>
    readonly bool _mftProvidesSamples;
    readonly long _frameDuration;
    /// <summary>
    /// Sample time of the next frame. It advances by one frame duration per MakeSample, independent
    /// of when frames actually arrive.
    /// </summary>
    long _timestamp;
    bool _disposed;

    public int Width => _width;
    public int Height => _height;

    MediaFoundationH264Encoder(IMFTransform mft, int width, int height, bool mftProvidesSamples, int fps)
    {
        // One frame in 100 ns units at the configured rate: 30 fps → 333,333.
        _frameDuration = 10_000_000 / fps;
        _mft = mft;
        _width = width;
        _height = height;
        _mftProvidesSamples = mftProvidesSamples;
        // NV12 needs a full-size luma plane plus half as many bytes of chroma. At 1920x1080 that
        // is 2,073,600 + 1,036,800 = 3,110,400 bytes.
        _nv12 = new byte[width * height * 3 / 2];
    }

    /// <summary>Try to create an H.264 encoder; null if unavailable.</summary>
    public static MediaFoundationH264Encoder? TryCreate(int width, int height, int targetBitrate = 4_000_000, int fps = 30)
    {
        // Declared outside the try so the catch can release a transform that was activated before
        // a later step failed.
        IMFTransform? mft = null;
        try
        {
            var input = new RegisterTypeInfo { GuidMajorType = MFMediaType_Video, GuidSubtype = MFVideoFormat_NV12 };
            var output = new RegisterTypeInfo { GuidMajorType = MFMediaType_Video, GuidSubtype = MFVideoFormat_H264 };
            MediaFactory.MFTEnumEx(MFT_CATEGORY_VIDEO_ENCODER,
                MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_TRANSCODE_ONLY | MFT_ENUM_FLAG_SORTANDFILTER,
                input, output, out IntPtr actBuf, out uint count);

            // No encoder accepts NV12 in and H.264 out.
            if (count == 0) return null;

            // Only the first activation object is used; with SORTANDFILTER it is the top-ranked
            // match.
            var activate = new IMFActivate(Marshal.ReadIntPtr(actBuf, 0));
            try { mft = activate.ActivateObject<IMFTransform>(); }
            finally
            {
                activate.Dispose();

                // Release the rest of the activates, free the array.
                for (uint i = 1; i < count; i++)
                    Marshal.Release(Marshal.ReadIntPtr(actBuf, (int)i * IntPtr.Size));
                Marshal.FreeCoTaskMem(actBuf);
            }

            // Configure output type (bitstream after the encoder)
            using var outType = MediaFactory.MFCreateMediaType();
            outType.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
            outType.Set(MF_MT_SUBTYPE, MFVideoFormat_H264);
            outType.Set(MF_MT_AVG_BITRATE, (uint)targetBitrate);
            outType.Set(MF_MT_FRAME_SIZE, Pack((uint)width, (uint)height));
            outType.Set(MF_MT_FRAME_RATE, Pack((uint)fps, 1));
            outType.Set(MF_MT_INTERLACE_MODE, 2u /* progressive */);
            outType.Set(MF_MT_PIXEL_ASPECT_RATIO, Pack(1, 1));
            outType.Set(MF_MT_MPEG2_PROFILE, eAVEncH264VProfile_Base);
            // The output type is set before the input type, which is the order Media Foundation
            // encoders expect.
            mft.SetOutputType(0, outType, 0);

            // Configure input type (uncompressed frames into the encoder)
            using var inType = MediaFactory.MFCreateMediaType();
            inType.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
            inType.Set(MF_MT_SUBTYPE, MFVideoFormat_NV12);
            inType.Set(MF_MT_FRAME_SIZE, Pack((uint)width, (uint)height));
            inType.Set(MF_MT_FRAME_RATE, Pack((uint)fps, 1));
            inType.Set(MF_MT_INTERLACE_MODE, 2u);
            inType.Set(MF_MT_PIXEL_ASPECT_RATIO, Pack(1, 1));
            mft.SetInputType(0, inType, 0);

            // Low-latency mode (best-effort)
            try { mft.Attributes.Set(MF_LOW_LATENCY, 1u); } catch { /* not supported → ignore */ }

            bool provides = false;
            // If the stream info query fails, provides stays false and DrainOutput supplies its
            // own samples.
            try { provides = (mft.GetOutputStreamInfo(0).Flags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0; } catch { }

            // Streaming starts only after both types are set. Any exception in this method releases
            // the transform and returns null so the factory can fall through.
            mft.ProcessMessage((TMessageType)MSG_BEGIN_STREAMING, UIntPtr.Zero);
            mft.ProcessMessage((TMessageType)MSG_START_OF_STREAM, UIntPtr.Zero);

            return new MediaFoundationH264Encoder(mft, width, height, provides, fps);
        }
        catch
        {
            mft?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Picked up by the next Encode, which passes the flag to MakeSample and then clears it.
    /// </summary>
    public void RequestKeyframe() => _forceKeyframe = true;

    /// <summary>
    /// Sets CODECAPI_AVEncCommonMeanBitRate through ICodecAPI::SetValue. It returns silently if the
    /// encoder is disposed, the value is not positive, or the transform does not expose ICodecAPI.
    /// </summary>
    public void SetTargetBitrate(int bitsPerSecond)
    {
        if (_disposed || bitsPerSecond <= 0) return;
        IntPtr codecApi = IntPtr.Zero, pGuid = IntPtr.Zero, pVar = IntPtr.Zero;
        try
        {
            Guid iidCopy = IID_ICodecAPI;
            if (Marshal.QueryInterface(_mft.NativePointer, in iidCopy, out codecApi) != 0 || codecApi == IntPtr.Zero) return;
            // The vtable pointer is read first, then slot 9 inside it; on 64-bit that is byte
            // offset 9 × 8 = 72.
            IntPtr pSetValue = Marshal.ReadIntPtr(Marshal.ReadIntPtr(codecApi), ICODECAPI_SETVALUE_SLOT * IntPtr.Size);
            var setValue = Marshal.GetDelegateForFunctionPointer<CodecApiSetValue>(pSetValue);

            pGuid = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());
            Marshal.StructureToPtr(CODECAPI_AVEncCommonMeanBitRate, pGuid, false);

            pVar = Marshal.AllocHGlobal(24); // VARIANT (x64) = 24 bytes
            // All 24 bytes are zeroed so the unused parts of the VARIANT are clear. Then vt =
            // VT_UI4 (19) goes at offset 0 and the 32-bit value at offset 8.
            Marshal.WriteInt64(pVar, 0, 0); Marshal.WriteInt64(pVar, 8, 0); Marshal.WriteInt64(pVar, 16, 0);
            Marshal.WriteInt16(pVar, 0, (short)VT_UI4);
            Marshal.WriteInt32(pVar, 8, bitsPerSecond);

            // The returned HRESULT is not checked; only exceptions are caught.
            setValue(codecApi, pGuid, pVar);
        }
        catch { /* best-effort: encoder keeps its current bitrate on failure */ }
        finally
        {
            if (pGuid != IntPtr.Zero) Marshal.FreeHGlobal(pGuid);
            if (pVar != IntPtr.Zero) Marshal.FreeHGlobal(pVar);
            // Releases the reference QueryInterface added.
            if (codecApi != IntPtr.Zero) Marshal.Release(codecApi);
        }
    }

    /// <summary>
    /// Returns an empty array when disposed or when the encoder has buffered the frame without
    /// output yet. Otherwise it returns all drained bytes concatenated. keyframe becomes true if
    /// any drained sample carries a nonzero clean-point attribute.
    /// </summary>
    public byte[] Encode(byte[] bgra, out bool keyframe)
    {
        keyframe = false;
        if (_disposed) return Array.Empty<byte>();

        BgraToNv12(bgra, _nv12, _width, _height);

        var inSample = MakeSample(_nv12, _forceKeyframe);
        // Cleared once the sample is built, so one RequestKeyframe affects exactly one frame.
        _forceKeyframe = false;

        // Push frame, draining output whenever the encoder asks for room first; what is drained
        // then is kept and goes out ahead of what follows.
        byte[]? drained = null;
        try
        {
            // At most eight push attempts. If the encoder still refuses, or returns any other
            // error, the frame is not submitted and only already-drained output is returned.
            for (int i = 0; i < 8; i++)
            {
                int hr = TryProcessInput(inSample);
                if (hr == 0) break;                      // accepted
                if (hr != MF_E_NOTACCEPTING) break;      // unexpected; bail out of pushing
                drained = DrainOutput(ref keyframe, drained); // free an output slot, retry
            }
        }
        finally { inSample.Dispose(); }

        // Then pull whatever output is ready (one access unit per call is typical).
        return DrainOutput(ref keyframe, drained) ?? Array.Empty<byte>();
    }

    /// <summary>
    /// Turns SharpGen exceptions into their HRESULT so Encode can tell MF_E_NOTACCEPTING apart;
    /// other exception types still propagate.
    /// </summary>
    int TryProcessInput(IMFSample sample)
    {
        try { _mft.ProcessInput(0, sample, 0); return 0; }
        catch (SharpGen.Runtime.SharpGenException ex) { return ex.ResultCode.Code; }
    }

    /// <summary>
    /// The result argument lets output drained during Encode's retries accumulate with later
    /// output. It returns null if nothing was produced at all.
    /// </summary>
    byte[]? DrainOutput(ref bool keyframe, byte[]? result = null)
    {
        // Runs until the encoder needs more input or fails; when several samples come out, they
        // are appended to result in order.
        while (true)
        {
            IMFSample? preSample = null;
            if (!_mftProvidesSamples)
            {
                preSample = MediaFactory.MFCreateSample();
                // This buffer is the size of one BGRA frame; at 1920x1080 that is 8,294,400 bytes.
                using var preBuffer = MediaFactory.MFCreateMemoryBuffer(_width * _height * 4);
                preSample.AddBuffer(preBuffer);
            }

            var outputBuffer = new OutputDataBuffer { Sample = preSample };
            // The call returns a Result instead of throwing, so each status is checked below. It
            // uses one output buffer and ignores the status flags.
            Result hr = _mft.ProcessOutput(ProcessOutputFlags.None, 1, ref outputBuffer, out _);
            if (hr.Code == MF_E_TRANSFORM_NEED_MORE_INPUT)
            {
                preSample?.Dispose();
                return result;
            }
            if (hr.Code == MF_E_TRANSFORM_STREAM_CHANGE)
            {
                preSample?.Dispose();
                // The encoder's new output type is taken, then output is tried again.
                using (var type = _mft.GetOutputAvailableType(0, 0)) _mft.SetOutputType(0, type, 0);
                continue;
            }
            // Any other failure, or success without a sample, ends draining and keeps what was
            // gathered.
            if (hr.Failure || outputBuffer.Sample is null)
            {
                preSample?.Dispose();
                return result;
            }

            try
            {
                // If reading the clean-point attribute fails, keyframe is left unchanged.
                if (outputBuffer.Sample.GetUInt32(MFSampleExtension_CleanPoint) != 0)
                    keyframe = true;
            }
            catch { }

            var data = ReadBytes(outputBuffer.Sample);
            // Only transform-allocated samples are disposed here; caller-allocated ones are
            // disposed through preSample.
            if (_mftProvidesSamples)
                outputBuffer.Sample.Dispose();
            preSample?.Dispose();
            if (data.Length > 0)
                result = result is null ? data : [.. result, .. data];
        }
    }

    /// <summary>
    /// ConvertToContiguousBuffer joins a multi-buffer sample into one buffer. Lock reports the
    /// valid length, exactly that many bytes are copied, and Unlock runs even if the copy throws.
    /// </summary>
    static byte[] ReadBytes(IMFSample sample)
    {
        using var buffer = sample.ConvertToContiguousBuffer();
        IntPtr ptr;
        buffer.Lock(out ptr, out _, out int len);
        try
        {
            var data = new byte[len];
            Marshal.Copy(ptr, data, 0, len);
            return data;
        }
        finally { buffer.Unlock(); }
    }

    IMFSample MakeSample(byte[] nv12, bool forceKey)
    {
        var buffer = MediaFactory.MFCreateMemoryBuffer(nv12.Length);
        buffer.Lock(out IntPtr ptr, out _, out _);
        Marshal.Copy(nv12, 0, ptr, nv12.Length);
        buffer.Unlock();
        // A new memory buffer has a current length of zero, so without this the encoder would see
        // no data.
        buffer.CurrentLength = nv12.Length;

        var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = _timestamp;
        // The duration is one frame at the configured rate, and each frame advances the timestamp
        // by that amount.
        sample.SampleDuration = _frameDuration;
        _timestamp += _frameDuration;
        if (forceKey)
        {
            try { sample.Set(MFSampleExtension_CleanPoint, 1u); } catch { }
        }
        // Only this local reference is released; the sample holds its own reference from
        // AddBuffer.
        buffer.Dispose();
        return sample;
    }

    /// <summary>
    /// Matches ICodecAPI::SetValue(this, const GUID*, VARIANT*) with the stdcall convention and an
    /// HRESULT return.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int CodecApiSetValue(IntPtr self, IntPtr api, IntPtr value);

    /// <summary>
    /// Uses integer BT.601 limited-range formulas. White (255,255,255) gives Y =
    /// ((220×255+128)&gt;&gt;8)+16 = 235 and U = V = 128; black gives Y = 16. Chroma comes from the
    /// top-left pixel of each 2x2 block, with no averaging.
    /// </summary>
    static void BgraToNv12(byte[] bgra, byte[] nv12, int w, int h)
    {
        int ySize = w * h;
        for (int j = 0; j < h; j++)
        {
            int row = j * w;
            for (int i = 0; i < w; i++)
            {
                int o = (row + i) * 4;
                int b = bgra[o], g = bgra[o + 1], r = bgra[o + 2];
                nv12[row + i] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
            }
        }

        for (int j = 0; j < h; j += 2)
        {
            // Each chroma row holds w bytes of interleaved U,V pairs for two luma rows. For w=4,
            // h=2: ySize is 8, the pairs go at bytes 8–9 and 10–11, and the total is 12 = 4×2×3/2.
            int uvRow = ySize + (j / 2) * w;
            for (int i = 0; i < w; i += 2)
            {
                int o = (j * w + i) * 4;
                int b = bgra[o], g = bgra[o + 1], r = bgra[o + 2];
                nv12[uvRow + i] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                nv12[uvRow + i + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            }
        }
    }

    /// <summary>
    /// Runs only once. It sends a drain message but collects no output, then releases the transform
    /// and ignores any errors. Afterwards Encode returns empty arrays and SetTargetBitrate does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _mft.ProcessMessage((TMessageType)MSG_DRAIN, UIntPtr.Zero); } catch { }
        try { _mft.Dispose(); } catch { }
    }
}
