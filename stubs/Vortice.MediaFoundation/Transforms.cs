// Stand-in for the Vortice.MediaFoundation package, which no registry here serves: the COM wrappers
// the Windows layer's codecs call. Nothing creates one at run time, since MediaFactory.MFTEnumEx reports no
// transform; every call that would need Media Foundation throws NotSupportedException.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>An attribute store (IMFAttributes).</summary>
public class IMFAttributes : ComObject
{
    public IMFAttributes(IntPtr nativePtr) : base(nativePtr) { }

    public void Set(Guid key, uint value) => throw Missing();
    public void Set(Guid key, ulong value) => throw Missing();
    public void Set(Guid key, Guid value) => throw Missing();
    public uint GetUInt32(Guid key) => throw Missing();

    internal static NotSupportedException Missing() => new(MediaFactory.NoMediaFoundation);
}

/// <summary>A media type (IMFMediaType).</summary>
public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(IntPtr nativePtr) : base(nativePtr) { }
}

/// <summary>A media buffer (IMFMediaBuffer).</summary>
public class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(IntPtr nativePtr) : base(nativePtr) { }

    public int CurrentLength
    {
        get => throw IMFAttributes.Missing();
        set => throw IMFAttributes.Missing();
    }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw IMFAttributes.Missing();
    public void Unlock() => throw IMFAttributes.Missing();
}

/// <summary>A media sample (IMFSample).</summary>
public class IMFSample : IMFAttributes
{
    public IMFSample(IntPtr nativePtr) : base(nativePtr) { }

    public long SampleTime { set => throw Missing(); }
    public long SampleDuration { set => throw Missing(); }

    public void AddBuffer(IMFMediaBuffer buffer) => throw Missing();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw Missing();
}

/// <summary>An activation object from MFTEnumEx (IMFActivate); disposing it releases the pointer.</summary>
public class IMFActivate : IMFAttributes
{
    public IMFActivate(IntPtr nativePtr) : base(nativePtr) { }

    public T ActivateObject<T>() where T : ComObject => throw Missing();
}

/// <summary>A Media Foundation transform (IMFTransform).</summary>
public class IMFTransform : ComObject
{
    public IMFTransform(IntPtr nativePtr) : base(nativePtr) { }

    public IMFAttributes Attributes => throw IMFAttributes.Missing();

    public void SetInputType(int inputStreamID, IMFMediaType type, int flags) => throw IMFAttributes.Missing();
    public void SetOutputType(int outputStreamID, IMFMediaType type, int flags) => throw IMFAttributes.Missing();
    public IMFMediaType GetOutputAvailableType(int outputStreamID, int typeIndex) => throw IMFAttributes.Missing();
    public IMFMediaType GetOutputCurrentType(int outputStreamID) => throw IMFAttributes.Missing();
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamID) => throw IMFAttributes.Missing();
    public void ProcessMessage(TMessageType message, UIntPtr param) => throw IMFAttributes.Missing();

    /// <summary>Throws SharpGenException on a failed HRESULT, as the real wrapper does.</summary>
    public void ProcessInput(int inputStreamID, IMFSample sample, int flags) => throw IMFAttributes.Missing();

    /// <summary>Returns the HRESULT instead of throwing, as the real wrapper does.</summary>
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount,
        ref OutputDataBuffer outputSamples, out int status) => throw IMFAttributes.Missing();
}
