/*
 * Encodes BGRA frames to H.264 with NVENC on an NVIDIA D3D11 device. TryCreate picks the first
 * adapter whose description contains "NVIDIA", creates a device on it, opens an encoder session
 * bound to that device, and Initialize configures the session and allocates one input buffer and
 * one bitstream buffer. Encode converts each frame into the reused _nv12 array, copies it row by
 * row into the locked input buffer at the driver's pitch, encodes synchronously and copies the
 * bitstream out. SetTargetBitrate rebuilds the whole session and forces an IDR; Dispose releases
 * the buffers, the session and then the device.
 */
using System;
using Lennox.NvEncSharp;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using RemoteDesktop.Core.Codec;

namespace RemoteDesktop.Windows.Codec;

// NVENC (via NvEncSharp) H.264 encoder opened on an NVIDIA D3D11 device. BGRA frames are converted
// to NV12 on the CPU and copied into an NVENC input buffer.
public sealed class HardwareH264Encoder : IVideoEncoder, IDisposable
{
  private readonly ID3D11Device _device;
  private NvEncoder _encoder;
  private NvEncCreateInputBuffer _input;
  private NvEncCreateBitstreamBuffer _output;
  private readonly int _width, _height;
  private readonly byte[] _nv12;
  private ulong _timestamp;
  /// <summary>
  /// Starts true so the first Encode sends the force-IDR flag; RequestKeyframe and a bitrate
  /// rebuild set it again, and Encode clears it after one use.
  /// </summary>
  private bool _forceKeyframe = true;
  private int _fps;
  private int _currentBitrate;
  private bool _disposed;
  public int Width => _width;
  public int Height => _height;
  public void RequestKeyframe() => _forceKeyframe = true;

  private HardwareH264Encoder(ID3D11Device device, NvEncoder encoder, int width, int height)
  {
    _device = device; _encoder = encoder; _width = width; _height = height;
    // Full luma plane plus half-height interleaved chroma: 1920x1080 gives 2,073,600 + 1,036,800 =
    // 3,110,400 bytes.
    _nv12 = new byte[width * height * 3 / 2];
  }

