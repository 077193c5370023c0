using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Rtc;

namespace RemoteDesktop.Core.Transport.Udp;

/// <summary>
/// Password-keyed, reliable and ordered messages over UDP. The peer offers its local addresses,
/// the public address the STUN targets see and, when given, the UDP relay keyed by the session
/// id; both sides probe every address they know until a probe is answered (hole punching), and
/// prefer a direct path over the relay.
/// <para>Offer and answer are JSON {"n": random nonce}; a candidate is JSON {"ep": "ip:port"}.
/// The key is PBKDF2 of the session password over both nonces and the session id, split by HKDF
/// into one AES-GCM key per direction; a peer with another password never gets a packet through.</para>
/// <para>Datagrams: [0xD1][counter, 8 bytes][ciphertext][tag, 16 bytes], the first 9 bytes
/// authenticated too; relay registration ['R'][role: 0 offerer, 1 answerer][session id, UTF-8],
/// which the relay (stubs/SignalingServer/UdpRelay.cs) echoes back; anything else may be a STUN
/// reply. Inside: probe, probe ack, data [seq][flags: kind, 0x80 last fragment][part], ack
/// [next expected][seq], ping, bye.</para>
/// </summary>
public sealed class ReliableUdpPeer : IRtcPeer
{
    private const byte PeerPacket = 0xD1, RelayRegister = (byte)'R', LastFragment = 0x80;
    private const int FragmentSize = 1100, Window = 128, Iterations = 100_000;
    private const int ProbeEveryMs = 200, RegisterEveryMs = 1000, PingEveryMs = 1000;
    private const int LostAfterMs = 10_000, GiveUpAfterMs = 20_000;

    private enum Op : byte { Probe = 1, ProbeAck = 2, Data = 3, Ack = 4, Ping = 5, Bye = 6 }

    /// <summary>A data packet sent and not yet acknowledged; <see cref="Sent"/> is the packet
    /// counter of its last sending.</summary>
    private sealed class Outgoing(byte[] body)
    {
        public readonly byte[] Body = body;
        public long SentAt;
        public ulong Sent;
        public int Tries;
    }

    private readonly string _password, _role;
    private readonly IReadOnlyList<(string Host, int Port)> _stunTargets;
    private readonly Action<string>? _onDiag;
    private readonly string? _sessionId;
    private readonly (string Host, int Port)? _udpRelay;
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly byte[] _nonce = RandomNumberGenerator.GetBytes(16);
    private readonly object _gate = new();
    private readonly HashSet<IPEndPoint> _remotes = [], _stunAnswered = [];
    private bool _offerer, _started, _connected, _relayAcked, _badPacketTold;
    private volatile bool _closed;
    private AesGcm? _sendKey, _receiveKey;
    private ulong _counter;
    private IPEndPoint? _relay, _path;
    private long _startedAt, _lastProbe, _lastRegister, _lastSent, _lastHeard;
    private double _srttMs = 100;
    // Sending: fragments waiting for the window, and fragments out and not acknowledged.
    private uint _nextSeq;
    private readonly Queue<(uint Seq, byte[] Body)> _queue = new();
    private readonly SortedDictionary<uint, Outgoing> _inFlight = new();
    private long _buffered;
    // Receiving: the next fragment due, fragments that came early, the message being put together.
    private uint _expected;
    private readonly Dictionary<uint, byte[]> _early = new();
    private readonly MemoryStream _message = new();

    public ReliableUdpPeer(string password, bool initiator, IReadOnlyList<(string Host, int Port)> stunTargets,
        Action<string>? onDiag = null, string? sessionId = null, (string Host, int Port)? udpRelay = null)
    {
        _password = password;
        _role = initiator ? "baslatan" : "karsilayan";
        _stunTargets = stunTargets;
        _onDiag = onDiag;
        _sessionId = sessionId;
        _udpRelay = udpRelay;
    }

    public event Action<string>? IceCandidateGenerated;
    public event Action? Connected;
    public event Action? Closed;
    public event Action<string>? DataMessageReceived;
    public event Action<CapturedFrame>? FrameReceived;
    public event Action<byte[]>? BinaryMessageReceived;

    /// <summary>Bytes queued, or sent and not yet acknowledged.</summary>
    public long BufferedAmount { get { lock (_gate) return _buffered; } }

    public Task<string> CreateOfferAsync()
    {
        Start(offerer: true);
        return Task.FromResult(Describe());
    }

    public async Task<string> CreateAnswerAsync(string remoteOfferSdp)
    {
        Start(offerer: false);
        await DeriveKeysAsync(remoteOfferSdp);
        return Describe();
    }

    public Task ApplyAnswerAsync(string remoteAnswerSdp) => DeriveKeysAsync(remoteAnswerSdp);

