using MessagePack;
using MessagePack.Resolvers;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using RemoteDesktop.Core.Identity;
using RemoteDesktop.Core.Signaling;

namespace RemoteDesktop.SignalR;

/// <summary>
/// SignalR tarafindaki <see cref="ISignalingClient"/> implementasyonu.
/// Baglanti koptugunda arka planda yeniden baglanmayi kendi basina surdurur;
/// kullananlar da durum degisimini <see cref="ConnectionStateChanged"/> olayiyla izleyebilir.
/// </summary>
public sealed class SignalRSignalingClient : ISignalingClient, IAsyncDisposable
{
    private readonly HubConnection _connection;
    private bool _disposed;
    private DeviceIdentity? _identity;
    private int _restarting;

    public event Action<string, string>? IncomingSession;
    public event Action<string, byte[]>? HandshakeReceived;
    public event Action<string, byte[]>? RelayDataReceived;
    public event Action<string>? PeerReconnectNeeded;
    public event Action<bool>? ConnectionStateChanged;

    // Röle üzerinden alınan mesaj ve bayt sayaçları.
    private long _relayMessagesReceived;
    private long _relayBytesReceived;
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even on 32-bit platforms, where a plain long
    /// read can tear.
    /// </summary>
    public long RelayMessagesReceived => Interlocked.Read(ref _relayMessagesReceived);
    public long RelayBytesReceived => Interlocked.Read(ref _relayBytesReceived);

    public SignalRSignalingClient(string hubUrl, Action<HttpConnectionOptions>? configureHttp = null)
    {
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options => configureHttp?.Invoke(options))
            // İkili (MessagePack) serileştirme: JSON'a göre daha küçük iletiler ve düşük CPU.
            .AddMessagePackProtocol(options =>
            {
                // ContractlessStandardResolver, öznitelik gerektirmeden DTO'ları serileştirir.
                options.SerializerOptions = MessagePackSerializerOptions.Standard
                    .WithResolver(ContractlessStandardResolver.Instance)
                    // UntrustedData: ağdan gelen güvenilmeyen veriye karşı koruma.
                    .WithSecurity(MessagePackSecurity.UntrustedData);
            })
            // Sınırsız yeniden-deneme politikası; bekleme [0,2,5,10,20] sn,
            // sonrasında sabit 30 sn.
            .WithAutomaticReconnect(new ForeverRetryPolicy())
            .Build();

        // The hub treats a reconnected link as a new connection, so the device signs in again
        // before listeners are told it is up. If sign-in fails, AuthenticateAsync stops the
        // connection and Closed fires.
        _connection.Reconnected += async _ =>
        {
            await AuthenticateAsync(CancellationToken.None);
            ConnectionStateChanged?.Invoke(true);
        };

        _connection.Reconnecting += _ =>
        {
            ConnectionStateChanged?.Invoke(false);
            return Task.CompletedTask;
        };

        // Baglanti tamamen koptugunda (sunucu restart'i, ag kesintisi) HubConnection
        // State=Disconnected'a dusup kapatilmis kalir. Bu noktada bizim taraf oto-baglanti
        // gorevi baslar: kademeli aralikla (2, 5, 10, 20, 30 sn; sonrasi 30 sn) baglanmaya
        // calisir, basariya ulasana kadar surdurur. A sign-in refused inside the loop stops the
        // link again; that Closed finds the loop running and starts no second one.
        _connection.Closed += async _ =>
        {
            ConnectionStateChanged?.Invoke(false);
            if (Interlocked.Exchange(ref _restarting, 1) == 1) return;
            await RestartLoopAsync();
            Volatile.Write(ref _restarting, 0);
        };

