using System.IO.Compression;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Codec;
using RemoteDesktop.Core.Input;

namespace RemoteDesktop.Core.Session;

// The viewer's side of the streams (screen, cursor, sound, microphone) and of the host's features.
public sealed partial class ClientSession
{
    private readonly object _frameLock = new(), _audioLock = new(), _micLock = new();
    private byte[]? _screen;
    private int _screenWidth, _screenHeight, _micSequence;
    private long _framesDecoded;
    private bool _decoderMissing;
    private IVideoDecoder? _decoder;
    private IAudioPlayer? _audioPlayer, _voicePlayer;
    private IMicrophoneSource? _mic;

    public bool IsAudioAvailable => HasCap(Wire.AudioCap);
    public bool IsAudioEnabled { get { lock (_audioLock) return _audioPlayer is not null; } }
    public bool IsPrivacyAvailable => HasCap(Wire.PrivacyCap);
    public bool IsRestartAvailable => HasCap(Wire.RestartCap);
    /// <summary>The host can raise Ctrl+Alt+Del (it is the lock-screen service).</summary>
    public bool IsSecureAttentionAvailable => HasCap(Wire.SecureAttentionCap);
    /// <summary>The host can play this side's microphone.</summary>
    public bool MicAvailable => HasCap(Wire.MicCap);
    public bool SupportsQualityPrefs => HasCap(Wire.QualityCap);
    public PrivacyState PrivacyStatus { get; private set; } = new(false, PrivacyReason.None);

    public event Action<CapturedFrame>? FrameReady;
    public event Action<CursorShape>? CursorShapeReceived;
    public event Action<MonitorList>? MonitorListReceived;
    public event Action<HostStats>? HostStatsReceived;
    public event Action<bool>? InputBlockedChanged;
    public event Action? QualityPrefsAvailable;
    public event Action? AudioAvailable;
    /// <summary>The host stopped (false) its sound on its own.</summary>
    public event Action<bool>? AudioStateChanged;
    public event Action? PrivacyAvailable;
    public event Action<PrivacyState>? PrivacyStateChanged;
    public event Action? RestartAvailable;
    /// <summary>(state, reason, seconds) of a remote restart.</summary>
    public event Action<RestartState, string?, int>? RestartStateReceived;
    public event Action? SecureAttentionAvailable;
    public event Action? MicAvailableChanged;
    /// <summary>The host refused this side's microphone ("no-output": nothing there can play it).</summary>
    public event Action<string>? MicRejected;
    /// <summary>This side's microphone device was lost.</summary>
    public event Action? MicLost;
    /// <summary>Echo cancellation of this side's microphone; null when it stops.</summary>
    public event Action<EchoCancellationState?>? MicEchoCancellationChanged;
    /// <summary>True while the host's microphone plays here.</summary>
    public event Action<bool>? RemoteMicChanged;

    public void SelectMonitor(int index) => _link.Send(new Ctl("select") { N = index });

    public void SendInput(InputEvent e) => _link.Send(new Ctl("input") { Input = e });

    public void SendQualityPrefs(QualityPrefs prefs) => _link.Send(new Ctl("quality") { Quality = prefs.Sanitize() });

    /// <summary>Asks the host to restart; false when it does not offer it or the request was not sent.</summary>
    public bool SendRestartRequest() => IsRestartAvailable && _link.Send(new Ctl("restart") { Text = RestartPolicy.DefaultMode });

    /// <summary>Turns the host's sound on or off here; false when there is no output device.</summary>
    public bool SetAudioEnabled(bool enabled)
    {
        if (!enabled)
        {
            CloseAudio();
            _link.Send(new Ctl("audio") { On = false });
            return true;
        }
        lock (_audioLock) _audioPlayer ??= TryCreate(() => _owner.AudioPlayerFactory?.TryCreate());
        if (!IsAudioEnabled) return false;
        _link.Send(new Ctl("audio") { On = true });
        return true;
    }

    /// <summary>Asks the host for privacy mode (on) or ends it; true when the request was sent.</summary>
    public bool SetPrivacy(bool on)
    {
        if (!IsPrivacyAvailable || !_link.Send(new Ctl("privacy") { On = on })) return false;
        if (on) SetPrivacyState(new PrivacyState(false, PrivacyReason.RequestedByYou));
        return true;
    }

