using System.Security.Cryptography;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Rtc;
using RemoteDesktop.Core.Signaling;
using RemoteDesktop.Core.Transport;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// One outgoing session: the viewer's side. It answers the host's challenge with a proof of the
/// password, checks the host's proof and host key (pinned per device), then shows the host's
/// screen and sends input, chat, clipboard, files and microphone. Events are raised off the UI thread;
/// those that may wait for the user (failed sign-in, expiry) also off the receive path.
/// </summary>
public sealed partial class ClientSession
{
    private readonly SessionManager _owner;
    private readonly IRtcPeer _peer;
    private readonly SessionLink _link;
    private readonly string _targetDeviceId;
    private readonly string _password;
    private readonly bool _legacyAllowed;
    private byte[] _key = [], _hostChallenge = [], _myChallenge = [];
    private volatile string[] _hostCaps = [];
    private int _challengeSeen, _stopped;
    private RestartState? _lastRestart;

    internal ClientSession(SessionManager owner, IRtcPeer peer, SignalingSessionChannel channel,
        string targetDeviceId, string password, bool legacyAllowed)
    {
        _owner = owner;
        _peer = peer;
        _targetDeviceId = targetDeviceId;
        _password = password;
        _legacyAllowed = legacyAllowed;
        _link = new SessionLink(peer, channel, owner.FileTargetDirectory, () => FileQueueLimit);
        _link.Signal += OnSignal;
        _link.Control += OnControl;
        _link.Binary += OnBinary;
        _link.Expired += OnExpired;
        peer.IceCandidateGenerated += c => _ = _link.SendSignal(new Ctl("ice") { Text = c });
        peer.Connected += () => Diag?.Invoke("peer-connected " + ActiveTransport);
        peer.Closed += OnPeerClosed;
    }

    /// <summary>File chunks wait while more than this is queued, so input and frames keep flowing.</summary>
    private const long FileQueueLimit = 256 * 1024;

    /// <summary>The transport in use, e.g. "sunucu" or "udp".</summary>
    public string ActiveTransport => _peer is DualTransportPeer dual ? dual.ActiveTransport : "sunucu";
    public ChatLog Chat => _link.Chat;
    public FileTransfer? Files => _link.Files;
    public ClipboardFileChannel ClipboardFiles => _link.ClipboardFiles;
    /// <summary>This program's version, sent to the host.</summary>
    public string? LocalVersion { get; set; }
    /// <summary>The host is an old version that cannot prove its key, accepted for the legacy host id only.</summary>
    public bool IsLegacyHostSession { get; private set; }
    /// <summary>The host answered this attempt with a challenge.</summary>
    public bool ChallengeReceived => _challengeSeen != 0;
    /// <summary>The host answered "busy" (locked, the lock-screen service will take over).</summary>
    public bool HostWasBusy { get; private set; }
    public bool IsStopped => _stopped != 0;
    public long DiagBinReceived => Interlocked.Read(ref _link.BinReceived);
    public long DiagBinBytes => Interlocked.Read(ref _link.BinBytes);
    public long DiagFramesDecoded => Interlocked.Read(ref _framesDecoded);
    public long DiagDeserializeNull => Interlocked.Read(ref _link.DeserializeNull);
    public long DiagBinException => Interlocked.Read(ref _link.BinException);

    /// <summary>Tests pass the session limit with it; the limit itself cannot be changed.</summary>
    internal TimeProvider Clock { get => _link.Clock; set => _link.Clock = value; }

    /// <summary>Signed in and the host is streaming.</summary>
    public event Action? Authenticated;
    public event Action<AuthResult>? AuthenticationFailed;
    public event Action<HostKeyMismatch>? HostKeyMismatchDetected;
    public event Action<string?>? RemoteVersionReceived;
    /// <summary>The one-hour session limit ended the session.</summary>
    public event Action? SessionExpired;
    /// <summary>The link to the host broke (not by this side).</summary>
    public event Action? PeerLost;
    /// <summary>The host hands the session over ("lock", "rdp-disconnect"); reconnect.</summary>
    public event Action<string>? HandoffRequested;
    public event Action? HostBusy;
    public event Action? LegacyHostAccepted;
    /// <summary>The session ended, by <see cref="Stop"/> or on its own.</summary>
    public event Action? Stopped;
    /// <summary>Short diagnostic tags for the client log.</summary>
    public event Action<string>? Diag;
    public event Action<string>? ChatTextReceived { add => _link.ChatTextReceived += value; remove => _link.ChatTextReceived -= value; }
    public event Action<string>? ClipboardTextReceived { add => _link.ClipboardTextReceived += value; remove => _link.ClipboardTextReceived -= value; }

    public bool SendChatText(string text) => _link.SendChat(text);

    public void SendClipboardText(string text) => _link.SendClipboardText(text);

    /// <summary>Ends the session on this side; safe to call more than once.</summary>
    public void Stop()
    {
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        StopMicrophone();
        CloseMedia();
        _link.Close();
        Stopped?.Invoke();
    }

    internal void Start()
    {
        _link.Start();
        // The challenge may have been sent before this side listened: "hello" asks for it again.
        _ = _link.SendSignal(new Ctl("hello"));
    }