        _connection.On<string, string>("IncomingSession", (sessionId, fromDeviceId) =>
            IncomingSession?.Invoke(sessionId, fromDeviceId));
        _connection.On<HandshakeBlobDto>("HandshakeReceived", blob =>
            HandshakeReceived?.Invoke(blob.SessionId, blob.Payload));
        _connection.On<HandshakeBlobDto>("DataReceived", blob =>
        {
            Interlocked.Increment(ref _relayMessagesReceived);
            // A null payload still counts as one message but adds 0 bytes.
            Interlocked.Add(ref _relayBytesReceived, blob.Payload?.Length ?? 0);
            RelayDataReceived?.Invoke(blob.SessionId, blob.Payload);
        });
        _connection.On<string>("PeerReconnectNeeded", sessionId =>
            PeerReconnectNeeded?.Invoke(sessionId));
    }

    /// <summary>Hiç pes etmeyen yeniden-deneme politikası: önce hemen, sonra 2/5/10/20 sn, ardından sürekli 30 sn.</summary>
    private sealed class ForeverRetryPolicy : IRetryPolicy
    {
        private static readonly TimeSpan[] Delays =
        {
            TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// PreviousRetryCount 0 retries at once, 3 waits 10 s, and 5 or more wait 30 s. It never
        /// returns null, so reconnecting goes on forever.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext context) =>
            context.PreviousRetryCount < Delays.Length ? Delays[context.PreviousRetryCount] : TimeSpan.FromSeconds(30);
    }

    /// <inheritdoc />
    public async Task ConnectAsync(DeviceIdentity identity, CancellationToken cancellationToken = default)
    {
        // The identity is stored before starting. Sign-ins done later by reconnect, the restart
        // loop and EnsureConnectedAsync all reuse it.
        _identity = identity;
        await _connection.StartAsync(cancellationToken);
        await AuthenticateAsync(cancellationToken);
        ConnectionStateChanged?.Invoke(true);
    }

    private async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        // Before ConnectAsync has stored an identity there is nothing to send, so sign-in is
        // skipped and the connection stays unauthenticated.
        if (_identity is null) return;
        var ok = await _connection.InvokeAsync<bool>("Authenticate", _identity.Id, _identity.Secret, cancellationToken);
        if (!ok)
        {
            // The connection is stopped so that a rejected identity never stays connected; callers
            // then see the exception.
            await _connection.StopAsync(CancellationToken.None);
            throw new InvalidOperationException("Cihaz kimliği doğrulanamadı: ID veya gizli anahtar geçersiz.");
        }
    }

    /// <summary>Yeniden-bağlanma döngüsü — aralıklar [2,5,10,20] sn, sonrasında sabit 30 sn.
    /// İlk başarıda, nesne dispose edildiğinde veya bağlantı başka yoldan toparlandığında durur.</summary>
    private async Task RestartLoopAsync()
    {
        if (_disposed) return;
        var delays = new[] { 2, 5, 10, 20, 30 };
        var attempt = 0;
        while (!_disposed)
        {
            // The index is clamped to the last slot. Attempt 0 waits 2 s, attempt 3 waits 20 s,
            // and attempt 4 and every later one wait 30 s.
            var seconds = delays[Math.Min(attempt, delays.Length - 1)];
            attempt++;
            try { await Task.Delay(TimeSpan.FromSeconds(seconds)); } catch { break; }
            if (_disposed) return;
            // Another path may already have started the connection, such as EnsureConnectedAsync
            // or automatic reconnect. Calling StartAsync on a non-Disconnected connection would
            // throw, so the loop stops here instead.
            if (_connection.State != HubConnectionState.Disconnected) return; // SignalR kendi toparlandı, dur
            try
            {
                await _connection.StartAsync(default);
                await AuthenticateAsync(CancellationToken.None);
                ConnectionStateChanged?.Invoke(true);
                break;
            }
            catch { /* Sonraki aralığı bekle, döngü devam: hiçbir zaman bırakma. */ }
        }
    }

    /// <summary>Hub bağlantısının kurulu olduğundan emin olur. Yeniden bağlanılıyorsa
    /// en fazla 2 sn bekler, bağlantı kopuksa bağlanmayı dener; bağlantı kurulamazsa
    /// "birkaç saniye sonra tekrar deneyin" anlamına gelen InvalidOperationException fırlatır.</summary>
    private async Task EnsureConnectedAsync()
    {
        if (_connection.State == HubConnectionState.Connected) return;
        // Arka plan yeniden-bağlanma devredeyse kısa süre (en fazla 2 sn) bekle.
        for (var i = 0; i < 20 && _connection.State == HubConnectionState.Reconnecting; i++)
            await Task.Delay(100);
        if (_connection.State == HubConnectionState.Disconnected)
        {
            try { await _connection.StartAsync(); await AuthenticateAsync(CancellationToken.None); ConnectionStateChanged?.Invoke(true); }
            catch (Exception e) { throw new InvalidOperationException("Sunucuya bağlanılamadı. Sunucu kapalı olabilir; birkaç saniye sonra yeniden deneyin.", e); }
        }
        // This is still reached after the loop if the connection is Connecting or still
        // Reconnecting.
        if (_connection.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Sunucu bağlantısı henüz kurulmadı. Birkaç saniye sonra yeniden deneyin.");
    }

    /// <inheritdoc />
    public async Task<string> RequestSessionAsync(string targetDeviceId)
    {
        await EnsureConnectedAsync();
        return await _connection.InvokeAsync<string>("RequestSession", targetDeviceId);
    }

    /// <inheritdoc />
    public async Task SendHandshakeAsync(string sessionId, byte[] payload)
    {
        await EnsureConnectedAsync();
        await _connection.InvokeAsync("RelayHandshake", new HandshakeBlobDto(sessionId, payload));
    }

    /// <inheritdoc />
    public async Task SendRelayDataAsync(string sessionId, byte[] payload)
    {
        await EnsureConnectedAsync();
        // SendAsync does not wait for the hub method to finish, unlike InvokeAsync. Relay data is
        // sent without a server acknowledgement or result.
        await _connection.SendAsync("RelayData", new HandshakeBlobDto(sessionId, payload));
    }

    /// <inheritdoc />
    public async Task<string[]> QueryPresenceAsync(string[] deviceIds)
    {
        // An empty list returns at once without touching the hub. Being disconnected and any hub
        // error also give an empty result, so "none online" and "could not ask" look the same to
        // callers.
        if (deviceIds.Length == 0) return Array.Empty<string>();
        try
        {
            if (_connection.State != HubConnectionState.Connected) return Array.Empty<string>();
            return await _connection.InvokeAsync<string[]>("QueryPresence", deviceIds);
        }
        catch { return Array.Empty<string>(); }
    }

    /// <inheritdoc />
    public async Task EndSessionAsync(string sessionId)
    {
        await EnsureConnectedAsync();
        await _connection.InvokeAsync("EndSession", sessionId);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The flag is set before the connection is disposed. That way the Closed handler this
        // raises sees it, and RestartLoopAsync returns at once.
        _disposed = true;
        await _connection.DisposeAsync();
    }
}

/// <summary>Hub üzerinden taşınan oturum kimliği ve ham bayt yükü.</summary>
public sealed record HandshakeBlobDto(string SessionId, byte[]? Payload);
