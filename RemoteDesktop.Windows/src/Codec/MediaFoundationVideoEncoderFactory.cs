using RemoteDesktop.Core.Codec;

namespace RemoteDesktop.Windows.Codec;

/// <summary>
/// Microsoft Media Foundation H.264 encoder. Returns null if no encoder is available.
/// </summary>
public sealed class MediaFoundationVideoEncoderFactory : IVideoEncoderFactory
{
    private readonly int _targetBitrate;
    private readonly int _fps;

    public MediaFoundationVideoEncoderFactory(int targetBitrate = 4_000_000, int fps = 30)
    {
        _targetBitrate = targetBitrate;
        _fps = fps;
    }

    /// <summary>
    /// Each call builds a new encoder; null means no Media Foundation H.264 encoder could be
    /// configured at this size.
    /// </summary>
    public IVideoEncoder? TryCreate(int width, int height)
        => MediaFoundationH264Encoder.TryCreate(width, height, _targetBitrate, _fps);
}
