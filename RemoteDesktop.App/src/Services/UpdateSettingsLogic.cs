using RemoteDesktop.Core.Update;

namespace RemoteDesktop.App.Services;

/// <summary>
/// Güncelleme ayarlarının arayüz mantığı (WPF'ten bağımsız): kanal ve uygulama kipi etiketleri, indeks ↔ değer
/// dönüşümleri, ayarların düzenlenebilirliği, sürüm satırı ve güncelleme sorusu metinleri.
/// </summary>
public static class UpdateSettingsLogic
{
    public static readonly UpdateChannel[] Channels = [UpdateChannel.Stable, UpdateChannel.Beta, UpdateChannel.Off];

    /// <summary>
    /// Labels pair with Channels by index.
    /// </summary>
    public static readonly string[] ChannelLabels = ["Kararlı", "Beta", "Kapalı"];

    public static readonly UpdateApplyMode[] Modes =
        [UpdateApplyMode.Prompted, UpdateApplyMode.Automatic];

    /// <summary>
    /// Labels pair with Modes by index.
    /// </summary>
    public static readonly string[] ModeLabels = ["Sor", "Oturum yokken otomatik"];

    /// <summary>
    /// An unknown channel maps to index 0, so it shows as stable.
    /// </summary>
    public static int ChannelIndex(UpdateChannel c) => Math.Max(0, Array.IndexOf(Channels, c));

    /// <summary>
    /// Out-of-range indices fall back to Stable.
    /// </summary>
    public static UpdateChannel ChannelFromIndex(int i) => i < 0 || i >= Channels.Length ? UpdateChannel.Stable : Channels[i];

    public static int ModeIndex(UpdateApplyMode m) => Math.Max(0, Array.IndexOf(Modes, m));

    /// <summary>
    /// Out-of-range indices fall back to Prompted.
    /// </summary>
    public static UpdateApplyMode ModeFromIndex(int i) => i < 0 || i >= Modes.Length ? UpdateApplyMode.Prompted : Modes[i];

    public static string ChannelLabel(UpdateChannel c) => ChannelLabels[ChannelIndex(c)];

    /// <summary>Ayarların durumu: paketli kurulumda güncellemeleri mağaza yönetir; yönetici olarak çalışırken kapalıdır;
    /// aksi hâlde düzenlenebilir.</summary>
    public static Availability For(bool packaged, bool elevated)
        => packaged ? Availability.StoreManaged
        : elevated ? Availability.ElevatedOff
        : Availability.Editable;

    /// <summary>Bilgilendirme satırı; düzenlenebilir durumda yoktur.</summary>
    public static string? Note(Availability a) => a switch
    {
        Availability.StoreManaged => "Güncellemeleri Microsoft Store yönetir.",
        Availability.ElevatedOff => "Yönetici kipinde otomatik güncelleme kapalıdır; Rallazo'yı normal açıp güncelleyin.",
        _ => null,
    };

    /// <summary>Sürüm satırı; sürümün <c>+</c> sonrası kısmı gösterilmez.</summary>
    public static string VersionLine(string current) => "Sürüm: " + ShortVersion(current);

    /// <summary>Sürüm dizgesinin <c>+</c> öncesi; boşsa "—".</summary>
    public static string ShortVersion(string? v) => string.IsNullOrWhiteSpace(v) ? "—" : v.Split('+')[0];

    /// <summary>Güncelleme sorusunun başlığı.</summary>
    public static string AskTitle => "Güncelleme hazır";

    /// <summary>
    /// Both versions are shown without anything from the first '+' onward.
    /// </summary>
    public static string AskText(string newVersion, UpdateChannel channel, string currentVersion)
        => $"Rallazo {ShortVersion(newVersion)} ({ChannelLabel(channel)} kanalı) indirildi ve imzası doğrulandı. "
         + $"Şimdi güncellenip yeniden başlatılsın mı?\n\nGeçerli sürüm: {ShortVersion(currentVersion)}.\n"
         + "Açık oturumlarınız varsa güncelleme onlar bitene kadar bekler.";

    /// <summary>Güncelleme ayarlarının düzenlenebilirlik durumu.</summary>
    public enum Availability
    {
        /// <summary>
        /// For checks packaged first, so a packaged build running elevated reports StoreManaged.
        /// </summary>
        Editable,
        StoreManaged,
        ElevatedOff,
    }
}
