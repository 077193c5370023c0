using RemoteDesktop.Core.Identity;

namespace RemoteDesktop.Core.Signaling;

/// <summary>
/// The link to the signalling server: sign-in, session requests, handshake and relay data routed
/// to the other side of a session, and presence.
/// </summary>
public interface ISignalingClient
{
    /// <summary>(sessionId, fromDeviceId): another device asks for a session with this one.</summary>
    event Action<string, string>? IncomingSession;
    /// <summary>(sessionId, payload): a handshake message from the other side.</summary>
    event Action<string, byte[]>? HandshakeReceived;
    /// <summary>(sessionId, payload): session data relayed by the server.</summary>
    event Action<string, byte[]>? RelayDataReceived;
    /// <summary>sessionId: the host's connection dropped; the viewer should redial.</summary>
    event Action<string>? PeerReconnectNeeded;
    /// <summary>true when signed in, false while the link is down.</summary>
    event Action<bool>? ConnectionStateChanged;

    /// <summary>Connects and signs in; throws <see cref="InvalidOperationException"/> when the identity is refused.</summary>
    Task ConnectAsync(DeviceIdentity identity, CancellationToken cancellationToken = default);
    /// <summary>Asks for a session with the target device and returns its id.</summary>
    Task<string> RequestSessionAsync(string targetDeviceId);
    Task SendHandshakeAsync(string sessionId, byte[] payload);
    Task SendRelayDataAsync(string sessionId, byte[] payload);
    /// <summary>Returns the ids of the given devices that are online.</summary>
    Task<string[]> QueryPresenceAsync(string[] deviceIds);
    Task EndSessionAsync(string sessionId);
}
