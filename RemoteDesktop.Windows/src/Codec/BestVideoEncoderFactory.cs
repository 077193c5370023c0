/*
 * Two factories. The decoder factory passes width, height and its stored frame rate to
 * H264Decoder. The encoder factory tries NVENC first, then Media Foundation H.264, and returns
 * null only when both return null.
 */
using RemoteDesktop.Core.Codec;

namespace RemoteDesktop.Windows.Codec;

/// <summary>
/// Creates an H.264 decoder.
/// </summary>
public sealed class MediaFoundationVideoDecoderFactory : IVideoDecoderFactory
{
    private readonly int _fps;

    public MediaFoundationVideoDecoderFactory(int fps = 30)
    {
        _fps = fps;
    }

    public IVideoDecoder? TryCreate(int width, int height)
        => H264Decoder.TryCreate(width, height, _fps);
}

/// <summary>
/// Prefer NVENC, then Media Foundation H.264, then null.
/// </summary>
public sealed class BestVideoEncoderFactory : IVideoEncoderFactory
{
    private readonly NvencVideoEncoderFactory _nvenc;
    private readonly MediaFoundationVideoEncoderFactory _mf;

    /// <summary>
    /// Both inner factories get the same bitrate and rate, so the 4 Mbps default here replaces
    /// NvencVideoEncoderFactory's own 8 Mbps default.
    /// </summary>
    public BestVideoEncoderFactory(int targetBitrate = 4_000_000, int fps = 30)
    {
        _nvenc = new NvencVideoEncoderFactory(targetBitrate, fps);
        _mf = new MediaFoundationVideoEncoderFactory(targetBitrate, fps);
    }

    public IVideoEncoder? TryCreate(int width, int height)
        => _nvenc.TryCreate(width, height) ?? _mf.TryCreate(width, height);
}
