using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Codec;
using RemoteDesktop.Core.Rtc;
using RemoteDesktop.Core.Signaling;

namespace RemoteDesktop.Core.Session;

/// <summary>One outgoing session: its hub session id, the device it goes to and the session itself.</summary>
public sealed class ManagedSession(string sessionId, string deviceId, ClientSession session)
{
    public string SessionId { get; } = sessionId;
    public string DeviceId { get; } = deviceId;
    public ClientSession Session { get; } = session;
}

/// <summary>
/// The outgoing sessions of this computer: asks the hub for a session, builds its peer through the
/// factory and starts the <see cref="ClientSession"/>; ends sessions at the hub once they stop.
/// </summary>
/// <param name="peerFactory">(password, sessionId, allowLoopback) → the session's peer.</param>
public sealed class SessionManager(ISignalingClient signaling, Func<string, string, bool, IRtcPeer> peerFactory)
{
    private readonly List<ManagedSession> _sessions = [];

    public string? OwnDeviceId { get; set; }
    /// <summary>Sessions that may run at once; stopped sessions kept for reconnecting, and a frozen
    /// session to the device being redialled (the reconnect closes it), do not count.</summary>
    public int MaxConcurrentSessions { get; set; } = 1;
    /// <summary>Where files from hosts are saved; null refuses them.</summary>
    public string? FileTargetDirectory { get; set; }
    public IVideoDecoderFactory? VideoDecoderFactory { get; set; }
    /// <summary>Host key pins; without it host keys are not checked against earlier ones.</summary>
    public KnownHostStore? KnownHosts { get; set; }
    public IAudioPlayerFactory? AudioPlayerFactory { get; set; }
    public IMicrophoneSourceFactory? MicSourceFactory { get; set; }

    public IReadOnlyList<ManagedSession> Sessions { get { lock (_sessions) return _sessions.ToArray(); } }

    /// <summary>
    /// Starts a session with <paramref name="targetDeviceId"/>; throws with a message for the user
    /// when the limit is reached or the hub refuses. <paramref name="allowLoopback"/> (a connect the
    /// user started to the configured legacy host) also accepts a host that cannot prove its key.
    /// </summary>
    public async Task<ManagedSession> ConnectAsync(string targetDeviceId, string password, bool allowLoopback = false)
    {
        lock (_sessions)
        {
            if (_sessions.Count(s => !s.Session.IsStopped && s.DeviceId != targetDeviceId) >= MaxConcurrentSessions)
                throw new InvalidOperationException($"Aynı anda en çok {MaxConcurrentSessions} oturum açılabilir. Önce bir oturumu kapatın.");
        }
        var sessionId = await signaling.RequestSessionAsync(targetDeviceId).ConfigureAwait(false);
        var channel = new SignalingSessionChannel(signaling, sessionId);
        var peer = peerFactory(password, sessionId, allowLoopback);
        var managed = new ManagedSession(sessionId, targetDeviceId,
            new ClientSession(this, peer, channel, targetDeviceId, password, allowLoopback));
        // Also a session that ended on its own (limit, refused sign-in): the hub must not bring it back.
        managed.Session.Stopped += () => _ = EndAtHubAsync(sessionId);
        lock (_sessions) _sessions.Add(managed);
        managed.Session.Start();
        return managed;
    }

    /// <summary>
    /// Stops the session and ends it at the hub, after a short pause so the host hears the peer
    /// close first (the hub drops what comes after the end).
    /// </summary>
    public void Close(string sessionId)
    {
        ManagedSession? managed;
        lock (_sessions)
        {
            managed = _sessions.FirstOrDefault(s => s.SessionId == sessionId);
            if (managed is not null) _sessions.Remove(managed);
        }
        managed?.Session.Stop();
    }

    public void CloseAll()
    {
        foreach (var managed in Sessions) Close(managed.SessionId);
    }

    private async Task EndAtHubAsync(string sessionId)
    {
        try
        {
            await Task.Delay(ReconnectPolicy.HandoffFlushDelay).ConfigureAwait(false);
            await signaling.EndSessionAsync(sessionId).ConfigureAwait(false);
        }
        catch (Exception) { /* offline: the hub drops the session with the connection */ }
    }
}
