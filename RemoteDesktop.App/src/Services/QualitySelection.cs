using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Settings;

namespace RemoteDesktop.App.Services;

/// <summary>
/// İzleme kalitesi ayarlarının arayüz mantığı: seçim indeksleri ↔ <see cref="QualityPrefs"/> dönüşümleri, seçenek
/// etiketleri ve ayar kaydına uygulama. WPF'ten bağımsızdır.
/// </summary>
public static class QualitySelection
{
    /// <summary>Kullanıcıya gösterilen ön ayarlar, en iyi kaliteden en hızlıya sıralı.</summary>
    public static readonly QualityPreset[] Presets = [QualityPreset.Best, QualityPreset.Balanced, QualityPreset.Fast];

    /// <summary>
    /// Labels pair with Presets by index, so reordering one array without the other mislabels the
    /// choices.
    /// </summary>
    public static readonly string[] PresetLabels = ["En iyi", "Dengeli", "Hızlı"];

    /// <summary>Kare hızı seçenekleri; 0 = otomatik (ön ayara göre).</summary>
    public static readonly int[] FpsOptions = [0, 15, 30, 60];

    /// <summary>
    /// Labels pair with FpsOptions by index, and index 0 must stay the automatic option.
    /// </summary>
    public static readonly string[] FpsLabels = ["Otomatik", "15", "30", "60"];

    /// <summary>Bant genişliği üst sınırı seçenekleri (Mbit/sn); 0 = sınırsız. KB/sn'ye çevrilerek saklanır.</summary>
    public static readonly int[] BandwidthMbit = [0, 1, 2, 5, 10];

    /// <summary>
    /// Labels pair with BandwidthMbit by index. Stored values are 1→122, 2→244, 5→610 and 10→1221
    /// KB/s (for example, 1 000 000 / 8 / 1024 = 122.07).
    /// </summary>
    public static readonly string[] BandwidthLabels = ["Sınırsız", "1 Mbit", "2 Mbit", "5 Mbit", "10 Mbit"];

    /// <summary>Mbit/sn → KB/sn (1 Mbit/sn = 1 000 000 bit/sn; 0 = sınırsız).</summary>
    public static int MbitToKBps(int mbit) => mbit <= 0 ? 0 : (int)Math.Round(mbit * 1_000_000 / 8.0 / 1024);

    /// <summary>Seçim indekslerinden kalite ayarı oluşturur; aralık dışı indeksler ilk seçeneğe düşer.</summary>
    public static QualityPrefs ToPrefs(int presetIndex, int fpsIndex, int bandwidthIndex, bool lossless) => new QualityPrefs(
        Presets[Clamp(presetIndex, Presets.Length)],
        FpsOptions[Clamp(fpsIndex, FpsOptions.Length)],
        MbitToKBps(BandwidthMbit[Clamp(bandwidthIndex, BandwidthMbit.Length)]),
        lossless).Sanitize();

    /// <summary>Kalite ayarından seçim indekslerini bulur (listede olmayan değer en yakın seçeneğe çekilir).</summary>
    public static (int preset, int fps, int bandwidth, bool lossless) ToIndices(QualityPrefs p)
    {
        p = p.Sanitize();
        // A preset missing from the list gives -1, so it falls back to index 0 (best).
        int preset = Math.Max(0, Array.IndexOf(Presets, p.Preset));
        int fps = Nearest(FpsOptions, p.TargetFps);
        int bw = 0; // 0 KB/sn = sınırsız; aksi hâlde en yakın Mbit seçeneği
        if (p.BandwidthKBps > 0)
        {
            // The search starts at 1 so a positive limit never maps to unlimited. For example, 400
            // KB/s is 156 from 244 and 210 from 610, so it picks 2 Mbit.
            int best = 1;
            for (int i = 1; i < BandwidthMbit.Length; i++)
                if (Math.Abs(MbitToKBps(BandwidthMbit[i]) - p.BandwidthKBps) < Math.Abs(MbitToKBps(BandwidthMbit[best]) - p.BandwidthKBps))
                    best = i;
            bw = best;
        }

        return (preset, fps, bw, p.Lossless);
    }

    /// <summary>Kalite ayarını ayar kaydına uygular; kayıttaki diğer alanlar korunur.</summary>
    public static AppSettings Apply(AppSettings s, QualityPrefs p)
    {
        p = p.Sanitize();
        return s with { QualityPreset = (int)p.Preset, QualityTargetFps = p.TargetFps, QualityBandwidthKBps = p.BandwidthKBps, QualityLossless = p.Lossless };
    }

    /// <summary>
    /// Out-of-range indices go to the first option, not to the nearest end.
    /// </summary>
    private static int Clamp(int i, int len) => i < 0 || i >= len ? 0 : i;

    private static int Nearest(int[] options, int value)
    {
        // Zero or negative means automatic.
        if (value <= 0) return 0;
        // Positive values never map to automatic. Ties keep the earlier option, so 45 fps gives
        // 30, not 60.
        int best = 1;
        for (int i = 2; i < options.Length; i++)
            if (Math.Abs(options[i] - value) < Math.Abs(options[best] - value)) best = i;
        return best;
    }
}
