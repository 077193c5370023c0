using System.Text.Json;

namespace RemoteDesktop.Core.Signaling;

/// <summary>
/// The typed signals of one session over the hub's handshake path. Signals that arrive before
/// anyone listens are kept and handed, in order, to the first <see cref="MessageReceived"/>
/// handler. Dispose unsubscribes from the signalling client.
/// </summary>
public sealed class SignalingSessionChannel : IDisposable
{
    private readonly ISignalingClient _signaling;
    private readonly string _sessionId;
    private readonly OrderedSends _sends = new();
    private readonly Queue<SignalMessage> _early = new();
    private readonly object _gate = new();
    private Action<SignalMessage>? _received;

    public SignalingSessionChannel(ISignalingClient signaling, string sessionId)
    {
        _signaling = signaling;
        _sessionId = sessionId;
        signaling.HandshakeReceived += OnHandshake;
    }

    /// <summary>A signal of this session from the other side, in the order it was sent.</summary>
    public event Action<SignalMessage>? MessageReceived
    {
        add
        {
            lock (_gate)
            {
                _received += value;
                while (_early.TryDequeue(out var m)) value?.Invoke(m);
            }
        }
        remove { lock (_gate) _received -= value; }
    }

    /// <summary>Sends a signal; signals go out in the order of the calls.</summary>
    public Task SendAsync(SignalMessage message)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message);
        return _sends.Enqueue(() => _signaling.SendHandshakeAsync(_sessionId, payload));
    }

    public void Dispose() => _signaling.HandshakeReceived -= OnHandshake;

    private void OnHandshake(string sessionId, byte[] payload)
    {
        if (sessionId != _sessionId) return;
        SignalMessage? message;
        try { message = JsonSerializer.Deserialize<SignalMessage>(payload); }
        catch (JsonException) { return; }
        if (message is null) return;
        // Handlers run under the lock, so a signal can't overtake the ones kept for a late listener.
        lock (_gate)
        {
            if (_received is null) _early.Enqueue(message);
            else _received(message);
        }
    }
}
