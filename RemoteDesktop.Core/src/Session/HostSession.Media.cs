using System.Diagnostics;
using System.IO.Compression;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Codec;
using RemoteDesktop.Core.Input;

namespace RemoteDesktop.Core.Session;

// The host's streams (screen, cursor, sound, microphone) and the viewer's requests.
public sealed partial class HostSession
{
    private readonly object _audioLock = new(), _micLock = new();
    private volatile QualityPrefs _quality = QualityPrefs.Default;
    private volatile bool _viewerDecodes, _fullFrameNeeded = true;
    private volatile int _selectMonitor = -1;
    private bool _audioOn, _speakerSuppressed, _remoteMicOn, _remoteMuted, _remoteMicReported, _restartPending;
    private int _audioSequence, _voiceSequence;
    private IAudioPlayer? _voicePlayer;
    private QualityPrefs? _encoderPrefs;
    // Figures of the current reporting second; written by the capture thread only.
    private int _captured, _encoded, _empty, _backPressure;
    private long _captureMicros, _waitMicros, _copyMicros, _encodeMicros, _sendMicros;

    /// <summary>The viewer is signed in with the session password and can play this computer's microphone.</summary>
    public bool CanReceiveHostMic => IsAuthenticated && !IsStopping
        && AcceptedCredential != AuthCredential.Persistent && _viewerCaps.Contains(Wire.VoiceOut);
    public bool IsHostMicSinkOn { get; private set; }
    /// <summary>The viewer's microphone plays here (it is on and not muted).</summary>
    public bool IsRemoteMicActive { get { lock (_micLock) return _remoteMicOn && !_remoteMuted; } }

    /// <summary>True when the viewer's microphone starts or stops playing here.</summary>
    public event Action<bool>? RemoteMicChanged;

    /// <summary>Sends (on) or stops sending this computer's microphone to the viewer.</summary>
    public void SetHostMicSink(bool on)
    {
        if (IsHostMicSinkOn == on) return;
        IsHostMicSinkOn = on;
        _link.Send(new Ctl("host-mic") { On = on });
    }

    public void SendHostMicPacket(byte[] opus)
    {
        if (IsHostMicSinkOn && _link.IsOpen) SendPacket(Wire.Voice, ref _voiceSequence, opus);
    }

    /// <summary>While another viewer talks, this viewer does not get this computer's sound.</summary>
    public void SetSpeakerSuppressedByVoice(bool suppressed) => _speakerSuppressed = suppressed;

    /// <summary>The local user muted the viewers' microphones.</summary>
    public void SetRemoteMicMuted(bool muted)
    {
        lock (_micLock) _remoteMuted = muted;
        ReportRemoteMic();
    }

    private void OnControl(Ctl m)
    {
        switch (m.T)
        {
            case "input" when m.Input is { } input: Inject(input); break;
            case "select": _selectMonitor = m.N; break;
            case "quality" when m.Quality is { } q:
                _quality = q.Sanitize();
                _fullFrameNeeded = true;
                break;
            case "codec-off":
                _viewerDecodes = false;
                _fullFrameNeeded = true;
                break;
            case "audio": SetAudio(m.On); break;
            case "mic": SetRemoteMic(m.On); break;
            case "privacy": _ = SetPrivacyAsync(m.On); break;
            case "restart": RequestRestart(m.Text ?? RestartPolicy.DefaultMode); break;
        }
    }

    private void OnBinary(byte[] message)
    {
        if (message[0] != Wire.Voice) return;
        using var r = Wire.Reader(message);
        var sequence = r.ReadUInt16();
        var opus = r.ReadBytes(message.Length - 3);
        lock (_micLock)
            if (_remoteMicOn && !_remoteMuted) _voicePlayer?.Enqueue(new AudioPacket(sequence, opus));
    }

    private void Inject(InputEvent input)
    {
        if (input.Type == InputEventType.SecureAttention && !_injector.SupportsSecureAttention) return;
        var (x, y) = _capturer.CurrentMonitorOrigin;
        _injector.Inject(input, new ScreenRect(x, y, _capturer.ScreenWidth, _capturer.ScreenHeight));
    }

