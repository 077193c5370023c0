using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Input;

namespace RemoteDesktop.Core.Session;

/// <summary>Plays the viewer's input on the host (Windows: SendInput).</summary>
public interface IInputInjector
{
    /// <summary>True when <see cref="InputEventType.SecureAttention"/> (Ctrl+Alt+Del) can be raised here.</summary>
    bool SupportsSecureAttention { get; }
    /// <summary>Injects one event; pointer fractions are scaled to <paramref name="monitor"/>, the captured monitor in desktop pixels.</summary>
    void Inject(InputEvent input, ScreenRect monitor);
}

/// <summary>The host's mouse cursor image.</summary>
public interface ICursorShapeSource : IDisposable
{
    /// <summary>The current shape when it differs from the one last returned, else null.</summary>
    CursorShape? PollChanged();
}

/// <summary>The host's sound output as Opus packets (48 kHz stereo).</summary>
public interface IAudioSource : IDisposable
{
    event Action<byte[]>? PacketReady;
    /// <summary>False when there is nothing to capture.</summary>
    bool Start();
    void Stop();
}

/// <summary>
/// The host's signing key, which proves to viewers that they reach the same host as before:
/// ECDSA P-256, public key as SubjectPublicKeyInfo, signatures SHA-256 in IEEE P1363 format.
/// </summary>
public interface IHostKeyStore
{
    /// <summary>Null when the key cannot be read.</summary>
    byte[]? PublicKey();
    /// <summary>Null when the key cannot be read.</summary>
    byte[]? Sign(byte[] data);
}
