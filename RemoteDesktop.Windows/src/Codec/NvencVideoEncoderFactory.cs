using RemoteDesktop.Core.Codec;

namespace RemoteDesktop.Windows.Codec;

/// <summary>
/// Creates an NVIDIA NVENC encoder on Windows. Returns null when it is unavailable, so the
/// caller falls through to another encoder.
/// </summary>
public sealed class NvencVideoEncoderFactory : IVideoEncoderFactory
{
    private readonly int _targetBitrate;
    private readonly int _fps;

    /// <summary>
    /// Defaults to 8 Mbit/s, but BestVideoEncoderFactory passes its own bitrate, so this default
    /// applies only when the factory is built directly.
    /// </summary>
    public NvencVideoEncoderFactory(int targetBitrate = 8_000_000, int fps = 30)
    {
        _targetBitrate = targetBitrate;
        _fps = fps;
    }

    public IVideoEncoder? TryCreate(int width, int height)
        => HardwareH264Encoder.TryCreate(width, height, _targetBitrate, _fps);
}
