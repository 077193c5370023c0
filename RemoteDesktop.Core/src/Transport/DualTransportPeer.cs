using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Rtc;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// Starts on the primary transport (the hub relay) and, <c>delayMs</c> after the offer, races
/// the secondary (reliable UDP). Traffic moves to the secondary once it connects and back to the
/// primary if it is lost; <see cref="Closed"/> follows the primary.
/// <para>Signals: the offer and answer are JSON {"m": machine, "l": loopback allowed, "p": primary's
/// description}; candidates are JSON {"t": "p" | "s" (inner candidate) | "so" | "sa" (secondary's
/// offer / answer), "c": text}, so the secondary negotiates later over the candidate path.</para>
/// <para>Order across a move: the sender ends the old transport with a switch marker; the receiver
/// holds what comes on the new one until the marker (or the loss of the secondary) arrives.</para>
/// The viewer refuses a host on this same machine, when applying its answer, unless one end allows
/// it (<c>allowLoopbackMachine</c>).
/// </summary>
public sealed class DualTransportPeer : IRtcPeer
{
    private const string PrimaryLabel = "sunucu", SecondaryLabel = "udp";
    private const string SwitchMarker = "\0rd:switch";

    private static readonly Lazy<string> Machine = new(() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        Environment.MachineName + "|" + string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
            .Select(n => n.GetPhysicalAddress().ToString()).Where(a => a.Length > 0).Order()))))[..16]);

    private readonly IRtcPeer _primary;
    private readonly IRtcPeer? _secondary;
    private readonly int _delayMs;
    private readonly bool _allowLoopback;
    private readonly object _sendGate = new(), _receiveGate = new();
    private readonly Queue<Action> _held = new();
    private IRtcPeer _sendVia, _receiveFrom;
    private volatile bool _secondaryLost, _closed;
    private int _connected;

    public DualTransportPeer(string sessionId, IRtcPeer primary, int delayMs = 500,
        IRtcPeer? secondary = null, bool allowLoopbackMachine = false)
    {
        // sessionId: both inner transports already carry the session; the pair needs nothing more.
        _primary = _sendVia = _receiveFrom = primary;
        _secondary = secondary;
        _delayMs = delayMs;
        _allowLoopback = allowLoopbackMachine;
        Wire(primary, "p");
        primary.Closed += Close;
        if (secondary is null) return;
        Wire(secondary, "s");
        secondary.Connected += () =>
        {
            lock (_sendGate)
            {
                if (_closed || _secondaryLost || _sendVia == secondary) return;
                _primary.SendData(SwitchMarker);
                _sendVia = secondary;
            }
        };
        secondary.Closed += SecondaryLost;
    }

    /// <summary>Label of the transport outgoing traffic uses now.</summary>
    public string ActiveTransport => _sendVia == _primary ? PrimaryLabel : SecondaryLabel;

    public event Action<string>? IceCandidateGenerated;
    public event Action? Connected;
    public event Action? Closed;
    public event Action<string>? DataMessageReceived;
    public event Action<CapturedFrame>? FrameReceived;
    public event Action<byte[]>? BinaryMessageReceived;

    public long BufferedAmount => _primary.BufferedAmount + (_secondary?.BufferedAmount ?? 0);

    public async Task<string> CreateOfferAsync()
    {
        var offer = Describe(await _primary.CreateOfferAsync());
        if (_secondary is not null) _ = RaceSecondaryAsync(_secondary);
        return offer;
    }

    public async Task<string> CreateAnswerAsync(string remoteOfferSdp) =>
        Describe(await _primary.CreateAnswerAsync((string)JsonNode.Parse(remoteOfferSdp)!["p"]!));

    public Task ApplyAnswerAsync(string remoteAnswerSdp) => _primary.ApplyAnswerAsync(CheckRemote(remoteAnswerSdp));

    public void AddIceCandidate(string candidateJson)
    {
        var c = JsonNode.Parse(candidateJson);
        string type = (string)c!["t"]!, text = (string)c["c"]!;
        if (type == "p") _primary.AddIceCandidate(text);
        else if (_secondary is null || _secondaryLost) return;
        else if (type == "s") _secondary.AddIceCandidate(text);
        else if (type == "so") _ = RunSecondaryAsync(async () => Emit("sa", await _secondary.CreateAnswerAsync(text)));
        else if (type == "sa") _ = RunSecondaryAsync(() => _secondary.ApplyAnswerAsync(text));
    }

    public void SendData(string message) { lock (_sendGate) _sendVia.SendData(message); }

    public void SendBinary(byte[] payload) { lock (_sendGate) _sendVia.SendBinary(payload); }

    public void SendFrame(CapturedFrame frame) { lock (_sendGate) _sendVia.SendFrame(frame); }

    public bool TryTuneThroughput() => _primary.TryTuneThroughput() | (_secondary?.TryTuneThroughput() ?? false);

    public void Close()
    {
        lock (_sendGate)
        {
            if (_closed) return;
            _closed = true;
        }
        _secondary?.Close();
        _primary.Close();
        Closed?.Invoke();
    }

    private string Describe(string inner) =>
        new JsonObject { ["m"] = Machine.Value, ["l"] = _allowLoopback, ["p"] = inner }.ToJsonString();

    /// <summary>Refuses the other side when it is this machine and neither side allows that;
    /// returns the primary's description.</summary>
    private string CheckRemote(string description)
    {
        var d = JsonNode.Parse(description)!;
        if ((string?)d["m"] == Machine.Value && !_allowLoopback && d["l"]?.GetValue<bool>() != true)
            throw new InvalidOperationException("Bu bilgisayarın kendisine bağlanılamaz.");
        return (string)d["p"]!;
    }

    private async Task RaceSecondaryAsync(IRtcPeer secondary)
    {
        await Task.Delay(_delayMs);
        if (!_closed) await RunSecondaryAsync(async () => Emit("so", await secondary.CreateOfferAsync()));
    }

    /// <summary>A secondary that fails to negotiate counts as lost; the primary carries on.</summary>
    private async Task RunSecondaryAsync(Func<Task> step)
    {
        try { await step(); }
        catch (Exception) { _secondary!.Close(); }
    }

    private void Emit(string type, string text) =>
        IceCandidateGenerated?.Invoke(new JsonObject { ["t"] = type, ["c"] = text }.ToJsonString());

    private void Wire(IRtcPeer inner, string tag)
    {
        inner.IceCandidateGenerated += c => Emit(tag, c);
        inner.Connected += () =>
        {
            if (Interlocked.Exchange(ref _connected, 1) == 0) Connected?.Invoke();
        };
        inner.DataMessageReceived += m =>
        {
            if (m == SwitchMarker) Switch(inner);
            else Receive(inner, () => DataMessageReceived?.Invoke(m));
        };
        inner.BinaryMessageReceived += b => Receive(inner, () => BinaryMessageReceived?.Invoke(b));
        inner.FrameReceived += f => Receive(inner, () => FrameReceived?.Invoke(f));
    }

    /// <summary>Delivers what comes on the transport being listened to; holds the rest.</summary>
    private void Receive(IRtcPeer from, Action deliver)
    {
        lock (_receiveGate)
        {
            if (from == _receiveFrom) deliver();
            else _held.Enqueue(deliver);
        }
    }

    /// <summary>The other side's switch marker ended <paramref name="from"/>: listen to the other transport.</summary>
    private void Switch(IRtcPeer from)
    {
        if (from != _primary || _secondary is null || _secondaryLost) return;
        ListenTo(_secondary);
    }

    private void SecondaryLost()
    {
        // Closing: nothing to move back, and the receive lock may be held by a handler waiting on the closer.
        if (_closed) return;
        _secondaryLost = true;
        lock (_sendGate) _sendVia = _primary;
        ListenTo(_primary);
    }

    private void ListenTo(IRtcPeer peer)
    {
        lock (_receiveGate)
        {
            if (_receiveFrom == peer) return;
            _receiveFrom = peer;
            while (_held.TryDequeue(out var deliver)) deliver();
        }
    }
}
