namespace RemoteDesktop.Core.Session;

/// <summary>
/// The host's capture and send figures for one reporting second (times in microseconds, summed
/// over the second). A value type: the viewer keeps it boxed.
/// </summary>
public readonly record struct HostStats(
    int CapturedFrames, int EncodedFrames, int EmptyCaptures,
    long CaptureMicros, long CaptureWaitMicros, long CaptureCopyMicros,
    long EncodeMicros, long SendMicros, int BackPressureHits, int CaptureKind);

/// <summary>The capturer kinds of <see cref="HostStats.CaptureKind"/> and their display names.</summary>
public static class CaptureKinds
{
    public const int Unknown = 0, Dxgi = 1, Wgc = 2, Gdi = 3;

    public static string Name(int captureKind) => captureKind switch
    {
        Dxgi => "DXGI", Wgc => "WGC", Gdi => "GDI", _ => "?",
    };

    /// <summary>Core does not know the Windows capturers, so the kind is read from the class name.</summary>
    internal static int Of(object capturer) => capturer.GetType().Name switch
    {
        var n when n.StartsWith("Dxgi", StringComparison.Ordinal) => Dxgi,
        var n when n.StartsWith("Wgc", StringComparison.Ordinal) => Wgc,
        var n when n.StartsWith("Gdi", StringComparison.Ordinal) => Gdi,
        _ => Unknown,
    };
}