    private void SendMonitors() => _link.Send(new Ctl("monitors")
    {
        Monitors = [.. _capturer.GetMonitors()], N = _capturer.CurrentMonitor,
    });

    /// <summary>
    /// Captures and sends frames until the session stops, paced by the viewer's frame rate and
    /// bandwidth cap and held back while the link's queue is over <see cref="MaxQueuedBytes"/>.
    /// </summary>
    private void CaptureLoop()
    {
        IVideoEncoder? encoder = null;
        var clock = Stopwatch.StartNew();
        TimeSpan nextFrame = TimeSpan.Zero, nextReport = TimeSpan.FromSeconds(1);
        try
        {
            while (!IsStopping)
            {
                if (clock.Elapsed >= nextReport)
                {
                    nextReport = clock.Elapsed + TimeSpan.FromSeconds(1);
                    ReportStats();
                }
                var wait = nextFrame - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                if (_link.Congested)
                {
                    _backPressure++;
                    Thread.Sleep(5);
                    continue;
                }
                if (Interlocked.Exchange(ref _selectMonitor, -1) is var index and >= 0 && index != _capturer.CurrentMonitor)
                {
                    _capturer.SelectMonitor(index);
                    _fullFrameNeeded = true;
                    SendMonitors();
                }

                var started = clock.Elapsed;
                var frame = _capturer.TryCaptureFrame();
                _captureMicros += Micros(clock.Elapsed - started);
                _waitMicros += _capturer.LastWaitMicros;
                _copyMicros += _capturer.LastCopyMicros;
                if (_cursorShapeSource?.PollChanged() is { } shape) SendCursor(shape);
                if (frame is null)
                {
                    _empty++;
                    continue;
                }
                _captured++;

                var prefs = _quality;
                var bytes = SendFrame(frame, prefs, ref encoder, clock);
                nextFrame = started + TimeSpan.FromSeconds(1.0 / prefs.EffectiveFps);
                // With a bandwidth cap the next frame also waits until this one's bytes are "paid".
                var paid = clock.Elapsed + TimeSpan.FromSeconds(prefs.BandwidthKBps > 0 ? bytes / (prefs.BandwidthKBps * 1024.0) : 0);
                if (paid > nextFrame) nextFrame = paid;
            }
        }
        catch (Exception)
        {
            // A capturer or encoder failure ends the session; so does sending after it closed.
            Stop();
        }
        finally
        {
            encoder?.Dispose();
            _capturer.Dispose();
        }
    }

    /// <summary>
    /// Sends one frame through the video encoder when the viewer decodes and the picture need not be
    /// lossless; otherwise as Deflate-compressed BGRA of the changed rectangles (all of it when a
    /// full frame is due). Returns the bytes sent.
    /// </summary>
    private int SendFrame(CapturedFrame frame, QualityPrefs prefs, ref IVideoEncoder? encoder, Stopwatch clock)
    {
        var started = clock.Elapsed;
        byte[]? message = null;
        if (_encoderFactory is not null && _viewerDecodes && !prefs.Lossless
            && (encoder is null || encoder.Width != frame.Width || encoder.Height != frame.Height))
        {
            encoder?.Dispose();
            encoder = _encoderFactory.TryCreate(frame.Width, frame.Height);
            _encoderPrefs = null;
            // Without an encoder for this size the session stays on compressed BGRA.
            if (encoder is null) _viewerDecodes = false;
        }
        if (encoder is not null && _viewerDecodes && !prefs.Lossless)
        {
            if (!ReferenceEquals(prefs, _encoderPrefs))
                encoder.SetTargetBitrate(prefs.BandwidthKBps > 0 ? prefs.BandwidthKBps * 8 * 1024
                    : prefs.Preset switch { QualityPreset.Best => 8_000_000, QualityPreset.Fast => 2_000_000, _ => 4_000_000 });
            _encoderPrefs = prefs;
            if (_fullFrameNeeded) encoder.RequestKeyframe();
            _fullFrameNeeded = false;
            var data = encoder.Encode(frame.Bgra, out var keyframe);
            if (data.Length > 0)
                message = Wire.Binary(Wire.Video, w => { w.Write(frame.Width); w.Write(frame.Height); w.Write(keyframe); w.Write(data); });
        }
        else
        {
            encoder?.Dispose();
            encoder = null;
            message = RawFrame(frame, prefs.Preset == QualityPreset.Best ? CompressionLevel.Optimal : CompressionLevel.Fastest);
        }
        _encodeMicros += Micros(clock.Elapsed - started);
        if (message is null) return 0;
        started = clock.Elapsed;
        _link.SendBinary(message);
        _sendMicros += Micros(clock.Elapsed - started);
        _encoded++;
        return message.Length;
    }

