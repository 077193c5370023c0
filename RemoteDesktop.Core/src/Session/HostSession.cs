using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Codec;
using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Rtc;
using RemoteDesktop.Core.Signaling;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// One incoming session: this computer shown to and controlled by a viewer. The host challenges,
/// checks the viewer's proof through the <see cref="AuthGate"/>, asks the local user when the
/// session password was used, proves the password back and signs with its host key. Once the
/// viewer is ready it streams the screen, cursor and sound, injects the viewer's input and serves
/// chat, clipboard, files, microphone, privacy mode and remote restart. It ends after one hour,
/// or after <see cref="SignInLimit"/> when the viewer has not signed in by then.
/// </summary>
public sealed partial class HostSession
{
    /// <summary>A viewer that has not signed in by then (it may have given up) frees the host.</summary>
    public static readonly TimeSpan SignInLimit = TimeSpan.FromMinutes(1);

    private readonly IRtcPeer _peer;
    private readonly IScreenCapturer _capturer;
    private readonly IInputInjector _injector;
    private readonly AuthGate _gate;
    private readonly Func<Task<bool>>? _approveConnection;
    private readonly IVideoEncoderFactory? _encoderFactory;
    private readonly ICursorShapeSource? _cursorShapeSource;
    private readonly Func<IDisposable>? _keepAwake;
    private readonly IAudioSource? _audioSource;
    private readonly Func<bool> _canPlayAudio;
    private readonly string? _ownDeviceId;
    private readonly IAudioPlayerFactory? _micPlayerFactory;
    private readonly PrivacyHub? _privacyHub;
    private readonly IHostKeyStore? _hostKeyStore;
    private readonly SessionLink _link;
    private readonly byte[] _challenge = AuthGate.CreateChallenge();
    private readonly object _lock = new();
    private int _authStarted, _stopped;
    private bool _proofSent;
    private string? _offer;
    private string[] _viewerCaps = [];
    private IDisposable? _awake;
    private Thread? _loop;

    public HostSession(
        IRtcPeer peer,
        SignalingSessionChannel channel,
        IScreenCapturer capturer,
        IInputInjector injector,
        AuthGate gate,
        Func<Task<bool>>? approveConnection = null,
        string? downloadDirectory = null,
        IVideoEncoderFactory? encoderFactory = null,
        ICursorShapeSource? cursorShapeSource = null,
        Func<IDisposable>? keepAwake = null,
        IAudioSource? audioSource = null,
        Func<bool>? canPlayAudio = null,
        string? ownDeviceId = null,
        IAudioPlayerFactory? micPlayerFactory = null,
        PrivacyHub? privacyHub = null,
        IHostKeyStore? hostKeyStore = null)
    {
        _peer = peer;
        _capturer = capturer;
        _injector = injector;
        _gate = gate;
        _approveConnection = approveConnection;
        _encoderFactory = encoderFactory;
        _cursorShapeSource = cursorShapeSource;
        _keepAwake = keepAwake;
        _audioSource = audioSource;
        _canPlayAudio = canPlayAudio ?? (() => true);
        _ownDeviceId = ownDeviceId;
        _micPlayerFactory = micPlayerFactory;
        _privacyHub = privacyHub;
        _hostKeyStore = hostKeyStore;
        _link = new SessionLink(peer, channel, downloadDirectory, () => MaxQueuedBytes);
        _link.Signal += OnSignal;
        _link.Control += OnControl;
        _link.Binary += OnBinary;
        _link.Tick += OnTick;
        _link.Expired += OnExpired;
        peer.IceCandidateGenerated += c => _ = _link.SendSignal(new Ctl("ice") { Text = c });
        peer.Closed += Stop;
        if (audioSource is not null) audioSource.PacketReady += OnAudioPacket;
    }

