using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using RemoteDesktop.App.Services;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Net;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Signaling;
using RemoteDesktop.Core.Transport;
using RemoteDesktop.SignalR;
using RemoteDesktop.Windows.Agent;
using RemoteDesktop.Windows.Capture;
using RemoteDesktop.Windows.Codec;
using RemoteDesktop.Windows.Desktop;
using RemoteDesktop.Windows.Input;
using RemoteDesktop.Windows.Power;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.App;

/// <summary>
/// The lock-screen agent (<c>--agent --session &lt;id&gt; --from &lt;device&gt;</c>), started by
/// <see cref="LockScreenService"/> as LocalSystem on the console session's Winlogon desktop. It signs
/// in to the hub as this device and hosts the given session, and later ones, one at a time, with
/// <see cref="AgentAuthGate"/>: only the persistent password opens it. Capture and input follow the
/// input desktop (sign-in screen, lock screen, UAC). It ends once idle, or idle with the desktop
/// unlocked (the program there takes sessions again). Logs to <c>agent.log</c>.
/// </summary>
internal sealed class LockScreenAgent
{
    /// <summary>As long as the sign-in lockout, so ending early never clears the failure count sooner.</summary>
    private static readonly TimeSpan IdleLimit = AuthGate.LockoutTime;

    private readonly MachineCredentials _credentials;
    /// <summary>One gate for the agent's life, so failed attempts count across sessions.</summary>
    private readonly AuthGate _gate;
    private readonly MachineHostKey _hostKey;
    private readonly SignalRSignalingClient _client;
    private readonly int _ownSession = Process.GetCurrentProcess().SessionId;
    private readonly object _lock = new();
    private HostSession? _host;
    private DateTime _lastActivity = DateTime.UtcNow;

    private LockScreenAgent(MachineCredentials credentials)
    {
        _credentials = credentials;
        _gate = AgentAuthGate.Create(credentials);
        _gate.SecurityLog = Log;
        _hostKey = new MachineHostKey(credentials.HostSigningKey);
        _client = CreateClient(credentials);
    }

    public static bool IsAgentMode(string[] args) =>
        args.Any(a => string.Equals(a, "--agent", StringComparison.OrdinalIgnoreCase));

    /// <summary>Runs the agent to its end; the exit code is 0, or 1 when it could not work.</summary>
    public static int Run(string[] args)
    {
        // No WPF runs here to make the process DPI-aware; unaware, GDI capture and the monitor
        // rectangles would be scaled and cover only part of a scaled screen.
        SetProcessDPIAware();
        try
        {
            var credentials = new MachineCredentialStore().Load();
            if (credentials is null)
            {
                Log("makine kimlik bilgileri okunamadı");
                return 1;
            }
            return new LockScreenAgent(credentials).RunAsync(Arg(args, "--session"), Arg(args, "--from"))
                .GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            Log("ajan hatası: " + e);
            return 1;
        }
    }

    /// <summary>A hub client for the machine credentials: their proxy, the server of this exe's settings.</summary>
    internal static SignalRSignalingClient CreateClient(MachineCredentials credentials)
    {
        var proxy = ProxyFactory.Create(credentials.Proxy, forService: true);
        return new SignalRSignalingClient(ServerBaseUrl().TrimEnd('/') + "/hub/signaling",
            o => { if (proxy != null) o.Proxy = proxy; });
    }

    /// <summary>
    /// <c>Server:BaseUrl</c> as the main window reads it: the built-in settings, then
    /// <c>appsettings.json</c> and <c>appsettings.Local.json</c> beside the exe.
    /// </summary>
    private static string ServerBaseUrl()
    {
        const string fallback = "http://localhost:5199";
        try
        {
            var builder = new ConfigurationBuilder();
            using var baked = typeof(LockScreenAgent).Assembly.GetManifestResourceStream("RemoteDesktop.App.appsettings.json");
            if (baked != null) builder.AddJsonStream(baked);
            var config = builder.SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddJsonFile("appsettings.Local.json", optional: true)
                .Build();
            return config["Server:BaseUrl"] ?? fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    private async Task<int> RunAsync(string? sessionId, string? fromDeviceId)
    {
        Log($"ajan başladı (oturum {sessionId ?? "-"}, Windows oturumu {_ownSession})");
        InputDesktop.Follow();
        _client.IncomingSession += (id, from) => _ = HostAsync(id, from);
        await _client.ConnectAsync(_credentials.Identity);
        if (sessionId is not null && fromDeviceId is not null) await HostAsync(sessionId, fromDeviceId);
        while (!Tick()) await Task.Delay(TimeSpan.FromSeconds(1));
        await _client.DisposeAsync();
        Log("ajan bitti");
        return 0;
    }

    /// <summary>Once a second: true when the agent should end. A session that is not signed in within
    /// <see cref="HostSession.SignInLimit"/> stops by itself.</summary>
    private bool Tick()
    {
        lock (_lock)
            return _host is null
                && (DateTime.UtcNow - _lastActivity >= IdleLimit || SessionLockState.IsUnlockedUserSession(_ownSession));
    }

    private async Task HostAsync(string sessionId, string fromDeviceId)
    {
        HostSession host;
        HostSession? old;
        lock (_lock)
        {
            // While the desktop is unlocked the program there takes new sessions.
            if (SessionLockState.IsUnlockedUserSession(_ownSession)) return;
            old = _host;
            // One session at a time; a new attempt of the same viewer replaces its old session.
            if (old is { IsStopping: false } && old.PeerDeviceId != fromDeviceId)
            {
                Log($"oturum {sessionId} ({fromDeviceId}) yanıtsız: başka bir oturum sürüyor");
                return;
            }
            _host = host = CreateHost(sessionId, fromDeviceId);
            _lastActivity = DateTime.UtcNow;
        }
        old?.Stop();
        Log($"oturum {sessionId} ({fromDeviceId}) karşılanıyor");
        try
        {
            await host.StartAsync();
        }
        catch (Exception e)
        {
            Log($"oturum {sessionId} başlatılamadı: {e.Message}");
            host.Stop();
        }
    }

    /// <summary>
    /// Hub relay only (the UDP path needs the session password, which the lock screen has none of);
    /// GDI capture, which follows the input desktop; no file drops, sound or approval prompt.
    /// </summary>
    private HostSession CreateHost(string sessionId, string fromDeviceId)
    {
        var channel = new SignalingSessionChannel(_client, sessionId);
        var peer = new DualTransportPeer(sessionId,
            new ServerRelayPeer(sessionId, initiator: false, new SignalingRelayChannel(_client, sessionId)));
        var host = new HostSession(peer, channel, new GdiScreenCapturer(), new SendInputInjector(), _gate,
            encoderFactory: new BestVideoEncoderFactory(4_000_000, 30),
            keepAwake: () => DisplayKeepAwake.Shared.Acquire(),
            ownDeviceId: _credentials.Identity.Id,
            hostKeyStore: _hostKey)
        {
            PeerDeviceId = fromDeviceId,
            LocalVersion = AppVersion.Current,
        };
        host.Authenticated += () => Log($"oturum {sessionId}: {fromDeviceId} kalıcı şifreyle bağlandı");
        host.SessionExpired += () => Log($"oturum {sessionId}: süre doldu");
        host.Stopped += () =>
        {
            lock (_lock)
            {
                if (_host == host) _host = null;
                _lastActivity = DateTime.UtcNow;
            }
            Log($"oturum {sessionId} bitti");
        };
        return host;
    }

    private static string? Arg(string[] args, string name)
    {
        int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    private static void Log(string line) => LockScreenLog.Write(LockScreenLog.Agent, line);

    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
}