    /// <summary>
    /// [Frame][width][height][rect count][x, y, w, h…] then the rectangles' rows, Deflate-compressed.
    /// A count of 0 means the whole frame. Null when nothing changed.
    /// </summary>
    private byte[]? RawFrame(CapturedFrame frame, CompressionLevel level)
    {
        var full = new ScreenRect(0, 0, frame.Width, frame.Height);
        var rects = new List<ScreenRect>();
        if (!_fullFrameNeeded && frame.Dirty is { } dirty)
        {
            // Moved regions are sent as pixels too: the viewer only paints rectangles.
            foreach (var r in dirty.Concat(frame.Moves?.Select(m => m.Destination) ?? []))
            {
                var x = Math.Max(r.X, 0);
                var y = Math.Max(r.Y, 0);
                var right = Math.Min(r.X + r.Width, frame.Width);
                var bottom = Math.Min(r.Y + r.Height, frame.Height);
                if (right > x && bottom > y) rects.Add(new ScreenRect(x, y, right - x, bottom - y));
            }
            if (rects.Count == 0) return null;
            if (rects.Sum(r => (long)r.Width * r.Height) * 2 > (long)frame.Width * frame.Height) rects.Clear();
        }
        _fullFrameNeeded = false;
        return Wire.Binary(Wire.Frame, w =>
        {
            w.Write(frame.Width);
            w.Write(frame.Height);
            w.Write((ushort)rects.Count);
            foreach (var r in rects) { w.Write(r.X); w.Write(r.Y); w.Write(r.Width); w.Write(r.Height); }
            w.Flush();
            using var deflate = new DeflateStream(w.BaseStream, level, leaveOpen: true);
            IEnumerable<ScreenRect> parts = rects.Count == 0 ? [full] : rects;
            foreach (var r in parts)
                for (var row = r.Y; row < r.Y + r.Height; row++)
                    deflate.Write(frame.Bgra, (row * frame.Width + r.X) * 4, r.Width * 4);
        });
    }

    private void SendCursor(CursorShape shape) => _link.SendBinary(Wire.Binary(Wire.Cursor, w =>
    {
        w.Write(shape.Id);
        w.Write(shape.IsHidden);
        w.Write(shape.Width);
        w.Write(shape.Height);
        w.Write(shape.HotspotX);
        w.Write(shape.HotspotY);
        w.Write(shape.Bgra);
    }));

    /// <summary>Once a second: sound stops when it may no longer play (the screen locked).</summary>
    private void OnTick()
    {
        if (!IsAuthenticated && _link.Elapsed >= SignInLimit)
        {
            Stop();
            return;
        }
        bool mayNotPlay;
        lock (_audioLock) mayNotPlay = _audioOn && !_canPlayAudio();
        if (mayNotPlay) StopAudio(tell: true);
    }

