using NAudio.CoreAudioApi;
using NAudio.Wave;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Windows.Audio;

/// <summary>
/// This computer's sound for the viewer: WASAPI process loopback of everything that plays except
/// this process and its children (so the viewer's own voice and sounds played here do not go back),
/// captured as 48 kHz stereo PCM16 and encoded as 20 ms Opus frames. Needs Windows 10 2004 or later;
/// on older systems <see cref="Start"/> returns false.
/// </summary>
public sealed class WasapiOpusAudioSource : IAudioSource
{
    /// <summary>Shared-mode buffer of 100 ms, in 100-ns units.</summary>
    private const long BufferDuration = 1_000_000;

    private readonly object _gate = new();
    private AudioClient? _client;
    private Thread? _thread;
    private CancellationTokenSource? _stop;
    private bool _disposed;

    public event Action<byte[]>? PacketReady;

    /// <summary>Starts capturing; true when already running. False when loopback cannot be opened.</summary>
    public bool Start()
    {
        lock (_gate)
        {
            if (_disposed) return false;
            if (_client is not null) return true;
            AudioClient? client = null;
            try
            {
                // Activation completes on a system thread; waiting here is bounded by the
                // activator's own 5 s limit.
                client = ProcessLoopbackActivator.ActivateExcludingTreeAsync(Environment.ProcessId, CancellationToken.None)
                    .GetAwaiter().GetResult();
                // The loopback device has no mix format of its own; it converts to the format asked
                // for, here exactly what the Opus encoder takes.
                client.Initialize(AudioClientShareMode.Shared,
                    AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback,
                    BufferDuration, 0,
                    new WaveFormat(OpusFrameCodec.SampleRate, 16, OpusFrameCodec.Channels), Guid.Empty);
            }
            catch (Exception)
            {
                client?.Dispose();
                return false;
            }

            _client = client;
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            _thread = new Thread(() => Run(client, token)) { IsBackground = true, Name = "Rallazo-AudioCapture" };
            _thread.Start();
            return true;
        }
    }

    /// <summary>
    /// The capture loop: wait for the buffer event (or 100 ms, in case no event comes while nothing
    /// plays), drain every packet, and encode each full 20 ms frame.
    /// </summary>
    private void Run(AudioClient client, CancellationToken token)
    {
        using var ready = new AutoResetEvent(false);
        var encoder = OpusFrameCodec.CreateEncoder();
        // One frame of interleaved samples collects here until it is full.
        var frame = new short[OpusFrameCodec.FrameInterleaved];
        int filled = 0;
        try
        {
            client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
            var capture = client.AudioCaptureClient;
            client.Start();
            while (!token.IsCancellationRequested)
            {
                ready.WaitOne(100);
                while (!token.IsCancellationRequested && capture.GetNextPacketSize() > 0)
                {
                    var data = capture.GetBuffer(out int frames, out var flags);
                    bool silent = (flags & AudioClientBufferFlags.Silent) != 0;
                    var pcm = Samples(data, frames * OpusFrameCodec.Channels);
                    for (int i = 0; i < pcm.Length; i++)
                    {
                        // A silent packet's buffer holds no valid data and is read as zeros.
                        frame[filled++] = silent ? (short)0 : pcm[i];
                        if (filled == frame.Length)
                        {
                            PacketReady?.Invoke(OpusFrameCodec.Encode(encoder, frame));
                            filled = 0;
                        }
                    }
                    capture.ReleaseBuffer(frames);
                }
            }
        }
        catch (Exception)
        {
            // The device went away or the stream broke; capture simply ends. Start can try again
            // after Stop.
        }
        finally
        {
            try { client.Stop(); } catch (Exception) { }
        }
    }

    /// <summary>The captured packet as PCM16 samples, read in place from the WASAPI buffer.</summary>
    private static unsafe ReadOnlySpan<short> Samples(nint data, int count) => new((void*)data, count);

    public void Stop()
    {
        Thread? thread;
        AudioClient? client;
        CancellationTokenSource? stop;
        lock (_gate)
        {
            thread = _thread;
            client = _client;
            stop = _stop;
            stop?.Cancel();
            _stop = null;
            _thread = null;
            _client = null;
        }
        // The loop notices the token within one 100 ms wait; the client is released after it has
        // stopped using it.
        thread?.Join();
        client?.Dispose();
        stop?.Dispose();
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
        Stop();
    }
}
