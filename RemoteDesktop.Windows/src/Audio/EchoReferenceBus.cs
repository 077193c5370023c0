namespace RemoteDesktop.Windows.Audio;

/// <summary>
/// AEC referans yolu: yerel oynatmanın gecikmeli 16 kHz mono kopyası.
/// Oynatılan (uzaktan gelen) PCM kaynak başına eklenir ve DelayMs kadar geride tüketilir; böylece referans
/// mikrofondaki yankıya hizalanır. Oran/kanal dönüşümü kaynak başına Pcm16kMonoConverter ile yapılır;
/// kuyruk sınırı ve birikim budaması da burada.
/// </summary>
public sealed class EchoReferenceBus
{
    public const int Rate = 16000;

    private const int MaxQueuedMs = 600;

    private readonly object _gate = new();
    private readonly Dictionary<int, Source> _sources = new();

    public EchoReferenceBus(int delayMs = 60)
    {
        // Delay is kept within 0–300 ms; the default 60 ms gives 960 samples of delay and 160 ms
        // of slack, 2560 samples.
        DelayMs = Math.Clamp(delayMs, 0, 300);
        _delaySamples = DelayMs * Rate / 1000;
        _slackSamples = (DelayMs + 100) * Rate / 1000;
    }

    readonly int _delaySamples;
    readonly int _slackSamples;

    public int DelayMs { get; }

    public void Write(ReadOnlySpan<short> interleaved, int channels, int sampleRate, int sourceId = 0)
    {
        // Any failure is swallowed so playback never stops because of the reference path.
        try
        {
            lock (_gate)
            {
                // Sources are created on first write, each with its own converter state.
                if (!_sources.TryGetValue(sourceId, out var s))
                    _sources[sourceId] = s = new Source();
                s.Conv.Convert(interleaved, channels, sampleRate, v => s.Q.Enqueue(v));
                // Hard cap of 600 ms (9600 samples); the oldest samples go first.
                int maxQ = MaxQueuedMs * Rate / 1000;
                while (s.Q.Count > maxQ)
                    s.Q.Dequeue();
                // Once a primed source backs up beyond the slack, it is cut back to exactly the
                // delay so the reference does not drift later than the echo.
                if (s.Primed && s.Q.Count > _slackSamples)
                    while (s.Q.Count > _delaySamples) s.Q.Dequeue();
            }
        }
        catch (Exception) { }
    }

    public void Remove(int sourceId)
    {
        lock (_gate)
            _sources.Remove(sourceId);
    }

    /// <summary>
    /// Tüm kaynakların hazır örnekleri dest'e toplanarak karıştırılır; tek kaynak varsa sonuç birebir onunki.
    /// Dönen değer, kaynaklar arasında en çok okunan örnek sayısıdır.
    /// </summary>
    public int Read(Span<short> dest16kMono)
    {
        dest16kMono.Clear();
        int count = 0;
        lock (_gate)
        {
            foreach (var s in _sources.Values)
            {
                if (!s.Primed)
                {
                    // A source contributes nothing until it holds the delay plus one full read, so
                    // its first output lags by DelayMs; after draining it must build that delay
                    // again.
                    if (s.Q.Count < _delaySamples + dest16kMono.Length)
                        continue;
                    s.Primed = true;
                }
                int n = Math.Min(dest16kMono.Length, s.Q.Count);
                for (int i = 0; i < n; i++)
                {
                    // Summed in int and clamped, so loud sources saturate rather than wrap.
                    int v = dest16kMono[i] + s.Q.Dequeue();
                    dest16kMono[i] = (short)Math.Clamp(v, short.MinValue, short.MaxValue);
                }
                if (n > count)
                    count = n;
                if (s.Q.Count == 0) s.Primed = false;
            }
        }
        return count;
    }

    sealed class Source
    {
        public readonly Pcm16kMonoConverter Conv = new();
        public readonly Queue<short> Q = new();
        public bool Primed;
    }
}
