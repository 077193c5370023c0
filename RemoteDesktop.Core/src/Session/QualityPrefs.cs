namespace RemoteDesktop.Core.Session;

/// <summary>Image-quality presets, ordered from the best picture to the fastest.</summary>
public enum QualityPreset { Best, Balanced, Fast }

/// <summary>
/// The viewer's wishes for the picture, sent to the host: preset, frame rate (0 = automatic for the
/// preset), bandwidth cap in KB/s (0 = unlimited) and lossless (no video codec).
/// </summary>
public sealed record QualityPrefs(QualityPreset Preset, int TargetFps, int BandwidthKBps, bool Lossless)
{
    public static QualityPrefs Default { get; } = new(QualityPreset.Balanced, 0, 0, false);

    /// <summary>An unknown preset becomes Balanced, the frame rate 0 or 1..60, the bandwidth 0 or at least 32 KB/s.</summary>
    public QualityPrefs Sanitize() => new(
        Enum.IsDefined(Preset) ? Preset : QualityPreset.Balanced,
        TargetFps <= 0 ? 0 : Math.Min(TargetFps, 60),
        BandwidthKBps <= 0 ? 0 : Math.Max(BandwidthKBps, 32),
        Lossless);

    /// <summary>Frames per second the host aims at: the chosen rate, or 30 (15 for Fast on a capped link).</summary>
    internal int EffectiveFps => TargetFps > 0 ? TargetFps : Preset == QualityPreset.Fast && BandwidthKBps > 0 ? 15 : 30;
}
