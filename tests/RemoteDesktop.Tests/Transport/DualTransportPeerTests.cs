/*
 * Checks DualTransportPeer, which pairs a ServerRelayPeer carried over the signaling hub with an
 * optional ReliableUdpPeer. It connects first on the relay (ActiveTransport "sunucu"), moves to
 * "udp" once both UDP peers connect, and a stream running across that move keeps its order. It
 * falls back to the relay when UDP closes and stays on the relay when the host has no UDP peer. It
 * also closes without waiting on a blocked receive handler, and refuses an answer from this same
 * machine unless loopback is allowed. SignalAsync carries the offer, answer and candidates between
 * the two sides.
 */
using RemoteDesktop.Core.Signaling;
using RemoteDesktop.Core.Transport;
using RemoteDesktop.Core.Transport.Udp;
using RemoteDesktop.SignalR;
using static RemoteDesktop.Tests.Transport.TransportKit;

namespace RemoteDesktop.Tests.Transport;

public sealed class DualTransportPeerTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    /// <summary>
    /// Builds one side: the viewer is the relay initiator and the only side given
    /// allowLoopbackMachine, so its same-machine check lets both ends run here; udp may be null for
    /// a relay-only peer.
    /// </summary>
    private static DualTransportPeer Dual(SignalRSignalingClient client, string id, bool viewer, ReliableUdpPeer? udp) =>
        new(id, new ServerRelayPeer(id, initiator: viewer, new SignalingRelayChannel(client, id)), delayMs: 200,
            secondary: udp, allowLoopbackMachine: viewer);

    /// <summary>
    /// Sends all five texts from the viewer and five one-byte binaries from the host before reading
    /// any, then checks each arrives in order; tag keeps messages from an earlier exchange from
    /// matching.
    /// </summary>
    private static async Task ExchangeAsync(DualTransportPeer viewer, DualTransportPeer host, Inbox atViewer, Inbox atHost, string tag)
    {
        for (var i = 0; i < 5; i++)
        {
            viewer.SendData($"{tag}v{i}");
            host.SendBinary([(byte)i]);
        }
        for (var i = 0; i < 5; i++)
        {
            Assert.Equal($"{tag}v{i}", await atHost.TextAsync());
            Assert.Equal([(byte)i], await atViewer.BinaryAsync());
        }
    }

    [Fact]
    public async Task Starts_on_the_relay_moves_to_udp_and_falls_back_when_udp_is_lost()
    {
        var (viewerClient, hostClient, id) = await SessionAsync(server);
        await using var _v = viewerClient;
        await using var _h = hostClient;
        // Both UDP peers share the password and session id and start with an empty list; their
        // addresses reach each other only as candidates exchanged by SignalAsync.
        var viewerUdp = new ReliableUdpPeer("parola12", initiator: true, [], sessionId: id);
        var hostUdp = new ReliableUdpPeer("parola12", initiator: false, [], sessionId: id);
        var viewer = Dual(viewerClient, id, viewer: true, viewerUdp);
        var host = Dual(hostClient, id, viewer: false, hostUdp);
        var atViewer = new Inbox(viewer);
        var atHost = new Inbox(host);
        string? firstTransport = null;
        // Captures ActiveTransport at the moment Connected fires, because it changes later once
        // UDP comes up.
        var connected = When(a => viewer.Connected += () => { firstTransport = viewer.ActiveTransport; a(); });
        var udpUp = Task.WhenAll(When(a => viewerUdp.Connected += a), When(a => hostUdp.Connected += a));

        await SignalAsync(viewerClient, hostClient, id, viewer, host);
        await connected;
        Assert.Equal("sunucu", firstTransport);
        // A stream that runs across the move keeps its order.
        var n = 0;
        // Sends a numbered text every millisecond until both UDP peers connect, so the stream
        // straddles the move; n counts what was sent.
        for (; !udpUp.IsCompleted; await Task.Delay(1)) viewer.SendData("s" + n++);
        await udpUp;
        Assert.Equal("udp", viewer.ActiveTransport);
        Assert.Equal("udp", host.ActiveTransport);
        // Ten more go out on UDP, then all n are read back and must form one unbroken run s0, s1,
        // s2 and so on.
        for (var end = n + 10; n < end; n++) viewer.SendData("s" + n);
        for (var i = 0; i < n; i++) Assert.Equal("s" + i, await atHost.TextAsync());
        await ExchangeAsync(viewer, host, atViewer, atHost, "udp");

        // Only the viewer's UDP peer is closed, yet both Closed events must fire before the
        // fallback is checked.
        var lost = Task.WhenAll(When(a => viewerUdp.Closed += a), When(a => hostUdp.Closed += a));
        viewerUdp.Close();
        await lost;
        // Both sides must be back on the relay, and the exchange that follows shows it still
        // carries traffic both ways.
        Assert.Equal("sunucu", viewer.ActiveTransport);
        Assert.Equal("sunucu", host.ActiveTransport);
        await ExchangeAsync(viewer, host, atViewer, atHost, "relay");
        viewer.Close();
        host.Close();
    }

    [Fact]
    public async Task Keeps_working_on_the_relay_when_the_other_side_has_no_udp()
    {
        var (viewerClient, hostClient, id) = await SessionAsync(server);
        await using var _v = viewerClient;
        await using var _h = hostClient;
        var viewer = Dual(viewerClient, id, viewer: true, new ReliableUdpPeer("parola12", initiator: true, [], sessionId: id));
        // The host has no UDP peer at all, so the relay is the only possible link, and the
        // viewer's ActiveTransport must stay on it.
        var host = Dual(hostClient, id, viewer: false, null);
        var atViewer = new Inbox(viewer);
        var atHost = new Inbox(host);
        var connected = Task.WhenAll(When(a => viewer.Connected += a), When(a => host.Connected += a));

        await SignalAsync(viewerClient, hostClient, id, viewer, host);
        await connected;
        await ExchangeAsync(viewer, host, atViewer, atHost, "relay");
        Assert.Equal("sunucu", viewer.ActiveTransport);
        viewer.Close();
        host.Close();
    }

    [Fact]
    public async Task Closing_does_not_wait_for_a_handler_that_waits_on_the_closer()
    {
        var (viewerClient, hostClient, id) = await SessionAsync(server);
        await using var _v = viewerClient;
        await using var _h = hostClient;
        var viewer = Dual(viewerClient, id, viewer: true, new ReliableUdpPeer("parola12", initiator: true, [], sessionId: id));
        var host = Dual(hostClient, id, viewer: false, null);
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // E.g. a handler doing Dispatcher.Invoke while the UI thread closes the session.
        viewer.DataMessageReceived += _ => { entered.Set(); release.Wait(Limit); };
        await SignalAsync(viewerClient, hostClient, id, viewer, host);
        host.SendData("x");
        Assert.True(entered.Wait(Limit));
        // Close runs on another thread and must return within 5 seconds while the handler is still
        // blocked; release is set only afterwards, so the handler cannot finish first.
        Assert.True(Task.Run(viewer.Close).Wait(TimeSpan.FromSeconds(5)));
        release.Set();
        host.Close();
    }

    [Fact]
    public async Task The_viewer_refuses_a_host_on_this_same_machine_unless_one_end_allows_it()
    {
        var (viewerClient, hostClient, id) = await SessionAsync(server);
        await using var _v = viewerClient;
        await using var _h = hostClient;
        // Unlike Dual, no allowLoopbackMachine argument is passed to either side, and the viewer
        // is expected to reject the host's answer as coming from this machine.
        var viewer = new DualTransportPeer(id, new ServerRelayPeer(id, true, new SignalingRelayChannel(viewerClient, id)));
        var host = new DualTransportPeer(id, new ServerRelayPeer(id, false, new SignalingRelayChannel(hostClient, id)));

        // Offer and answer pass straight between the peers with no signaling messages, so the
        // refusal comes from ApplyAnswerAsync itself.
        var answer = await host.CreateAnswerAsync(await viewer.CreateOfferAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => viewer.ApplyAnswerAsync(answer));
        // The viewer that refused never said hello; closing it still closes the host.
        var hostClosed = When(a => host.Closed += a);
        viewer.Close();
        await hostClosed;
    }
}