    private void OnSignal(Ctl m)
    {
        switch (m.T)
        {
            case "busy":
                HostWasBusy = true;
                Diag?.Invoke("busy");
                HostBusy?.Invoke();
                break;
            case "challenge" when Interlocked.Exchange(ref _challengeSeen, 1) == 0:
                RemoteVersionReceived?.Invoke(m.Text);
                _ = Task.Run(() => AnswerChallengeAsync(m));
                break;
            case "auth-ok": _ = Task.Run(() => CheckHostAsync(m)); break;
            case "auth-fail": Fail(Enum.TryParse<AuthResult>(m.Text, out var result) ? result : AuthResult.Rejected); break;
            case "answer" when m.Text is { } answer: _ = ApplyAnswerAsync(answer); break;
            case "ice" when m.Text is { } candidate: _peer.AddIceCandidate(candidate); break;
        }
    }

    private async Task AnswerChallengeAsync(Ctl challenge)
    {
        if (challenge.N < Wire.Protocol && !_legacyAllowed)
        {
            Fail(AuthResult.VersionTooOld);
            return;
        }
        IsLegacyHostSession = challenge.N < Wire.Protocol;
        Diag?.Invoke("challenge");
        try
        {
            _hostChallenge = challenge.Challenge ?? [];
            _key = PasswordVerifier.DeriveKey(_password, challenge.Salt ?? []);
            _myChallenge = AuthGate.CreateChallenge();
            await _link.SendSignal(new Ctl("auth")
            {
                N = Wire.Protocol, Proof = PasswordVerifier.Proof(_key, _hostChallenge), Challenge = _myChallenge, Text = LocalVersion,
            }).ConfigureAwait(false);
            await _link.SendSignal(new Ctl("offer") { Text = await _peer.CreateOfferAsync().ConfigureAwait(false) }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The hub or the transport failed: the link is lost as if the peer had gone.
            Diag?.Invoke("connect-failed " + ex.GetType().Name);
            OnPeerClosed();
        }
    }

    /// <summary>The host's proof of the password, its signature and its pinned key; then "ready".</summary>
    private async Task CheckHostAsync(Ctl ok)
    {
        if (!IsLegacyHostSession)
        {
            var expected = PasswordVerifier.Proof(_key, _myChallenge, fromHost: true);
            if (ok.Proof is null || !CryptographicOperations.FixedTimeEquals(ok.Proof, expected)
                || ok.Key is not null && !SignatureValid(ok.Key, ok.Signature, Wire.HostKeyData(_targetDeviceId, _hostChallenge, _myChallenge)))
            {
                Fail(AuthResult.HostProofFailed);
                return;
            }
            if (_owner.KnownHosts is { } known)
            {
                PinCheck pin;
                byte[]? pinned = null;
                try
                {
                    pin = known.Check(_targetDeviceId, ok.Key, DateTime.UtcNow);
                    if (pin != PinCheck.Ok) pinned = known.PinnedKey(_targetDeviceId);
                }
                catch (Exception)
                {
                    Fail(AuthResult.IdentityStoreUnavailable);
                    return;
                }
                if (pin != PinCheck.Ok)
                {
                    HostKeyMismatchDetected?.Invoke(new HostKeyMismatch(_targetDeviceId, pin, pinned, ok.Key));
                    Fail(pin == PinCheck.HostKeyMismatch ? AuthResult.HostKeyChanged : AuthResult.HostKeyMissing);
                    return;
                }
            }
        }
        _link.Open();
        Diag?.Invoke("auth-ok");
        var caps = new List<string>();
        if (_owner.VideoDecoderFactory is not null) caps.Add(Wire.H264);
        if (_owner.AudioPlayerFactory is not null) caps.Add(Wire.VoiceOut);
        try { await _link.SendSignal(new Ctl("ready") { Caps = [.. caps] }).ConfigureAwait(false); }
        catch (Exception) { OnPeerClosed(); }
    }

    /// <summary>The peer link refuses a host on this same machine unless this side allows it.</summary>
    private async Task ApplyAnswerAsync(string answer)
    {
        try { await _peer.ApplyAnswerAsync(answer).ConfigureAwait(false); }
        catch (InvalidOperationException) { Fail(AuthResult.SameMachine); }
    }

    private static bool SignatureValid(byte[] publicKey, byte[]? signature, byte[] data)
    {
        if (signature is null) return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException) { return false; }
    }

    private void Fail(AuthResult result)
    {
        Diag?.Invoke("auth-fail " + result);
        Stop();
        _ = Task.Run(() => AuthenticationFailed?.Invoke(result));
    }

    /// <summary>The host's first message after "ready": what it offers. The session is now signed in.</summary>
    private void OnCaps(string[] caps)
    {
        _hostCaps = caps;
        Authenticated?.Invoke();
        if (IsLegacyHostSession) LegacyHostAccepted?.Invoke();
        if (SupportsQualityPrefs) QualityPrefsAvailable?.Invoke();
        if (IsAudioAvailable) AudioAvailable?.Invoke();
        if (IsPrivacyAvailable) PrivacyAvailable?.Invoke();
        if (IsRestartAvailable) RestartAvailable?.Invoke();
        if (IsSecureAttentionAvailable) SecureAttentionAvailable?.Invoke();
        if (MicAvailable) MicAvailableChanged?.Invoke();
    }

    private void OnPeerClosed()
    {
        if (IsStopped) return;
        Stop();
        Diag?.Invoke("peer-lost");
        // The host said it was restarting and then went away: it is rebooting.
        if (_lastRestart == RestartState.Initiating) RestartStateReceived?.Invoke(RestartState.Rebooting, null, 0);
        PeerLost?.Invoke();
    }

    private void OnExpired()
    {
        Diag?.Invoke("expired");
        Stop();
        _ = Task.Run(() => SessionExpired?.Invoke());
    }
}
