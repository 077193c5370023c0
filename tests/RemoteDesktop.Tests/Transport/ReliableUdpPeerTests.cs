/*
 * Drives two ReliableUdpPeer instances directly, with offer and answer passed by NegotiateAsync
 * instead of over the hub. One test routes every datagram through LossyForwarder and checks that a
 * 1 MiB binary, and the text queued after it, arrive whole and in order despite drops. Another
 * shows that peers with different passwords never raise Connected. A third trades no candidates
 * and has the peers meet through the fixture's UDP relay port.
 */
using System.Security.Cryptography;
using RemoteDesktop.Core.Transport.Udp;
using static RemoteDesktop.Tests.Transport.TransportKit;

namespace RemoteDesktop.Tests.Transport;

public sealed class ReliableUdpPeerTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    [Fact]
    public async Task Peers_connect_and_deliver_a_large_message_intact_while_datagrams_are_dropped()
    {
        using var lossy = new LossyForwarder();
        var a = new ReliableUdpPeer("parola12", initiator: true, [], sessionId: "s1");
        var b = new ReliableUdpPeer("parola12", initiator: false, [], sessionId: "s1");
        // Each side learns only the forwarder's address, so every datagram crosses the lossy hop.
        a.AddIceCandidate(Candidate(lossy.EndA));
        b.AddIceCandidate(Candidate(lossy.EndB));
        var connected = Task.WhenAll(When(x => a.Connected += x), When(x => b.Connected += x));
        var atA = new Inbox(a);
        var atB = new Inbox(b);

        await NegotiateAsync(a, b);
        await connected;
        // A 1 MiB random payload, so any lost, duplicated or reordered piece breaks the
        // SequenceEqual check below.
        var big = RandomNumberGenerator.GetBytes(1024 * 1024);
        a.SendBinary(big);
        a.SendData("son");
        b.SendData("merhaba");

        var received = await atB.BinaryAsync();
        Assert.True(big.AsSpan().SequenceEqual(received));
        Assert.Equal("son", await atB.TextAsync());
        Assert.Equal("merhaba", await atA.TextAsync());
        // At least one datagram must have been dropped during the run, so the retransmission path
        // was really exercised.
        Assert.True(lossy.Dropped > 0);
        a.Close();
        b.Close();
    }

    [Fact]
    public async Task A_peer_with_another_password_never_connects()
    {
        var refused = new TaskCompletionSource();
        // Both peers share this callback; the first diagnostic line containing "dogrulanamayan"
        // from either side completes refused.
        Action<string> diag = line => { if (line.Contains("dogrulanamayan")) refused.TrySetResult(); };
        var a = new ReliableUdpPeer("parola12", initiator: true, [], onDiag: diag, sessionId: "s2");
        var b = new ReliableUdpPeer("baska345", initiator: false, [], onDiag: diag, sessionId: "s2");
        var connected = false;
        a.Connected += () => connected = true;
        b.Connected += () => connected = true;
        TradeCandidates(a, b);

        await NegotiateAsync(a, b);
        // Connected is checked only after the refusal line is seen, so a connection made at any
        // point before it still fails the test.
        await refused.Task.WaitAsync(Limit);
        Assert.False(connected);
        a.Close();
        b.Close();
    }

    [Fact]
    public async Task Peers_meet_through_the_stand_in_relay()
    {
        var id = Guid.NewGuid().ToString("N");
        var relay = ("127.0.0.1", server.UdpRelayPort);
        var viaRelay = new TaskCompletionSource();
        // Only a's diagnostics are watched; the line containing both "baglandi" and "(role)"
        // completes viaRelay before any data is sent.
        var a = new ReliableUdpPeer("parola12", initiator: true, [], sessionId: id, udpRelay: relay,
            onDiag: line => { if (line.Contains("baglandi") && line.Contains("(role)")) viaRelay.TrySetResult(); });
        var b = new ReliableUdpPeer("parola12", initiator: false, [], sessionId: id, udpRelay: relay);
        var atA = new Inbox(a);
        var atB = new Inbox(b);

        // No candidates are traded: the relay is the only way between them.
        await NegotiateAsync(a, b);
        await viaRelay.Task.WaitAsync(Limit);
        a.SendData("ping");
        b.SendData("pong");
        Assert.Equal("ping", await atB.TextAsync());
        Assert.Equal("pong", await atA.TextAsync());
        a.Close();
        b.Close();
    }
}