    /// <summary>The viewer's device id; set before the session joins the host list.</summary>
    public string? PeerDeviceId { get; set; }
    public AuthCredential AcceptedCredential { get; private set; }
    /// <summary>The viewer speaks protocol 2 (it checks the host's proof and key).</summary>
    public bool IsV2 { get; private set; }
    public bool IsAuthenticated { get; private set; }
    public bool IsStopping => _stopped != 0;
    /// <summary>No frame is captured while more than this many bytes wait to be sent.</summary>
    public long MaxQueuedBytes { get; set; } = 32 * 1024;
    /// <summary>This program's version, sent to the viewer.</summary>
    public string? LocalVersion { get; set; }
    public IRestartHandler? RestartHandler { get; set; }
    public ClipboardFileChannel ClipboardFiles => _link.ClipboardFiles;
    public ChatLog Chat => _link.Chat;

    /// <summary>Tests pass the session limit with it; the limit itself cannot be changed.</summary>
    internal TimeProvider Clock { get => _link.Clock; set => _link.Clock = value; }

    public event Action? Stopped;
    public event Action? Authenticated;
    /// <summary>The one-hour session limit ended the session.</summary>
    public event Action? SessionExpired;
    /// <summary>True while the viewer hears this computer's sound.</summary>
    public event Action<bool>? AudioStreamingChanged;
    /// <summary>Capture and send figures, once a second.</summary>
    public event Action<HostStats>? StatsReported;
    /// <summary>The file transfer of this session, once the viewer is signed in.</summary>
    public event Action<FileTransfer>? FilesReady;
    public event Action<string>? ClipboardTextReceived { add => _link.ClipboardTextReceived += value; remove => _link.ClipboardTextReceived -= value; }
    public event Action<string>? ChatTextReceived { add => _link.ChatTextReceived += value; remove => _link.ChatTextReceived -= value; }
    public event Action<string>? RemoteVersionReceived;

    /// <summary>Starts listening and sends the challenge.</summary>
    public Task StartAsync()
    {
        _link.Start();
        return _link.SendSignal(ChallengeMessage());
    }

    /// <summary>Ends the session; safe to call more than once and from any thread.</summary>
    public void Stop()
    {
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        if (_restartPending) RestartHandler?.Cancel("local");
        _privacyHub?.Release(this);
        lock (_lock)
        {
            // The capture thread disposes the capturer when it ends; without one it is done here.
            if (_loop is null) _capturer.Dispose();
            _awake?.Dispose();
        }
        StopAudio(tell: false);
        _audioSource?.Dispose();
        lock (_micLock)
        {
            _voicePlayer?.Dispose();
            _voicePlayer = null;
        }
        _cursorShapeSource?.Dispose();
        _link.Close();
        Stopped?.Invoke();
    }

    /// <summary>
    /// The screen locked or the remote-desktop session ended: when the lock-screen service runs, the
    /// viewer is told to reconnect there, the session ends and <paramref name="onHandedOff"/> runs.
    /// </summary>
    public async Task HandOffAsync(string reason, bool elevationRunning, Action onHandedOff)
    {
        if (!IsAuthenticated || IsStopping || !elevationRunning) return;
        _link.Send(new Ctl("handoff") { Text = reason });
        await Task.Delay(ReconnectPolicy.HandoffFlushDelay).ConfigureAwait(false);
        Stop();
        onHandedOff();
    }

    /// <summary>Tells the viewer whether Windows blocks its input; false when not sent.</summary>
    public bool SendInputBlocked(bool blocked) => _link.Send(new Ctl("input-blocked") { On = blocked });

    /// <summary>False when not sent (the session is not open).</summary>
    public bool SendChatText(string text) => _link.SendChat(text);

    public void SendClipboardText(string text) => _link.SendClipboardText(text);

    private Ctl ChallengeMessage() => new("challenge")
    {
        N = Wire.Protocol, Salt = _gate.Salt, Challenge = _challenge, Text = LocalVersion,
    };

    private void OnSignal(Ctl m)
    {
        switch (m.T)
        {
            case "hello" when _authStarted == 0: _ = _link.SendSignal(ChallengeMessage()); break;
            case "auth" when Interlocked.Exchange(ref _authStarted, 1) == 0: _ = AuthenticateAsync(m); break;
            case "offer": OnOffer(m.Text ?? ""); break;
            case "ice" when m.Text is { } candidate: _peer.AddIceCandidate(candidate); break;
            case "ready" when _proofSent: OnViewerReady(m.Caps ?? []); break;
        }
    }

