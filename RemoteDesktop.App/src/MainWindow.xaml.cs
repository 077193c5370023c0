/*
 * Acts as both the remote-control viewer and the machine being controlled. It loads configuration,
 * registers the device and connects to the signaling hub. Then it accepts incoming host sessions
 * (OnIncomingSession builds a HostSession with capture, input, audio, privacy and microphone
 * wiring) and opens outgoing sessions through SessionManager, each shown as a tab. State is shared
 * through several pieces: the `_hostSessions` list, guarded by a lock because session callbacks
 * touch it from other threads; reconnect dictionaries keyed by session id and device id; and the
 * `_settings` record, which is replaced and saved whenever it changes. Loaded triggers
 * InitializeAsync, which sets `_settings`, `_signaling`, `_sessions` and `_authGate`, and incoming
 * sessions are ignored until the last two exist. Timers drive self-update, presence, diagnostics,
 * input-block detection, privacy and voice UI, and closing the window tears all of them down.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Extensions.Configuration;
using RemoteDesktop.App.Services;
using RemoteDesktop.App.Update;
using RemoteDesktop.Core.AddressBook;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Codec;
using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Identity;
using RemoteDesktop.Core.Net;
using RemoteDesktop.Core.Rtc;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Settings;
using RemoteDesktop.Core.Signaling;
using RemoteDesktop.Core.Transport;
using RemoteDesktop.Core.Transport.Udp;
using RemoteDesktop.SignalR;
using RemoteDesktop.Windows.AddressBook;
using RemoteDesktop.Windows.Agent;
using RemoteDesktop.Windows.Audio;
using RemoteDesktop.Windows.Capture;
using RemoteDesktop.Windows.Clipboard;
using RemoteDesktop.Windows.Codec;
using RemoteDesktop.Windows.Desktop;
using RemoteDesktop.Windows.Identity;
using RemoteDesktop.Windows.Input;
using RemoteDesktop.Windows.Power;
using RemoteDesktop.Windows.Privacy;
using RemoteDesktop.Windows.Storage;
using RemoteDesktop.Windows.Settings;

namespace RemoteDesktop.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created lazily by the Updater property on first use, so it is built with the server URL and
    /// keys that LoadConfiguration has already set.
    /// </summary>
    private RemoteDesktop.App.Update.SelfUpdater? _selfUpdater;
    private System.Windows.Threading.DispatcherTimer? _updateTimer;
    /// <summary>
    /// 0 when idle and 1 while RunSelfUpdateAsync runs; swapped with Interlocked so a timer tick
    /// that overlaps a running update returns at once instead of starting a second one.
    /// </summary>
    private int _updateRunning;
    private readonly RemoteDesktop.Core.Auth.KnownHostStore _knownHosts;
    /// <summary>
    /// Set when the matching storage notice has been shown, so CheckStorageNotices reports each
    /// notice at most once per process even though the privacy timer calls it every half second.
    /// </summary>
    private bool _hostKeyNoticeShown;
    private bool _knownHostsNoticeShown;
    /// <summary>
    /// Holds null until InitializeAsync loads the settings; callbacks that can run earlier, such as
    /// the privacy-mode check, read it with a null-conditional.
    /// </summary>
    private AppSettings _settings = null!;
    /// <summary>
    /// The host of the server base URL paired with the configured UDP relay port, or null when
    /// DeriveUdpRelay rejects the URL or port; it is handed to every ReliableUdpPeer.
    /// </summary>
    private (string Host, int Port)? _udpRelay;
    private DeviceIdentity? _identity;
    private ISignalingClient? _signaling;
    private SessionManager? _sessions;
    private AuthGate? _authGate;
    /// <summary>
    /// Password handed to the constructor; InitializeAsync uses it once as the first session
    /// password and then clears it, so later regenerations produce random passwords.
    /// </summary>
    private string? _handoffPassword;
    /// <summary>
    /// Written by the session-switch handler and read by delegates handed to HostSession, the
    /// privacy screen and OnIncomingSession, which may run on other threads; volatile makes those
    /// reads see the latest value.
    /// </summary>
    private volatile bool _sessionLocked;

    /// <summary>
    /// The HttpClient goes through the configured proxy and gets a 15-minute timeout so that a
    /// large download is not cut off. The settings getter always returns the current `_settings`,
    /// while the setter marshals onto the UI thread before replacing and saving.
    /// </summary>
    private RemoteDesktop.App.Update.SelfUpdater Updater => _selfUpdater ??= new RemoteDesktop.App.Update.SelfUpdater(
        new System.Net.Http.HttpClient(RemoteDesktop.Core.Net.ProxyFactory.CreateHandler(_settings.Proxy, false))
        { Timeout = TimeSpan.FromMinutes(15) },
        _serverBaseUrl, System.Environment.ProcessPath ?? "", RemoteDesktop.App.Services.AppVersion.Current,
        () => _settings,
        s => Dispatcher.Invoke(() =>
        {
            // Saving is best effort; the new settings stay in memory for this run even when the
            // store throws.
            _settings = s;
            try { _settingsStore.Save(s); } catch (System.Exception) { }
        }),
        line => WriteClientDiag(line), RemoteDesktop.Windows.Storage.PackagedApp.IsPackaged, _elevated,
        trusted: _trustedUpdateKeys);
    /// <summary>
    /// Counts both directions: a host session means someone is controlling this machine, and a
    /// managed session means this machine is controlling another. Update download and apply wait
    /// while either exists.
    /// </summary>
    private bool HasActiveSession()
    {
        lock (_hostSessions)
        {
            if (_hostSessions.Count > 0) return true;
        }
        return (_sessions?.Sessions.Count ?? 0) > 0;
    }

    private async Task<bool> RunSelfUpdateAsync()
    {
        // Exchange returns the previous value, so a non-zero result means another run already
        // holds the flag; the finally block at the end resets it to 0.
        if (Interlocked.Exchange(ref _updateRunning, 1) != 0) return false;
        try
        {
            var ct = _updateCts.Token;
            RemoteDesktop.App.Update.UpdateCheckResult check;
            // The linked source adds a 20-second cap to the check alone. Closing the window still
            // cancels it through `_updateCts`, while the later download and apply use the uncapped
            // token.
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                limit.CancelAfter(TimeSpan.FromSeconds(20));
                check = await Updater.CheckAsync(limit.Token).ConfigureAwait(false);
            }
            // LegacyFallback is the only outcome that returns true; CheckForUpdateAsync reads that
            // as a cue to query the version endpoint and offer the download page instead.
            if (check.Kind == RemoteDesktop.App.Update.UpdateCheckKind.LegacyFallback) return true;
            if (check.Kind != RemoteDesktop.App.Update.UpdateCheckKind.Offer || check.Manifest == null)
                return false;
            var manifest = check.Manifest;
            // A random pause from UpdatePolicy.Jitter before downloading; cancelling `_updateCts`
            // ends the wait with OperationCanceledException, caught below as a quiet false.
            await Task.Delay(RemoteDesktop.Core.Update.UpdatePolicy.Jitter(_updateRng), ct).ConfigureAwait(false);

            // Polls every 30 seconds until the policy allows work given the current session state,
            // so an update never starts downloading in the middle of a remote session.
            while (!RemoteDesktop.Core.Update.UpdatePolicy.MayDownloadOrApply(HasActiveSession()))
                await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);

            RemoteDesktop.App.Update.StagedUpdate? staged = null;
            try
            {
                staged = await Updater.DownloadAsync(manifest, ct).ConfigureAwait(false);
                if (staged == null) return false;
                // In Automatic mode the update applies without asking; in any other mode the user
                // confirms in a dialog that InvokeAsync runs on the UI thread, and that call
                // returns the dialog's bool.
                var applyNow = _settings.UpdateApplyMode == RemoteDesktop.Core.Update.UpdateApplyMode.Automatic;
                if (!applyNow)
                {
                    applyNow = await Dispatcher.InvokeAsync(() =>
                        AppDialog.Confirm(this, RemoteDesktop.App.Services.UpdateSettingsLogic.AskTitle, RemoteDesktop.App.Services.UpdateSettingsLogic.AskText(manifest.Version, _settings.UpdateChannel, RemoteDesktop.App.Services.AppVersion.Current), "Güncelle", destructive: false, cancelText: "Vazgeç"));
                }
                if (!applyNow) return false;

                // The check runs again after the download and the user's answer, because a session
                // may have started in the meantime; here the poll is every 10 seconds.
                while (!RemoteDesktop.Core.Update.UpdatePolicy.MayDownloadOrApply(HasActiveSession()))
                    await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);

                // TryApply runs on the thread pool so that any file swapping does not block the
                // UI.
                var outcome = await Task.Run(() => Updater.TryApply(staged), ct).ConfigureAwait(false);
                // Swapped shuts the application down. SwapButStartFailed and every other outcome
                // keep the current version running and only warn the user.
                if (outcome == RemoteDesktop.Windows.Update.SwapOutcome.Swapped)
                {
                    await Dispatcher.InvokeAsync(() => System.Windows.Application.Current.Shutdown());
                }
                else if (outcome == RemoteDesktop.Windows.Update.SwapOutcome.SwapButStartFailed)
                {
                    await Dispatcher.InvokeAsync(() => AppDialog.Warn(this, "Güncelleme başlatılamadı",
                        "Yeni sürüm açılamadı; eski sürümle devam ediliyor. Bu sürüm bir daha otomatik denenmeyecek."));
                }
                else
                {
                    await Dispatcher.InvokeAsync(() => AppDialog.Warn(this, "Güncelleme uygulanamadı",
                        "Uygulama dosyası değiştirilemedi (kilitli ya da yazılamıyor); eski sürümle devam ediliyor. Rallazo yeniden açıldığında yeniden denenecek."));
                }
                // Every path past the download reports false, so CheckForUpdateAsync does not go
                // on to query the version endpoint.
                return false;
            }
            finally { staged?.Dispose(); }
        }
        catch (OperationCanceledException) { return false; }
        catch (System.Exception) { return false; }
        finally { Interlocked.Exchange(ref _updateRunning, 0); }
    }

    private void StartUpdateTimer()
    {
        // Creates the timer once, and only for an unpackaged, non-elevated process;
        // CheckForUpdateAsync applies the same exclusions.
        if (_updateTimer != null || _elevated || PackagedApp.IsPackaged) return;
        _updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = RemoteDesktop.Core.Update.UpdatePolicy.CheckInterval };
        // The returned task is discarded; RunSelfUpdateAsync catches every exception itself, so
        // the discarded task does not fault.
        _updateTimer.Tick += (_, _) => { _ = RunSelfUpdateAsync(); };
        _updateTimer.Start();
        // Closing stops further ticks and cancels `_updateCts`, which ends pending jitter, polling
        // delays and the download.
        Closed += (_, _) =>
        {
            _updateTimer?.Stop();
            try { _updateCts.Cancel(); } catch (System.Exception) { }
        };
    }

    private void CheckStorageNotices()
    {
        // Pending yields only messages whose flag is still clear. A HostKeyUnreadable message sets
        // the host-key flag, and any other message sets the known-hosts flag.
        foreach (var message in RemoteDesktop.App.Services.StorageNotices.Pending(_hostKeyStore.Unreadable, _knownHostPersistence.QuarantinedPath != null, _hostKeyNoticeShown, _knownHostsNoticeShown))
        {
            if (message == StorageNotices.HostKeyUnreadable)
                _hostKeyNoticeShown = true;
            else
                _knownHostsNoticeShown = true;
            // Notices pile up in one banner separated by a blank line, so a host-key and a
            // known-hosts notice can show together.
            StorageNoticeText.Text = StorageNoticeText.Text.Length == 0 ? message : StorageNoticeText.Text + "\n\n" + message;
            StorageNoticeBanner.Visibility = Visibility.Visible;
            _tray.Notify("Rallazo", message, System.Windows.Forms.ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Clearing the text lets the next notice start a fresh banner; the shown flags stay set, so a
    /// dismissed notice does not come back.
    /// </summary>
    private void StorageNoticeDismiss_Click(object sender, RoutedEventArgs e)
    {
        StorageNoticeBanner.Visibility = Visibility.Collapsed;
        StorageNoticeText.Text = "";
    }

    /// <summary>
    /// Downloads\&lt;app folder&gt; under the user profile. Sessions receive it as their file
    /// target only when the process is not elevated, and null otherwise.
    /// </summary>
    private static string DownloadDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Rallazo");

    /// <summary>
    /// Cancelled when the window closes; every self-update wait and download uses it.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _updateCts = new();
    private readonly System.Random _updateRng = new();

    private const string DownloadPage = "https://signal.example/indir/windows";

    private readonly IIdentityStore _identityStore = new DpapiIdentityStore();
    private readonly IAddressBookStore _addressBook = new DpapiAddressBookStore();
    private readonly IAppSettingsStore _settingsStore = new DpapiAppSettingsStore();
    private readonly RemoteDesktop.Windows.Identity.DpapiHostKeyStore _hostKeyStore = new();
    private readonly DpapiKnownHostPersistence _knownHostPersistence = new();

    /// <summary>
    /// Used when the configuration has no Server:BaseUrl or fails to load before that key is read.
    /// </summary>
    private string _serverBaseUrl = "http://localhost:5199";
    /// <summary>Update:TrustedKeys from the configuration; null leaves the updater its built-in keys.</summary>
    private IReadOnlyDictionary<int, byte[]>? _trustedUpdateKeys;
    private IReadOnlyList<(string Host, int Port)> _stunTargets = Array.Empty<(string, int)>();
    /// <summary>
    /// 32 KB by default; LoadConfiguration replaces it with Transport:MaxQueuedKB clamped to 8–512
    /// KB, and each host session copies it on creation.
    /// </summary>
    private long _maxQueuedBytes = 32 * 1024;
    /// <summary>
    /// Empty until NewSessionPassword runs, and emptied again by SetReadyForConnections(false);
    /// RestartAsAdmin_Click refuses to continue while it is empty.
    /// </summary>
    private string _sessionPassword = "";

    /// <summary>
    /// Incoming sessions in which this machine is the host. Every read and write takes a lock on
    /// the list itself, because the Stopped and Authenticated handlers change it from session
    /// threads.
    /// </summary>
    private readonly List<HostSession> _hostSessions = [];
    /// <summary>
    /// At most one chat window per host session; it is touched only on the UI thread, through
    /// Dispatcher.Invoke.
    /// </summary>
    private readonly Dictionary<HostSession, ChatWindow> _chatWindows = new();
    private readonly IClipboard _clipboard = new WindowsClipboard();
    private readonly HandoffAllowList _handoffAllow = new();
    /// <summary>
    /// Its TryEnter is handed to the handoff allow list when deciding whether a locked machine
    /// answers an incoming session with a busy reply.
    /// </summary>
    private readonly RemoteDesktop.Windows.Agent.IntervalGate _busyGate = new(250);
    /// <summary>
    /// Restart watches keyed by the remote device id, created and renewed from the restart-state
    /// messages that the remote host sends.
    /// </summary>
    private readonly Dictionary<string, RestartWatch> _restartWatches = new();
    private readonly ForegroundIntegrity _foreground = new();
    /// <summary>
    /// The last input-blocked value that was sent successfully to each host session, so
    /// OnInputBlockTick sends only changes.
    /// </summary>
    private readonly Dictionary<HostSession, bool> _inputBlockedSent = new();
    private readonly bool _elevated = ProcessToken.IsHigh;
    /// <summary>
    /// The restart-as-administrator button can appear only for an unpackaged build whose token is
    /// elevation-limited.
    /// </summary>
    private readonly bool _canElevate = !PackagedApp.IsPackaged && ProcessToken.IsElevationLimited();
    /// <summary>
    /// Host sessions that have already received the chat note saying file transfer is off in
    /// elevated mode.
    /// </summary>
    private readonly HashSet<HostSession> _fileRefusalNotified = new();

    private readonly AudioActivityCounter _audio = new();
    /// <summary>
    /// Raw status before suffixes, kept so that audio or microphone changes can redraw the label
    /// without appending a suffix twice.
    /// </summary>
    private (ConnectionStatus Status, string Message) _lastStatus = (ConnectionStatus.Connecting, "");
    private readonly EchoReferenceBus _echoBus = new EchoReferenceBus(60);
    /// <summary>
    /// Microphone features, both capture here and the remote microphone player, are disabled in
    /// packaged builds.
    /// </summary>
    private readonly bool _micSupported = !PackagedApp.IsPackaged;
    /// <summary>
    /// UI-thread copy of the targets registered with `_hostMic`; its count drives voice-card
    /// visibility and the voice timer.
    /// </summary>
    private readonly List<HostSessionMicTarget> _micTargets = [];
    private readonly System.Windows.Threading.DispatcherTimer _voiceTimer = new()
        { Interval = TimeSpan.FromMilliseconds(500) };

    /// <summary>
    /// Targets that already produced the "remote side is speaking" tray notice, so each session
    /// triggers it at most once.
    /// </summary>
    private readonly HashSet<IHostMicTarget> _speakNotified = new();

    private const string AudioStatusSuffix = " · Ses aktarılıyor";
    private const string MicStatusSuffix = " · Mikrofon açık";

    private readonly HostMicController _hostMic;
    private bool _micOpenUi;
    /// <summary>
    /// Either "denied" or "no-device". It persists until an open succeeds or the last mic target
    /// goes away, and it selects the voice card text.
    /// </summary>
    private string? _micLastFailure;
    /// <summary>
    /// True while an OpenAsync is awaited, so a second click or tray toggle does not start another
    /// open.
    /// </summary>
    private bool _micOpening;
    private bool _echoNoticeShown;
    private string? _voiceNote;
    /// <summary>
    /// Expiry for `_voiceNote`; RefreshVoiceUi shows the note only before this UTC time.
    /// </summary>
    private DateTime _voiceNoteUntil;

    private PrivacyHub _privacyHub = null!;
    private Win32PrivacyScreen _privacyScreen = null!;
    private readonly System.Windows.Threading.DispatcherTimer _privacyTimer = new()
        { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// The privacy state last drawn on screen, so the privacy timer changes the banner and tray
    /// only when ownership flips.
    /// </summary>
    private bool _privacyOnUi;

    /// <summary>
    /// Virtual clipboards still alive; each is removed and disposed when its session stops, and any
    /// left over are disposed when the window closes.
    /// </summary>
    private readonly List<VirtualFileClipboard> _virtualClipboards = [];
    /// <summary>
    /// Session id to tab, including the hidden tabs that silent reconnect attempts create before
    /// they are known to succeed.
    /// </summary>
    private readonly Dictionary<string, System.Windows.Controls.TabItem> _tabsBySession = new();

    /// <summary>
    /// Per-device attempt count and window start. ReconnectCall.BeginTurn updates it by ref, so the
    /// budget carries over between separate reconnect loops for the same device.
    /// </summary>
    private readonly Dictionary<string, (int Attempts, DateTime WindowStartUtc)> _autoReconnectAttempts = new();
    /// <summary>
    /// Devices that have a reconnect or restart-wait loop running; a false result from Add tells a
    /// newcomer that another loop already owns the device.
    /// </summary>
    private readonly HashSet<string> _reconnectingDevices = new();
    /// <summary>
    /// Session id to the target id and password that reconnects reuse. Removing an entry, whether
    /// by closing the tab or a frozen session, makes running loops stop at their next check.
    /// </summary>
    private readonly Dictionary<string, (string Id, string Password)> _reconnectInfo = new();

    private bool _sidebarVisible = true;
    private bool _passwordVisible;
    private bool _fullScreen;
    private WindowState _preFullScreenState;
    private WindowStyle _preFullScreenStyle;
    private ResizeMode _preFullScreenResize;
    private HashSet<string> _onlineDevices = new();
    private bool _startupRepairPrompted;
    private System.Windows.Threading.DispatcherTimer? _presenceTimer;

    /// <summary>
    /// 1048576 bytes equals 1 MiB; above that size auth.log is rotated before the next append.
    /// </summary>
    private const long AuthLogMaxBytes = 1048576;
    /// <summary>
    /// Serializes LogAuth across threads so that the size check, rotation and append do not
    /// interleave.
    /// </summary>
    private static readonly object AuthLogLock = new();

    private System.Windows.Threading.DispatcherTimer? _clientDiagTimer;
    /// <summary>
    /// Relay counter readings from the previous diagnostic tick; subtracting them gives per-second
    /// deltas.
    /// </summary>
    private long _clientDiagLastMsgs;
    private long _clientDiagLastBytes;

    /// <summary>
    /// The order matters. Configuration is loaded before anything reads the server URL, `_tray` and
    /// `_hostMic` exist before InitHostMic subscribes to them, and the rest of start-up waits for
    /// Loaded.
    /// </summary>
    public MainWindow(string? handoffPassword = null)
    {
        _handoffPassword = handoffPassword;
        InitializeComponent();
        LoadConfiguration();
        _tray = new TrayIcon(this, _elevated ? "Rallazo (Yönetici)" : "Rallazo");
        // The controller gets a microphone factory only when microphones are supported; the second
        // delegate reports whether remote input arrived within the default window.
        _hostMic = new HostMicController(
            _micSupported ? new WasapiMicrophoneSourceFactory(_echoBus) : null,
            () => InjectedInputCheck.RemoteInputWithin(InjectedInputCheck.DefaultWindow));
        _knownHosts = new RemoteDesktop.Core.Auth.KnownHostStore(_knownHostPersistence);
        InitHostMic();
        InitPrivacy();
        // KeyUnreadable may be raised off the UI thread, so the notice check is marshalled with
        // BeginInvoke.
        _hostKeyStore.KeyUnreadable += () => Dispatcher.BeginInvoke(CheckStorageNotices);
        if (App.LegacyHostId is { } legacyHost)
        {
            LegacyHostBannerText.Text = LegacyHostArgs.WarningText(FormatId(legacyHost));
            LegacyHostBanner.Visibility = Visibility.Visible;
        }
        if (_elevated)
        {
            Title = "Rallazo (Yönetici)";
        }
        // Firewall setup runs on the thread pool and only when not elevated; its task is not
        // observed.
        if (!_elevated) _ = Task.Run(FirewallSetup.EnsureInboundAllowed);
        // SystemEvents.SessionSwitch is a static event, so MainWindow_OnClosing unsubscribes to
        // release this window.
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
        // Start-up proper happens after the window is loaded, so the dialogs it may show have a
        // visible owner.
        Loaded += async (_, _) => await InitializeAsync();
    }

    private void OnSessionSwitch(object? sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // Locking or an RDP disconnect marks the session locked, records the time on the handoff
        // allow list, cancels a pending restart, tells the privacy hub and closes the microphone
        // with reason "locked". Unlock, logon and RDP connect clear the lock.
        switch (e.Reason)
        {
            case Microsoft.Win32.SessionSwitchReason.SessionLock:
            case Microsoft.Win32.SessionSwitchReason.RemoteDisconnect:
                _sessionLocked = true;
                _handoffAllow.OnLocked(DateTime.UtcNow);
                _restartHandler?.Cancel("session");
                _privacyHub.OnScreenLocked();
                _hostMic.Close("locked");
                break;
            case Microsoft.Win32.SessionSwitchReason.SessionUnlock:
            case Microsoft.Win32.SessionSwitchReason.SessionLogon:
            case Microsoft.Win32.SessionSwitchReason.RemoteConnect:
                _sessionLocked = false;
                _handoffAllow.OnUnlocked(DateTime.UtcNow);
                break;
            case Microsoft.Win32.SessionSwitchReason.ConsoleConnect:
                // A console connect clears the lock only when this process's Windows session is an
                // unlocked user session.
                if (SessionLockState.IsUnlockedUserSession(Process.GetCurrentProcess().SessionId))
                {
                    _sessionLocked = false;
                    _handoffAllow.OnUnlocked(DateTime.UtcNow);
                }
                break;
        }

        // Only the two lock-type reasons go on to hand host sessions off.
        if (e.Reason is not (Microsoft.Win32.SessionSwitchReason.SessionLock or Microsoft.Win32.SessionSwitchReason.RemoteDisconnect))
            return;

        HostSession[] hosts;
        // Snapshot under the lock so that HandOffAsync runs without holding it.
        lock (_hostSessions) hosts = _hostSessions.ToArray();

        var elevationRunning = LockScreenElevation.IsRunning();
        var reason = e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock ? "lock" : "rdp-disconnect";
        // Each host gets "lock" or "rdp-disconnect" and whether lock-screen elevation is running;
        // the callback admits that peer on the allow list with the current time. The returned
        // tasks are not awaited.
        foreach (var host in hosts)
            host.HandOffAsync(reason, elevationRunning, () =>
                _handoffAllow.Add(host.PeerDeviceId, DateTime.UtcNow));
    }

    /// <summary>
    /// Sends a single "busy" signal message on the session channel and disposes the channel; any
    /// failure is ignored, because the reply is only advisory.
    /// </summary>
    private static async Task SendBusyAsync(ISignalingClient signaling, string sessionId)
    {
        try
        {
            using var channel = new SignalingSessionChannel(signaling, sessionId);
            await channel.SendAsync(new SignalMessage("busy", string.Empty));
        }
        catch
        {
        }
    }

    private System.Net.IWebProxy? _hubProxy;
    private volatile bool _viaProxy;

    /// <summary>
    /// Passed to the SignalR client so the hub connection uses the proxy built in InitializeAsync;
    /// with no proxy the options are left untouched.
    /// </summary>
    private void ConfigureHubHttp(Microsoft.AspNetCore.Http.Connections.Client.HttpConnectionOptions o)
    {
        if (_hubProxy != null) o.Proxy = _hubProxy;
    }

    private RemoteDesktop.Windows.Power.RestartHandler? _restartHandler;
    private bool _sessionEnding;

    private readonly RemoteDesktop.App.Services.TrayIcon _tray;
    private System.Windows.Threading.DispatcherTimer? _inputBlockTimer;
    private bool _inputBlockedShown;
    private bool _updateChecked;

    private void EnsureInputBlockTimer()
    {
        // Created on first use and ticks every second. Removing the handler before adding it keeps
        // exactly one subscription even though every incoming session calls this method.
        _inputBlockTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _inputBlockTimer.Tick -= OnInputBlockTick;
        _inputBlockTimer.Tick += OnInputBlockTick;
        _inputBlockTimer.Start();
    }

    private void OnInputBlockTick(object? sender, EventArgs e)
    {
        HostSession[] hosts;
        lock (_hostSessions) hosts = _hostSessions.ToArray();
        // With no host sessions left, the timer stops and the sent-state map and banner reset; the
        // next incoming session restarts the timer.
        if (hosts.Length == 0)
        {
            _inputBlockTimer?.Stop();
            _inputBlockedSent.Clear();
            ShowInputBlocked(false);
            return;
        }
        var blocked = _foreground.IsBlocked();
        ShowInputBlocked(blocked);
        foreach (var host in hosts)
        {
            _inputBlockedSent.TryGetValue(host, out var was);
            // A missing entry reads as false. The new value is recorded only when SendInputBlocked
            // returns true, so a failed send is retried on the next tick.
            if (was != blocked && host.SendInputBlocked(blocked)) _inputBlockedSent[host] = blocked;
        }
        // Drops state for sessions that ended, so a new session starts from "not blocked".
        foreach (var gone in _inputBlockedSent.Keys.Where(k => !hosts.Contains(k)).ToList())
            _inputBlockedSent.Remove(gone);

        if (_elevated)
        {
            // In elevated mode each host gets the file-transfer-off chat note once; it is retried
            // every tick until SendChatText reports success.
            foreach (var host in hosts)
                if (!_fileRefusalNotified.Contains(host) && host.SendChatText(
                        "Rallazo yönetici kipinde çalışıyor: bu bilgisayara dosya aktarımı kapalı."))
                    _fileRefusalNotified.Add(host);
            // Forgets sessions that have ended so the set does not grow.
            _fileRefusalNotified.RemoveWhere(h => !hosts.Contains(h));
        }
    }

    private void ShowInputBlocked(bool blocked)
    {
        InputBlockedBanner.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed;
        // The restart-as-administrator button appears only while input is blocked and elevation is
        // possible.
        RestartAsAdminButton.Visibility = blocked && _canElevate ? Visibility.Visible : Visibility.Collapsed;
        // The tray warning fires only on the change from unblocked to blocked, not on every tick.
        if (blocked && !_inputBlockedShown)
            _tray.Notify("Rallazo", "Önde yönetici yetkili bir pencere var; Windows uzaktan girdiyi engelliyor.", System.Windows.Forms.ToolTipIcon.Warning);
        _inputBlockedShown = blocked;
    }

    private async void RestartAsAdmin_Click(object sender, RoutedEventArgs e)
    {
        // Refuses to elevate when the data folder is redirected through a junction or symbolic
        // link; sessions keep running.
        if (ElevatedRestart.DataFolderIsRedirected())
        {
            AppDialog.Warn(this, "Yönetici olarak yeniden başlatılamadı",
                "Rallazo veri klasörü (%LOCALAPPDATA%\\Rallazo) bir bağlantıya (junction/sembolik bağ) yönlendirilmiş. Güvenlik için yönetici kipine geçilmedi; oturumlar sürüyor.");
            return;
        }

        // With no session password, Start is never called and the result is reported as cancelled,
        // the same as a null from Start.
        var ready = string.IsNullOrEmpty(_sessionPassword) ? null : RemoteDesktop.App.ElevatedRestart.Start(_sessionPassword);
        if (ready == null)
        {
            SetStatus(ConnectionStatus.Online, "Yönetici olarak yeniden başlatma iptal edildi — oturumlar sürüyor");
            return;
        }

        RestartAsAdminButton.IsEnabled = false;
        SetStatus(ConnectionStatus.Online, "Yönetici kipi hazırlanıyor…");
        bool ok;
        using (ready)
            ok = await Task.Run(() => ready.WaitOne(RemoteDesktop.App.ElevatedRestart.ReadyWait));
        if (ok)
        {
            Close();
            return;
        }

        // Timeout path: the handoff record is deleted and the button is re-enabled, so the user
        // can try again.
        new ElevateHandoff().Delete();
        RestartAsAdminButton.IsEnabled = true;
        SetStatus(ConnectionStatus.Online, "Yönetici kipine geçilemedi — oturumlar sürüyor");
        AppDialog.Warn(this, "Yönetici kipine geçilemedi",
            "Yönetici kipindeki yeni örnek zamanında hazır olmadı. Bu örnek çalışmaya devam ediyor; oturumlar sürüyor.");
    }

    private void LoadConfiguration()
    {
        try
        {
            // Sources are layered: the embedded appsettings.json, then appsettings.json and
            // appsettings.Local.json from the base directory, with later sources overriding
            // earlier ones key by key.
            var builder = new ConfigurationBuilder();
            using (var baked = typeof(MainWindow).Assembly
                       .GetManifestResourceStream("RemoteDesktop.App.appsettings.json"))
            {
                if (baked != null) builder.AddJsonStream(baked);
                // Build is called inside the using block so the embedded stream is still open when
                // the JSON provider reads it.
                builder.SetBasePath(AppContext.BaseDirectory)
                    .AddJsonFile("appsettings.json", optional: true)
                    .AddJsonFile("appsettings.Local.json", optional: true);
                var config = builder.Build();
                // Fields are assigned in order, so an exception from a later key leaves the
                // earlier assignments in place and the rest at their defaults, because the catch
                // below swallows it.
                _serverBaseUrl = config["Server:BaseUrl"] ?? _serverBaseUrl;
                // Port 5199 is used when Server:UdpRelayPort is absent; the relay host always
                // comes from the base URL.
                _udpRelay = DeriveUdpRelay(_serverBaseUrl, config.GetValue<int>("Server:UdpRelayPort", 5199));
                RemoteDesktop.Windows.Input.CursorSync.Mode = RemoteDesktop.Windows.Input.CursorSync.Parse(config["Cursor:Sync"]);
                // Examples: 1000 is clamped to 512 and gives 524288 bytes, 4 becomes 8 and gives
                // 8192, and a missing key gives 32, which is 32768 bytes.
                _maxQueuedBytes = Math.Clamp(config.GetValue("Transport:MaxQueuedKB", 32), 8, 512) * 1024L;
                // Each IceServers child contributes its Url value; StunTargets.Parse turns the
                // list into host/port pairs for the UDP peers.
                _stunTargets = RemoteDesktop.Core.Transport.Udp.StunTargets.Parse(
                    config.GetSection("IceServers").GetChildren().Select(s => s["Url"]));
                // The publisher's update keys (key id → base64 SubjectPublicKeyInfo); without any the
                // updater keeps its built-in set.
                var updateKeys = config.GetSection("Update:TrustedKeys").GetChildren()
                    .ToDictionary(k => int.Parse(k.Key), k => Convert.FromBase64String(k.Value ?? ""));
                // An empty section leaves `_trustedUpdateKeys` null; a non-numeric key id throws
                // inside the try and leaves it null as well.
                if (updateKeys.Count > 0) _trustedUpdateKeys = updateKeys;
            }
        }
        catch (System.Exception) { }
    }

    private async Task InitializeAsync()
    {
        // Settings are loaded first because nearly everything below reads them.
        _settings = _settingsStore.LoadOrCreate();
        // A detached 20-second delay, then SelfUpdater.SignalStarted; the task is not awaited.
        _ = Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(
            _ => RemoteDesktop.App.Update.SelfUpdater.SignalStarted());
        VersionLabel.Text = RemoteDesktop.App.Services.AppVersion.Display;
        VersionLabel.ToolTip = "Bu bilgisayardaki yapım:\n" + RemoteDesktop.App.Services.AppVersion.Current;
        RefreshAddressBook();
        // Connection controls stay disabled, and the placeholder id and password stay shown, until
        // the hub connection below succeeds.
        SetReadyForConnections(false);
        // Local clipboard changes are forwarded to every session from here on, even before the
        // server connection exists.
        _clipboard.TextCopied += OnLocalClipboardChanged;
        _clipboard.FilesCopied += OnLocalFilesCopied;
        _clipboard.Start();

        try
        {
            SetStatus(ConnectionStatus.Connecting, "Sunucuya bağlanılıyor…");
            // The proxy is applied both process-wide and to the hub connection before any network
            // call below.
            ProxyFactory.ConfigureProcess(_settings.Proxy, false);
            _hubProxy = ProxyFactory.Create(_settings.Proxy, false);
            var hubUri = new System.Uri(_serverBaseUrl.TrimEnd('/') + "/hub/signaling");
            var proxySettings = _settings.Proxy;
            // Proxy detection runs on the thread pool. A true result turns off the direct UDP
            // secondary transport for both incoming and outgoing sessions, leaving only the server
            // relay.
            _viaProxy = await Task.Run(() => ProxyFactory.IsActiveFor(proxySettings, hubUri, null));
            WriteClientDiag($"vekil={_settings.Proxy?.Describe() ?? "Sistem"} etkin={_viaProxy}");
            SetupRemoteRestart();
            // EnsureRegisteredAsync returns the stored identity or registers one; its id is shown
            // in 3-3-3 groups.
            _identity = await DeviceRegistrationClient.EnsureRegisteredAsync(_identityStore, _serverBaseUrl, _settings.Proxy);
            MyIdText.Text = FormatId(_identity.Id);

            var client = new SignalRSignalingClient(
                _serverBaseUrl.TrimEnd('/') + "/hub/signaling", ConfigureHubHttp);
            client.IncomingSession += OnIncomingSession;
            try
            {
                await client.ConnectAsync(_identity);
            }
            catch (InvalidOperationException)
            {
                await client.DisposeAsync();
                _identity = await DeviceRegistrationClient.RegisterNewAsync(_identityStore, _serverBaseUrl, _settings.Proxy);
                MyIdText.Text = FormatId(_identity.Id);
                client = new SignalRSignalingClient(
                    _serverBaseUrl.TrimEnd('/') + "/hub/signaling", ConfigureHubHttp);
                client.IncomingSession += OnIncomingSession;
                await client.ConnectAsync(_identity);
            }
            // Published only after a successful connect; OnIncomingSession ignores sessions while
            // this is null.
            _signaling = client;
            StartPresencePolling(client);
            // Hub connection changes are marshalled onto the UI thread; going offline shows the
            // Connecting colour, not Offline.
            client.ConnectionStateChanged += (online) => Dispatcher.Invoke(() =>
                SetStatus(online ? ConnectionStatus.Online : ConnectionStatus.Connecting,
                    online ? "Bağlantı hazır — bu bilgisayara bağlanılabilir"
                           : "Sunucu bağlantısı koptu, yeniden bağlanılıyor…"));
            client.ConnectionStateChanged += (online) => WriteClientDiag("conn=" + (online ? "online" : "offline"));

            StartClientDiagLog(client);

            // Each outgoing session gets a DualTransportPeer with the server relay as primary and,
            // unless a proxy is active, a ReliableUdpPeer keyed by the connection password. The
            // session manager's limits and factories come from the current settings.
            _sessions = new SessionManager(client, (password, sessionId, allowLoopback) =>
                new DualTransportPeer(sessionId,
                    new ServerRelayPeer(sessionId, initiator: true,
                        new SignalingRelayChannel(client, sessionId)),
                    delayMs: 500,
                    secondary: _viaProxy ? null : new ReliableUdpPeer(password, initiator: true, _stunTargets,
                        onDiag: WriteUdpDiag, sessionId: sessionId, udpRelay: _udpRelay),
                    allowLoopbackMachine: allowLoopback))
            { OwnDeviceId = _identity?.Id, MaxConcurrentSessions = _settings.MaxConcurrentSessions, FileTargetDirectory = _elevated ? null : DownloadDirectory,
                VideoDecoderFactory = new MediaFoundationVideoDecoderFactory(fps: 30),
                KnownHosts = _knownHosts,
                AudioPlayerFactory = new WasapiAudioPlayerFactory(_echoBus),
                MicSourceFactory = _micSupported ? new WasapiMicrophoneSourceFactory(_echoBus) : null };
            // Uses the handoff password when one was passed, otherwise a random one, and builds
            // `_authGate`; only after this can incoming sessions be accepted.
            NewSessionPassword(_handoffPassword);
            _handoffPassword = null;

            SetReadyForConnections(true);
            SetStatus(ConnectionStatus.Online, "Bağlantılara hazır");
            RemoteDesktop.App.Update.SelfUpdater.OnConnected();
            _ = CheckForUpdateAsync();
            // The legacy-password review and the lock-screen check are queued at low dispatcher
            // priority, so their dialogs appear after the window has finished appearing.
            Dispatcher.BeginInvoke(ReviewLegacyPersistentPassword,
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            Dispatcher.BeginInvoke(
                () => CheckLockScreenCredentials(startup: true),
                System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (System.Exception ex)
        {
            // Any start-up failure leaves the window usable offline, with connection controls
            // disabled and the exception message in the status bar.
            SetReadyForConnections(false);
            SetStatus(ConnectionStatus.Offline, "Sunucuya bağlanılamadı — " + ex.Message);
        }
    }

    private async Task CheckForUpdateAsync()
    {
        // Runs once per process; later calls return at once.
        if (_updateChecked) return;
        _updateChecked = true;
        if (PackagedApp.IsPackaged) return;
        if (_elevated) return;
        StartUpdateTimer();
        // The self-updater runs first. Only its LegacyFallback result (true) lets the method go on
        // to the plain version check.
        if (!await RunSelfUpdateAsync()) return;
        try
        {
            // The short-lived client uses the same proxy, and an 8-second timeout keeps the check
            // from hanging.
            using var http = new HttpClient(RemoteDesktop.Core.Net.ProxyFactory.CreateHandler(_settings.Proxy, false)) { Timeout = TimeSpan.FromSeconds(8) };
            var json = await http.GetStringAsync(_serverBaseUrl.TrimEnd('/') + "/api/version/latest");
            var latest = JsonSerializer.Deserialize<LatestVersionDto>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Offers the download page only when the published version is newer than the running
            // build; any error in the request or the JSON is swallowed below.
            if (latest == null || !RemoteDesktop.Core.Update.VersionComparer.IsNewer(latest.Version, RemoteDesktop.App.Services.AppVersion.Current))
                return;
            await Dispatcher.InvokeAsync(() =>
            {
                if (AppDialog.Confirm(this, "Yeni sürüm var",
                    "Daha yeni bir Rallazo sürümü yayınlandı. Güncel olmayan sürümler birbirine bağlanamayabilir.\n\nİndirme sayfasını açmak ister misiniz?",
                    "İndir", destructive: false, cancelText: "Vazgeç"))
                {
                    OpenInBrowser(DownloadPage);
                }
            });
        }
        catch (System.Exception) { }
    }

    private static void OpenInBrowser(string url)
    {
        // UseShellExecute hands the URL to the default handler; failures to start are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (System.Exception) { }
    }

    private void SetReadyForConnections(bool ready)
    {
        // Going not-ready wipes the shown id and password and drops `_authGate`, so
        // OnIncomingSession ignores new sessions until NewSessionPassword runs again.
        if (!ready)
        {
            MyIdText.Text = "— — —";
            MyPasswordText.Text = "————";
            _sessionPassword = "";
            _authGate = null;
        }
        CopyIdButton.IsEnabled = ready;
        CopyPasswordButton.IsEnabled = ready;
        NewPasswordButton.IsEnabled = ready;
        ConnectButton.IsEnabled = ready;
        RemoteIdBox.IsEnabled = ready;
        RemotePasswordBox.IsEnabled = ready;
        RemotePasswordText.IsEnabled = ready;
        RevealPasswordButton.IsEnabled = ready;
    }

    private void SetStatus(ConnectionStatus status, string message)
    {
        // Stores the raw message so that later redraws from OnHostAudio or microphone events add
        // suffixes to the original text, not to an already suffixed one.
        _lastStatus = (status, message);
        StatusDot.Fill = status switch
        {
            ConnectionStatus.Online => (System.Windows.Media.Brush)FindResource("Success"),
            ConnectionStatus.Offline => (System.Windows.Media.Brush)FindResource("Danger"),
            _ => (System.Windows.Media.Brush)FindResource("Warning")
        };
        // Example: message "Ready" with one streaming host and the microphone open gives "Ready ·
        // Ses aktarılıyor · Mikrofon açık".
        var full = message + (_audio.ActiveCount > 0 ? AudioStatusSuffix : "")
            + (_micOpenUi ? MicStatusSuffix : "");
        StatusLabel.Text = full;
        StatusLabel.ToolTip = full;
    }

    private void OnHostAudio(object host, bool streaming)
    {
        // The counter tracks streaming per host object and reports a transition only when the
        // total starts or stops, so repeated reports change nothing.
        var t = _audio.Update(host, streaming);
        if (t == AudioActivityCounter.Transition.None) return;
        SetStatus(_lastStatus.Status, _lastStatus.Message);
        UpdateTrayActivity();
        // The warning that the remote side can hear this computer fires only on the Started
        // transition, not on every host that begins streaming.
        if (t == AudioActivityCounter.Transition.Started)
            _tray.Notify("Rallazo", "Uzak taraf bu bilgisayarın sesini duyuyor.", System.Windows.Forms.ToolTipIcon.Warning);
    }

    private void InitPrivacy()
    {
        // Privacy mode stays off until settings load and AllowPrivacyMode is true. Approval runs
        // on the UI thread: InvokeAsync yields a task of the dialog's task, so the double await
        // unwraps both to reach the bool answer.
        _privacyScreen = new Win32PrivacyScreen(
            () => _settings?.AllowPrivacyMode == true,
            () => _sessionLocked,
            async (peer, ct) => await await Dispatcher.InvokeAsync(() => PrivacyApprovalDialog.AskAsync(FormatId(peer), ct)),
            LogAuth);
        _privacyHub = new PrivacyHub(_privacyScreen);
        _privacyTimer.Tick += (_, _) =>
        {
            // The half-second privacy tick also drives CheckStorageNotices, so storage warnings
            // raised later appear without a separate timer.
            CheckStorageNotices();

            var on = _privacyHub.Ownership.Owner != null;
            // The banner and tray change only when privacy ownership flips between having an owner
            // and not.
            if (on == _privacyOnUi) return;
            _privacyOnUi = on;
            PrivacyHostBannerText.Text = PrivacyUi.HostBannerText;
            PrivacyHostBanner.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            UpdateTrayActivity();
        };
        _privacyTimer.Start();
    }

    private void InitHostMic()
    {
        _voiceTimer.Tick += (_, _) => RefreshVoiceUi();
        // Tray menu items reuse the same toggle paths as the window buttons; the tray reports
        // whether its click was injected.
        _tray.MicToggleRequested += injected => ToggleHostMic(injected);
        _tray.MuteToggleRequested += ToggleRemoteMute;
        // Controller events may come from other threads, so every handler is marshalled with
        // BeginInvoke.
        _hostMic.OpenChanged += (open, reason) => Dispatcher.BeginInvoke(() =>
        {
            _micOpenUi = open;
            // On close the echo notice flag survives only while targets remain, so reopening
            // within the same sessions does not repeat the notice; with no targets it resets.
            if (!open) _echoNoticeShown = _echoNoticeShown && _micTargets.Count > 0;
            SetStatus(_lastStatus.Status, _lastStatus.Message);
            _tray.SetMicBadge(open);
            UpdateTrayActivity();
            if (open) _tray.Notify("Rallazo", "Mikrofonunuz açık.", System.Windows.Forms.ToolTipIcon.Info);
            else if (reason == "locked") _tray.Notify("Rallazo", "Ekran kilitlendi, mikrofonunuz kapatıldı.", System.Windows.Forms.ToolTipIcon.Warning);
            else if (reason == "lost") _tray.Notify("Rallazo", "Mikrofon bağlantısı koptu, mikrofonunuz kapatıldı.", System.Windows.Forms.ToolTipIcon.Warning);
            else if (reason == "no-eligible") _tray.Notify("Rallazo", "Mikrofonunuz kapatıldı: mikrofon alabilecek oturum kalmadı.", System.Windows.Forms.ToolTipIcon.Warning);
            RefreshVoiceUi();
        });
        _hostMic.RemoteMicActiveChanged += _ => Dispatcher.BeginInvoke(() =>
        {
            UpdateTrayActivity();
            RefreshVoiceUi();
        });
        _hostMic.RemoteMicStarted += t => Dispatcher.BeginInvoke(() =>
        {
            // The "remote side speaks" hint fires only while this machine's microphone is closed,
            // and once per target, because Add returns false after the first time.
            if (!_hostMic.IsOpen && _speakNotified.Add(t))
                _tray.Notify("Rallazo", "Uzak taraf konuşuyor. Cevap vermek için mikrofonunuzu açın.", System.Windows.Forms.ToolTipIcon.Info);
        });
        _hostMic.RecipientJoined += t => Dispatcher.BeginInvoke(() =>
        {
            // Names the new recipient in masked form and also shows the text for six seconds on
            // the voice card.
            var msg = "Mikrofonunuz artık " + DeviceIdMask.Format(t.PeerId) + "'a da gidiyor.";
            _tray.Notify("Rallazo", msg, System.Windows.Forms.ToolTipIcon.Info);
            SetVoiceNote(msg);
            UpdateTrayActivity();
            RefreshVoiceUi();
        });
    }

    private void RegisterMicTarget(HostSession host)
    {
        // The controller gets the target immediately, on whatever thread this runs, while the UI
        // list is updated later through the dispatcher.
        var target = new HostSessionMicTarget(host);
        _hostMic.Add(target);
        Dispatcher.BeginInvoke(() =>
        {
            _micTargets.Add(target);
            EnsureVoiceTimer();
            RefreshVoiceUi();
        });
        // On stop the target leaves the controller at once. The UI cleanup is skipped during
        // dispatcher shutdown, when BeginInvoke would never run.
        host.Stopped += () =>
        {
            _hostMic.Remove(target);
            if (Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(() =>
            {
                _micTargets.Remove(target);
                _speakNotified.Remove(target);
                EnsureVoiceTimer();
                RefreshVoiceUi();
            });
        };
    }

    private void EnsureVoiceTimer()
    {
        // The voice timer runs only while mic targets exist. When the last target goes, the echo
        // notice and sticky failure reset, so a later session starts clean.
        if (_micTargets.Count > 0)
        {
            if (!_voiceTimer.IsEnabled) _voiceTimer.Start();
        }
        else
        {
            _voiceTimer.Stop();
            _echoNoticeShown = false;
            _micLastFailure = null;
        }
    }

    private void UpdateTrayActivity()
    {
        // Joined with " · "; no activity gives null, which clears the tray text. An open
        // microphone lists its recipients, and the remote-speaking note appears only while it is
        // closed.
        var parts = new List<string>();
        if (_audio.ActiveCount > 0) parts.Add("Ses aktarılıyor");
        if (_privacyOnUi) parts.Add("Gizlilik modu açık");
        if (_hostMic.IsOpen) parts.Add(DeviceIdMask.RecipientSummary(_hostMic.RecipientIds));
        else if (_hostMic.AnyRemoteMicActive) parts.Add("Uzak taraf konuşuyor");
        _tray.SetActivity(parts.Count == 0 ? null : string.Join(" · ", parts));
    }

    private void HostMic_Click(object sender, RoutedEventArgs e)
    {
        // Passes whether the click came from input injected by this application, so CanAttemptOpen
        // can refuse; an "injected-input" refusal shows the remote-mouse note.
        ToggleHostMic(RemoteDesktop.Windows.Input.InjectedInputCheck.LastMessageWasInjectedByRallazo());
    }

    private void RemoteMute_Click(object sender, RoutedEventArgs e) => ToggleRemoteMute();

    private void ToggleRemoteMute()
    {
        // Flips the mute of remote microphone playback and redraws at once, without waiting for
        // the voice timer.
        _hostMic.SetRemoteMuted(!_hostMic.RemoteMuted);
        RefreshVoiceUi();
    }

    private void VoiceSettings_Click(object sender, RoutedEventArgs e) => OpenMicrophoneSettings();

    public static void OpenMicrophoneSettings()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true }); }
        catch (Exception) { }
    }

    private async void ToggleHostMic(bool injectedInput)
    {
        // With the microphone open, a click always closes it with reason "manual", whatever the
        // other conditions are.
        if (_hostMic.IsOpen)
        {
            _hostMic.Close("manual");
            return;
        }
        if (_micOpening) return;
        // Pre-checks such as lock state or remote input fail fast with a reason and never reach
        // OpenAsync.
        if (!_hostMic.CanAttemptOpen(injectedInput, out var reason))
        {
            OnMicOpenFailed(reason);
            RefreshVoiceUi();
            return;
        }
        _micOpening = true;
        try
        {
            // The `_micOpening` flag is cleared in finally, so an exception from OpenAsync does
            // not leave the button stuck.
            var (opened, failReason) = await _hostMic.OpenAsync();
            if (opened) _micLastFailure = null;
            else OnMicOpenFailed(failReason);
        }
        finally { _micOpening = false; }
        RefreshVoiceUi();
    }

    private void OnMicOpenFailed(string? reason)
    {
        // Remote-input and generic failures show a six-second note; "denied" and "no-device"
        // become sticky card text; any other reason, including null, changes nothing.
        switch (reason)
        {
            case "remote-input":
            case "injected-input":
                SetVoiceNote("Uzaktan biri fareyi kullanıyor. Kendi farenizle tekrar deneyin.");
                break;
            case "denied":
                _micLastFailure = "denied";
                break;
            case "no-device":
                _micLastFailure = "no-device";
                break;
            case "failed":
                SetVoiceNote("Mikrofon açılamadı.");
                break;
        }
    }

    private void SetVoiceNote(string text)
    {
        _voiceNote = text;
        // The note lasts six seconds from now.
        _voiceNoteUntil = DateTime.UtcNow.AddSeconds(6);
    }

    private void RefreshVoiceUi()
    {
        var open = _hostMic.IsOpen;
        var anyRemote = _hostMic.AnyRemoteMicActive;
        var muted = _hostMic.RemoteMuted;
        // Lock state counts only while mic targets exist; otherwise the card is hidden anyway.
        var locked = _sessionLocked && _micTargets.Count > 0;
        // A target qualifies if it can receive host audio or is persistent; with none, and with
        // the microphone closed and the screen unlocked, the card stays hidden.
        var eligible = _micTargets.Any(t => t.CanReceiveHostMic || t.IsPersistent);
        var visible = _micSupported && _micTargets.Count > 0 && (eligible || open || locked);
        var onlyUnattended = _hostMic.OnlyUnattended;
        var remoteInput = RemoteDesktop.Windows.Input.InjectedInputCheck.RemoteInputWithin(RemoteDesktop.Windows.Input.InjectedInputCheck.DefaultWindow);

        string text;
        var micIcon = false;
        var showDot = false;
        var canOpen = true;
        string? disabledReason = null;
        // Text priority runs from top to bottom: locked, unattended-only, open, permission denied,
        // no device, remote speaking, muted, and finally "remote microphone off". Only the first
        // two disable opening.
        if (locked && !open)
        {
            text = "Kilitli ekranda mikrofon kapalı";
            canOpen = false;
            disabledReason = "kilitli";
        }
        else if (onlyUnattended && !open)
        {
            text = "Denetimsiz erişimde mikrofon açılamaz";
            canOpen = false;
            disabledReason = "denetimsiz";
        }
        else if (open)
        {
            text = DeviceIdMask.RecipientSummary(_hostMic.RecipientIds);
            micIcon = true;
            showDot = true;
        }
        else if (_micLastFailure == "denied") text = "Mikrofon kullanılamıyor: izin kapalı";
        else if (_micLastFailure == "no-device") text = "Mikrofon bulunamadı";
        else if (anyRemote)
        {
            text = muted ? "Uzak taraf konuşuyor (sesi kısık)" : "Uzak taraf konuşuyor";
            micIcon = true;
        }
        else if (muted) text = "Uzak taraf sesi kısık";
        else text = "Uzak taraf mikrofonu kapalı";

        // Recent remote input disables opening only when nothing above already did, so the lock or
        // unattended reason keeps its tooltip.
        if (!open && canOpen && remoteInput)
        {
            canOpen = false;
            disabledReason = "uzak girdi sürüyor";
        }

        string? note = null;
        // An unexpired note wins. Otherwise the first refresh that finds the microphone open
        // without echo cancellation stores the echo notice as the note for MicEchoNotice.Seconds.
        if (_voiceNote != null && DateTime.UtcNow < _voiceNoteUntil) note = _voiceNote;
        else if (open && _hostMic.Echo == RemoteDesktop.Core.Capture.EchoCancellationState.Unavailable && !_echoNoticeShown)
        {
            note = MicEchoNotice.Text;
            _echoNoticeShown = true;
            _voiceNote = note;
            _voiceNoteUntil = DateTime.UtcNow.AddSeconds(MicEchoNotice.Seconds);
        }
        else if (open && _hostMic.Echo == RemoteDesktop.Core.Capture.EchoCancellationState.Unavailable
                 && _voiceNote != null && DateTime.UtcNow < _voiceNoteUntil) note = _voiceNote;

        VoiceCard.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        VoiceCardText.Text = text;
        VoiceIcon.Data = (System.Windows.Media.Geometry)FindResource(micIcon ? "GeoMic" : "GeoMicOff");
        // The icon dims to half opacity when the microphone is closed and cannot be opened.
        VoiceIcon.Opacity = canOpen || open ? 1.0 : 0.5;
        VoiceDot.Visibility = showDot ? Visibility.Visible : Visibility.Collapsed;
        VoiceCardNote.Text = note ?? "";
        VoiceCardNote.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;

        HostMicButton.Content = open ? "Mikrofonumu kapat" : "Mikrofonumu aç";
        HostMicButton.Opacity = open || canOpen ? 1.0 : 0.5;

        // No tooltip while the microphone is open; otherwise the disabled reason maps to an
        // explanation, and no reason maps to empty.
        var tip = open ? "" : disabledReason switch
        {
            "uzak girdi sürüyor" => "Uzaktan biri fareyi kullanıyor. Kendi farenizle tekrar deneyin.",
            "kilitli" => "Kilitli ekranda mikrofon açılamaz.",
            "denetimsiz" => "Denetimsiz erişimde mikrofon açılamaz.",
            _ => ""
        };
        HostMicButton.ToolTip = string.IsNullOrEmpty(tip) ? null : tip;
        // Screen readers get the same text as the tooltip, through the automation help text.
        AutomationProperties.SetHelpText(HostMicButton, tip);

        RemoteMuteButton.Content = muted ? "Sesini aç" : "Sesini kıs";
        // The mute button shows while someone is speaking or while muted, so mute can always be
        // undone.
        RemoteMuteButton.Visibility = anyRemote || muted ? Visibility.Visible : Visibility.Collapsed;
        VoiceSettingsButton.Visibility = !open && _micLastFailure == "denied"
            ? Visibility.Visible : Visibility.Collapsed;

        // The tray microphone menu mirrors the same visibility, open state, enablement, reason and
        // mute.
        _tray.SetMicMenu(visible, open, canOpen, disabledReason, muted);
    }

    private static string FormatId(string id) =>
        id.Length == 9 ? $"{id[..3]} {id.Substring(3, 3)} {id[6..]}" : id;

    private void OnFileReceived(string path)
    {
        // Invoke blocks the calling transfer thread until the dialog closes; explorer's /select
        // argument opens the folder with the file highlighted.
        Dispatcher.Invoke(() =>
        {
            if (!AppDialog.Confirm(this, "Dosya alındı", "“" + Path.GetFileName(path) + "” indirildi.\n\nKlasörü açmak ister misiniz?",
                "Klasörü aç", destructive: false, cancelText: "Vazgeç")) return;
            try
            {
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + path + "\"", UseShellExecute = true });
            }
            catch (Exception ex) { AppDialog.Warn(this, "Klasör açılamadı", ex.Message); }
        });
    }

    private void OnLocalClipboardChanged(string text)
    {
        // Local text goes to every outgoing session and then to every host session. Each send has
        // its own try, so one dead session does not stop the rest.
        foreach (var managed in _sessions?.Sessions ?? [])
        {
            try { managed.Session.SendClipboardText(text); } catch { /* the host may be gone */ }
        }

        HostSession[] hosts;
        // A snapshot under the lock avoids holding it while sending.
        lock (_hostSessions) hosts = _hostSessions.ToArray();
        foreach (var host in hosts)
        {
            try { host.SendClipboardText(text); } catch { }
        }
    }

    private void OnLocalFilesCopied(IReadOnlyList<string> paths)
    {
        foreach (var managed in _sessions?.Sessions ?? [])
        {
            // Offers the copied paths to each session's clipboard file channel; per-session
            // failures are ignored.
            try { managed.Session.ClipboardFiles.Offer(paths); } catch { }
        }

        HostSession[] hosts;
        lock (_hostSessions)
            hosts = _hostSessions.ToArray();

        foreach (var host in hosts)
        {
            try { host.ClipboardFiles.Offer(paths); } catch { }
        }
    }

    /// <summary>
    /// A virtual clipboard is disposed when its session stops (<paramref name="onStopped"/> hooks the
    /// release to that event); those still open go when the window closes.
    /// </summary>
    private void AttachVirtualClipboard(ClipboardFileChannel channel, Action<Action> onStopped)
    {
        // Actions from the virtual clipboard run synchronously on the UI thread.
        var virtualClipboard = new VirtualFileClipboard(channel, action => Dispatcher.Invoke(action));
        virtualClipboard.FilesPublished += count => Dispatcher.Invoke(() => SetStatus(ConnectionStatus.Online,
            count == 1 ? "Karşı taraftan 1 dosya kopyalandı — Ctrl+V ile yapıştırabilirsiniz" : $"Karşı taraftan {count} dosya kopyalandı — Ctrl+V ile yapıştırabilirsiniz"));
        _virtualClipboards.Add(virtualClipboard);
        // The release runs on the UI thread. Because Remove returns false once the closing path
        // has already disposed and cleared the list, each clipboard is disposed at most once.
        onStopped(() => Dispatcher.BeginInvoke(() => { if (_virtualClipboards.Remove(virtualClipboard)) virtualClipboard.Dispose(); }));
    }

    private async void OnIncomingSession(string sessionId, string fromDeviceId)
    {
        try
        {
            // Snapshots of the signaling client and auth gate taken at arrival; the method returns
            // quietly until InitializeAsync has set both.
            var signaling = _signaling;
            var gate = _authGate;
            if (signaling == null || gate == null) return;

            // While the screen is locked the session is refused here. A busy reply is sent only
            // when the allow list admits this device and the busy gate lets it through; otherwise
            // the peer gets no reply.
            if (ReconnectPolicy.ShouldRefuseIncoming(_sessionLocked, _sessionLocked && LockScreenElevation.IsRunning()))
            {
                if (_handoffAllow.TryAdmitBusy(fromDeviceId, DateTime.UtcNow, _busyGate.TryEnter))
                    _ = SendBusyAsync(signaling, sessionId);
                _ = Dispatcher.InvokeAsync(() => SetStatus(ConnectionStatus.Online, "Gelen bağlantı ertelendi — ekran kilitli, kilit ekranı servisi karşılayacak"));
                return;
            }

            HostSession[] oldSessions;
            lock (_hostSessions)
                oldSessions = _hostSessions.Where(h => h.PeerDeviceId == fromDeviceId).ToArray();
            // Earlier host sessions from the same device are stopped first, so a reconnecting peer
            // replaces its old session; stop errors are ignored.
            foreach (var oldSession in oldSessions)
            {
                try { oldSession.Stop(); } catch { /* disposing is best-effort */ }
            }

            var maxSessions = _settings.MaxConcurrentSessions;
            lock (_hostSessions)
            {
                // The admission check runs under the lock against the limit captured once in
                // `maxSessions`.
                if (!HostSessionAdmission.CanAdmit(_hostSessions, maxSessions, maxSessions))
                {
                    _ = Dispatcher.InvokeAsync(() => SetStatus(ConnectionStatus.Online,
                        $"Gelen bağlantı reddedildi — eşzamanlı oturum sınırı ({maxSessions})"));
                    return;
                }
            }

            var channel = new SignalingSessionChannel(signaling, sessionId);
            // The incoming peer mirrors the outgoing one but with initiator false. The UDP
            // secondary is keyed by the current session password and is left out when a proxy is
            // active.
            var peer = new DualTransportPeer(sessionId,
                    new ServerRelayPeer(sessionId, initiator: false,
                        new SignalingRelayChannel(signaling, sessionId)),
                    delayMs: 500,
                    secondary: _viaProxy ? null : new ReliableUdpPeer(_sessionPassword, initiator: false, _stunTargets,
                        onDiag: WriteUdpDiag, sessionId: sessionId, udpRelay: _udpRelay));
            DxgiDuplicationCapturer? dxgi = null;
            string? dxgiFail = null;
            // Up to four DXGI attempts: one immediately, then after waits of 300, 600 and 900 ms,
            // which blocks the calling thread for up to 1.8 seconds in total.
            foreach (var wait in new[] { 0, 300, 600, 900 })
            {
                if (wait > 0) System.Threading.Thread.Sleep(wait);
                dxgi = DxgiDuplicationCapturer.TryCreate(out dxgiFail);
                if (dxgi != null) break;
            }
            // Without DXGI, CreateFallbackCapturer tries WGC and then GDI; the choice is written
            // to the capture log.
            IScreenCapturer? capturer = dxgi ?? CreateFallbackCapturer(dxgiFail);
            LogCapture(dxgi != null
                ? "yakalayici=DXGI (GPU, hizli)"
                : "DXGI YOK (" + dxgiFail + ") -> yakalayici=" + capturer.GetType().Name);
            // Files land in the downloads folder only when not elevated. The host-side cursor
            // source exists only in HostHide cursor mode, audio playback is allowed only while the
            // screen is unlocked, and the microphone player only when microphones are supported.
            var host = new HostSession(peer, channel, capturer,
                new SendInputInjector(),
                gate,
                approveConnection: () => RequestApprovalAsync(fromDeviceId),
                downloadDirectory: _elevated ? null : DownloadDirectory,
                encoderFactory: new BestVideoEncoderFactory(4_000_000, 30),
                cursorShapeSource: CursorSync.Mode == CursorSyncMode.HostHide ? new WindowsCursorSource(true) : null,
                keepAwake: () => DisplayKeepAwake.Shared.Acquire(),
                audioSource: new WasapiOpusAudioSource(),
                canPlayAudio: () => !_sessionLocked,
                ownDeviceId: _identity?.Id,
                micPlayerFactory: _micSupported ? new WasapiAudioPlayerFactory(_echoBus) : null,
                privacyHub: _privacyHub,
                hostKeyStore: _hostKeyStore);
            host.AudioStreamingChanged += streaming => Dispatcher.BeginInvoke(() =>
                OnHostAudio(host, streaming));
            // A stopped host is reported as not streaming, so the audio counter drops it, unless
            // the dispatcher is already shutting down.
            host.Stopped += () =>
            {
                if (!Dispatcher.HasShutdownStarted)
                    Dispatcher.BeginInvoke(() => OnHostAudio(host, false));
            };
            host.MaxQueuedBytes = _maxQueuedBytes;
            // Each stats report is logged with the transport active at that moment.
            host.StatsReported += s => WriteHostStatsLog(s, peer.ActiveTransport);
            peer.Connected += () => Dispatcher.Invoke(() =>
                SetStatus(ConnectionStatus.Online, $"Bağlandı — {peer.ActiveTransport}"));
            host.SessionExpired += () => Dispatcher.Invoke(() =>
                SetStatus(ConnectionStatus.Online, "Oturum süresi doldu — bağlantı sonlandırıldı"));
            host.FilesReady += files =>
            {
                files.FileReceived += OnFileReceived;
                files.Failed += reason => Dispatcher.Invoke(() =>
                    SetStatus(ConnectionStatus.Online, "Dosya aktarımı başarısız: " + reason));
            };
            host.ClipboardTextReceived += _clipboard.SetText;
            // The virtual clipboard is released by subscribing the release action to this host's
            // Stopped event.
            AttachVirtualClipboard(host.ClipboardFiles, release => host.Stopped += release);
            // Chat arrives on a session thread. The host is re-checked under the lock on the UI
            // thread, so a message that races with Stop does not reopen a chat window.
            host.ChatTextReceived += text =>
            {
                if (Dispatcher.HasShutdownStarted) return;
                Dispatcher.Invoke(() =>
                {
                    bool alive;
                    lock (_hostSessions) { alive = _hostSessions.Contains(host); }
                    if (!alive) return;
                    var win = EnsureChatWindow(host);
                    win.Notify();
                });
            };
            host.LocalVersion = RemoteDesktop.App.Services.AppVersion.Current;
            // A remote build that differs from this one only changes the status text; the session
            // continues.
            host.RemoteVersionReceived += remote => Dispatcher.Invoke(() =>
            {
                if (remote != RemoteDesktop.App.Services.AppVersion.Current)
                    SetStatus(ConnectionStatus.Online, "Bağlandı — DİKKAT: karşı taraf farklı sürüm (" + remote + ")");
            });
            // Stop removes the session from the list first and then closes its chat window, unless
            // the dispatcher is shutting down.
            host.Stopped += () =>
            {
                lock (_hostSessions) _hostSessions.Remove(host);
                if (Dispatcher.HasShutdownStarted) return;
                Dispatcher.Invoke(() => CloseChatWindow(host));
            };
            RegisterMicTarget(host);
            host.PeerDeviceId = fromDeviceId;
            // The limit is checked again when authentication completes. A session found over it is
            // removed from the list before Stop, and the user sees the rejection reason.
            host.Authenticated += () =>
            {
                bool stale;
                lock (_hostSessions)
                {
                    stale = HostSessionAdmission.AuthenticatedOverLimit(_hostSessions, maxSessions);
                    if (stale) _hostSessions.Remove(host);
                }
                if (!stale) return;
                _ = Dispatcher.InvokeAsync(() => SetStatus(ConnectionStatus.Online,
                    $"Gelen bağlantı reddedildi — eşzamanlı oturum sınırı ({maxSessions})"));
                host.Stop();
            };
            host.RestartHandler = _restartHandler;
            // Added to the list before StartAsync, so lock handoff, clipboard forwarding and the
            // input-block timer already include it during start.
            lock (_hostSessions) _hostSessions.Add(host);
            _ = Dispatcher.InvokeAsync(EnsureInputBlockTimer);
            await host.StartAsync();
        }
        catch (System.Exception ex)
        {
            var reason = ex.Message;
            await Dispatcher.InvokeAsync(() =>
                SetStatus(ConnectionStatus.Offline, "Gelen bağlantı kurulamadı — " + reason));
        }
    }

    private static System.Nullable<(string Host, int Port)> DeriveUdpRelay(string? baseUrl, int udpPort)
    {
        if (string.IsNullOrWhiteSpace(baseUrl) || udpPort <= 0 || udpPort > 65535)
            return null;
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return null;
        return (uri.Host, udpPort);
    }

    private static IScreenCapturer CreateFallbackCapturer(string? dxgiFailure)
    {
        // WGC is tried first; if its constructor throws, the failure is logged and the GDI BitBlt
        // capturer is used.
        try { return new WgcScreenCapturer(); }
        catch (Exception ex)
        {
            LogCapture($"WGC de kurulamadi ({ex.GetType().Name}: {ex.Message}) -> GDI BitBlt (CPU, yavas)");
            return new GdiScreenCapturer();
        }
    }

    private Task<bool> RequestApprovalAsync(string fromDeviceId)
    {
        // The modal approval dialog runs on the UI thread with a countdown argument of 30 and a
        // flag saying whether the microphone is open. The task returns the dialog's answer once it
        // closes.
        return Dispatcher.InvokeAsync(() =>
        {
            var dialog = new ApprovalDialog(FormatId(fromDeviceId), 30, _hostMic.IsOpen) { Owner = this };
            dialog.ShowDialog();
            return dialog.Approved;
        }).Task;
    }

    private string RemotePassword
    {
        // Reads whichever control is visible; the setter writes both, so toggling visibility never
        // loses what was typed.
        get => _passwordVisible ? RemotePasswordText.Text : RemotePasswordBox.Password;
        set
        {
            RemotePasswordText.Text = value;
            RemotePasswordBox.Password = value;
        }
    }

    private void FocusPasswordField()
    {
        if (_passwordVisible)
        {
            RemotePasswordText.Focus();
            RemotePasswordText.CaretIndex = RemotePasswordText.Text.Length;
        }
        else
            RemotePasswordBox.Focus();
    }

    private void RevealPasswordForCorrection()
    {
        // Reveals the password, which also focuses the field, or only focuses it if it is already
        // visible; used after a bad-password failure.
        if (!_passwordVisible)
            RevealPassword_Click(this, new RoutedEventArgs());
        else
            FocusPasswordField();
    }

    private void RevealPassword_Click(object sender, RoutedEventArgs e)
    {
        // The text is read before the flag flips and written back after, so the newly shown
        // control holds the same password.
        var typed = RemotePassword;
        _passwordVisible = !_passwordVisible;
        RemotePassword = typed;
        RemotePasswordText.Visibility = _passwordVisible ? Visibility.Visible : Visibility.Collapsed;
        RemotePasswordBox.Visibility = _passwordVisible ? Visibility.Collapsed : Visibility.Visible;
        RevealPasswordButton.Content = _passwordVisible ? "\uED1A" : "\uE7B3";
        RevealPasswordButton.ToolTip = _passwordVisible ? "Şifreyi gizle" : "Şifreyi göster";
        if (_passwordVisible)
        {
            RemotePasswordText.Focus();
            RemotePasswordText.CaretIndex = RemotePasswordText.Text.Length;
        }
        else
            RemotePasswordBox.Focus();
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Keeps only the digits, so "123 456-789" becomes "123456789"; anything other than nine
        // digits is rejected before connecting.
        var id = new string(RemoteIdBox.Text.Where(char.IsDigit).ToArray());
        var password = RemotePassword;
        if (id.Length != 9)
        {
            AppDialog.Warn(this, "Bağlanılamadı", "Kimlik 9 haneli olmalı.");
            RemoteIdBox.Focus();
            return;
        }
        if (_sessions == null)
        {
            AppDialog.Warn(this, "Bağlanılamadı", "Sunucuya bağlı değilsiniz. Bağlantı kurulduğunda tekrar deneyin.");
            return;
        }

        await ConnectToAsync(id, password, silent: false, userInitiated: true);
    }

    private async Task<ManagedSession?> ConnectToAsync(string targetId, string password, bool silent = false, bool userInitiated = false)
    {
        // The Connect button is disabled for the whole attempt and re-enabled in finally,
        // including after failure.
        ConnectButton.IsEnabled = false;
        try
        {
            // Connecting to this same machine is allowed only for a user-initiated connect whose
            // target matches the legacy host id passed at start-up.
            var allowLoopback = userInitiated && LegacyHostArgs.Matches(App.LegacyHostId, targetId);
            var managed = await _sessions!.ConnectAsync(targetId, password, allowLoopback);
            // Silent attempts get a hidden tab, which RevealSessionTab shows only if the reconnect
            // succeeds.
            var view = AddSessionTab(managed, silent);
            managed.Session.ClipboardTextReceived += _clipboard.SetText;
            AttachVirtualClipboard(managed.Session.ClipboardFiles, release => managed.Session.Stopped += release);
            if (managed.Session.Files is { } files)
            {
                files.FileReceived += OnFileReceived;
                files.IncomingProgress += p => view.ShowTransfer("Alınıyor: " + p.FileName, p.Ratio);
                files.Failed += reason => Dispatcher.Invoke(() => AppDialog.Warn(this, "Dosya aktarımı", reason));
            }

            managed.Session.LocalVersion = RemoteDesktop.App.Services.AppVersion.Current;
            managed.Session.RemoteVersionReceived += remote => Dispatcher.Invoke(() =>
                view.SetRemoteVersion(remote, RemoteDesktop.App.Services.AppVersion.Current));
            managed.Session.Authenticated += () => view.SetOverlay("Bağlandı — " + managed.Session.ActiveTransport, spinner: true);
            managed.Session.Diag += tag => WriteClientDiag("[" + targetId + "] " + tag);
            // Invoke with an async lambda returns once the lambda reaches its first await. The
            // reconnect then continues on the UI thread, using the same password and non-silent
            // defaults.
            managed.Session.SessionExpired += () => Dispatcher.Invoke<System.Threading.Tasks.Task>(async () =>
            {
                view.SetOverlay("Oturum süresi doldu.", spinner: false);
                if (AppDialog.Confirm(this, "Oturum süresi doldu", FormatId(targetId) + " ile bir saatlik oturum sona erdi.\n\nYeniden bağlanmak ister misiniz?",
                    "Yeniden bağlan", destructive: false, cancelText: "Vazgeç"))
                    await ConnectToAsync(targetId, password);
            });
            managed.Session.HostKeyMismatchDetected += mismatch => Dispatcher.BeginInvoke(() =>
                HostKeyMismatchDialog.Show(this, mismatch, _knownHosts, FormatId(targetId)));
            managed.Session.AuthenticationFailed += result =>
            {
                Dispatcher.Invoke(() =>
                {
                    view.SetOverlay(DescribeFailure(result), spinner: false);
                    // Host-key failures are shown only in the overlay, because
                    // HostKeyMismatchDialog handles them; other failures also get a warning
                    // dialog.
                    if (result is not (AuthResult.HostKeyChanged or AuthResult.HostKeyMissing))
                        AppDialog.Warn(this, "Bağlanılamadı", DescribeFailure(result));
                    if (result == AuthResult.BadPassword)
                        RevealPasswordForCorrection();
                });
            };
            // Stored before the loss and handoff handlers are wired, so OnAutoReconnect can always
            // find the target and password for this session.
            _reconnectInfo[managed.SessionId] = (targetId, password);
            // Losing the peer reconnects with no handoff reason, which first lets RestartWaitAsync
            // take over when a restart is being watched.
            managed.Session.PeerLost += () => Dispatcher.Invoke(
                () => OnAutoReconnect(managed.SessionId));
            managed.Session.HandoffRequested += reason => Dispatcher.Invoke(
                () => OnAutoReconnect(managed.SessionId, reason));
            // Restart-state and secure-attention messages feed the per-device restart watch.
            managed.Session.RestartStateReceived += (st, _, _) => Dispatcher.Invoke(
                () => OnRestartState(targetId, st));
            managed.Session.SecureAttentionAvailable += () =>
                Dispatcher.Invoke(() => RenewRestartWatch(targetId));
            // The busy overlay applies only to visible attempts; silent reconnects detect a busy
            // host by polling HostWasBusy in HostRespondedAsync.
            if (!silent)
                managed.Session.HostBusy += () => Dispatcher.Invoke(() =>
                    view.SetOverlay("Karşı bilgisayar şu an bağlantıyı karşılayamıyor. Birkaç saniye sonra yeniden deneyin.", false));
            RememberInAddressBook(targetId);
            return managed;
        }
        catch (System.Exception ex)
        {
            // Silent callers are the reconnect loops, which catch the exception and count it
            // through FailTurn; visible attempts get a dialog and a null result.
            if (silent) throw;
            AppDialog.Warn(this, "Bağlanılamadı", ex.Message);
            return null;
        }
        finally
        {
            ConnectButton.IsEnabled = true;
        }
    }

    private static bool OtherInstanceOfThisUserRunning()
    {
        try
        {
            // Matches processes by this executable's file name and counts only those in the same
            // Windows session with a different id. Each Process is disposed, and any error gives
            // false.
            var name = Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "Rallazo";
            var selfId = Environment.ProcessId;
            var selfSession = Process.GetCurrentProcess().SessionId;
            foreach (var p in Process.GetProcessesByName(name))
            {
                using (p)
                {
                    if (p.Id != selfId && p.SessionId == selfSession) return true;
                }
            }
        }
        catch (Exception) { }
        return false;
    }

    private void SetupRemoteRestart()
    {
        // Records that Windows is ending the session; closing the window uses this flag to decide
        // whether to disarm the RunOnce entry.
        System.Windows.Application.Current.SessionEnding += (_, _) => _sessionEnding = true;
        var restarter = new SystemRestart();
        _restartHandler = new RestartHandler(
            BuildRestartGate,
            privacyOn: () => _privacyHub.Ownership.Owner != null,
            restarter: restarter,
            ui: new GuiCountdownUi(Dispatcher),
            log: line => WriteClientDiag("restart: " + line));
        // RunOnce is re-evaluated later on the dispatcher, after SetupRemoteRestart returns.
        Dispatcher.InvokeAsync(() => RefreshRunOnce(_settings));
    }

    private RestartGateInput BuildRestartGate(HostSession s)
    {
        var enabled = _settings.AllowRemoteRestart;
        var elevationRunning = false;
        var machinePrimed = false;
        var serviceUpToDate = false;
        // The costly service and credential checks run only when remote restart is enabled, the
        // session is V2 and accepted with the persistent credential, and the build is not
        // packaged; otherwise those inputs stay false.
        if (enabled && s.IsV2 && s.AcceptedCredential == AuthCredential.Persistent && !PackagedApp.IsPackaged)
        {
            elevationRunning = LockScreenElevation.IsRunning();
            var (primed, upToDate) = RestartMachineReady();
            machinePrimed = primed;
            serviceUpToDate = upToDate;
        }
        return new RestartGateInput(
            V2: s.IsV2,
            Authenticated: s.IsAuthenticated,
            Stopping: s.IsStopping,
            Credential: s.AcceptedCredential,
            IsOwnLocalConnection: true,
            RemoteRestartEnabled: enabled,
            ElevationRunning: elevationRunning,
            MachinePrimed: machinePrimed,
            ServiceUpToDate: serviceUpToDate,
            HasShutdownPrivilege: enabled && new SystemRestart().HasPrivilege(),
            PackagedApp: PackagedApp.IsPackaged,
            LockScreenCredentialPresent: false);
    }

    private (bool Primed, bool UpToDate) RestartMachineReady()
    {
        try
        {
            // Without an identity, or on any exception, the result is (false, false).
            if (_identity == null) return (false, false);
            var (fp, machineValid) = MachineCredentialFingerprint.ReadForCheck(
                Path.Combine(LockScreenPaths.DataFolder, "machine-credentials.fingerprint.json"),
                MachineCredentialStore.DefaultPath());
            var status = MachineCredentialSeed.CheckFingerprint(
                fp, _identity, _settings, (byte[]?)null);
            // Primed requires a valid machine store, a stored fingerprint that allows remote
            // restart, and a fingerprint check result of Valid.
            var primed = machineValid && fp != null && fp.AllowRemoteRestart && status == MachineCredentialStatus.Valid;
            var serviceUpToDate = false;
            if (LockScreenElevation.ReadServiceImagePath() is { } imagePath)
            {
                var serviceExe = ServiceInstallInspector.ParseImagePath(imagePath);
                var serviceVersion = LockScreenElevation.ReadProductVersion(serviceExe);
                // The service counts as up to date only when its image path parses, its version is
                // readable, and EvaluateExe returns Ok against the installed service path and this
                // process's own version.
                serviceUpToDate = serviceVersion != null && ServiceInstallInspector.EvaluateExe(
                    serviceExe,
                    LockScreenPaths.ServiceExe,
                    serviceExe != null && File.Exists(serviceExe),
                    serviceVersion,
                    LockScreenElevation.ReadProductVersion(Environment.ProcessPath)) == ServiceExeStatus.Ok;
            }
            return (primed, serviceUpToDate);
        }
        catch (Exception)
        {
            return (false, false);
        }
    }

    private void RefreshRunOnce(AppSettings settings)
    {
        const string runOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        try
        {
            // The RunOnce entry is armed only when remote restart is allowed, the build is
            // unpackaged, the lock-screen service is running, and the machine is both primed and
            // up to date; any other combination disarms it.
            var satisfied = settings.AllowRemoteRestart
                && !PackagedApp.IsPackaged
                && LockScreenElevation.IsRunning()
                && RestartMachineReady() is { Primed: true, UpToDate: true };
            if (satisfied && Environment.ProcessPath is { } exe)
                RunOnceEntry.Arm(exe, runOnceKey);
            else
                RunOnceEntry.Disarm(runOnceKey);
        }
        catch (Exception)
        {
        }
    }

    private void OnRestartState(string deviceId, RestartState state)
    {
        // Rebooting always starts a fresh watch; ProviderArmed renews an existing watch or starts
        // one; any other state removes and disarms the watch.
        switch (state)
        {
            case RestartState.Rebooting:
                _restartWatches[deviceId] = new RestartWatch(DateTime.UtcNow);
                break;
            case RestartState.ProviderArmed:
                if (_restartWatches.TryGetValue(deviceId, out var armed))
                    armed.Renew(DateTime.UtcNow);
                else
                    _restartWatches[deviceId] = new RestartWatch(DateTime.UtcNow);
                break;
            default:
                if (_restartWatches.Remove(deviceId, out var removed))
                    removed.Disarm();
                break;
        }
    }

    private void RenewRestartWatch(string deviceId)
    {
        // Secure-attention availability extends a watch only while it is still armed, so an
        // expired watch is not revived.
        if (_restartWatches.TryGetValue(deviceId, out var watch) && watch.IsArmed(DateTime.UtcNow))
            watch.Renew(DateTime.UtcNow);
    }

    private async Task<bool> IsDeviceOnlineAsync(string deviceId)
    {
        try
        {
            // Presence queries only work through the SignalR client; any other client type, or any
            // query failure, reports the device as offline.
            if (_signaling is not SignalRSignalingClient client) return false;
            var online = await client.QueryPresenceAsync(new[] { deviceId });
            return online.Contains(deviceId);
        }
        catch (System.Exception) { return false; }
    }

    private async Task<bool> RestartWaitAsync(string sessionId, string deviceId, string password)
    {
        // Returns false when there is no armed watch, so OnAutoReconnect goes on with a normal
        // reconnect; true means the restart path has handled the session.
        if (!_restartWatches.TryGetValue(deviceId, out var watch) || !watch.IsArmed(DateTime.UtcNow))
            return false;
        // Another loop already owns this device, so this caller treats the session as handled and
        // leaves it to that loop.
        if (!_reconnectingDevices.Add(deviceId))
            return true; // joining: treat as back; its waiter handles it
        try
        {
            ViewForSession(sessionId)?.SetOverlay("Yeniden başlatılıyor — açılınca otomatik bağlanılacak (en çok 5 dk).", true);
            var call = new ReconnectCall();
            // Runs until the session's reconnect info disappears, when the tab is closed or
            // replaced. The watch decides each round from online presence whether the restart
            // timed out, must keep waiting, or is ready for an attempt.
            while (_reconnectInfo.ContainsKey(sessionId))
            {
                switch (watch.Next(await IsDeviceOnlineAsync(deviceId), DateTime.UtcNow))
                {
                    case RestartWaitStep.TimedOut:
                        _restartWatches.Remove(deviceId);
                        ViewForSession(sessionId)?.SetOverlay(
                            "Karşı bilgisayar 5 dakikada geri gelmedi. Çevrimiçi olunca adres defterinden bağlanın.", spinner: false);
                        return true;
                    case RestartWaitStep.Wait:
                        await Task.Delay(RestartPolicy.PresencePollInterval);
                        continue;
                }
                // A device with no history starts with zero attempts and a window beginning now.
                var turn = _autoReconnectAttempts.TryGetValue(deviceId, out var prior)
                    ? prior : (0, DateTime.UtcNow);
                // A refused turn resets the call and keeps polling, unlike OnAutoReconnect, which
                // gives up at that point.
                if (call.BeginTurn(ref turn, DateTime.UtcNow) != ReconnectStep.Proceed)
                {
                    call = new ReconnectCall();
                    await Task.Delay(RestartPolicy.PresencePollInterval);
                    continue;
                }
                _autoReconnectAttempts[deviceId] = turn;
                try
                {
                    var next = await ConnectToAsync(deviceId, password, silent: true);
                    if (next != null)
                    {
                        var reply = await HostRespondedAsync(next, call.WaitLimit);
                        // Replaced means the host answered the new session. Its tab is revealed
                        // and the old one closed; if the old tab was closed meanwhile, the new
                        // session is discarded instead.
                        if (reply == HostReply.Replaced)
                        {
                            if (!_reconnectInfo.ContainsKey(sessionId))
                            {
                                CloseFrozenSession(next.SessionId);
                                return true;
                            }
                            RevealSessionTab(next.SessionId, sessionId);
                            CloseFrozenSession(sessionId);
                            return true;
                        }
                        // The unanswered attempt is always closed; AfterWaitTurn then supplies the
                        // next call state and, optionally, a longer pause than the normal poll
                        // interval.
                        CloseFrozenSession(next.SessionId);
                        var (step, delay) = RestartPolicy.AfterWaitTurn(call, reply);
                        call = step;
                        if (delay is { } pause)
                        {
                            await Task.Delay(pause);
                            continue;
                        }
                    }
                }
                catch (Exception)
                {
                    // A thrown attempt is counted through FailTurn; its returned delay is ignored
                    // here, and the normal poll interval follows.
                    _ = call.FailTurn();
                }
                await Task.Delay(RestartPolicy.PresencePollInterval);
            }
            return true;
        }
        finally
        {
            _reconnectingDevices.Remove(deviceId);
        }
    }

    private async void OnAutoReconnect(string sessionId, string? handoffReason = null)
    {
        // Does nothing unless the session still has reconnect info and the session manager still
        // holds it.
        if (!_reconnectInfo.TryGetValue(sessionId, out var entry)
            || _sessions?.Sessions.FirstOrDefault(s => s.SessionId == sessionId) is not { } ses)
            return;
        var (id, password) = entry;

        // Only a plain peer loss may divert into the restart wait; handoffs go straight to
        // reconnecting.
        if (handoffReason == null && await RestartWaitAsync(sessionId, id, password))
            return;

        // The overlay text follows the handoff reason. For a plain loss it depends on whether
        // secure attention was available, which shows "switching to desktop" instead of
        // "reconnecting".
        var status = handoffReason switch
        {
            "lock" => "Ekran kilitlendi — kilit ekranına geçiliyor…",
            "rdp-disconnect" => "Uzak masaüstü bağlantısı kapandı — oturum açma ekranına geçiliyor…",
            _ when handoffReason != null => "Karşı bilgisayar oturumu devrediyor — yeniden bağlanılıyor…",
            _ => ses.Session.IsSecureAttentionAvailable
                ? "Masaüstüne geçiliyor…" : "Bağlantı koptu — yeniden bağlanılıyor…"
        };

        // One reconnect loop per device; a second trigger leaves the first loop to finish.
        if (!_reconnectingDevices.Add(id))
            return;
        try
        {
            var call = new ReconnectCall();
            while (true)
            {
                var turn = _autoReconnectAttempts.TryGetValue(id, out var prior)
                    ? prior : (0, DateTime.UtcNow);
                // When the attempt budget says stop, the overlay asks for a manual reconnect and
                // the loop ends.
                if (call.BeginTurn(ref turn, DateTime.UtcNow) != ReconnectStep.Proceed)
                {
                    ViewForSession(sessionId)?.SetOverlay("Bağlantı koptu — elle yeniden bağlanın.", spinner: false);
                    return;
                }
                _autoReconnectAttempts[id] = turn;
                ViewForSession(sessionId)?.SetOverlay(status, spinner: true);
                TimeSpan pause;
                try
                {
                    var next = await ConnectToAsync(id, password, silent: true);
                    if (next == null) break;
                    var reply = await HostRespondedAsync(next, call.WaitLimit);
                    // Once the host answers, the hidden tab becomes visible and the loop breaks to
                    // close the frozen old session; if the old tab was closed meanwhile, the new
                    // session is dropped instead.
                    if (reply == HostReply.Replaced)
                    {
                        if (!_reconnectInfo.ContainsKey(sessionId))
                        {
                            CloseFrozenSession(next.SessionId);
                            return;
                        }
                        RevealSessionTab(next.SessionId, sessionId);
                        break;
                    }
                    CloseFrozenSession(next.SessionId);
                    // EndTurn turns Busy or NoAnswer into either a pause before the next turn or
                    // GiveUp, which stops with a note that the lock-screen service did not
                    // respond.
                    var (step, delay) = call.EndTurn(reply);
                    if (step == ReconnectStep.GiveUp)
                    {
                        ViewForSession(sessionId)?.SetOverlay(
                            "Kilit ekranı hizmeti yanıt vermedi — elle yeniden bağlanın.", spinner: false);
                        return;
                    }
                    pause = delay;
                }
                catch
                {
                    // Exceptions from the silent connect use FailTurn's delay before the next
                    // turn.
                    var (_, failDelay) = call.FailTurn();
                    pause = failDelay;
                }
                await Task.Delay(pause);
                // Stops if the user closed the tab during the pause.
                if (!_reconnectInfo.ContainsKey(sessionId)) return;
            }
            CloseFrozenSession(sessionId);
        }
        finally
        {
            _reconnectingDevices.Remove(id);
        }
    }

    private static async Task<HostReply> HostRespondedAsync(ManagedSession managed, TimeSpan limit)
    {
        // Polls every 200 ms until the host sends a challenge (Replaced) or reports busy (Busy),
        // or until ReconnectPolicy.HostIgnoredUs decides the wait is over (NoAnswer). With a
        // 2-second limit that is about ten polls. Only the delays count towards the wait.
        var waited = TimeSpan.Zero;
        var step = TimeSpan.FromMilliseconds(200);
        while (!managed.Session.ChallengeReceived)
        {
            if (managed.Session.HostWasBusy) return HostReply.Busy;
            if (ReconnectPolicy.HostIgnoredUs(false, managed.Session.IsStopped, waited, limit))
                return HostReply.NoAnswer;
            await Task.Delay(step);
            waited += step;
        }
        return HostReply.Replaced;
    }

    private RemoteView? ViewForSession(string sessionId) =>
        _tabsBySession.TryGetValue(sessionId, out var t) ? t.Content as RemoteView : null;

    private void RevealSessionTab(string sessionId, string replacing)
    {
        // Shows the fresh tab, and selects it only when the tab it replaces was the selected one,
        // so the user is not pulled away from another session.
        if (!_tabsBySession.TryGetValue(sessionId, out var freshTab))
            return;
        freshTab.Visibility = Visibility.Visible;
        if (_tabsBySession.TryGetValue(replacing, out var oldTab) && SessionTabs.SelectedItem == oldTab)
            SessionTabs.SelectedItem = freshTab;
    }

    private void CloseFrozenSession(string sessionId)
    {
        // Removes the tab and reconnect info (which stops any loop for this session), closes the
        // session and restores the layout if nothing remains. Unlike CloseTab, it keeps the
        // device's attempt history.
        if (_tabsBySession.TryGetValue(sessionId, out var tab))
        {
            SessionTabs.Items.Remove(tab);
            _tabsBySession.Remove(sessionId);
        }
        _reconnectInfo.Remove(sessionId);
        _sessions?.Close(sessionId);
        UpdateEmptyStates();
        RestoreLayoutIfNoSessions();
    }

    /// <summary>
    /// Maps each AuthResult to user-facing text; host-key results reuse the dialog's texts, and
    /// anything unlisted gets a generic message.
    /// </summary>
    private static string DescribeFailure(AuthResult result) => result switch
    {
        AuthResult.BadPassword => "Şifre kabul edilmedi. Başka bir şifre denemeden önce hedef kimliğini kontrol edin.",
        AuthResult.Rejected => "Karşı taraf bağlantıyı reddetti.",
        AuthResult.LockedOut => "Çok fazla hatalı deneme — bir süre bekleyin.",
        AuthResult.VersionTooOld => "Karşı bilgisayardaki Rallazo eski bir sürüm ve kimliğini kanıtlayamıyor. Güvenliğiniz için bağlanılmadı. Karşı bilgisayardaki Rallazo'yı güncelleyin. Güncel olduğundan eminseniz bağlantıya biri araya giriyor olabilir.",
        AuthResult.HostProofFailed => "Karşı bilgisayar şifreyi bildiğini kanıtlayamadı; bağlantıya biri araya girmiş olabilir. Güvenliğiniz için bağlanılmadı.",
        AuthResult.HostKeyChanged => HostKeyDialogLogic.ChangedText,
        AuthResult.HostKeyMissing => HostKeyDialogLogic.MissingText,
        AuthResult.IdentityStoreUnavailable => "Güvenlik kayıtları şu anda okunamıyor; bir süre sonra yeniden deneyin.",
        AuthResult.SameMachine => "Bu bilgisayarın kendisine bağlanılamaz.",
        _ => "Bağlantı kurulamadı."
    };

    private void SetSidebarVisible(bool visible)
    {
        _sidebarVisible = visible;
        // The sidebar column is 340 wide when shown and 0 when hidden; the session area loses its
        // margins at the same time.
        SidebarColumn.Width = visible ? new GridLength(340) : new GridLength(0);
        Sidebar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SessionArea.Margin = visible ? new Thickness(10, 20, 20, 20) : new Thickness(0);
    }

    private void ToggleSidebar() => SetSidebarVisible(!_sidebarVisible);

    private void ToggleFullScreen()
    {
        if (!_fullScreen)
        {
            // The previous state, style and resize mode are saved so that leaving full screen can
            // restore them exactly.
            _preFullScreenState = WindowState;
            _preFullScreenStyle = WindowStyle;
            _preFullScreenResize = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Setting Normal before Maximized makes the window maximize again under the borderless
            // style, even if it was already maximized.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            SetSidebarVisible(false);
            _fullScreen = true;
        }
        else
        {
            WindowStyle = _preFullScreenStyle;
            ResizeMode = _preFullScreenResize;
            // Leaving full screen does not bring the sidebar back; ToggleSidebar or closing the
            // last session does.
            WindowState = _preFullScreenState;
            _fullScreen = false;
        }
    }

    private RemoteView AddSessionTab(ManagedSession managed, bool hidden = false)
    {
        // Each view starts from the current diagnostics and quality settings, and its change
        // events write an updated settings record back and save it, logging save failures.
        var view = new RemoteView(managed.Session, managed.DeviceId, _settings.ShowSessionDiagnostics, _settings.Quality);
        view.QualityChanged += q =>
        {
            _settings = QualitySelection.Apply(_settings, q);
            try { _settingsStore.Save(_settings); }
            catch (Exception ex) { WriteClientDiag("settings-save-failed " + ex.GetType().Name); }
        };
        view.DiagnosticsToggled += on =>
        {
            _settings = _settings with { ShowSessionDiagnostics = on };
            try { _settingsStore.Save(_settings); } catch (Exception ex) { WriteClientDiag("settings-save-failed " + ex.GetType().Name); }
        };
        view.FullScreenToggleRequested += ToggleFullScreen;
        view.SidebarToggleRequested += ToggleSidebar;

        var closeBtn = new System.Windows.Controls.Button { Content = "\uE711", Style = (Style)FindResource("ButtonIcon"), MinWidth = 22, MinHeight = 22, FontSize = 10, Margin = new Thickness(10, 0, 0, 0), ToolTip = "Oturumu kapat" };
        AutomationProperties.SetName(closeBtn, "Oturumu kapat");
        System.Windows.Controls.DockPanel.SetDock(closeBtn, System.Windows.Controls.Dock.Right);
        var monitor = new System.Windows.Shapes.Path { Data = (System.Windows.Media.Geometry)FindResource("GeoMonitor"), Style = (Style)FindResource("IconPath"), Margin = new Thickness(0, 0, 8, 0) };
        System.Windows.Controls.DockPanel.SetDock(monitor, System.Windows.Controls.Dock.Left);
        var header = new System.Windows.Controls.DockPanel { LastChildFill = true };
        header.Children.Add(closeBtn);
        header.Children.Add(monitor);
        header.Children.Add(new System.Windows.Controls.TextBlock { Text = DisplayNameFor(managed.DeviceId), VerticalAlignment = VerticalAlignment.Center });
        var tab = new System.Windows.Controls.TabItem { Header = header, Content = view };
        if (hidden) tab.Visibility = Visibility.Collapsed;
        // Registered under the session id before any event can look it up through ViewForSession.
        _tabsBySession[managed.SessionId] = tab;

        // Closing a tab clears every map for it, including the device's reconnect attempt history.
        // Removing `_reconnectInfo` makes any loop for this session stop at its next check.
        void CloseTab()
        {
            _sessions?.Close(managed.SessionId);
            SessionTabs.Items.Remove(tab);
            _tabsBySession.Remove(managed.SessionId);
            _reconnectInfo.Remove(managed.SessionId);
            _autoReconnectAttempts.Remove(managed.DeviceId);
            UpdateEmptyStates();
            RestoreLayoutIfNoSessions();
        }

        closeBtn.Click += (_, _) => CloseTab();
        view.CancelRequested += CloseTab;
        SessionTabs.Items.Add(tab);
        // Hidden tabs for silent reconnects are not selected, so the visible session stays in
        // front.
        if (!hidden) SessionTabs.SelectedItem = tab;
        UpdateEmptyStates();

        // Opening any session tab, even a hidden one, collapses the sidebar.
        SetSidebarVisible(false);

        view.ShowConnecting("Bağlantı kuruluyor…", "Güvenli bağlantı kuruluyor, lütfen bekleyin…", CloseTab);
        return view;
    }

    private void UpdateEmptyStates()
    {
        // The no-session panel and the empty address book hint follow the current item counts.
        var hasSessions = SessionTabs.Items.Count > 0;
        NoSessionPanel.Visibility = hasSessions ? Visibility.Collapsed : Visibility.Visible;
        AddressBookEmpty.Visibility = AddressBookList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RestoreLayoutIfNoSessions()
    {
        // When the last tab is gone, full screen is left and the sidebar shown again.
        if (SessionTabs.Items.Count > 0) return;
        if (_fullScreen) ToggleFullScreen();
        SetSidebarVisible(true);
    }

    private void NewSessionPassword(string? fixedPassword = null)
    {
        // A fixed password is used as given; otherwise a random one of the configured length is
        // generated.
        _sessionPassword = fixedPassword ?? SessionPassword.Generate(_settings.SessionPasswordLength);
        MyPasswordText.Text = _sessionPassword;
        var key = PasswordVerifier.DeriveKey(_sessionPassword, _settings.AuthSalt);
        // A new gate replaces the old one, so only sessions arriving after this point check the
        // new password; sessions already created keep the gate they were given.
        _authGate = new AuthGate(key, _settings.AuthSalt)
        {
            PersistentKey = _settings.PersistentPasswordKey,
            SecurityLog = LogAuth,
        };
    }

    private void ReviewLegacyPersistentPassword()
    {
        // Shown at most once: the reviewed flag is set and saved before the notice appears. If the
        // save fails, only the log records it, and the notice may return on the next start.
        if (!_settings.HasPersistentPassword || _settings.PersistentPasswordReviewed)
            return;
        _settings = _settings with { PersistentPasswordReviewed = true };
        try { _settingsStore.Save(_settings); }
        catch (Exception ex) { WriteClientDiag("settings-save-failed " + ex.GetType().Name); }
        AppDialog.Info(this, "Kalıcı şifrenizi yenileyin",
            "Güvenlik için kalıcı şifre artık en az 12 karakter olmalı ve yaygın şifrelerden olmamalı. Mevcut şifrenizin uzunluğunu denetleyemiyoruz; kısaysa Ayarlar > Güvenlik'ten \"Güçlü şifre üret\" ile yenileyin. Bu uyarı yalnız bir kez gösterilir.");
    }

    private void NewPassword_Click(object sender, RoutedEventArgs e) => NewSessionPassword();

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SettingsWindow(
            _settingsStore,
            _hostKeyStore.ShortCode(),
            RemoteDesktop.App.Services.AppVersion.Current,
            RemoteDesktop.Windows.Storage.PackagedApp.IsPackaged,
            _elevated,
            _serverBaseUrl)
        { Owner = this };
        dialog.ShowDialog();
        var updated = dialog.Saved;
        // Saved is null when the dialog was cancelled, and nothing changes.
        if (updated == null) return;

        _ = Dispatcher.InvokeAsync(() => RefreshRunOnce(updated));
        _settings = updated;
        // The live gate picks up a new persistent password key without regenerating the session
        // password.
        if (_authGate != null)
            _authGate.PersistentKey = _settings.PersistentPasswordKey;
        // The session password is regenerated only when its configured length changed, for example
        // from 6 to 8.
        if (_sessionPassword.Length != _settings.SessionPasswordLength)
            NewSessionPassword();
        if (_sessions != null)
            _sessions.MaxConcurrentSessions = _settings.MaxConcurrentSessions;
        CheckLockScreenCredentials();
    }

    /// <summary>
    /// Skipped for packaged builds, before the identity exists, or when the lock-screen component
    /// is not installed. Checks of the service executable and its access list run only at start-up.
    /// </summary>
    private void CheckLockScreenCredentials(bool startup = false)
    {
        try
        {
            if (PackagedApp.IsPackaged) return;
            if (_identity == null || !LockScreenElevation.IsInstalled()) return;
            var (fp, machineValid) = MachineCredentialFingerprint.ReadForCheck(
                Path.Combine(LockScreenPaths.DataFolder, "machine-credentials.fingerprint.json"),
                MachineCredentialStore.DefaultPath());
            var machineStatus = MachineCredentialSeed.CheckFingerprint(
                fp, _identity, _settings, SecureAttentionPolicy.ReadCurrent(),
                _hostKeyStore.PublicKey() is { } hk ? HostKey.Fingerprint(hk) : null);
            ServiceExeStatus exeStatus = ServiceExeStatus.Ok;
            string? serviceVersion = null;
            string? guiVersion = null;
            var customSidStanding = false;
            if (startup)
            {
                if (LockScreenElevation.ReadServiceImagePath() is { } imagePath)
                {
                    var serviceExe = ServiceInstallInspector.ParseImagePath(imagePath);
                    var exists = serviceExe != null && File.Exists(serviceExe);
                    serviceVersion = LockScreenElevation.ReadProductVersion(serviceExe);
                    guiVersion = LockScreenElevation.ReadProductVersion(Environment.ProcessPath);
                    exeStatus = ServiceInstallInspector.EvaluateExe(serviceExe, LockScreenPaths.ServiceExe, exists, serviceVersion, guiVersion);
                }
                customSidStanding = ServiceInstallInspector.InteractiveUserHasCustomControl(LockScreenElevation.ReadServiceSddl());
            }
            var repair = LockScreenRepairDecision.Decide(
                machineStatus, machineValid, _settings.HasPersistentPassword,
                exeStatus, customSidStanding, startup, _startupRepairPrompted);
            // At start-up the prompt is offered once per process; the flag feeds back into
            // LockScreenRepairDecision on later calls.
            if (startup && repair.Action != RepairAction.None) _startupRepairPrompted = true;
            switch (repair.Action)
            {
                case RepairAction.Repair:
                    if (AppDialog.Confirm(this, "Kilitliyken erişim",
                        DescribeRepair(repair.Reasons, exeStatus, serviceVersion, guiVersion, ExtraRepairLines(fp)),
                        "Güncelle", destructive: false, cancelText: "Vazgeç"))
                        LockScreenElevation.Run(true);
                    break;
                case RepairAction.RemoveElevate:
                    if (AppDialog.Confirm(this, "Kilitliyken erişim",
                        "Kalıcı şifre kaldırıldı ama ESKİ kalıcı şifre kilit ekranında hâlâ geçerli. Kilitliyken erişimi kaldırmak için yönetici onayı gerekir.",
                        "Kaldır", destructive: true, cancelText: "Vazgeç"))
                        LockScreenElevation.Run(false);
                    break;
            }
        }
        catch (Exception) { }
    }

    private string? ExtraRepairLines(MachineCredentialFingerprint? stored)
    {
        // The extra lines are joined with the same "\n• " separator so they continue
        // DescribeRepair's bullet list; no lines gives null.
        var lines = new List<string>();
        if (ProxyChangeLine(stored) is { } proxy) lines.Add(proxy);
        if (stored != null && stored.AllowRemoteRestart != _settings.AllowRemoteRestart)
            lines.Add(_settings.AllowRemoteRestart
                ? "Uzaktan yeniden başlatma izni makineye işlenecek (açıkken bilgisayar her açıldığında giriş ekranına uzaktan erişilebilir)."
                : "Uzaktan yeniden başlatma izni makineden kaldırılacak.");
        return lines.Count == 0 ? null : string.Join("\n• ", lines);
    }

    private string? ProxyChangeLine(MachineCredentialFingerprint? stored)
    {
        // No line when there is no stored fingerprint or the proxy stamp still matches. A manual
        // proxy is described in full, any other mode by its enum name, and no proxy as the system
        // default.
        if (stored == null
            || MachineCredentialFingerprint.StampEquals(stored.ProxyStamp, _settings.Proxy?.Stamp))
            return null;
        return "Kilit ekranı servisinin vekili değişecek: " +
               (_settings.Proxy is { Mode: Core.Net.ProxyMode.Manual } p
                   ? p.Describe()
                   : _settings.Proxy?.Mode.ToString() ?? "Sistem") + ".";
    }

    private static string DescribeRepair(IReadOnlyList<RemoteDesktop.Windows.Agent.RepairReason> reasons,
        RemoteDesktop.Windows.Agent.ServiceExeStatus exe, string? serviceVersion, string? guiVersion,
        string? extraLines = null)
    {
        // Each repair reason becomes one bullet; a stale service path is worded by the exe status,
        // and unknown reasons give an empty bullet.
        var lines = reasons.Select(r => r switch
        {
            RemoteDesktop.Windows.Agent.RepairReason.IdentityChanged
                => "Cihaz kimliği ya da kalıcı şifre değişti (güncellenene kadar kilit ekranında ESKİ şifre geçerli kalır ya da kilitli ekrana bağlanılamaz).",
            RemoteDesktop.Windows.Agent.RepairReason.SecureAttentionDisabled
                => "Ctrl+Alt+Del gönderme kapalı (ilke).",
            RemoteDesktop.Windows.Agent.RepairReason.ServicePathStale => exe switch
            {
                RemoteDesktop.Windows.Agent.ServiceExeStatus.Missing => "Servisin exe dosyası bulunamadı.",
                RemoteDesktop.Windows.Agent.ServiceExeStatus.OlderThanApp =>
                    $"Servis uygulamadan daha eski sürümle çalışıyor (servis: {serviceVersion ?? "?"}, uygulama: {guiVersion ?? "?"}).",
                _ => "Servis eski bir konumdan çalışıyor (Program Files'taki kopya kullanılmıyor).",
            },
            RemoteDesktop.Windows.Agent.RepairReason.ServiceAclStale
                => "Servis erişim listesi eski.",
            _ => "",
        });
        if (extraLines != null) lines = lines.Append(extraLines);
        return "Kilitliyken erişimin güncellenmesi gerekiyor:\n• "
             + string.Join("\n• ", lines)
             + "\nGüncellemek için yönetici onayı gerekir.";
    }

    private void CopyId_Click(object sender, RoutedEventArgs e)
    {
        // Copies the raw id without the display grouping.
        if (_identity != null) Clipboard.SetText(_identity.Id);
    }

    private void CopyPassword_Click(object sender, RoutedEventArgs e)
        => SecretClipboard.CopyLocalOnly(_sessionPassword);

    private void RefreshAddressBook()
    {
        // Newest connection first; the online flag comes from the last presence result, not a
        // fresh query.
        var rows = _addressBook.LoadAll()
            .OrderByDescending(e => e.LastConnectedAt)
            .Select(e => new BookRow(e, _onlineDevices.Contains(e.DeviceId)))
            .ToList();
        AddressBookList.ItemsSource = rows;
        UpdateEmptyStates();
    }

    private void StartPresencePolling(SignalRSignalingClient client)
    {
        _presenceTimer?.Stop();
        // Polls every 15 seconds and also runs one query at once; that first query's task is not
        // observed.
        _presenceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // A query that fails (the hub is down or reconnecting) waits for the next tick.
        _presenceTimer.Tick += async (_, _) => { try { await RefreshPresenceAsync(client); } catch (Exception) { } };
        _presenceTimer.Start();
        _ = RefreshPresenceAsync(client);
    }

    private async Task RefreshPresenceAsync(SignalRSignalingClient client)
    {
        var ids = _addressBook.LoadAll().Select(e => e.DeviceId).ToArray();
        // An empty address book skips the hub call altogether.
        if (ids.Length == 0) return;
        var online = new HashSet<string>(await client.QueryPresenceAsync(ids));
        // The list is rebuilt only when the set of online ids actually changed.
        if (online.SetEquals(_onlineDevices)) return;
        _onlineDevices = online;
        RefreshAddressBook();
    }

    private string DisplayNameFor(string deviceId)
        => _addressBook.LoadAll().FirstOrDefault(e => e.DeviceId == deviceId)?.DisplayName
           ?? FormatId(deviceId);

    private void RememberInAddressBook(string deviceId)
    {
        // Keeps an existing display name and saved password key, and only updates the
        // last-connected time.
        var existing = _addressBook.LoadAll().FirstOrDefault(e => e.DeviceId == deviceId);
        _addressBook.Upsert(new AddressBookEntry(deviceId,
            DisplayName: existing?.DisplayName ?? FormatId(deviceId),
            LastConnectedAt: DateTime.UtcNow,
            SavedPasswordKeyBase64: existing?.SavedPasswordKeyBase64));
        RefreshAddressBook();
    }

    private async void AddressBook_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => await ConnectFromBookAsync();

    private async void ConnectFromBook_Click(object sender, RoutedEventArgs e) => await ConnectFromBookAsync();

    private async Task ConnectFromBookAsync()
    {
        if (AddressBookList.SelectedItem is not BookRow row) return;
        if (_sessions == null)
        {
            AppDialog.Warn(this, "Bağlanılamadı", "Sunucuya bağlı değilsiniz. Bağlantı kurulduğunda tekrar deneyin.");
            return;
        }
        RemoteIdBox.Text = row.Entry.DeviceId;
        var password = RemotePassword;
        // A typed password is used as is; otherwise the user is prompted, and the answer is
        // written back into the password field for later retries.
        if (string.IsNullOrEmpty(password))
        {
            var prompt = new PasswordPromptDialog(row.Entry.DisplayName, FormatId(row.Entry.DeviceId)) { Owner = this };
            if (prompt.ShowDialog() != true) return;
            password = prompt.Password;
            RemotePassword = password;
        }
        await ConnectToAsync(row.Entry.DeviceId, password);
    }

    private void RenameEntry_Click(object sender, RoutedEventArgs e)
    {
        if (AddressBookList.SelectedItem is not BookRow row) return;
        var dialog = new RenameDialog(row.Entry.DisplayName, FormatId(row.Entry.DeviceId)) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        _addressBook.Upsert(row.Entry with { DisplayName = dialog.NewName });
        RefreshAddressBook();
    }

    private void DeleteEntry_Click(object sender, RoutedEventArgs e)
    {
        if (AddressBookList.SelectedItem is not BookRow row) return;
        if (!AppDialog.Confirm(this, "Kaydı sil",
            "“" + row.Entry.DisplayName + "” adres defterinden kaldırılacak. Bu makineye yeniden bağlanmak için kimliğini tekrar girmeniz gerekir.",
            "Sil", destructive: true, cancelText: "Vazgeç")) return;
        _addressBook.Remove(row.Entry.DeviceId);
        RefreshAddressBook();
    }

    private sealed record BookRow(AddressBookEntry Entry, bool IsOnline = false)
    {
        public string Name => Entry.DisplayName;
        public string Subtitle
        {
            get
            {
                // When the display name equals the grouped id, only the time is shown, so the id
                // does not appear twice.
                var id = FormatId(Entry.DeviceId);
                var time = IsOnline ? "çevrimiçi" : Describe(Entry.LastConnectedAt);
                return Entry.DisplayName == id ? time : id + " · " + time;
            }
        }

        public System.Windows.Media.Brush StatusBrush => IsOnline
            ? System.Windows.Media.Brushes.LimeGreen
            : System.Windows.Media.Brushes.Gray;

        private static string Describe(DateTime lastConnectedUtc)
        {
            // Whole units rounded down: 30 seconds shows "az önce", 90 minutes shows "1 sa önce",
            // and 50 hours shows "2 gün önce".
            var span = DateTime.UtcNow - lastConnectedUtc;
            if (span < TimeSpan.FromMinutes(1)) return "az önce";
            if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} dk önce";
            if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours} sa önce";
            return $"{(int)span.TotalDays} gün önce";
        }
    }

    /// <summary>
    /// Shape of the version endpoint's JSON, read with case-insensitive property names.
    /// </summary>
    private sealed record LatestVersionDto(string Version, string DownloadUrl);

    private static void WriteHostStatsLog(HostStats s, string transport)
    {
        if (!DiagnosticsFolder.Enabled) return;
        try
        {
            // Microsecond counters are divided by 1000 into whole milliseconds; fixed-width fields
            // keep the columns aligned.
            var line = $"{DateTime.Now:HH:mm:ss} tasima={transport,-11} "
                     + $"yakalanan={s.CapturedFrames,3} kodlanan={s.EncodedFrames,3} "
                     + $"bos={s.EmptyCaptures,3} | yakalama={s.CaptureMicros / 1000,4} ms "
                     + $"(bekleme={s.CaptureWaitMicros / 1000,4} kopyalama={s.CaptureCopyMicros / 1000,4}) "
                     + $"kodlama={s.EncodeMicros / 1000,4} gonderim={s.SendMicros / 1000,3} | "
                     + $"geritepki={s.BackPressureHits}";
            File.AppendAllText(DiagnosticsFolder.File("host-stats.log"), line + Environment.NewLine);
        }
        catch (Exception) { }
    }

    private static void LogCapture(string message)
    {
        if (!DiagnosticsFolder.Enabled) return;
        try { File.AppendAllText(DiagnosticsFolder.File("capture.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}"); }
        catch (Exception) { }
    }

    private static void LogAuth(string message)
    {
        // Unlike the other logs, this one is written even when the diagnostics folder is disabled.
        try
        {
            lock (AuthLogLock)
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rallazo");
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, "auth.log");
                // Above 1 MiB the current file becomes auth.log.old, overwriting any older one, so
                // at most two files exist.
                if (File.Exists(file) && new FileInfo(file).Length > AuthLogMaxBytes)
                    File.Move(file, file + ".old", overwrite: true);
                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }

    private static void WriteClientDiag(string line)
    {
        if (!DiagnosticsFolder.Enabled) return;
        try { File.AppendAllText(DiagnosticsFolder.File("client-stats.log"), $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}"); }
        catch (Exception) { }
    }

    private static void WriteUdpDiag(string line)
    {
        if (!DiagnosticsFolder.Enabled) return;
        try { File.AppendAllText(DiagnosticsFolder.File("udp.log"), $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}"); }
        catch (Exception) { }
    }

    private void StartClientDiagLog(SignalRSignalingClient client)
    {
        // Besides diagnostics, this wires the hub's reconnect requests to OnAutoReconnect on the
        // UI thread.
        client.PeerReconnectNeeded += sessionId => Dispatcher.Invoke(
            () => OnAutoReconnect(sessionId));
        _clientDiagTimer?.Stop();
        _clientDiagLastMsgs = 0;
        _clientDiagLastBytes = 0;
        _clientDiagTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each one-second tick logs the change in relay counters since the last tick. The counters
        // belong to the whole client, so every session line repeats the same delta; with no
        // sessions, only non-zero deltas are logged.
        _clientDiagTimer.Tick += (_, _) =>
        {
            try
            {
                var msgs = client.RelayMessagesReceived;
                var bytes = client.RelayBytesReceived;
                var dMsgs = msgs - _clientDiagLastMsgs;
                var dBytes = bytes - _clientDiagLastBytes;
                _clientDiagLastMsgs = msgs;
                _clientDiagLastBytes = bytes;

                var sessions = _sessions?.Sessions;
                if (sessions == null || sessions.Count == 0)
                {
                    if (dMsgs != 0 || dBytes != 0)
                        WriteClientDiag($"relayMsg+={dMsgs} relayBytes+={dBytes} (oturum yok)");
                    return;
                }
                foreach (var s in sessions)
                {
                    WriteClientDiag($"[{s.DeviceId}] tasima={s.Session.ActiveTransport,-11} "
                                    + $"relayMsg+={dMsgs,3} relayBytes+={dBytes,7} | "
                                    + $"binRecv={s.Session.DiagBinReceived,4} binBytes={s.Session.DiagBinBytes,8} "
                                    + $"cozulen={s.Session.DiagFramesDecoded,4} deserNull={s.Session.DiagDeserializeNull,3} "
                                    + $"binHata={s.Session.DiagBinException,3}");
                }
            }
            catch (System.Exception) { }
        };
        _clientDiagTimer.Start();
    }

    private void MainWindow_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
        // The RunOnce entry is removed on exit unless RunOnceEntry.ShouldDisarmOnExit says
        // otherwise, based on whether Windows is ending the session and whether another instance
        // for this user is running.
        if (RunOnceEntry.ShouldDisarmOnExit(_sessionEnding, OtherInstanceOfThisUserRunning()))
        {
            try { RunOnceEntry.Disarm(@"Software\Microsoft\Windows\CurrentVersion\RunOnce"); }
            catch (Exception) { }
        }
        _clipboard.TextCopied -= OnLocalClipboardChanged;
        _clipboard.FilesCopied -= OnLocalFilesCopied;
        // Remaining virtual clipboards are disposed and the list cleared, so their later release
        // callbacks find nothing to dispose again.
        foreach (var virtualClipboard in _virtualClipboards)
            virtualClipboard.Dispose();
        _virtualClipboards.Clear();
        _clipboard.Dispose();
        SecretClipboard.ClearIfStillSecret();
        _voiceTimer.Stop();
        _privacyTimer.Stop();
        _privacyHub.Dispose();
        _privacyScreen.Dispose();
        _hostMic.Dispose();
        _tray.Dispose();
        // Outgoing sessions close first; host sessions stop from a snapshot, because their Stopped
        // handlers change the list.
        _sessions?.CloseAll();
        HostSession[] hosts;
        lock (_hostSessions) hosts = _hostSessions.ToArray();
        foreach (var host in hosts) host.Stop();
        // A copy is iterated because each Close raises Closed, which removes the entry from the
        // dictionary.
        foreach (var win in _chatWindows.Values.ToArray())
        {
            try { win.Close(); } catch { }
        }
        _chatWindows.Clear();
        // Disposing the signaling client is started but not awaited.
        _ = ((IAsyncDisposable?)_signaling)?.DisposeAsync();
    }

    private ChatWindow EnsureChatWindow(HostSession host)
    {
        // One window per host session; its Closed handler removes the entry so a later message
        // creates a fresh window.
        if (_chatWindows.TryGetValue(host, out var existing))
            return existing;
        var win = new ChatWindow(host.Chat, text => host.SendChatText(text));
        win.Closed += (_, _) => _chatWindows.Remove(host);
        _chatWindows[host] = win;
        return win;
    }

    private void CloseChatWindow(HostSession host)
    {
        if (_chatWindows.Remove(host, out var win))
        {
            try { win.Close(); } catch { }
        }
    }

    public void OpenChatForActiveSession() =>
        Dispatcher.Invoke(() =>
        {
            HostSession? host;
            // The active session here means the most recently added host session; with none,
            // nothing opens.
            lock (_hostSessions) host = _hostSessions.LastOrDefault();
            if (host == null) return;
            EnsureChatWindow(host).ShowAndFocus();
        });

    /// <summary>
    /// Online shows the Success brush, Offline the Danger brush, and Connecting the Warning brush.
    /// </summary>
    private enum ConnectionStatus { Connecting, Online, Offline }
}
