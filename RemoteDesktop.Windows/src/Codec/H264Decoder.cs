using System;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;
using SharpGen.Runtime;
using RemoteDesktop.Core.Codec;

// H.264 decoder via a Media Foundation transform (hardware preferred); converts its NV12 output to BGRA.
namespace RemoteDesktop.Windows.Codec;

/// <summary>
/// One instance holds one transform configured for fixed coded dimensions. It is not thread-safe,
/// and after Dispose, decode calls return false or null.
/// </summary>
public sealed class H264Decoder : IVideoDecoder, IDisposable
{
  private static readonly Guid MFMediaType_Video          = new("73646976-0000-0010-8000-00AA00389B71");
  private static readonly Guid MFVideoFormat_H264         = new("34363248-0000-0010-8000-00AA00389B71");
  private static readonly Guid MFVideoFormat_NV12         = new("3231564E-0000-0010-8000-00AA00389B71");
  private static readonly Guid MF_MT_MAJOR_TYPE           = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
  private static readonly Guid MF_MT_SUBTYPE              = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
  private static readonly Guid MF_MT_FRAME_SIZE           = new("1652c33d-d6b2-4012-b834-72030849a37d");
  private static readonly Guid MF_MT_FRAME_RATE           = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
  private static readonly Guid MF_MT_INTERLACE_MODE       = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
  private static readonly Guid MF_MT_DEFAULT_STRIDE       = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
  private static readonly Guid MFT_CATEGORY_VIDEO_DECODER = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
  private static readonly Guid MF_LOW_LATENCY             = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

  // MFT_MESSAGE_* values and MF_E_* result codes
  private const int MSG_BEGIN_STREAMING = 0x10000000;
  private const int MSG_START_OF_STREAM = 0x10000003;
  private const int MSG_DRAIN = 1;
  private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
  private const int MF_E_TRANSFORM_STREAM_CHANGE    = unchecked((int)0xC00D6D61);
  private const int MF_E_NOTACCEPTING              = unchecked((int)0xC00D36B5);

  private readonly IMFTransform _mft;
  private readonly int _width;
  private readonly int _height;
  private long _timestamp;
  private bool _disposed;
  public int Width => _width;
  public int Height => _height;

  private H264Decoder(IMFTransform mft, int width, int height)
  { _mft = mft; _width = width; _height = height; }

  /// <summary>
  /// This packs two 32-bit values into one attribute. For example, 1920×1080 becomes (1920 &lt;&lt;
  /// 32) | 1080, and 30 fps becomes (30 &lt;&lt; 32) | 1.
  /// </summary>
  private static ulong Pack(uint hi, uint lo) => ((ulong)hi << 32) | lo;

  /// <summary>Create an H.264 decoder for the stream's coded dims, or null if unavailable.</summary>
  public static H264Decoder? TryCreate(int width, int height, int fps = 30)
  {
    try
    {
      var info = new RegisterTypeInfo { GuidMajorType = MFMediaType_Video, GuidSubtype = MFVideoFormat_H264 };
      nint arr; uint count;
      // Sorted synchronous decoder MFTs, hardware ones (0x4) included. Prefer the GPU path;
      // fall back to software decoders if no hardware one is registered.
      MediaFactory.MFTEnumEx(MFT_CATEGORY_VIDEO_DECODER, 0x40 | 0x4 | 1, info, null, out arr, out count);
      if (count == 0)
      {
        MediaFactory.MFTEnumEx(MFT_CATEGORY_VIDEO_DECODER, 0x40 | 1, info, null, out arr, out count);
        if (count == 0) return null;
      }
      // The first entry is taken because the enumeration is sorted.
      var act = new IMFActivate(Marshal.ReadIntPtr(arr, 0));
      IMFTransform mft;
      try { mft = act.ActivateObject<IMFTransform>(); }
      finally
      {
        act.Dispose();
        // Entry 0 was already released through act.Dispose(), so this loop starts at 1.
        for (uint i = 1; i < count; i++) Marshal.Release(Marshal.ReadIntPtr(arr, (int)i * nint.Size));
        Marshal.FreeCoTaskMem(arr);
      }

      var d = new H264Decoder(mft, width, height);
      // A transform that cannot be configured is released here; the caller only sees null.
      try { d.Configure(fps); } catch { mft.Dispose(); throw; }
      return d;
    }
    catch { return null; }
  }

