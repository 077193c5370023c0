// Stand-in for the Lennox.NvEncSharp package, which no registry here serves: an NVENC encode
// session. Nothing opens one at run time, since LibNvEnc.TryInitialize never succeeds; every call
// throws NotSupportedException.
namespace Lennox.NvEncSharp;

/// <summary>One NVENC encode session.</summary>
public struct NvEncoder
{
    private static NotSupportedException Missing() => new(LibNvEnc.NoNvEnc);

    public NvEncPresetConfig GetEncodePresetConfigEx(Guid encodeGuid, Guid presetGuid, NvEncTuningInfo tuningInfo) => throw Missing();
    public void InitializeEncoder(ref NvEncInitializeParams initParams) => throw Missing();
    public NvEncCreateInputBuffer CreateInputBuffer(int width, int height, NvEncBufferFormat format) => throw Missing();
    public NvEncCreateBitstreamBuffer CreateBitstreamBuffer() => throw Missing();
    public void DestroyInputBuffer(NvEncInputPtr buffer) => throw Missing();
    public void DestroyBitstreamBuffer(NvEncOutputPtr buffer) => throw Missing();
    public void DestroyEncoder() => throw Missing();
    public void LockInputBuffer(ref NvEncLockInputBuffer lockParams) => throw Missing();
    public void UnlockInputBuffer(NvEncInputPtr buffer) => throw Missing();
    public void EncodePicture(ref NvEncPicParams picParams) => throw Missing();
    public NvEncLockBitstream LockBitstream(ref NvEncCreateBitstreamBuffer buffer, bool doNotWait = false) => throw Missing();
    public void UnlockBitstream(NvEncOutputPtr buffer) => throw Missing();
}
