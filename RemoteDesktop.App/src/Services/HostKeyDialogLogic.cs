using RemoteDesktop.Core.Auth;

namespace RemoteDesktop.App.Services;

/// <summary>
/// Texts and rules for the dialog shown when a remote computer's security code has changed or is no
/// longer sent. The connection is refused in both cases.
/// </summary>
public static class HostKeyDialogLogic
{
    public const string CodeSourceWarning =
        "Kodu yalnız karşı bilgisayarın Ayarlar ekranından, tanıdığınız birinin okumasıyla alın. Sizi arayan birinin söylediği koda güvenmeyin.";
    public const string ChangedText =
        "Karşı bilgisayarın güvenlik kodu değişti. Bu, Rallazo'nın yeniden kurulduğu anlamına gelebilir; ama bağlantıya biri araya giriyor da olabilir. Güvenliğiniz için bağlanılmadı.";
    public const string MissingText =
        "Karşı bilgisayar güvenlik kodunu göstermedi. Daha önce gösteriyordu. Karşı bilgisayardaki Rallazo eski bir sürüme dönmüş ya da bağlantıya biri araya giriyor olabilir. Güvenliğiniz için bağlanılmadı.";
    public const string MismatchHint = "Kodlar uyuşmuyor; bağlanmayın.";
    public const string TrustedInfo =
        "Güvenlik kaydı güncellendi. Şimdi isterseniz yeniden bağlanabilirsiniz.";

    /// <summary>
    /// Trust is offered only for a changed key, never a missing one. The typed code must also match
    /// the short code of the key the remote actually presented; a null or empty key never enables
    /// it.
    /// </summary>
    public static bool TrustEnabled(PinCheck kind, string typedCode, byte[]? presentedKey)
        => kind == PinCheck.HostKeyMismatch && presentedKey is { Length: > 0 } && HostKey.CodesMatch(typedCode, HostKey.ShortCode(presentedKey));

    /// <summary>
    /// The hint waits until the typed text normalizes to a code, so blank or half-typed input shows
    /// nothing.
    /// </summary>
    public static bool ShowMismatchHint(PinCheck kind, string typedCode, byte[]? presentedKey)
        => kind == PinCheck.HostKeyMismatch
           && HostKey.NormalizeCode(typedCode) is not null
           && !TrustEnabled(kind, typedCode, presentedKey);

    public static string Body(PinCheck kind) => kind == PinCheck.HostKeyMismatch ? ChangedText : MissingText;

    /// <summary>
    /// A null or empty key shows "—" instead of a code.
    /// </summary>
    public static (string Pinned, string Received) Codes(byte[]? pinned, byte[]? presented) =>
        (pinned is { Length: > 0 } ? HostKey.ShortCode(pinned!) : "—",
         presented is { Length: > 0 } ? HostKey.ShortCode(presented!) : "—");
}