  private void Configure(int fps)
  {
    // Low-latency mode disables the decoder's internal reorder buffering so frames are
    // emitted immediately instead of waiting for more input.
    try { _mft.Attributes.Set(MF_LOW_LATENCY, 1u); } catch { /* best-effort */ }

    // The input type has to be set before the output type can be queried, because the decoder
    // lists output types only once it knows its input.
    using var inType = MediaFactory.MFCreateMediaType();
    inType.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
    inType.Set(MF_MT_SUBTYPE, MFVideoFormat_H264);
    inType.Set(MF_MT_FRAME_SIZE, Pack((uint)_width, (uint)_height));
    inType.Set(MF_MT_FRAME_RATE, Pack((uint)fps, 1));
    inType.Set(MF_MT_INTERLACE_MODE, 2u); // progressive
    _mft.SetInputType(0, inType, 0);

    SetNv12Output();

    // Streaming is begun before the first ProcessInput call so the transform can allocate its
    // resources up front instead of on the first frame.
    _mft.ProcessMessage((TMessageType)MSG_BEGIN_STREAMING, 0);
    _mft.ProcessMessage((TMessageType)MSG_START_OF_STREAM, 0);
  }

  /// <summary>(Re)negotiate the output type: take the decoder's first available output type,
  /// then record its row stride.</summary>
  private void SetNv12Output()
  {
    // The output type is the decoder's first offered type, not a requested one. ReadBgra assumes
    // this is NV12.
    using (var type = _mft.GetOutputAvailableType(0, 0)) _mft.SetOutputType(0, type, 0);
    CaptureStride();
  }

  /// <summary>The decoder's row stride from the negotiated output type, stored as its absolute
  /// value (a negative, bottom-up stride reads as positive); 0 if not advertised.</summary>
  private int _stride;

  private void CaptureStride()
  {
    // The stride is reset first, so a renegotiated type without a stride attribute cannot keep the
    // previous value.
    _stride = 0;
    try { using var t = _mft.GetOutputCurrentType(0); var s = (int)t.GetUInt32(MF_MT_DEFAULT_STRIDE);
      if (s != 0) _stride = Math.Abs(s); } catch (Exception) { }

  }

  // Decode one AccessUnit payload (NAL stream blob). Outputs tightly-packed BGRA (w×h×4);
  // returns false until a complete frame is available (decoders may need input buffering).
  public bool TryDecode(byte[] nal, out byte[] bgra)
  {
    bgra = null;
    if (_disposed) return false;

    var sample = MakeSample(nal);
    try
    {
      // ProcessInput is tried at most 8 times. Each rejection drains pending output first, which
      // frees room for the sample.
      for (int i = 0; i < 8; i++)
      {
        int hr = TryProcessInput(sample);
        if (hr == 0) break;                                   // input accepted
        if (hr == MF_E_NOTACCEPTING) DrainOutput(ref bgra);   // drain, then retry
        else break;                                           // unrecoverable for this sample
      }
    }
    finally { sample.Dispose(); }
    // Output is pulled even when input was accepted, because a low-latency decoder may already
    // have a frame ready.
    if (bgra == null) DrainOutput(ref bgra);                  // best-effort drain
    return bgra != null;
  }

  private int TryProcessInput(IMFSample sample)
  {
    try { _mft.ProcessInput(0, sample, 0); return 0; }
    catch (SharpGenException ex) { return ex.ResultCode.Code; }
  }

  private void DrainOutput(ref byte[] bgra)
  {
    while (true)
    {
      var outSample = MediaFactory.MFCreateSample();
      // A fresh sample is made on each pass. Its w·h·4 size is at least the NV12 size (w·h·1.5),
      // so a padded decoder frame also fits.
      var outBuf = MediaFactory.MFCreateMemoryBuffer(_width * _height * 4);
      outSample.AddBuffer(outBuf);   // sample holds its own reference; safe to dispose buffer after
      outBuf.Dispose();
      var odb = new OutputDataBuffer { Sample = outSample };
      var r = _mft.ProcessOutput(0, 1, ref odb, out _);
      if (r.Code == MF_E_TRANSFORM_NEED_MORE_INPUT) { outSample.Dispose(); break; }
      if (r.Code == MF_E_TRANSFORM_STREAM_CHANGE)
      {
        // Output format changed. Renegotiate the output type and retry rather than bailing
        // (which leaves the decoder stalled).
        outSample.Dispose();
        // After renegotiating, the stride is captured again, since a format change can change the
        // padding.
        SetNv12Output();
        continue;
      }
      if (r.Failure || odb.Sample == null) { outSample.Dispose(); break; }
      var frame = ReadBgra(odb.Sample);
      outSample.Dispose();
      // Only the newest frame survives. If several frames come out in one drain, the earlier ones
      // are dropped.
      if (frame != null) bgra = frame;
    }
  }

  /// <summary>Pull any frame(s) still buffered inside the decoder and emit the last one. Call once
  /// after the final frame.</summary>
  public byte[] Drain()
  {
    if (_disposed) return null;
    // The drain message makes the decoder release every frame it has buffered, so the loop below
    // runs until it asks for more input.
    _mft.ProcessMessage((TMessageType)MSG_DRAIN, 0);
    byte[] bgra = null;
    DrainOutput(ref bgra);
    return bgra;
  }