    public void AddIceCandidate(string candidateJson)
    {
        if (IPEndPoint.TryParse((string?)JsonNode.Parse(candidateJson)?["ep"] ?? "", out var ep)
            && ep.AddressFamily == AddressFamily.InterNetwork)
            lock (_gate) _remotes.Add(ep);
    }

    public void SendData(string message) => Send(PeerMessageKind.Text, Encoding.UTF8.GetBytes(message));

    public void SendBinary(byte[] payload) => Send(PeerMessageKind.Binary, payload);

    public void SendFrame(CapturedFrame frame) => Send(PeerMessageKind.Frame, PeerMessages.Pack(frame));

    public bool TryTuneThroughput() => false;

    public void Close() => Shut("kapatildi", tellOther: true);

    private static long Now => Environment.TickCount64;

    private string Describe() => new JsonObject { ["n"] = Convert.ToBase64String(_nonce) }.ToJsonString();

    private void Diag(string line) => _onDiag?.Invoke($"udp[{_role}] {line}");

    private void Start(bool offerer)
    {
        int port;
        lock (_gate)
        {
            if (_started || _closed) return;
            _started = true;
            _offerer = offerer;
            _socket.ReceiveBufferSize = 1 << 20;
            _socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            port = ((IPEndPoint)_socket.LocalEndPoint!).Port;
            _startedAt = _lastHeard = Now;
        }
        _ = ReceiveLoopAsync();
        _ = TickLoopAsync();
        _ = GatherAsync(port);
    }

    private async Task DeriveKeysAsync(string remoteDescription)
    {
        var remote = Convert.FromBase64String((string)JsonNode.Parse(remoteDescription)!["n"]!);
        byte[] salt = [.. _offerer ? _nonce : remote, .. _offerer ? remote : _nonce, .. Encoding.UTF8.GetBytes(_sessionId ?? "")];
        var master = await Task.Run(() => Rfc2898DeriveBytes.Pbkdf2(_password, salt, Iterations, HashAlgorithmName.SHA256, 32));
        var fromOfferer = HKDF.Expand(HashAlgorithmName.SHA256, master, 32, "rd-udp offerer"u8.ToArray());
        var fromAnswerer = HKDF.Expand(HashAlgorithmName.SHA256, master, 32, "rd-udp answerer"u8.ToArray());
        lock (_gate)
        {
            _sendKey = new AesGcm(_offerer ? fromOfferer : fromAnswerer, 16);
            _receiveKey = new AesGcm(_offerer ? fromAnswerer : fromOfferer, 16);
        }
    }

    /// <summary>Tells the local addresses, finds the relay and asks the STUN targets for the public address.</summary>
    private async Task GatherAsync(int port)
    {
        foreach (var address in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(n => n.OperationalStatus != OperationalStatus.Down)
                     .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
                     .Where(a => a.AddressFamily == AddressFamily.InterNetwork))
            Tell(new IPEndPoint(address, port), "yerel");
        if (_udpRelay is { } r && _sessionId is not null && await ResolveAsync(r.Host, r.Port) is { } relay)
            lock (_gate)
            {
                _relay = relay;
                _remotes.Add(relay);
            }
        var stun = new List<IPEndPoint>();
        foreach (var (host, p) in _stunTargets)
            if (await ResolveAsync(host, p) is { } ep) stun.Add(ep);
        // Three tries, half a second apart, for the targets that haven't answered.
        for (var i = 0; i < 3 && stun.Count > 0 && !_closed; i++)
        {
            lock (_gate)
                foreach (var ep in stun)
                    if (!_stunAnswered.Contains(ep) && !_closed) SendRaw(StunBinding.Request(), ep);
            await Task.Delay(500);
        }
    }

    private async Task<IPEndPoint?> ResolveAsync(string host, int port)
    {
        try
        {
            var address = IPAddress.TryParse(host, out var a) ? a
                : (await Dns.GetHostAddressesAsync(host)).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
            if (address is not null) return new IPEndPoint(address, port);
        }
        catch (SocketException) { }
        Diag($"cozumlenemedi {host}");
        return null;
    }

