using System.Linq;

namespace RemoteDesktop.Windows.Privacy;

/// <summary>
/// Gizlilik kapatmasının sabit metni ve bağlanan peer'ın görünen adını yerleştiren format.
/// </summary>
public static class PrivacyOverlayText
{
    // {0}: bağlanan peer'ın görünen adı.
    public const string Line1Format =
        "Bu bilgisayar şu anda uzaktan yönetiliyor. Ekran gizlilik için karartıldı. " +
        "Bağlanan: {0}. Çıkmak için Ctrl+Alt+Del'e basın.";

    public const string Line2 =
        "Sizi telefonla arayıp 'destek' diyen birine izin verdiyseniz hemen Ctrl+Alt+Del'e basın; " +
        "banka ya da para işlemi yapılmasına izin vermeyin.";

    /// <summary>
    /// <paramref name="peerDisplayId"/>'den yalnız harf, rakam ve boşlukları alır (en çok 24 karakter),
    /// <see cref="Line1Format"/>'a yerleştirir ve bir boş satırdan sonra <see cref="Line2"/>'yi ekler.
    /// Ad boş kalırsa "bilinmeyen" yazılır.
    /// </summary>
    public static string Build(string? peerDisplayId)
    {
        // Punctuation, symbols and line breaks are dropped. The 24-character cut happens before
        // Trim, so leading spaces count toward it. For example, "Ali-01!" becomes "Ali01".
        var peerName = new string((peerDisplayId ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ').Take(24).ToArray()).Trim();
        // This also covers a name that held only spaces or symbols.
        if (peerName.Length == 0)
        {
            peerName = "bilinmeyen";
        }
        return string.Format(Line1Format, peerName) + Environment.NewLine + Environment.NewLine + Line2;
    }
}
