// Part of the stand-in signalling server: the UDP relay that ReliableUdpPeer (Core) falls back to
// when no direct path opens.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RemoteDesktop.Stubs.SignalingServer;

/// <summary>
/// Pairs the two endpoints of one session id and forwards their datagrams, and no more. A peer
/// registers with ['R'][role: 0 offerer, 1 answerer][session id, UTF-8] (the wire format of
/// ReliableUdpPeer), which is echoed back; every other datagram from a registered endpoint goes
/// to the other endpoint of its session. Sessions idle for ten minutes are forgotten.
/// Setting <c>UdpRelayPort</c>: default the port of the first <c>Urls</c> entry (5199), 0 = a free port.
/// </summary>
public sealed class UdpRelay(IConfiguration config, ILogger<UdpRelay> log) : BackgroundService
{
    private const byte Register = (byte)'R';
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(10);

    private sealed class Pair
    {
        public readonly IPEndPoint?[] Ends = new IPEndPoint?[2];
        public DateTime Seen = DateTime.UtcNow;
    }

    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly Dictionary<string, Pair> _sessions = new();
    private readonly Dictionary<IPEndPoint, (Pair Pair, int Role)> _endpoints = new();

    /// <summary>The UDP port the relay listens on, once started.</summary>
    public int Port { get; private set; }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        var url = (config["Urls"] ?? SignalingServerApp.DefaultUrl).Split(';')[0].TrimEnd('/');
        var urlPort = int.TryParse(url[(url.LastIndexOf(':') + 1)..], out var p) ? p : 5199;
        _socket.Bind(new IPEndPoint(IPAddress.Any, config.GetValue("UdpRelayPort", urlPort)));
        Port = ((IPEndPoint)_socket.LocalEndPoint!).Port;
        log.LogInformation("UDP relay on port {Port}", Port);
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var buffer = new byte[64 * 1024];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!stoppingToken.IsCancellationRequested)
        {
            SocketReceiveFromResult r;
            try { r = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, stoppingToken); }
            catch (SocketException) { continue; } // e.g. an ICMP "port unreachable" on Windows
            catch (OperationCanceledException) { break; }
            var from = (IPEndPoint)r.RemoteEndPoint;
            var data = buffer.AsMemory(0, r.ReceivedBytes);
            if (data.Length >= 2 && data.Span[0] == Register && data.Span[1] <= 1)
            {
                RegisterEnd(Encoding.UTF8.GetString(data.Span[2..]), data.Span[1], from);
                await SendAsync(data, from);
            }
            else if (_endpoints.TryGetValue(from, out var end) && end.Pair.Ends[1 - end.Role] is { } to)
            {
                end.Pair.Seen = DateTime.UtcNow;
                await SendAsync(data, to);
            }
        }
    }

    public override void Dispose()
    {
        _socket.Dispose();
        base.Dispose();
    }

    private void RegisterEnd(string sessionId, int role, IPEndPoint from)
    {
        var now = DateTime.UtcNow;
        foreach (var (id, idle) in _sessions.Where(s => now - s.Value.Seen > Idle).ToList())
        {
            _sessions.Remove(id);
            foreach (var ep in idle.Ends) if (ep is not null) _endpoints.Remove(ep);
        }
        if (!_sessions.TryGetValue(sessionId, out var pair)) _sessions[sessionId] = pair = new Pair();
        if (pair.Ends[role] is { } old) _endpoints.Remove(old);
        pair.Ends[role] = from;
        pair.Seen = now;
        _endpoints[from] = (pair, role);
    }

    private async Task SendAsync(ReadOnlyMemory<byte> data, IPEndPoint to)
    {
        try { await _socket.SendToAsync(data, SocketFlags.None, to); }
        catch (SocketException) { }
    }
}
