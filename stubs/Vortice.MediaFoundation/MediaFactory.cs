// Stand-in for the Vortice.MediaFoundation package, which no registry here serves. It declares only
// what the Windows layer's H264Decoder and MediaFoundationH264Encoder call. MFTEnumEx finds no transform, so both
// TryCreate methods return null and sessions take their no-encoder / no-decoder path.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Media Foundation entry points used by the codecs.</summary>
public static class MediaFactory
{
    internal const string NoMediaFoundation = "Media Foundation yok (yer tutucu paket).";

    /// <summary>Enumerates transforms: the stand-in always reports none (count 0, no array to free).</summary>
    public static Result MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType,
        RegisterTypeInfo? outputType, out IntPtr activates, out uint count)
    {
        activates = IntPtr.Zero;
        count = 0;
        return Result.Ok;
    }

    public static IMFMediaType MFCreateMediaType() => throw new NotSupportedException(NoMediaFoundation);

    public static IMFSample MFCreateSample() => throw new NotSupportedException(NoMediaFoundation);

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw new NotSupportedException(NoMediaFoundation);
}