    private void Tell(IPEndPoint ep, string kind)
    {
        Diag($"aday {kind} {ep}");
        IceCandidateGenerated?.Invoke(new JsonObject { ["ep"] = ep.ToString() }.ToJsonString());
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!_closed)
        {
            SocketReceiveFromResult r;
            try { r = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any); }
            // An ICMP "port unreachable" for an earlier probe shows up here on Windows; not fatal.
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch (Exception e)
            {
                Shut($"alma hatasi: {e.Message}", tellOther: false);
                return;
            }
            OnDatagram(buffer.AsSpan(0, r.ReceivedBytes), (IPEndPoint)r.RemoteEndPoint);
        }
    }

    private void OnDatagram(ReadOnlySpan<byte> data, IPEndPoint from)
    {
        if (data.Length == 0) return;
        if (data[0] == PeerPacket)
        {
            OnPeerPacket(data, from);
            return;
        }
        if (data[0] == RelayRegister && from.Equals(_relay))
        {
            if (!_relayAcked) Diag($"role kaydi onaylandi {from}");
            _relayAcked = true;
        }
        else if (StunBinding.MappedAddress(data) is { } mapped)
        {
            bool first;
            lock (_gate) first = _stunAnswered.Add(from);
            if (first) Tell(mapped, $"stun({from})");
        }
    }

    private void OnPeerPacket(ReadOnlySpan<byte> data, IPEndPoint from)
    {
        // Only the receive loop decrypts, so the receive key needs no lock once it is set.
        var key = _receiveKey;
        if (key is null || data.Length < 9 + 16 + 1) return;
        var body = new byte[data.Length - 9 - 16];
        Span<byte> nonce = stackalloc byte[12];
        data.Slice(1, 8).CopyTo(nonce[4..]);
        try { key.Decrypt(nonce, data[9..^16], data[^16..], body, data[..9]); }
        catch (CryptographicException)
        {
            if (!_badPacketTold) Diag($"dogrulanamayan paket {from} (parola farkli olabilir)");
            _badPacketTold = true;
            return;
        }

        bool connected = false, bye = false;
        List<(PeerMessageKind, byte[])>? messages = null;
        lock (_gate)
        {
            if (_closed) return;
            _lastHeard = Now;
            switch ((Op)body[0])
            {
                case Op.Probe:
                    _remotes.Add(from);
                    SendPacket(from, [(byte)Op.ProbeAck]);
                    break;
                case Op.ProbeAck:
                    connected = UsePath(from);
                    break;
                case Op.Data when body.Length >= 6:
                    messages = OnData(body, from);
                    break;
                case Op.Ack when body.Length >= 9:
                    OnAck(BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(1)), BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(5)));
                    break;
                case Op.Bye:
                    bye = true;
                    break;
            }
        }
        if (bye) Shut("karsi taraf kapatti", tellOther: false);
        if (connected) Connected?.Invoke();
        foreach (var (kind, message) in messages ?? [])
            PeerMessages.Deliver(kind, message, DataMessageReceived, BinaryMessageReceived, FrameReceived);
    }

    /// <summary>A probe came back from <paramref name="from"/>: send there, if it is the first
    /// working path or a direct one replacing the relay. True when the peer just connected.</summary>
    private bool UsePath(IPEndPoint from)
    {
        var direct = !from.Equals(_relay);
        if (_connected && !(direct && _path!.Equals(_relay))) return false;
        var first = !_connected;
        _connected = true;
        _path = from;
        Diag($"{(first ? "baglandi" : "dogrudan yola gecildi")} {from} ({(direct ? "dogrudan" : "role")})");
        Pump(Now);
        return first;
    }

    private List<(PeerMessageKind, byte[])> OnData(byte[] body, IPEndPoint from)
    {
        var messages = new List<(PeerMessageKind, byte[])>();
        var seq = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(1));
        // Unsigned: anything before the next due fragment is a repeat and only acknowledged again.
        if (seq - _expected < Window)
        {
            _early.TryAdd(seq, body);
            while (_early.Remove(_expected, out var next))
            {
                _expected++;
                _message.Write(next, 6, next.Length - 6);
                if ((next[5] & LastFragment) == 0) continue;
                messages.Add(((PeerMessageKind)(next[5] & ~LastFragment), _message.ToArray()));
                _message.SetLength(0);
            }
        }
        var ack = new byte[9];
        ack[0] = (byte)Op.Ack;
        BinaryPrimitives.WriteUInt32BigEndian(ack.AsSpan(1), _expected);
        BinaryPrimitives.WriteUInt32BigEndian(ack.AsSpan(5), seq);
        SendPacket(from, ack);
        return messages;
    }

    /// <summary>Everything before <paramref name="expected"/> and <paramref name="seq"/> itself arrived.</summary>
    private void OnAck(uint expected, uint seq)
    {
        var now = Now;
        if (_inFlight.Remove(seq, out var o))
        {
            _buffered -= o.Body.Length - 6;
            // Only a fragment sent once gives a clean round-trip sample, and tells for sure which
            // fragments went out well before it: those that are still unacknowledged were lost.
            if (o.Tries == 1)
            {
                _srttMs = 0.875 * _srttMs + 0.125 * (now - o.SentAt);
                foreach (var e in _inFlight.Values)
                    if (e.Sent + 3 < o.Sent) SendFragment(e, now);
            }
        }
        while (_inFlight.Count > 0 && _inFlight.First() is { Key: var first, Value: var f } && first < expected)
        {
            _inFlight.Remove(first);
            _buffered -= f.Body.Length - 6;
        }
        Pump(now);
    }

    private void Send(PeerMessageKind kind, byte[] data)
    {
        lock (_gate)
        {
            if (_closed) return;
            var offset = 0;
            do
            {
                var n = Math.Min(FragmentSize, data.Length - offset);
                var body = new byte[6 + n];
                body[0] = (byte)Op.Data;
                BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(1), _nextSeq);
                body[5] = (byte)((byte)kind | (offset + n == data.Length ? LastFragment : 0));
                data.AsSpan(offset, n).CopyTo(body.AsSpan(6));
                _queue.Enqueue((_nextSeq++, body));
                _buffered += n;
                offset += n;
            } while (offset < data.Length);
            Pump(Now);
        }
    }

    /// <summary>Sends queued fragments while they fit in the window; call under the lock.</summary>
    private void Pump(long now)
    {
        if (!_connected) return;
        while (_queue.TryPeek(out var next) && next.Seq - (_inFlight.Count > 0 ? _inFlight.First().Key : next.Seq) < Window)
        {
            _queue.Dequeue();
            SendFragment(_inFlight[next.Seq] = new Outgoing(next.Body), now);
        }
    }

    private void SendFragment(Outgoing o, long now)
    {
        o.SentAt = now;
        o.Tries++;
        SendPacket(_path!, o.Body);
        o.Sent = _counter;
    }

    private async Task TickLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        while (await timer.WaitForNextTickAsync())
        {
            string? failure = null;
            lock (_gate)
            {
                if (_closed) return;
                var now = Now;
                if (_relay is not null && !_connected && now - _lastRegister >= RegisterEveryMs)
                {
                    _lastRegister = now;
                    SendRaw([RelayRegister, (byte)(_offerer ? 0 : 1), .. Encoding.UTF8.GetBytes(_sessionId!)], _relay);
                }
                // Probes go on after connecting through the relay, in case a direct path opens.
                if (_sendKey is not null && (!_connected || _path!.Equals(_relay))
                    && now - _lastProbe >= ProbeEveryMs && now - _startedAt < GiveUpAfterMs)
                {
                    _lastProbe = now;
                    foreach (var remote in _remotes)
                        if (!remote.Equals(_path)) SendPacket(remote, [(byte)Op.Probe]);
                }
                if (!_connected)
                {
                    if (now - _startedAt >= GiveUpAfterMs) failure = "baglanti kurulamadi (zaman asimi)";
                }
                else if (now - _lastHeard >= LostAfterMs) failure = "baglanti koptu (yanit yok)";
                else
                {
                    Retransmit(now);
                    if (now - _lastSent >= PingEveryMs) SendPacket(_path!, [(byte)Op.Ping]);
                }
            }
            if (failure is null) continue;
            Shut(failure, tellOther: false);
            return;
        }
    }

    /// <summary>Sends again what has waited longer than the retransmission timeout, backing off per try.</summary>
    private void Retransmit(long now)
    {
        var rto = Math.Clamp(2 * _srttMs + 15, 40, 1000);
        foreach (var o in _inFlight.Values)
            if (now - o.SentAt >= rto * (1 << Math.Min(o.Tries - 1, 4))) SendFragment(o, now);
    }

    /// <summary>Encrypts <paramref name="body"/> under a fresh counter and sends it; call under the lock.</summary>
    private void SendPacket(IPEndPoint to, byte[] body)
    {
        var packet = new byte[9 + body.Length + 16];
        packet[0] = PeerPacket;
        BinaryPrimitives.WriteUInt64BigEndian(packet.AsSpan(1), ++_counter);
        Span<byte> nonce = stackalloc byte[12];
        packet.AsSpan(1, 8).CopyTo(nonce[4..]);
        _sendKey!.Encrypt(nonce, body, packet.AsSpan(9, body.Length), packet.AsSpan(9 + body.Length), packet.AsSpan(0, 9));
        _lastSent = Now;
        SendRaw(packet, to);
    }

    private void SendRaw(byte[] datagram, IPEndPoint to)
    {
        try { _socket.SendTo(datagram, to); }
        catch (SocketException) { /* an address that can't be reached from here */ }
    }

    private void Shut(string reason, bool tellOther)
    {
        lock (_gate)
        {
            if (_closed) return;
            if (tellOther && _connected) SendPacket(_path!, [(byte)Op.Bye]);
            _closed = true;
            _queue.Clear();
            _inFlight.Clear();
            _buffered = 0;
            _socket.Dispose();
        }
        Diag(reason);
        Closed?.Invoke();
    }
}
