using System.Diagnostics.CodeAnalysis;

namespace RemoteDesktop.Core.Codec;

/// <summary>An H.264 decoder producing tightly packed BGRA frames of a fixed size.</summary>
public interface IVideoDecoder : IDisposable
{
    int Width { get; }
    int Height { get; }
    /// <summary>Feeds one access unit; false until a whole frame comes out.</summary>
    bool TryDecode(byte[] nal, [NotNullWhen(true)] out byte[]? bgra);
    /// <summary>Flushes the frames still buffered and returns the last one, or null.</summary>
    byte[]? Drain();
}

public interface IVideoDecoderFactory
{
    /// <summary>A decoder for the stream's coded size, or null when none is available.</summary>
    IVideoDecoder? TryCreate(int width, int height);
}
