// Stand-in for the Lennox.NvEncSharp package, which no registry here serves: the NVENC structures,
// enums and GUIDs HardwareH264Encoder fills in. Values follow the NVENC API headers.
namespace Lennox.NvEncSharp;

public enum NvEncTuningInfo { Undefined = 0, HighQuality = 1, LowLatency = 2, UltraLowLatency = 3, Lossless = 4 }

public enum NvEncParamsRcMode { ConstQp = 0, Vbr = 1, Cbr = 2 }

public enum NvEncBufferFormat { Undefined = 0, Nv12 = 1 }

/// <summary>
/// The NVENC API also defines field picture structures (top-bottom and bottom-top); this stub has
/// only Frame.
/// </summary>
public enum NvEncPicStruct { Frame = 1 }

/// <summary>
/// NVENC also defines BI, skipped and intra-refresh picture types, which this stub leaves out.
/// </summary>
public enum NvEncPicType { P = 0, B = 1, I = 2, Idr = 3 }

/// <summary>Codec GUIDs (NV_ENC_CODEC_*_GUID).</summary>
public static class NvEncCodecGuids
{
    public static readonly Guid H264 = new("6BC82762-4E63-4CA4-AA85-1E50F321F6BF");
}

/// <summary>Preset GUIDs (NV_ENC_PRESET_P*_GUID).</summary>
public static class NvEncPresetGuids
{
    public static readonly Guid P1 = new("FC0A8D3E-45F8-4CF8-80C7-298871590EBF");
}

/// <summary>An input buffer handle.</summary>
public struct NvEncInputPtr { public IntPtr Handle; }

/// <summary>A bitstream (output) buffer handle.</summary>
public struct NvEncOutputPtr { public IntPtr Handle; }

public struct NvEncRcParams
{
    public NvEncParamsRcMode RateControlMode;
    public uint AverageBitRate;
    public uint MaxBitRate;
}

public struct NvEncConfig
{
    public uint GopLength;
    public int FrameIntervalP;
    public NvEncRcParams RcParams;
}

public struct NvEncPresetConfig { public NvEncConfig PresetCfg; }

public unsafe struct NvEncInitializeParams
{
    public uint Version;
    public Guid EncodeGuid;
    public Guid PresetGuid;
    public uint EncodeWidth;
    public uint EncodeHeight;
    public uint DarWidth;
    public uint DarHeight;
    public uint FrameRateNum;
    public uint FrameRateDen;
    public uint EnablePTD;
    public NvEncTuningInfo TuningInfo;
    public NvEncBufferFormat BufferFormat;
    public NvEncConfig* EncodeConfig;
}

public struct NvEncCreateInputBuffer { public NvEncInputPtr InputBuffer; }

public struct NvEncCreateBitstreamBuffer { public NvEncOutputPtr BitstreamBuffer; }

public struct NvEncLockInputBuffer
{
    public uint Version;
    public NvEncInputPtr InputBuffer;
    public IntPtr BufferDataPtr;
    public uint Pitch;
}

public struct NvEncPicParams
{
    public uint Version;
    public uint InputWidth;
    public uint InputHeight;
    public uint InputPitch;
    public uint EncodePicFlags;
    public ulong InputTimeStamp;
    public NvEncInputPtr InputBuffer;
    public NvEncOutputPtr OutputBitstream;
    public NvEncBufferFormat BufferFmt;
    public NvEncPicStruct PictureStruct;
}

public struct NvEncLockBitstream
{
    public NvEncPicType PictureType;
    public uint BitstreamSizeInBytes;
    public IntPtr BitstreamBufferPtr;
}
