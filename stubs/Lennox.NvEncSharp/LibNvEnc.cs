// Stand-in for the Lennox.NvEncSharp package, which no registry here serves. It declares only what
// the Windows layer's HardwareH264Encoder calls. TryInitialize reports that no NVENC library or device exists, so
// HardwareH264Encoder.TryCreate returns null and the encoder factory falls through.
namespace Lennox.NvEncSharp;

/// <summary>Result of loading the NVENC library. (The package spells the type "LibNc…".)</summary>
public enum LibNcEncInitializeStatus
{
    Success,
    DllNotFound,
}

/// <summary>Loads NVENC and opens encode sessions.</summary>
public static class LibNvEnc
{
    internal const string NoNvEnc = "NVENC yok (yer tutucu paket).";

    public const uint NV_ENC_INITIALIZE_PARAMS_VER = 0;
    public const uint NV_ENC_LOCK_INPUT_BUFFER_VER = 0;
    public const uint NV_ENC_PIC_PARAMS_VER = 0;

    /// <summary>The stand-in has no NVENC library: never Success.</summary>
    public static LibNcEncInitializeStatus TryInitialize(out string message)
    {
        message = NoNvEnc;
        return LibNcEncInitializeStatus.DllNotFound;
    }

    public static NvEncoder OpenEncoderForDirectX(IntPtr d3d11Device) => throw new NotSupportedException(NoNvEnc);
}