    /// <summary>Starts this side's microphone and sends it to the host.</summary>
    public MicStartResult StartMicrophone()
    {
        if (!MicAvailable || IsStopped) return MicStartResult.Failed;
        var mic = TryCreate(() => _owner.MicSourceFactory?.TryCreate());
        if (mic is null) return MicStartResult.NoDevice;
        mic.PacketReady += OnMicPacket;
        mic.Faulted += OnMicFaulted;
        MicStartResult result;
        try { result = mic.Start(); }
        catch (Exception) { result = MicStartResult.Failed; }
        if (result != MicStartResult.Succeeded)
        {
            Release(mic);
            return result;
        }
        IMicrophoneSource? old;
        lock (_micLock) (old, _mic) = (_mic, mic);
        if (old is not null) Release(old);
        _link.Send(new Ctl("mic") { On = true });
        MicEchoCancellationChanged?.Invoke(mic.EchoCancellation);
        return MicStartResult.Succeeded;
    }

    public void StopMicrophone()
    {
        IMicrophoneSource? mic;
        lock (_micLock) (mic, _mic) = (_mic, null);
        if (mic is null) return;
        Release(mic);
        _link.Send(new Ctl("mic") { On = false });
        MicEchoCancellationChanged?.Invoke(null);
    }

    private bool HasCap(string cap) => _hostCaps.Contains(cap);

    private void OnControl(Ctl m)
    {
        switch (m.T)
        {
            case "caps": OnCaps(m.Caps ?? []); break;
            case "monitors" when m.Monitors is { } monitors: MonitorListReceived?.Invoke(new MonitorList(monitors, m.N)); break;
            case "stats" when m.Stats is { } stats: HostStatsReceived?.Invoke(stats); break;
            case "input-blocked": InputBlockedChanged?.Invoke(m.On); break;
            case "audio-state":
                if (!m.On) CloseAudio();
                AudioStateChanged?.Invoke(m.On);
                break;
            case "host-mic":
                lock (_audioLock)
                {
                    if (m.On) _voicePlayer ??= TryCreate(() => _owner.AudioPlayerFactory?.TryCreateVoice());
                    else
                    {
                        _voicePlayer?.Dispose();
                        _voicePlayer = null;
                    }
                }
                RemoteMicChanged?.Invoke(m.On);
                break;
            case "mic-rejected":
                StopMicrophone();
                MicRejected?.Invoke(m.Text ?? "");
                break;
            case "privacy-state" when m.Privacy is { } privacy: SetPrivacyState(privacy); break;
            case "restart-state" when m.Restart is { } state:
                _lastRestart = state;
                RestartStateReceived?.Invoke(state, m.Text, m.N);
                break;
            case "handoff":
                Diag?.Invoke("handoff " + m.Text);
                Stop();
                HandoffRequested?.Invoke(m.Text ?? "");
                break;
            case "expired": _link.Expire(); break;
        }
    }

    private void OnBinary(byte[] message)
    {
        switch (message[0])
        {
            case Wire.Frame: OnRawFrame(message); break;
            case Wire.Video: OnVideoFrame(message); break;
            case Wire.Audio or Wire.Voice:
                using (var r = Wire.Reader(message))
                {
                    var packet = new AudioPacket(r.ReadUInt16(), r.ReadBytes(message.Length - 3));
                    lock (_audioLock) (message[0] == Wire.Audio ? _audioPlayer : _voicePlayer)?.Enqueue(packet);
                }
                break;
            case Wire.Cursor:
                using (var r = Wire.Reader(message))
                {
                    CursorShapeReceived?.Invoke(new CursorShape
                    {
                        Id = r.ReadString(), IsHidden = r.ReadBoolean(), Width = r.ReadInt32(), Height = r.ReadInt32(),
                        HotspotX = r.ReadInt32(), HotspotY = r.ReadInt32(), Bgra = r.ReadBytes(message.Length),
                    });
                }
                break;
        }
    }