  private byte[] ReadBgra(IMFSample sample)
  {
    using var cb = sample.ConvertToContiguousBuffer();
    cb.Lock(out nint p, out _, out int len);
    try
    {
      // Derive geometry AND chroma layout from the *measured* buffer length, not only the
      // advertised stride: 2L*len == 3*stride*codedHeight, so probing whole-MB heights
      // recovers the planes without trusting the attribute.
      if (!ComputeGeometry(len, _width, _height, _stride, out int stride, out int codedHeight))
        return null;
      // The whole locked buffer is copied, including padding, because the plane offsets depend on
      // the padded stride and height.
      var nv12 = new byte[len];
      Marshal.Copy(p, nv12, 0, len);
      var bgra = new byte[_width * _height * 4];
      Nv12ToBgra(nv12, bgra, _width, _height, stride, codedHeight);
      return bgra;
    }
    finally { cb.Unlock(); }
  }

  private IMFSample MakeSample(byte[] data)
  {
    var buf = MediaFactory.MFCreateMemoryBuffer(data.Length);
    buf.Lock(out nint p, out int _, out int _);
    Marshal.Copy(data, 0, p, data.Length);
    buf.Unlock();
    buf.CurrentLength = data.Length;
    var s = MediaFactory.MFCreateSample();
    s.AddBuffer(buf);
    // Sample times are in 100 ns units, and each step of 333333 is one frame at 30 fps. The value
    // is fixed whatever fps the decoder was configured with.
    s.SampleTime = _timestamp; s.SampleDuration = 333333;
    _timestamp += 333333;
    buf.Dispose();
    return s;
  }

  /// <summary>
  /// Resolve the NV12 geometry from the *measured* buffer length rather than trusting the
  /// negotiated stride. 2L*len == 3*stride*codedHeight for a 16-row-aligned height, so probe it;
  /// otherwise use the advertised stride (or the width), and finally fall back to the
  /// tight-width layout. Returns false if the buffer can't contain a tight frame.
  /// </summary>
  internal static bool ComputeGeometry(long len, int width, int height, int defaultStride,
                                       out int stride, out int codedHeight)
  {
    // Height is rounded up to whole 16-row macroblocks. For example, 1080 becomes 1088.
    codedHeight = ((height + 15) / 16) * 16;
    // For example, with width 1920 and height 1080, a len of 3342336 gives stride = 6684672 / 3264
    // = 2048. Since 2048 × 1088 × 1.5 equals len, the padded layout is accepted.
    stride = codedHeight > 0 ? (int)((2L * len) / ((long)3 * codedHeight)) : 0;
    if (stride >= width && (long)stride * codedHeight * 3 / 2 == len) return true;  // measured (padded layout)
    stride = (defaultStride > 0 && defaultStride >= width) ? defaultStride : width;
    if (stride < width) stride = width;
    // With the fallback stride, the plane height is worked out from len instead of assumed.
    codedHeight = (int)((2L * len) / ((long)3 * stride));
    if (codedHeight < height || (long)stride * codedHeight * 3 / 2 > len)
    {
      stride = width; codedHeight = height;
      // The last resort is a tight layout of w × h × 1.5 bytes. Anything shorter is rejected, so
      // the converter never reads past the array.
      if (len < (long)width * height * 3 / 2) return false;
    }
    return true;
  }

  // NV12 (with the decoder's row stride + chroma-plane offset) -> BGRA, BT.601 limited.
  internal static void Nv12ToBgra(byte[] nv12, byte[] bgra, int w, int h, int stride, int codedHeight)
  {
    // The chroma plane starts after the padded luma plane, not after h rows, which is why
    // codedHeight is needed here.
    int uvOffset = stride * codedHeight;      // UV plane offset (decoder may pad height)
    for (int y = 0; y < h; y++)
      for (int x = 0; x < w; x++)
      {
        int Y = nv12[y * stride + x] - 16;
        int uvRow = uvOffset + (y / 2) * stride;
        // In NV12, U and V are interleaved and each pair is shared by a 2×2 pixel block. Clearing
        // bit 0 of x selects the U byte of that pair.
        int U = nv12[uvRow + (x & ~1)] - 128;
        int V = nv12[uvRow + (x & ~1) + 1] - 128;
        // These are fixed-point BT.601 limited-range coefficients, scaled by 256. Y = 16 gives 0,
        // and Y = 235 gives (219 × 298 + 128) >> 8 = 255.
        int r = (298 * Y + 409 * V + 128) >> 8;
        int g = (298 * Y - 100 * U - 208 * V + 128) >> 8;
        int b = (298 * Y + 516 * U + 128) >> 8;
        int i = (y * w + x) * 4;
        bgra[i] = Clamp(b); bgra[i + 1] = Clamp(g); bgra[i + 2] = Clamp(r); bgra[i + 3] = 255;
      }
  }

  private static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

  public void Dispose()  {
    if (_disposed) return;
    _disposed = true;
    try { _mft.Dispose(); } catch { }

  }
}
