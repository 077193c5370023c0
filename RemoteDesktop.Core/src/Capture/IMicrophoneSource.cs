namespace RemoteDesktop.Core.Capture;

/// <summary>Whether the host microphone's echo cancellation works.</summary>
public enum EchoCancellationState { Unknown, Applied, Unavailable }

/// <summary>Result of starting a microphone.</summary>
public enum MicStartResult { Succeeded, Failed, PermissionDenied, NoDevice }

/// <summary>The host's microphone, delivering Opus packets.</summary>
public interface IMicrophoneSource : IDisposable
{
    EchoCancellationState EchoCancellation { get; }
    /// <summary>One Opus packet.</summary>
    event Action<byte[]>? PacketReady;
    /// <summary>The device was lost while running.</summary>
    event Action? Faulted;
    MicStartResult Start();
    void Stop();
}

public interface IMicrophoneSourceFactory
{
    /// <summary>A source for the default microphone, or null when there is none.</summary>
    IMicrophoneSource? TryCreate();
}
