/*
 * Shared plumbing for the transport tests. SessionAsync yields two signed-in clients with an
 * agreed session id, and When turns an event subscription into a task. NegotiateAsync runs offer
 * and answer directly, while SignalAsync runs them over signaling channels. Inbox queues what a
 * peer receives in arrival order, and LossyForwarder places a lossy UDP hop between two peers.
 * Every wait is bounded by Limit, so a missing event fails a test after 30 seconds instead of
 * hanging it.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using RemoteDesktop.Core.Rtc;
using RemoteDesktop.Core.Signaling;
using RemoteDesktop.SignalR;

namespace RemoteDesktop.Tests.Transport;

/// <summary>Small helpers the transport tests share.</summary>
internal static class TransportKit
{
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    /// <summary>Two signed-in clients and a session the viewer asked the host for.</summary>
    public static async Task<(SignalRSignalingClient Viewer, SignalRSignalingClient Host, string SessionId)> SessionAsync(
        SignalingServerFixture server)
    {
        var (viewer, _) = await server.SignInNewAsync();
        var (host, hostId) = await server.SignInNewAsync();
        var incoming = new TaskCompletionSource<string>();
        // Subscribed before RequestSessionAsync, so the host's notification cannot arrive before a
        // handler is attached.
        host.IncomingSession += (s, _) => incoming.TrySetResult(s);
        var sessionId = await viewer.RequestSessionAsync(hostId.Id);
        // The id the viewer got back must be the same one the host was told about.
        Assert.Equal(sessionId, await incoming.Task.WaitAsync(Limit));
        return (viewer, host, sessionId);
    }

    public static Task When(Action<Action> subscribe)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on whatever
        // thread raised the event, such as a peer's receive loop.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // subscribe receives a callback that completes the task; later firings are ignored by
        // TrySetResult.
        subscribe(() => done.TrySetResult());
        return done.Task.WaitAsync(Limit);
    }

    /// <summary>Offer and answer only; candidates are the caller's business.</summary>
    public static async Task NegotiateAsync(IRtcPeer offerer, IRtcPeer answerer) =>
        await offerer.ApplyAnswerAsync(await answerer.CreateAnswerAsync(await offerer.CreateOfferAsync()));

    public static void TradeCandidates(IRtcPeer a, IRtcPeer b)
    {
        // Each peer's generated candidates go straight to the other, and nothing unsubscribes, so
        // the link lasts as long as the peers.
        a.IceCandidateGenerated += b.AddIceCandidate;
        b.IceCandidateGenerated += a.AddIceCandidate;
    }

    public static string Candidate(IPEndPoint ep) => $$"""{"ep":"{{ep}}"}""";

    /// <summary>What the session layer does: offer, answer and candidates over <see cref="SignalingSessionChannel"/>s.</summary>
    public static async Task SignalAsync(ISignalingClient viewerClient, ISignalingClient hostClient, string sessionId,
        IRtcPeer viewer, IRtcPeer host)
    {
        var vc = new SignalingSessionChannel(viewerClient, sessionId);
        var hc = new SignalingSessionChannel(hostClient, sessionId);
        // Candidate sends are fire-and-forget; the discarded task means the test never observes a
        // failed send.
        viewer.IceCandidateGenerated += c => _ = vc.SendAsync(new SignalMessage("candidate", c));
        host.IceCandidateGenerated += c => _ = hc.SendAsync(new SignalMessage("candidate", c));
        // The host treats any message that is not an offer as a candidate, just as the viewer
        // treats anything that is not an answer.
        hc.MessageReceived += m =>
        {
            if (m.Type == "offer") _ = AnswerAsync(m.Payload);
            else host.AddIceCandidate(m.Payload);
        };
        vc.MessageReceived += m =>
        {
            if (m.Type == "answer") _ = viewer.ApplyAnswerAsync(m.Payload);
            else viewer.AddIceCandidate(m.Payload);
        };
        // All handlers are attached before the offer goes out, so the answer or an early candidate
        // cannot be missed.
        await vc.SendAsync(new SignalMessage("offer", await viewer.CreateOfferAsync()));

        async Task AnswerAsync(string offer) => await hc.SendAsync(new SignalMessage("answer", await host.CreateAnswerAsync(offer)));
    }
}

/// <summary>What one peer received, in order.</summary>
internal sealed class Inbox
{
    /// <summary>
    /// One unbounded channel for both kinds keeps text and binary in a single arrival order, and
    /// TryWrite on it succeeds while the channel is open.
    /// </summary>
    private readonly Channel<object> _items = Channel.CreateUnbounded<object>();

    public Inbox(IRtcPeer peer)
    {
        peer.DataMessageReceived += m => _items.Writer.TryWrite(m);
        peer.BinaryMessageReceived += b => _items.Writer.TryWrite(b);
    }

    /// <summary>
    /// The cast throws if the next item is binary, so a test expecting the wrong kind fails at
    /// once.
    /// </summary>
    public async Task<string> TextAsync() => (string)await NextAsync();

    public async Task<byte[]> BinaryAsync() => (byte[])await NextAsync();

    private async Task<object> NextAsync() => await _items.Reader.ReadAsync().AsTask().WaitAsync(TransportKit.Limit);
}

/// <summary>
/// A UDP hop that drops every sixth datagram: what A sends to <see cref="EndA"/> leaves
/// <see cref="EndB"/> towards B, and back. Each side's address is learnt from its first datagram.
/// </summary>
internal sealed class LossyForwarder : IDisposable
{
    /// <summary>
    /// Both sockets bind to loopback port 0, so the system picks free ports, which EndA and EndB
    /// report.
    /// </summary>
    private readonly UdpClient _a = new(new IPEndPoint(IPAddress.Loopback, 0)), _b = new(new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// Set from each side's first datagram and overwritten by every later one; until the opposite
    /// side has sent something, datagrams towards it are discarded.
    /// </summary>
    private IPEndPoint? _peerA, _peerB;
    /// <summary>
    /// One counter shared by both directions, so the drop falls on every sixth datagram overall,
    /// whichever way it travels.
    /// </summary>
    private int _count;

    public LossyForwarder()
    {
        // Two pumps run for the forwarder's lifetime: what arrives at _a leaves from _b towards B,
        // and what arrives at _b leaves from _a towards A.
        _ = PumpAsync(_a, _b, ep => _peerA = ep, () => _peerB);
        _ = PumpAsync(_b, _a, ep => _peerB = ep, () => _peerA);
    }

    public int Dropped;
    public IPEndPoint EndA => (IPEndPoint)_a.Client.LocalEndPoint!;
    public IPEndPoint EndB => (IPEndPoint)_b.Client.LocalEndPoint!;

    private async Task PumpAsync(UdpClient from, UdpClient to, Action<IPEndPoint> learn, Func<IPEndPoint?> target)
    {
        try
        {
            while (true)
            {
                var r = await from.ReceiveAsync();
                learn(r.RemoteEndPoint);
                // Example: the 6th and 12th datagrams received in total are counted in Dropped and
                // never forwarded, while the 7th goes through.
                if (Interlocked.Increment(ref _count) % 6 == 0) Interlocked.Increment(ref Dropped);
                else if (target() is { } t) await to.SendAsync(r.Buffer, t);
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    /// <summary>
    /// Disposing the sockets makes the pending ReceiveAsync calls throw, and PumpAsync swallows
    /// that, so both pump loops end here.
    /// </summary>
    public void Dispose()
    {
        _a.Dispose();
        _b.Dispose();
    }
}
