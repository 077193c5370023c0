namespace RemoteDesktop.Core.Codec;

/// <summary>An H.264 encoder for BGRA frames of a fixed size.</summary>
public interface IVideoEncoder : IDisposable
{
    int Width { get; }
    int Height { get; }
    /// <summary>The next <see cref="Encode"/> emits a keyframe (IDR).</summary>
    void RequestKeyframe();
    /// <summary>Changes the bit rate; values of 0 or less are ignored.</summary>
    void SetTargetBitrate(int bitsPerSecond);
    /// <summary>Encodes one tightly packed BGRA frame into one access unit (Annex B); empty when nothing came out.</summary>
    byte[] Encode(byte[] bgra, out bool keyframe);
}

public interface IVideoEncoderFactory
{
    /// <summary>An encoder for the size, or null when none is available.</summary>
    IVideoEncoder? TryCreate(int width, int height);
}
