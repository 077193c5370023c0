/*
 * Packets passed to Enqueue from any thread go through a bounded channel to one background thread.
 * That thread filters them by sequence number, decodes each one to 16-bit PCM and appends it to
 * the NAudio buffer that the output device drains. When an echo bus is given, each decoded frame
 * is also written to it under this player's own source id. Dispose sets a shared flag that Enqueue
 * and Decode check, stops the loop and the output, and then withdraws the source from the bus.
 */
using System.Threading.Channels;
using NAudio.Wave;
using RemoteDesktop.Core.Codec;

namespace RemoteDesktop.Windows.Audio;

/// <summary>
/// Gelen Opus paketlerini ayrı bir iş parçacığında çözüp cihaz sesine basar. Sıra sınırlıdır ve dolunca en eskiyi
/// düşürür; tampondaki süre hedefi aşınca temizlenir ki gecikme birikmesin. Bir-iki paketlik kayıplar çözücünün
/// kayıp gizlemesiyle doldurulur; yinelenen veya eski paketler atlanır.
/// </summary>
public sealed class OpusAudioPlayer : IAudioPlayer
{
    /// <summary>
    /// If more than this much audio is buffered after a packet, the whole buffer is cleared: 160 ms
    /// for stereo and 80 ms for voice.
    /// </summary>
    static readonly TimeSpan MaxBuffered = TimeSpan.FromMilliseconds(160);
    static readonly TimeSpan MaxBufferedVoice = TimeSpan.FromMilliseconds(80);
    const int QueueCapacity = 16;

    // Her oynatıcı yankı referans yolunda ayrı bir kaynak kimliği alır.
    private static int _nextBusId;
    private readonly NAudio.Wave.BufferedWaveProvider _buffer;
    private readonly IWavePlayer? _output;
    private readonly Concentus.Structs.OpusDecoder _decoder;
    private readonly EchoReferenceBus? _bus;
    private readonly int _busId = Interlocked.Increment(ref _nextBusId);
    /// <summary>
    /// Orders bus writes in Decode against the Remove in Dispose, because EchoReferenceBus.Write
    /// creates a source for any id it does not know.
    /// </summary>
    private readonly object _busGate = new();
    private readonly int _channels;
    private readonly TimeSpan _maxBuffered;
    private readonly Thread _thread;
    /// <summary>
    /// A full queue of 16 packets drops its oldest entry, so writers never block; Run is the only
    /// reader.
    /// </summary>
    private readonly Channel<AudioPacket> _queue = Channel.CreateBounded<AudioPacket>(
        new BoundedChannelOptions(QueueCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        });
    private readonly CancellationTokenSource _cts = new();
    private int _disposed;

    internal OpusAudioPlayer(IWavePlayer output, BufferedWaveProvider buffer, EchoReferenceBus? bus = null, bool voice = false)
    {
        _output = output;
        _buffer = buffer;
        _bus = bus;
        // Voice mode decodes mono, so it pairs with CreateVoiceBuffer; otherwise the decoder is
        // stereo and pairs with CreateBuffer.
        _channels = voice ? 1 : OpusFrameCodec.Channels;
        _maxBuffered = voice ? MaxBufferedVoice : MaxBuffered;
        _decoder = voice ? OpusFrameCodec.CreateVoiceDecoder() : OpusFrameCodec.CreateDecoder();
        _thread = new Thread(Run) { IsBackground = true, Name = "Rallazo-AudioPlayer" };
        _thread.Start();
    }

    internal static BufferedWaveProvider CreateBuffer()
    {
        // ReadFully pads with silence when the buffer is empty, so the device keeps playing.
        // DiscardOnBufferOverflow drops samples past 200 ms instead of throwing.
        return new BufferedWaveProvider(
            new WaveFormat(OpusFrameCodec.SampleRate, 16, OpusFrameCodec.Channels))
        {
            BufferDuration = TimeSpan.FromMilliseconds(200),
            DiscardOnBufferOverflow = true,
            ReadFully = true
        };
    }

    internal static BufferedWaveProvider CreateVoiceBuffer()
    {
        return new BufferedWaveProvider(
            new WaveFormat(OpusFrameCodec.SampleRate, 16, 1))
        {
            BufferDuration = TimeSpan.FromMilliseconds(160),
            DiscardOnBufferOverflow = true,
            ReadFully = true
        };
    }

    public void Enqueue(AudioPacket packet)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;
        _ = _queue.Writer.TryWrite(packet);
    }

    private void Run()
    {
        // One 20 ms frame at 48 kHz (960 samples per channel) is reused for every decode; tap
        // holds the same samples as bytes, two per sample.
        var pcm = new short[OpusFrameCodec.VoiceDecodeFrameSamples * _channels];
        var tap = new byte[OpusFrameCodec.VoiceDecodeFrameSamples * _channels * 2];
        ushort lastSequence = 0;
        bool hasLast = false;
        var token = _cts.Token;

        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A false result means the writer was completed by Dispose, which ends the
                    // loop.
                    if (!_queue.Reader.WaitToReadAsync(token).AsTask().GetAwaiter().GetResult())
                        break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                if (!_queue.Reader.TryRead(out var packet))
                    continue;

                if (hasLast)
                {
                    // The difference wraps at 65536, so a last value of 65535 followed by 0 gives
                    // a gap of 1. Gap 0 is a duplicate, and a last value of 10 followed by 8 gives
                    // 65534, so that older packet is skipped.
                    ushort gap = (ushort)(packet.Sequence - lastSequence);
                    if (gap == 0 || gap > 32768u)
                        continue;
                    int missing = gap - 1;
                    // With a last value of 5 and a new value of 8, two concealment frames are
                    // decoded before packet 8. Gaps of three or more frames are not filled.
                    if (missing >= 1 && missing <= 2)
                    {
                        for (int i = 0; i < missing; i++)
                            Decode([], pcm, tap);
                    }
                }

                lastSequence = packet.Sequence;
                hasLast = true;
                Decode(packet.Opus, pcm, tap);

                if (_buffer.BufferedDuration > _maxBuffered)
                    _buffer.ClearBuffer();
            }
        }
        catch (Exception) { }
    }

    private void Decode(ReadOnlySpan<byte> opus, short[] pcm, byte[] tap)
    {
        try
        {
            int samples = _decoder.Decode(opus, pcm.AsSpan(), OpusFrameCodec.VoiceDecodeFrameSamples);
            if (samples <= 0)
                return;

            // The decoder returns samples per channel, so the interleaved count is that number
            // times the channel count.
            int count = samples * _channels;
            Buffer.BlockCopy(pcm, 0, tap, 0, count * 2);
            _buffer.AddSamples(tap, 0, count * 2);
            // The flag is checked inside the lock, so once Dispose has removed the source, a late
            // frame cannot add it back.
            if (_bus is not null)
                lock (_busGate)
                    if (Volatile.Read(ref _disposed) == 0)
                        _bus.Write(pcm.AsSpan(0, count), _channels, OpusFrameCodec.SampleRate, _busId);
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        // The exchange makes only the first call to Dispose do the teardown.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        try { _cts.Cancel(); }
        catch (Exception) { }
        _queue.Writer.TryComplete();
        try { _output?.Stop(); }
        catch (Exception) { }
        try { _output?.Dispose(); }
        catch (Exception) { }
        // This runs after _disposed is set and under the same lock as Decode, so the removal is
        // final.
        if (_bus is not null)
            lock (_busGate)
                _bus.Remove(_busId);
    }
}
