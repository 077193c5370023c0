namespace RemoteDesktop.Core.Codec;

/// <summary>One Opus packet of a stream; Sequence counts up by one a packet and wraps.</summary>
public sealed record AudioPacket(ushort Sequence, byte[] Opus);

/// <summary>Plays a stream of Opus packets.</summary>
public interface IAudioPlayer : IDisposable
{
    /// <summary>Queues a packet; never blocks.</summary>
    void Enqueue(AudioPacket packet);
}

public interface IAudioPlayerFactory
{
    /// <summary>A stereo player for desktop audio, or null when there is no output device.</summary>
    IAudioPlayer? TryCreate();
    /// <summary>A mono player for voice (the other side's microphone), or null when there is no output device.</summary>
    IAudioPlayer? TryCreateVoice();
}