    /// <summary>The last second's figures go to the log and the viewer (capture thread).</summary>
    private void ReportStats()
    {
        var stats = new HostStats(_captured, _encoded, _empty, _captureMicros, _waitMicros, _copyMicros,
            _encodeMicros, _sendMicros, _backPressure, CaptureKinds.Of(_capturer));
        _captured = _encoded = _empty = _backPressure = 0;
        _captureMicros = _waitMicros = _copyMicros = _encodeMicros = _sendMicros = 0;
        StatsReported?.Invoke(stats);
        _link.Send(new Ctl("stats") { Stats = stats });
    }

    private void SetAudio(bool on)
    {
        if (!on)
        {
            StopAudio(tell: false);
            return;
        }
        lock (_audioLock)
        {
            if (_audioOn) return;
            _audioOn = _audioSource is not null && _canPlayAudio() && StartSource(_audioSource);
        }
        if (_audioOn) AudioStreamingChanged?.Invoke(true);
        else _link.Send(new Ctl("audio-state") { On = false });
    }

    private static bool StartSource(IAudioSource source)
    {
        try { return source.Start(); }
        catch (Exception) { return false; }
    }

    /// <summary>Stops the sound; <paramref name="tell"/> when the host stopped it, not the viewer.</summary>
    private void StopAudio(bool tell)
    {
        lock (_audioLock)
        {
            if (!_audioOn) return;
            _audioOn = false;
            _audioSource!.Stop();
        }
        if (tell) _link.Send(new Ctl("audio-state") { On = false });
        AudioStreamingChanged?.Invoke(false);
    }

    private void OnAudioPacket(byte[] opus)
    {
        if (_audioOn && !_speakerSuppressed && _link.IsOpen) SendPacket(Wire.Audio, ref _audioSequence, opus);
    }

    private void SendPacket(byte kind, ref int sequence, byte[] opus)
    {
        var number = (ushort)Interlocked.Increment(ref sequence);
        try { _link.SendBinary(Wire.Binary(kind, w => { w.Write(number); w.Write(opus); })); }
        catch (InvalidOperationException) { /* the session closed meanwhile */ }
    }

    /// <summary>The viewer's microphone starts or stops; it is refused when nothing here can play it.</summary>
    private void SetRemoteMic(bool on)
    {
        lock (_micLock)
        {
            if (on && _voicePlayer is null) _voicePlayer = _micPlayerFactory?.TryCreateVoice();
            if (on && _voicePlayer is null)
            {
                _link.Send(new Ctl("mic-rejected") { Text = "no-output" });
                return;
            }
            _remoteMicOn = on;
            if (!on)
            {
                _voicePlayer?.Dispose();
                _voicePlayer = null;
            }
        }
        ReportRemoteMic();
    }

    private void ReportRemoteMic()
    {
        bool active;
        lock (_micLock)
        {
            active = _remoteMicOn && !_remoteMuted;
            if (active == _remoteMicReported) return;
            _remoteMicReported = active;
        }
        RemoteMicChanged?.Invoke(active);
    }

    private async Task SetPrivacyAsync(bool on)
    {
        if (_privacyHub is null) SendPrivacy(new PrivacyState(false, PrivacyReason.Unsupported));
        else if (!on)
        {
            _privacyHub.Release(this);
            SendPrivacy(new PrivacyState(false, PrivacyReason.EndedByYou));
        }
        else SendPrivacy(await _privacyHub.RequestAsync(this, PeerDeviceId, SendPrivacy).ConfigureAwait(false));
    }

    private void SendPrivacy(PrivacyState state) => _link.Send(new Ctl("privacy-state") { Privacy = state });

    private void RequestRestart(string mode)
    {
        if (RestartHandler is not { } handler)
        {
            _link.Send(new Ctl("restart-state") { Restart = RestartState.Declined, Text = "not-allowed" });
            return;
        }
        handler.Request(this, mode, (state, reason, seconds) =>
        {
            _restartPending = state == RestartState.CountingDown;
            _link.Send(new Ctl("restart-state") { Restart = state, Text = reason, N = seconds });
        });
    }

    private static long Micros(TimeSpan t) => t.Ticks / TimeSpan.TicksPerMicrosecond;
}
