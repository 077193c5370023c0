/*
 * Checks ServerRelayPeer over SignalingRelayChannel on a real hub session. Text queued before
 * negotiation is delivered first, and interleaved text and binary from both sides keep their
 * per-direction order. A binary of 4 MiB plus one byte arrives whole and ahead of the text sent
 * after it, and closing the viewer raises Closed on the host.
 */
using System.Security.Cryptography;
using RemoteDesktop.Core.Signaling;
using RemoteDesktop.Core.Transport;
using static RemoteDesktop.Tests.Transport.TransportKit;

namespace RemoteDesktop.Tests.Transport;

public sealed class ServerRelayPeerTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    [Fact]
    public async Task Relay_peers_carry_text_and_binary_both_ways_in_order_and_split_what_the_hub_cannot_take()
    {
        var (viewerClient, hostClient, id) = await SessionAsync(server);
        await using var _v = viewerClient;
        await using var _h = hostClient;
        var viewer = new ServerRelayPeer(id, initiator: true, new SignalingRelayChannel(viewerClient, id));
        var host = new ServerRelayPeer(id, initiator: false, new SignalingRelayChannel(hostClient, id));
        var connected = Task.WhenAll(When(a => viewer.Connected += a), When(a => host.Connected += a));
        var atViewer = new Inbox(viewer);
        var atHost = new Inbox(host);
        // Sent before NegotiateAsync, so the peer has to hold it until the link opens; the host
        // must read it ahead of everything sent later.
        viewer.SendData("before-open");

        await NegotiateAsync(viewer, host);
        await connected;
        // Larger than the stand-in hub's 4 MB message limit.
        var big = RandomNumberGenerator.GetBytes(4 * 1024 * 1024 + 1);
        for (byte i = 0; i < 10; i++)
        {
            viewer.SendData("v" + i);
            viewer.SendBinary([i]);
            host.SendData("h" + i);
            host.SendBinary([i, i]);
        }
        // The large binary is followed by a small text; the host must get the binary whole and
        // then "after-big", so its pieces are rejoined before later messages are delivered.
        viewer.SendBinary(big);
        viewer.SendData("after-big");

        Assert.Equal("before-open", await atHost.TextAsync());
        // Each direction is read from its own inbox, so only order within a direction is checked,
        // never order between the two sides.
        for (byte i = 0; i < 10; i++)
        {
            Assert.Equal("v" + i, await atHost.TextAsync());
            Assert.Equal([i], await atHost.BinaryAsync());
            Assert.Equal("h" + i, await atViewer.TextAsync());
            Assert.Equal([i, i], await atViewer.BinaryAsync());
        }
        var received = await atHost.BinaryAsync();
        Assert.True(big.AsSpan().SequenceEqual(received));
        Assert.Equal("after-big", await atHost.TextAsync());

        var closed = When(a => host.Closed += a);
        viewer.Close();
        await closed;
    }
}