    /// <summary>The peer link is answered only once the viewer's proof is accepted.</summary>
    private void OnOffer(string offer)
    {
        lock (_lock)
        {
            if (!_proofSent)
            {
                _offer = offer;
                return;
            }
        }
        _ = AnswerAsync(offer);
    }

    private async Task AnswerAsync(string offer)
    {
        try
        {
            var answer = await _peer.CreateAnswerAsync(offer).ConfigureAwait(false);
            await _link.SendSignal(new Ctl("answer") { Text = answer }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A link that cannot be set up (e.g. a refused loopback) ends the session.
            Stop();
        }
    }

    /// <summary>
    /// One attempt per session: the viewer's proof, then the local user's approval for the session
    /// password (a persistent password is unattended access), then the host's proof and signature.
    /// </summary>
    private async Task AuthenticateAsync(Ctl auth)
    {
        try
        {
            RemoteVersionReceived?.Invoke(auth.Text ?? "");
            IsV2 = auth.N >= Wire.Protocol;
            var (result, credential) = _gate.Verify(_challenge, auth.Proof ?? [], PeerDeviceId);
            if (result == AuthResult.Ok && credential == AuthCredential.SessionPassword
                && _approveConnection is not null && !await _approveConnection().ConfigureAwait(false))
                result = AuthResult.Rejected;
            if (IsStopping) return;
            if (result != AuthResult.Ok)
            {
                await _link.SendSignal(new Ctl("auth-fail") { Text = result.ToString() }).ConfigureAwait(false);
                Stop();
                return;
            }
            AcceptedCredential = credential;
            var viewerChallenge = auth.Challenge ?? [];
            var key = _hostKeyStore?.PublicKey();
            var signature = key is null ? null : _hostKeyStore!.Sign(Wire.HostKeyData(_ownDeviceId, _challenge, viewerChallenge));
            string? offer;
            lock (_lock)
            {
                _proofSent = true;
                offer = _offer;
            }
            await _link.SendSignal(new Ctl("auth-ok")
            {
                Proof = _gate.HostProof(credential, viewerChallenge),
                Key = signature is null ? null : key,
                Signature = signature,
            }).ConfigureAwait(false);
            if (offer is not null) await AnswerAsync(offer).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The approval dialog, the key store or the hub failed: no session without a sign-in.
            Stop();
        }
    }

    /// <summary>The viewer accepted the host: the session opens and streaming starts.</summary>
    private void OnViewerReady(string[] viewerCaps)
    {
        lock (_lock)
        {
            if (IsAuthenticated || IsStopping) return;
            _viewerCaps = viewerCaps;
            _viewerDecodes = viewerCaps.Contains(Wire.H264);
            IsAuthenticated = true;
            _link.Open();
            _awake = _keepAwake?.Invoke();
        }
        FilesReady?.Invoke(_link.Files);
        Authenticated?.Invoke();
        // The Authenticated handler may have stopped a session over the concurrent limit.
        if (IsStopping) return;
        var caps = new List<string> { Wire.QualityCap };
        if (_audioSource is not null) caps.Add(Wire.AudioCap);
        if (_privacyHub is not null) caps.Add(Wire.PrivacyCap);
        if (RestartHandler?.CanOffer(this) == true) caps.Add(Wire.RestartCap);
        if (_injector.SupportsSecureAttention) caps.Add(Wire.SecureAttentionCap);
        if (_micPlayerFactory is not null) caps.Add(Wire.MicCap);
        _link.Send(new Ctl("caps") { Caps = [.. caps] });
        SendMonitors();
        lock (_lock)
        {
            if (IsStopping) return;
            _loop = new Thread(CaptureLoop) { IsBackground = true, Name = "HostSession capture" };
            _loop.Start();
        }
    }

    private void OnExpired()
    {
        _link.Send(new Ctl("expired"));
        SessionExpired?.Invoke();
        Stop();
    }
}
