/*
 * Holds the two storage warning texts and picks which ones still need showing from problem and
 * already-shown flags.
 */
namespace RemoteDesktop.App.Services;

/// <summary>Depolama sorunları için kullanıcıya gösterilecek uyarılar. Metinler yalnız Türkçe.</summary>
public static class StorageNotices
{
    public const string HostKeyUnreadable =
        "Bu bilgisayarın güvenlik kodu dosyası okunamadı ve kenara alındı. Rallazo'yı yeniden başlatınca yeni bir kod üretilecek; bu bilgisayara daha önce bağlanan kişiler 'güvenlik kodu değişti' uyarısı görecek ve kodu bu ekrandan doğrulamaları gerekecek.";

    public const string KnownHostsReset =
        "Kayıtlı güvenlik kodları okunamadı; bu bilgisayardan daha önce bağlandığınız bilgisayarlar ilk bağlantıda yeniden kaydedilecek.";

    public static IReadOnlyList<string> Pending(
        bool hostKeyUnreadable, bool knownHostsQuarantined, bool hostKeyShown, bool knownHostsShown)
    {
        // Each text is added only if its problem flag is set and its shown flag is not, host key
        // first; (true, true, false, true) gives just HostKeyUnreadable.
        var list = new List<string>(2);
        if (hostKeyUnreadable && !hostKeyShown) list.Add(HostKeyUnreadable);
        if (knownHostsQuarantined && !knownHostsShown) list.Add(KnownHostsReset);
        return list;
    }
}
