// Stand-in for the Vortice.MediaFoundation package, which no registry here serves: the plain
// structures and enums the Windows layer's codecs pass to a transform.
namespace Vortice.MediaFoundation;

/// <summary>Major type and subtype of a transform's input or output (MFT_REGISTER_TYPE_INFO).</summary>
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>Transform messages (MFT_MESSAGE_TYPE); the codecs cast them from their own constants.</summary>
public enum TMessageType
{
    CommandDrain = 1,
    NotifyBeginStreaming = 0x10000000,
    NotifyStartOfStream = 0x10000003,
}

/// <summary>Flags for IMFTransform.ProcessOutput.</summary>
public enum ProcessOutputFlags
{
    None = 0,
}

/// <summary>What GetOutputStreamInfo reports; the codecs read only the flags.</summary>
public struct OutputStreamInfo
{
    public uint Flags;
}

/// <summary>One output buffer handed to ProcessOutput (MFT_OUTPUT_DATA_BUFFER).</summary>
public struct OutputDataBuffer
{
    public IMFSample? Sample;
}
