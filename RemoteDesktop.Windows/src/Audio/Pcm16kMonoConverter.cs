namespace RemoteDesktop.Windows.Audio;

/// <summary>
/// Herhangi bir oran ve kanal sayısındaki PCM'i 16 kHz mono'ya çevirir: kanallar ortalanır,
/// yüksek oranlar kutu süzgeciyle seyreltilir, düşük oranlar örnek tekrarıyla yükseltilir.
/// Durum çağrılar arasında korunur; oran değişince sıfırlanır.
/// </summary>
internal sealed class Pcm16kMonoConverter
{
    public const int TargetRate = 16000;

    private double _step;
    private int _rate;
    private double _need;
    private double _acc;

    public void Convert(ReadOnlySpan<short> interleaved, int channels, int sampleRate, Action<short> sink)
    {
        if (channels <= 0 || sampleRate <= 0)
            return;
        // Step is input samples per output sample: 48 kHz gives 3.0, 8 kHz gives 0.5. Only a rate
        // change resets state; a channel change keeps it.
        if (sampleRate != _rate)
        {
            _rate = sampleRate;
            _step = sampleRate / (double)TargetRate;
            _need = _step;
            _acc = 0;
        }

        int frames = interleaved.Length / channels;
        for (int f = 0; f < frames; f++)
        {
            int sum = 0;
            for (int ch = 0; ch < channels; ch++)
                sum += interleaved[f * channels + ch];
            Push((double)sum / channels, sink);
        }
    }

    public void Convert(ReadOnlySpan<float> interleaved, int channels, int sampleRate, Action<short> sink)
    {
        if (channels <= 0 || sampleRate <= 0)
            return;
        if (sampleRate != _rate)
        {
            _rate = sampleRate;
            _step = sampleRate / (double)TargetRate;
            _need = _step;
            _acc = 0;
        }

        int frames = interleaved.Length / channels;
        for (int f = 0; f < frames; f++)
        {
            double sum = 0;
            for (int ch = 0; ch < channels; ch++)
                sum += interleaved[f * channels + ch];
            // Float samples in ±1.0 are scaled to the short range before filtering.
            Push(sum / channels * 32767.0, sink);
        }
    }

    private void Push(double x, Action<short> sink)
    {
        if (_step <= 1.0)
        {
            // Upsampling repeats each sample 1/step times on average, the fraction carried in _acc:
            // 8 kHz gives 2 copies, 11.025 kHz 1 or 2 (about 1.45).
            _acc += 1.0 / _step;
            for (; _acc >= 1.0; _acc -= 1.0)
                sink(Clamp(x));
            return;
        }

        // _need is how much of the current output window is still unfilled. At 44.1 kHz (step
        // ≈2.756) two samples are added whole, 0.756 of the third closes the window, and its
        // remaining 0.244 starts the next one, leaving need ≈2.512.
        if (_need > 1.0)
        {
            _acc += x;
            _need -= 1.0;
            return;
        }

        _acc += x * _need;
        sink(Clamp(_acc / _step));
        double rest = 1.0 - _need;
        _acc = x * rest;
        _need = _step - rest;
    }

    private static short Clamp(double v) =>
        (short)Math.Clamp(Math.Round(v), short.MinValue, short.MaxValue);
}
