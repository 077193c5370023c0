namespace RemoteDesktop.Core.Signaling;

/// <summary>One session's data relayed by the hub (the path of <c>ServerRelayPeer</c>).</summary>
public sealed class SignalingRelayChannel : IDisposable
{
    private readonly ISignalingClient _signaling;
    private readonly string _sessionId;
    private readonly OrderedSends _sends = new();

    public SignalingRelayChannel(ISignalingClient signaling, string sessionId)
    {
        _signaling = signaling;
        _sessionId = sessionId;
        signaling.RelayDataReceived += OnData;
    }

    /// <summary>Data of this session from the other side, in the order it was sent.</summary>
    public event Action<byte[]>? Received;

    /// <summary>Sends data; sends go out in the order of the calls.</summary>
    public Task SendAsync(byte[] data) => _sends.Enqueue(() => _signaling.SendRelayDataAsync(_sessionId, data));

    public void Dispose() => _signaling.RelayDataReceived -= OnData;

    private void OnData(string sessionId, byte[] payload)
    {
        if (sessionId == _sessionId) Received?.Invoke(payload);
    }
}
