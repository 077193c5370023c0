using System.ServiceProcess;
using Microsoft.Win32.SafeHandles;
using RemoteDesktop.SignalR;
using RemoteDesktop.Windows.Agent;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.App;

/// <summary>
/// The lock-screen service (<c>--service</c>, LocalSystem). It signs in to the hub as this device,
/// with the machine credentials, and when a session comes in while no user desktop is unlocked it
/// starts the agent (<see cref="LockScreenAgent"/>) on the console session's Winlogon desktop; the
/// agent then hosts that session and the ones after it. While a desktop is unlocked the program
/// there takes the sessions. Logs to <c>service.log</c>.
/// </summary>
public sealed class LockScreenService : ServiceBase
{
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    private MachineCredentials? _credentials;
    private SignalRSignalingClient? _client;
    private SafeProcessHandle? _agent;
    private Task? _run;

    public LockScreenService()
    {
        ServiceName = CliInstallHost.ServiceName;
        CanStop = true;
        CanShutdown = true;
    }

    /// <summary>Without machine credentials there is nothing to sign in with: the start fails.</summary>
    protected override void OnStart(string[] args)
    {
        _credentials = new MachineCredentialStore().Load();
        if (_credentials is null)
        {
            Log("makine kimlik bilgileri yok ya da çözülemedi; servis başlamadı (kilitliyken erişimi yeniden kurun)");
            ExitCode = 1;
            throw new InvalidOperationException("Makine kimlik bilgileri okunamadı.");
        }
        _run = Task.Run(() => RunAsync(_credentials));
    }

    protected override void OnStop()
    {
        _stop.Cancel();
        lock (_lock)
        {
            // The agent runs the installed exe; it goes with the service so the exe can be replaced.
            if (_agent is { } agent && !AgentProcess.HasExited(agent)) AgentProcess.Kill(agent);
            _agent?.Dispose();
            _agent = null;
        }
        try { _run?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        try { _client?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        Log("servis durdu");
    }

    protected override void OnShutdown() => OnStop();

    private async Task RunAsync(MachineCredentials credentials)
    {
        var client = _client = LockScreenAgent.CreateClient(credentials);
        client.IncomingSession += OnIncomingSession;
        client.ConnectionStateChanged += online => Log(online ? "sunucuya bağlı" : "sunucu bağlantısı koptu");
        // At boot the network may not be up yet: the first sign-in is retried until it works. Once
        // connected (or refused, which stops the link) the client's own reconnect loop takes over.
        try
        {
            while (true)
            {
                try
                {
                    await client.ConnectAsync(credentials.Identity, _stop.Token);
                    Log($"cihaz {credentials.Identity.Id} olarak oturum açıldı");
                    return;
                }
                catch (InvalidOperationException e)
                {
                    Log("kimlik reddedildi: " + e.Message);
                    return;
                }
                catch (Exception e) when (!_stop.IsCancellationRequested)
                {
                    Log("sunucuya bağlanılamadı: " + e.Message);
                }
                await Task.Delay(TimeSpan.FromSeconds(30), _stop.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnIncomingSession(string sessionId, string fromDeviceId)
    {
        try
        {
            var console = SessionLockState.ConsoleSessionId;
            if (console < 0 || SessionLockState.IsUnlockedUserSession(console))
            {
                Log($"oturum {sessionId} ({fromDeviceId}): masaüstü açık, programı karşılar");
                return;
            }
            // With nobody signed in (the sign-in screen after a start) only a machine that allows
            // remote restart is reachable: the permission says so to the user.
            if (_credentials?.AllowRemoteRestart != true && !SessionLockState.AnyUserSignedIn())
            {
                Log($"oturum {sessionId} ({fromDeviceId}): kimse oturum açmamış, uzaktan yeniden başlatma izni yok");
                return;
            }
            if (!IsToken(sessionId) || !IsToken(fromDeviceId)) return;
            lock (_lock)
            {
                if (_stop.IsCancellationRequested) return;
                // A running agent is signed in itself and takes this session on its own.
                if (_agent is { } running && !AgentProcess.HasExited(running)) return;
                _agent?.Dispose();
                var exe = Environment.ProcessPath ?? LockScreenPaths.ServiceExe;
                _agent = AgentProcess.Start(exe, $"--agent --session {sessionId} --from {fromDeviceId}", console);
            }
            Log($"oturum {sessionId} ({fromDeviceId}): ajan konsol oturumunda ({console}) başlatıldı");
        }
        catch (Exception e)
        {
            Log($"oturum {sessionId}: ajan başlatılamadı: {e.Message}");
        }
    }

    /// <summary>Ids go onto the agent's command line, so only letters, digits and '-' pass.</summary>
    private static bool IsToken(string text) =>
        text.Length is > 0 and <= 64 && text.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    private static void Log(string line) => LockScreenLog.Write(LockScreenLog.Service, line);
}