  /// <summary>Create NVENC backend, or null if NVENC / NvEncSharp / NVIDIA GPU unavailable.</summary>
  public static HardwareH264Encoder? TryCreate(int width, int height, int targetBitrate = 8_000_000, int fps = 30)
  {
    ID3D11Device? device = null;
    try
    {
      // NVENC needs an NVIDIA GPU: find the NVIDIA adapter by its description.
      IDXGIAdapter1? adapter = null;
      using (var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>())
        for (uint i = 0; factory.EnumAdapters1(i, out var a).Success; i++)
        {
          // A null description becomes "" so Contains cannot throw; non-matching adapters are
          // disposed as the loop goes on.
          if ((a.Description1.Description ?? "").Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) { adapter = a; break; }
          a.Dispose();
        }
      if (adapter == null) return null;  // no NVIDIA GPU
      var flags = DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport;
      // D3D11 requires DriverType.Unknown when an explicit adapter is passed.
      var hr = D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, flags, null, out device);
      adapter.Dispose();  // the device holds its own reference to the adapter
      // A failed HRESULT throws here, and the outer catch disposes the device and returns null.
      hr.CheckError();

      if (LibNvEnc.TryInitialize(out var libMessage) != LibNcEncInitializeStatus.Success) { device.Dispose(); return null; }
      // The session is opened on the device's native COM pointer, so the device must outlive the
      // session.
      var encoder = LibNvEnc.OpenEncoderForDirectX(((SharpGen.Runtime.CppObject)device).NativePointer);
      var enc = new HardwareH264Encoder(device, encoder, width, height);
      // A failed setup destroys the NVENC session it opened, not only the device.
      try { enc.Initialize(targetBitrate, fps); } catch { enc.Dispose(); throw; }
      return enc;
    }
    catch { device?.Dispose(); return null; }
  }

  private unsafe void Initialize(int targetBitrate, int fps)
  {
    // Both are kept so SetTargetBitrate can rebuild with the same frame rate and compare against
    // the current bitrate.
    _fps = fps; _currentBitrate = targetBitrate;
    var presetGuid   = NvEncPresetGuids.P1;            // fastest preset
    var tuning       = NvEncTuningInfo.LowLatency;
    var cfg = _encoder.GetEncodePresetConfigEx(NvEncCodecGuids.H264, presetGuid, tuning).PresetCfg;
    // At 30 fps this is 240 frames between scheduled I-frames.
    cfg.GopLength        = (uint)(fps * 8);              // 8 s GOPs
    cfg.FrameIntervalP   = 1;                            // no B-frames → lowest latency
    cfg.RcParams.RateControlMode = NvEncParamsRcMode.Vbr;   // variable bitrate, capped at twice the average
    cfg.RcParams.AverageBitRate  = (uint)targetBitrate;
    cfg.RcParams.MaxBitRate      = (uint)(targetBitrate * 2);

    var init = new NvEncInitializeParams
    {
      Version = LibNvEnc.NV_ENC_INITIALIZE_PARAMS_VER,
      EncodeGuid = NvEncCodecGuids.H264, PresetGuid = presetGuid,
      EncodeWidth = (uint)_width, EncodeHeight = (uint)_height,
      DarWidth = (uint)_width, DarHeight = (uint)_height,
      FrameRateNum = (uint)fps, FrameRateDen = 1,
      EnablePTD = 1,                                    // encoder decides picture types
      TuningInfo = tuning,
      BufferFormat = NvEncBufferFormat.Nv12,
      EncodeConfig = &cfg,
    };
    _encoder.InitializeEncoder(ref init);
    // The input buffer's pitch can exceed the width, which is why Encode copies through
    // CopyNv12ToPitch.
    _input = _encoder.CreateInputBuffer(_width, _height, NvEncBufferFormat.Nv12);
    _output = _encoder.CreateBitstreamBuffer();
  }

  public void SetTargetBitrate(int bitsPerSecond) { if (_disposed || bitsPerSecond <= 0) return;  // only reinit for changes of at least 10%
    // With the current rate at 8,000,000, a request of 8,500,000 is ignored while 9,000,000
    // rebuilds the session.
    if (_currentBitrate > 0 && Math.Abs(bitsPerSecond - _currentBitrate) < _currentBitrate * 0.1) return;
    // Each teardown step has its own try so one failure does not skip the rest.
    try { _encoder.DestroyInputBuffer(_input.InputBuffer); } catch { }
    try { _encoder.DestroyBitstreamBuffer(_output.BitstreamBuffer); } catch { }
    try { _encoder.DestroyEncoder(); } catch { }
    _encoder = Lennox.NvEncSharp.LibNvEnc.OpenEncoderForDirectX(((SharpGen.Runtime.CppObject)_device).NativePointer);
    Initialize(bitsPerSecond, _fps);
    // A freshly opened session starts a new stream, so the next frame must be an IDR.
    _forceKeyframe = true;
  }

  // Synchronous path: convert BGRA→NV12, copy into the NVENC input buffer, get bitstream.
  public byte[] Encode(byte[] bgra, out bool keyframe)
  {
    BgraToNv12(bgra, _nv12, _width, _height);

    var lockInput = new NvEncLockInputBuffer { Version = LibNvEnc.NV_ENC_LOCK_INPUT_BUFFER_VER, InputBuffer = _input.InputBuffer };
    _encoder.LockInputBuffer(ref lockInput);
    // The pitch comes from the lock result, not from the width.
    CopyNv12ToPitch(_nv12, lockInput.BufferDataPtr, (int)lockInput.Pitch, _width, _height);
    _encoder.UnlockInputBuffer(_input.InputBuffer);

    uint flags = _forceKeyframe ? (uint)0x2 /* FORCEIDR */ : 0;
    _forceKeyframe = false;
    var pic = new NvEncPicParams
    {
      Version = LibNvEnc.NV_ENC_PIC_PARAMS_VER,
      InputWidth = (uint)_width, InputHeight = (uint)_height, InputPitch = lockInput.Pitch,
      InputBuffer = _input.InputBuffer,
      OutputBitstream = _output.BitstreamBuffer,
      BufferFmt = NvEncBufferFormat.Nv12,
      PictureStruct = NvEncPicStruct.Frame,
      EncodePicFlags = flags,
      InputTimeStamp = _timestamp++,
    };
    _encoder.EncodePicture(ref pic);
    // doNotWait false blocks until this frame's bitstream is ready, so each call returns exactly
    // one frame's payload.
    var locked = _encoder.LockBitstream(ref _output, doNotWait: false);
    keyframe = locked.PictureType == NvEncPicType.I || locked.PictureType == NvEncPicType.Idr;
    var payload = new byte[(int)locked.BitstreamSizeInBytes];
    // The bytes are copied before UnlockBitstream because the pointer is only valid while locked.
    System.Runtime.InteropServices.Marshal.Copy(locked.BitstreamBufferPtr, payload, 0, payload.Length);
    _encoder.UnlockBitstream(_output.BitstreamBuffer);
    return payload;
  }

  public void Dispose()
  {
    if (_disposed) return; _disposed = true;
    try { _encoder.DestroyInputBuffer(_input.InputBuffer); } catch { }
    try { _encoder.DestroyBitstreamBuffer(_output.BitstreamBuffer); } catch { }
    try { _encoder.DestroyEncoder(); } catch { }
    // The device is released last, after the NVENC resources that were opened on it.
    _device.Dispose();
  }

  // BT.601 limited BGRA->NV12
  private static void BgraToNv12(byte[] bgra, byte[] nv12, int w, int h)
  {
    // Chroma starts right after the w*h luma bytes.
    int uvOff = w * h;
    for (int y = 0; y < h; y++)
      for (int x = 0; x < w; x++)
      {
        int i = (y * w + x) * 4;
        int b = bgra[i], g = bgra[i + 1], r = bgra[i + 2];
        // At r=g=b=255 this gives (220*255+128)>>8 = 219, plus 16 = 235; black gives 16, the
        // limited-range bounds.
        int Y = ((66 * r + 129 * g + 25 * b + 128) >> 8) + 16;
        nv12[y * w + x] = (byte)Y;
        // Chroma is taken from the top-left pixel of each 2x2 block, not averaged; pixel (4,6)
        // writes U and V at uvOff + 3*w + 4 and +5.
        if ((y & 1) == 0 && (x & 1) == 0)
        {
          int U = ((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128;
          int V = ((112 * r - 94 * g - 18 * b + 128) >> 8) + 128;
          int o = uvOff + (y / 2) * w + x;
          nv12[o] = (byte)U; nv12[o + 1] = (byte)V;
        }
      }
  }

  private static void CopyNv12ToPitch(byte[] nv12, nint dst, int pitch, int w, int h)
  {
    for (int y = 0; y < h; y++)
      System.Runtime.InteropServices.Marshal.Copy(nv12, y * w, dst + y * pitch, w);
    // In the destination the chroma plane begins after h rows of pitch bytes: pitch 2048 and h
    // 1080 put it at offset 2,211,840.
    int srcUv = w * h; nint dstUv = dst + pitch * h;
    for (int y = 0; y < h / 2; y++)
      System.Runtime.InteropServices.Marshal.Copy(nv12, srcUv + y * w, dstUv + y * pitch, w);
  }
}
