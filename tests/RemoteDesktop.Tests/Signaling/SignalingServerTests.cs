/*
 * Exercises the signaling hub end to end through SignalRSignalingClient instances signed in via
 * the shared SignalingServerFixture. A viewer's session request reaches the host, handshake and
 * relay payloads flow both ways in send order, presence queries return only online devices, a
 * wrong secret is refused, and asking for an offline device surfaces the hub's own error text.
 * Each test signs in fresh identities, so tests sharing the fixture never see each other's
 * devices.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using RemoteDesktop.SignalR;

namespace RemoteDesktop.Tests.Signaling;

public sealed class SignalingServerTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    [Fact]
    public async Task Session_request_reaches_target_and_handshake_and_relay_flow_both_ways_in_order()
    {
        var (viewer, viewerId) = await server.SignInNewAsync();
        var (host, hostId) = await server.SignInNewAsync();
        await using var _v = viewer;
        await using var _h = host;
        // Completes on the first IncomingSession; TrySetResult ignores any later one, so a
        // repeated notification cannot throw.
        var incoming = new TaskCompletionSource<(string, string)>();
        host.IncomingSession += (s, from) => incoming.TrySetResult((s, from));
        // Each side records events as h or d plus the payload's first byte, so one collection
        // checks both the kind and the order of arrival.
        var atHost = new BlockingCollection<string>();
        var atViewer = new BlockingCollection<string>();
        host.HandshakeReceived += (s, p) => atHost.Add("h" + p[0]);
        host.RelayDataReceived += (s, p) => atHost.Add("d" + p[0]);
        viewer.HandshakeReceived += (s, p) => atViewer.Add("h" + p[0]);
        viewer.RelayDataReceived += (s, p) => atViewer.Add("d" + p[0]);

        var sessionId = await viewer.RequestSessionAsync(hostId.Id);
        var (gotSession, from) = await incoming.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(sessionId, gotSession);
        Assert.Equal(viewerId.Id, from);

        await host.SendHandshakeAsync(sessionId, [1]);
        // Bytes 2..19 follow handshake 1, and 101..119 follow handshake 100, so every message in
        // both directions has a distinct first byte.
        for (byte i = 2; i < 20; i++) await host.SendRelayDataAsync(sessionId, [i]);
        await viewer.SendHandshakeAsync(sessionId, [100]);
        for (byte i = 101; i < 120; i++) await viewer.SendRelayDataAsync(sessionId, [i]);

        // Next blocks for each item in turn, so order is checked and not just arrival; relay data
        // overtaking its handshake would fail here.
        Assert.Equal("h1", Next(atViewer));
        for (byte i = 2; i < 20; i++) Assert.Equal("d" + i, Next(atViewer));
        Assert.Equal("h100", Next(atHost));
        for (byte i = 101; i < 120; i++) Assert.Equal("d" + i, Next(atHost));
    }

    [Fact]
    public async Task Presence_lists_only_online_devices()
    {
        var (a, idA) = await server.SignInNewAsync();
        await using var _ = a;
        var offline = await server.RegisterAsync();
        // "123" belongs to no device, and the registered device never connected; both must be left
        // out of the result.
        var online = await a.QueryPresenceAsync([idA.Id, offline.Id, "123"]);
        Assert.Equal([idA.Id], online);
    }

    [Fact]
    public async Task Wrong_secret_is_refused()
    {
        var identity = await server.RegisterAsync();
        await using var client = new SignalRSignalingClient(server.HubUrl);
        var drops = 0;
        // Counts every change to offline, using Interlocked here and Volatile.Read below so the
        // test thread sees increments made on handler threads.
        client.ConnectionStateChanged += online => { if (!online) Interlocked.Increment(ref drops); };
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.ConnectAsync(identity with { Secret = "wrong" }));
        // One restart loop retries (2 s, then 5 s later); a refusal inside it starts no second loop.
        await Task.Delay(5500);
        Assert.Equal(2, Volatile.Read(ref drops));
    }

    [Fact]
    public async Task Requesting_an_offline_device_fails_with_the_servers_message()
    {
        var (a, _) = await server.SignInNewAsync();
        await using var _a = a;
        var offline = await server.RegisterAsync();
        // The hub's refusal comes back as a HubException, and its message must carry the server's
        // own wording.
        var e = await Assert.ThrowsAsync<HubException>(() => a.RequestSessionAsync(offline.Id));
        Assert.Contains("çevrimdışı", e.Message);
    }

    private static string Next(BlockingCollection<string> received)
    {
        // Waits up to 10 000 ms for the next item and fails with "nothing arrived" instead of
        // hanging when a message is lost.
        Assert.True(received.TryTake(out var item, 10_000), "nothing arrived");
        return item!;
    }
}
