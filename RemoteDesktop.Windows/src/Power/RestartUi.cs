using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Windows.Power;

/// <summary>The client-side text for a restart state: one line on the remote-session toolbar, written as
/// a sentence rather than a code.</summary>
public static class RestartUi
{
    /// <summary>The line shown for <paramref name="state"/>. <paramref name="reason"/> decides the wording
    /// for cancellations and declines.</summary>
    public static string Text(RestartState state, string reason, int seconds)
    {
        switch (state)
        {
            case RestartState.CountingDown:
                // A negative seconds value is shown as 0.
                return $"Karşı bilgisayar {Math.Max(0, seconds)} sn içinde yeniden başlatılacak (karşı ekranda iptal edilebilir).";
            case RestartState.Initiating:
                return "Yeniden başlatılıyor — açılınca otomatik bağlanılacak (en çok 5 dk).";
            case RestartState.Cancelled:
                // Only "session" gets the lock/user-switch wording. Any other reason, including
                // "local" or null, reads as cancelled on the remote side.
                return reason == "session"
                    ? "Karşı bilgisayar kilitlendi ya da oturum değişti; yeniden başlatma iptal edildi."
                    : "Yeniden başlatma karşı bilgisayarda iptal edildi.";
            // Declined and every other state end here. An unrecognised reason gets the generic
            // line.
            default:
                return reason switch
                {
                    "not-allowed" => "Karşı bilgisayarda uzaktan yeniden başlatma izni kapalı.",
                    "unsupported" => "Karşı bilgisayar bu yeniden başlatma türünü desteklemiyor.",
                    "privacy" => "Önce gizlilik modunu kapatın.",
                    "busy" => "Az önce bir yeniden başlatma isteği vardı. Bir dakika sonra yeniden deneyin.",
                    "failed" => "Karşı bilgisayar yeniden başlatılamadı (yetki yok ya da Windows reddetti).",
                    _ => "Yeniden başlatma yapılamadı.",
                };
        }
    }
}
