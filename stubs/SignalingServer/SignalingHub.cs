// Part of the stand-in signalling server: the SignalR hub the program's SignalRSignalingClient calls.
using Microsoft.AspNetCore.SignalR;

namespace RemoteDesktop.Stubs.SignalingServer;

/// <summary>Session id and raw payload, as the client sends them.</summary>
public sealed record HandshakeBlobDto(string SessionId, byte[]? Payload);

/// <summary>Sign-in, session requests, handshake and data relay between the two sides, presence.</summary>
public sealed class SignalingHub(DeviceRegistry devices, SessionRouter router) : Hub
{
    public bool Authenticate(string deviceId, string secret)
    {
        if (!devices.Verify(deviceId, secret)) return false;
        router.Bind(Context.ConnectionId, deviceId);
        return true;
    }

    public async Task<string> RequestSession(string targetDeviceId)
    {
        var me = SignedIn();
        var targets = router.ConnectionsOf(targetDeviceId).Where(c => c != Context.ConnectionId).ToArray();
        if (targets.Length == 0) throw new HubException("Hedef cihaz çevrimdışı.");
        var session = router.Open(Context.ConnectionId, me, targetDeviceId);
        await Clients.Clients(targets).SendAsync("IncomingSession", session.Id, me);
        return session.Id;
    }

    public Task RelayHandshake(HandshakeBlobDto blob) => Forward(blob, "HandshakeReceived");

    public Task RelayData(HandshakeBlobDto blob) => Forward(blob, "DataReceived");

    public string[] QueryPresence(string[] deviceIds)
    {
        SignedIn();
        return router.Online(deviceIds);
    }

    public void EndSession(string sessionId)
    {
        SignedIn();
        router.End(sessionId);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var (sessionId, viewer) in router.Drop(Context.ConnectionId))
            await Clients.Client(viewer).SendAsync("PeerReconnectNeeded", sessionId);
        await base.OnDisconnectedAsync(exception);
    }

    private async Task Forward(HandshakeBlobDto blob, string method)
    {
        SignedIn();
        var to = router.Route(blob.SessionId, Context.ConnectionId);
        if (to.Length > 0) await Clients.Clients(to).SendAsync(method, blob);
    }

    private string SignedIn() =>
        router.DeviceOf(Context.ConnectionId) ?? throw new HubException("Önce kimlik doğrulaması gerekli.");
}
