using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Windows.Audio;

/// <summary>
/// The default microphone as Opus voice packets. Capture runs in the device's own format and is
/// brought to 16 kHz mono; each 10 ms block then goes through the echo canceller
/// (<see cref="VoiceCaptureDsp"/>) with the matching block of what this computer played
/// (<see cref="EchoReferenceBus"/>), and every 20 ms of clean speech becomes one Opus packet. Without
/// the canceller (elevated process, blocked or missing DMO) the microphone is sent as it is and
/// <see cref="EchoCancellation"/> says so.
/// </summary>
internal sealed class WasapiMicrophoneSource : IMicrophoneSource
{
    private const int E_ACCESSDENIED = unchecked((int)0x80070005);

    private readonly EchoReferenceBus _bus;
    // Guards the capture objects: the capture thread processes under it, Stop tears down under it.
    private readonly object _gate = new();
    private readonly Pcm16kMonoConverter _converter = new();
    private readonly Queue<short> _mic = new();
    private readonly Queue<short> _clean = new();
    private readonly short[] _micBlock = new short[VoiceCaptureDsp.BlockSamples];
    private readonly short[] _refBlock = new short[VoiceCaptureDsp.BlockSamples];
    private readonly short[] _outBlock = new short[VoiceCaptureDsp.BlockSamples];
    private readonly short[] _frame = new short[OpusFrameCodec.VoiceFrameSamples16k];
    private WasapiCapture? _capture;
    private VoiceCaptureDsp? _dsp;
    private Concentus.Structs.OpusEncoder? _encoder;
    private bool _isFloat;
    private bool _stopping;
    private bool _disposed;

    public WasapiMicrophoneSource(EchoReferenceBus bus) => _bus = bus;

    public EchoCancellationState EchoCancellation { get; private set; } = EchoCancellationState.Unknown;

    public event Action<byte[]>? PacketReady;
    public event Action? Faulted;

    public MicStartResult Start()
    {
        lock (_gate)
        {
            if (_disposed) return MicStartResult.Failed;
            if (_capture is not null) return MicStartResult.Succeeded;
            WasapiCapture? capture = null;
            try
            {
                capture = new WasapiCapture(OpenDefaultMicrophone(), useEventSync: true, audioBufferMillisecondsLength: 20);
                var format = capture.WaveFormat;
                _isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
                    || (format is WaveFormatExtensible ext && ext.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
                // Shared-mode mix formats are 32-bit float; 16-bit PCM is read too, anything else is not.
                if (!(_isFloat ? format.BitsPerSample == 32 : format.BitsPerSample == 16))
                {
                    capture.Dispose();
                    return MicStartResult.Failed;
                }
                capture.DataAvailable += OnData;
                capture.RecordingStopped += OnStopped;

                // The DMO is made on a pool (MTA) thread, the apartment of the capture thread that
                // uses it.
                var dsp = Task.Run(() => VoiceCaptureDsp.TryCreate(out _)).GetAwaiter().GetResult();
                _dsp = dsp;
                EchoCancellation = dsp is null ? EchoCancellationState.Unavailable : EchoCancellationState.Applied;
                _encoder = OpusFrameCodec.CreateVoiceEncoder();
                _mic.Clear();
                _clean.Clear();
                _stopping = false;
                _capture = capture;
                capture.StartRecording();
                return MicStartResult.Succeeded;
            }
            catch (Exception e)
            {
                // Recording did not start, so no capture thread holds the capture yet.
                Detach();
                capture?.Dispose();
                if (e is NoMicrophoneException) return MicStartResult.NoDevice;
                // Windows' microphone privacy setting refuses the stream with E_ACCESSDENIED.
                if (e is UnauthorizedAccessException || e.HResult == E_ACCESSDENIED) return MicStartResult.PermissionDenied;
                return MicStartResult.Failed;
            }
        }
    }

    private static MMDevice OpenDefaultMicrophone()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        }
        catch (Exception e)
        {
            throw new NoMicrophoneException(e);
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        List<byte[]>? packets = null;
        lock (_gate)
        {
            if (_capture is null || _encoder is null || sender != _capture) return;
            var format = _capture.WaveFormat;
            if (_isFloat)
                _converter.Convert(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(e.Buffer.AsSpan(0, e.BytesRecorded)),
                    format.Channels, format.SampleRate, v => _mic.Enqueue(v));
            else
                _converter.Convert(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(e.Buffer.AsSpan(0, e.BytesRecorded)),
                    format.Channels, format.SampleRate, v => _mic.Enqueue(v));

            while (_mic.Count >= VoiceCaptureDsp.BlockSamples)
            {
                for (int i = 0; i < _micBlock.Length; i++) _micBlock[i] = _mic.Dequeue();
                // The reference is read even without a canceller, so the bus does not back up.
                _bus.Read(_refBlock);
                if (_dsp is null)
                {
                    foreach (var v in _micBlock) _clean.Enqueue(v);
                    continue;
                }
                try
                {
                    int n = _dsp.Process(_micBlock, _refBlock, _outBlock);
                    for (int i = 0; i < n; i++) _clean.Enqueue(_outBlock[i]);
                }
                catch (Exception)
                {
                    // A canceller that fails once is dropped; the microphone goes on without it.
                    _dsp.Dispose();
                    _dsp = null;
                    EchoCancellation = EchoCancellationState.Unavailable;
                    foreach (var v in _micBlock) _clean.Enqueue(v);
                }
            }

            while (_clean.Count >= _frame.Length)
            {
                for (int i = 0; i < _frame.Length; i++) _frame[i] = _clean.Dequeue();
                (packets ??= new()).Add(OpusFrameCodec.EncodeVoice(_encoder, _frame));
            }
        }
        // Listeners run outside the lock, so one that calls Stop cannot deadlock.
        if (packets is not null)
            foreach (var p in packets) PacketReady?.Invoke(p);
    }

    /// <summary>Capture ended by itself with an error (device unplugged or disabled): report it.</summary>
    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        bool fault;
        lock (_gate) fault = e.Exception is not null && !_stopping && sender == _capture;
        if (fault) Faulted?.Invoke();
    }

    public void Stop()
    {
        WasapiCapture? capture;
        lock (_gate)
        {
            _stopping = true;
            capture = Detach();
        }
        Release(capture);
    }

    public void Dispose()
    {
        WasapiCapture? capture;
        lock (_gate)
        {
            _disposed = true;
            _stopping = true;
            capture = Detach();
        }
        Release(capture);
    }

    /// <summary>
    /// Unhooks the capture and releases the canceller and the encoder; must hold _gate. Once
    /// unhooked, late data from the capture thread is ignored.
    /// </summary>
    private WasapiCapture? Detach()
    {
        var capture = _capture;
        _capture = null;
        if (capture is not null) capture.DataAvailable -= OnData;
        _dsp?.Dispose();
        _dsp = null;
        _encoder = null;
        return capture;
    }

    /// <summary>
    /// Stops the device at once; disposing waits for the capture thread, so it runs elsewhere: Stop
    /// may be called from that very thread (a Faulted or PacketReady listener).
    /// </summary>
    private static void Release(WasapiCapture? capture)
    {
        if (capture is null) return;
        try { capture.StopRecording(); } catch (Exception) { }
        _ = Task.Run(() =>
        {
            try { capture.Dispose(); } catch (Exception) { }
        });
    }
}