    /// <summary>Paints the sent rectangles (all of the frame when none) into the kept screen image.</summary>
    private void OnRawFrame(byte[] message)
    {
        using var r = Wire.Reader(message);
        int width = r.ReadInt32(), height = r.ReadInt32(), count = r.ReadUInt16();
        if (width <= 0 || height <= 0 || (long)width * height > 64_000_000) throw new InvalidDataException("frame size");
        var rects = new ScreenRect[count];
        for (var i = 0; i < count; i++)
        {
            rects[i] = new ScreenRect(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            if (rects[i] is { X: < 0 } or { Y: < 0 } or { Width: < 0 } or { Height: < 0 }
                || rects[i].X + rects[i].Width > width || rects[i].Y + rects[i].Height > height)
                throw new InvalidDataException("rectangle outside the frame");
        }
        lock (_frameLock)
        {
            if (count == 0)
            {
                if (_screen is null || _screenWidth != width || _screenHeight != height) _screen = new byte[width * height * 4];
                (_screenWidth, _screenHeight) = (width, height);
            }
            // Changes without a full frame to apply them to are dropped; the host sends one first.
            else if (_screen is null || _screenWidth != width || _screenHeight != height) return;
            using var inflate = new DeflateStream(r.BaseStream, CompressionMode.Decompress);
            foreach (var rect in count == 0 ? [new ScreenRect(0, 0, width, height)] : rects)
                for (var row = rect.Y; row < rect.Y + rect.Height; row++)
                    inflate.ReadExactly(_screen, (row * width + rect.X) * 4, rect.Width * 4);
            Interlocked.Increment(ref _framesDecoded);
            FrameReady?.Invoke(new CapturedFrame(width, height, _screen, count == 0 ? null : rects));
        }
    }

    /// <summary>Decodes an H.264 access unit; without a decoder the host is asked for compressed BGRA instead.</summary>
    private void OnVideoFrame(byte[] message)
    {
        using var r = Wire.Reader(message);
        int width = r.ReadInt32(), height = r.ReadInt32();
        r.ReadBoolean(); // keyframe: the decoder finds it in the stream
        var data = r.ReadBytes(message.Length);
        lock (_frameLock)
        {
            if (_decoderMissing) return;
            if (_decoder is null || _decoder.Width != width || _decoder.Height != height)
            {
                _decoder?.Dispose();
                _decoder = TryCreate(() => _owner.VideoDecoderFactory?.TryCreate(width, height));
                if (_decoder is null)
                {
                    _decoderMissing = true;
                    Diag?.Invoke("decoder-missing");
                    _link.Send(new Ctl("codec-off"));
                    return;
                }
            }
            if (!_decoder.TryDecode(data, out var bgra)) return;
            Interlocked.Increment(ref _framesDecoded);
            FrameReady?.Invoke(new CapturedFrame(_decoder.Width, _decoder.Height, bgra));
        }
    }

    private void SetPrivacyState(PrivacyState state)
    {
        PrivacyStatus = state;
        PrivacyStateChanged?.Invoke(state);
    }

    private void OnMicPacket(byte[] opus)
    {
        var number = (ushort)Interlocked.Increment(ref _micSequence);
        try { _link.SendBinary(Wire.Binary(Wire.Voice, w => { w.Write(number); w.Write(opus); })); }
        catch (InvalidOperationException) { /* the session closed meanwhile */ }
    }

    private void OnMicFaulted()
    {
        StopMicrophone();
        MicLost?.Invoke();
    }

    private void Release(IMicrophoneSource mic)
    {
        mic.PacketReady -= OnMicPacket;
        mic.Faulted -= OnMicFaulted;
        try { mic.Stop(); } catch (Exception) { /* already gone */ }
        mic.Dispose();
    }

    private void CloseAudio()
    {
        lock (_audioLock)
        {
            _audioPlayer?.Dispose();
            _audioPlayer = null;
        }
    }

    /// <summary>Disposes the players and the decoder when the session stops.</summary>
    private void CloseMedia()
    {
        CloseAudio();
        lock (_audioLock)
        {
            _voicePlayer?.Dispose();
            _voicePlayer = null;
        }
        lock (_frameLock)
        {
            _decoder?.Dispose();
            _decoder = null;
        }
    }

    /// <summary>A device factory's result, or null when it has none or fails.</summary>
    private static T? TryCreate<T>(Func<T?> create) where T : class
    {
        try { return create(); }
        catch (Exception) { return null; }
    }
}
