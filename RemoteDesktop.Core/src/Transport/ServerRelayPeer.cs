using System.Text;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Rtc;
using RemoteDesktop.Core.Signaling;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// Peer whose data goes through the signalling hub. Each hub message is one frame:
/// [kind | 0x80 when more chunks of the same message follow][chunk]; messages larger than
/// <see cref="ChunkSize"/> are split, and the hub keeps the frames in order. Both sides send a
/// hello once they have the other's description; the link is open when each has sent its own
/// and seen the other's.
/// </summary>
public sealed class ServerRelayPeer : IRtcPeer
{
    /// <summary>Largest chunk in one hub message, well below what the hub accepts.</summary>
    internal const int ChunkSize = 64 * 1024;
    private const byte Hello = 0, Bye = 4, More = 0x80;

    private readonly string _description;
    private readonly SignalingRelayChannel _relay;
    private readonly object _gate = new();
    private readonly Queue<(PeerMessageKind Kind, byte[] Data)> _pending = new();
    private readonly MemoryStream _partial = new();
    private bool _helloSent, _helloSeen, _open, _closed;
    private long _buffered;

    public ServerRelayPeer(string sessionId, bool initiator, SignalingRelayChannel relay)
    {
        // Both sides behave alike over the hub (initiator or not); the description only names the path.
        _description = "relay:" + sessionId;
        _relay = relay;
        relay.Received += OnFrame;
    }

    public event Action<string>? IceCandidateGenerated { add { } remove { } }
    public event Action? Connected;
    public event Action? Closed;
    public event Action<string>? DataMessageReceived;
    public event Action<CapturedFrame>? FrameReceived;
    public event Action<byte[]>? BinaryMessageReceived;

    /// <summary>Bytes queued before the link opened plus bytes handed to the hub and not yet written.</summary>
    public long BufferedAmount => Interlocked.Read(ref _buffered);

    public Task<string> CreateOfferAsync() => Task.FromResult(_description);

    public Task<string> CreateAnswerAsync(string remoteOfferSdp)
    {
        SendHello();
        return Task.FromResult(_description);
    }

    public Task ApplyAnswerAsync(string remoteAnswerSdp)
    {
        SendHello();
        return Task.CompletedTask;
    }

    /// <summary>The hub path has no candidates.</summary>
    public void AddIceCandidate(string candidateJson) { }

    public void SendData(string message) => Send(PeerMessageKind.Text, Encoding.UTF8.GetBytes(message));

    public void SendBinary(byte[] payload) => Send(PeerMessageKind.Binary, payload);

    public void SendFrame(CapturedFrame frame) => Send(PeerMessageKind.Frame, PeerMessages.Pack(frame));

    public bool TryTuneThroughput() => false;

    public void Close() => Shut(tellOther: true);

    private void Shut(bool tellOther)
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            _pending.Clear();
            Interlocked.Exchange(ref _buffered, 0);
            if (tellOther) Write([Bye]);
        }
        _relay.Dispose();
        Closed?.Invoke();
    }

    private void SendHello()
    {
        bool open;
        lock (_gate)
        {
            if (_helloSent || _closed) return;
            _helloSent = true;
            Write([Hello]);
            open = OpenIfReady();
        }
        if (open) Connected?.Invoke();
    }

    private void Send(PeerMessageKind kind, byte[] data)
    {
        lock (_gate)
        {
            if (_closed) return;
            // Sending and queueing share the lock with the flush, so nothing overtakes the queue.
            if (_open) WriteMessage(kind, data);
            else
            {
                _pending.Enqueue((kind, data));
                Interlocked.Add(ref _buffered, data.Length);
            }
        }
    }

    /// <summary>Opens the link once both hellos are through and flushes the queue; call under the lock.</summary>
    private bool OpenIfReady()
    {
        if (_open || !_helloSent || !_helloSeen) return false;
        _open = true;
        while (_pending.TryDequeue(out var m))
        {
            Interlocked.Add(ref _buffered, -m.Data.Length);
            WriteMessage(m.Kind, m.Data);
        }
        return true;
    }

    private void WriteMessage(PeerMessageKind kind, byte[] data)
    {
        var offset = 0;
        do
        {
            var n = Math.Min(ChunkSize, data.Length - offset);
            var frame = new byte[n + 1];
            frame[0] = (byte)((byte)kind | (offset + n < data.Length ? More : 0));
            data.AsSpan(offset, n).CopyTo(frame.AsSpan(1));
            Write(frame);
            offset += n;
        } while (offset < data.Length);
    }

    private void Write(byte[] frame)
    {
        Interlocked.Add(ref _buffered, frame.Length);
        _relay.SendAsync(frame).ContinueWith(t =>
        {
            Interlocked.Add(ref _buffered, -frame.Length);
            // A send the hub refused means the path is gone.
            if (t.IsFaulted) Shut(tellOther: false);
        }, TaskScheduler.Default);
    }

    private void OnFrame(byte[] frame)
    {
        if (frame.Length == 0) return;
        var kind = (byte)(frame[0] & ~More);
        switch (kind)
        {
            case Hello:
                bool open;
                lock (_gate)
                {
                    _helloSeen = true;
                    open = OpenIfReady();
                }
                if (open) Connected?.Invoke();
                return;
            case Bye:
                Shut(tellOther: false);
                return;
        }
        // Frames come one at a time from the hub connection, so the partial message needs no lock.
        _partial.Write(frame, 1, frame.Length - 1);
        if ((frame[0] & More) != 0) return;
        var data = _partial.ToArray();
        _partial.SetLength(0);
        PeerMessages.Deliver((PeerMessageKind)kind, data, DataMessageReceived, BinaryMessageReceived, FrameReceived);
    }
}
