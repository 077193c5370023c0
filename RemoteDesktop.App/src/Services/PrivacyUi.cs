/*
 * Maps session privacy state and host conditions to privacy-mode text, button state and
 * accessibility labels for the UI, with no state of its own. Describe turns a PrivacyState into a
 * visual, an optional status message and a hold time. Tooltip and AutomationName then derive their
 * text from that visual.
 */
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.App.Services;

public static class PrivacyUi
{
    public const string PhysicalOnlyMessage = "Bu ayar yalnız bilgisayarın başından değiştirilebilir.";
    /// <summary>
    /// Composite format string; the caller supplies the connecting party's label for {0}.
    /// </summary>
    public const string ApprovalText = "Bağlanan kişi ({0}) ekranınızı karartmak ve klavye/farenizi kilitlemek istiyor. Ne yaptığını göremeyeceksiniz.";
    public const string HostBannerText = "Gizlilik modu açık: ekranınız uzaktan karartıldı. Çıkmak için Ctrl+Alt+Del'e basın.";
    public const string AgentTooltip = "Kilit ekranında kullanılamaz";

    /// <summary>
    /// True only when the input is neither injected by Rallazo nor recent remote input.
    /// </summary>
    public static bool PhysicalInputOnly(bool injectedByRallazo, bool remoteInputRecent)
        => !injectedByRallazo && !remoteInputRecent;

    public enum ButtonMode { Hidden, Disabled, Enabled }

    /// <summary>
    /// Agent connections take priority: the button is Disabled even when privacy is available, and
    /// it is Hidden only when privacy is unavailable on a non-agent connection.
    /// </summary>
    public static ButtonMode Button(bool privacyAvailable, bool connectedToAgent)
        => connectedToAgent ? ButtonMode.Disabled : privacyAvailable ? ButtonMode.Enabled : ButtonMode.Hidden;

    public enum Visual { Off, Pending, On }

    /// <summary>
    /// The third value is 0 when there is no message to keep, 8 for every named failure or refusal
    /// reason, and 6 for the generic fallback.
    /// </summary>
    public static (Visual Visual, string? Status, int HoldSeconds) Describe(PrivacyState state)
    {
        // An active session shows On with no message, whatever the last Reason holds.
        if (state.On) return (Visual.On, null, 0);
        // RequestedByYou is the only reason that yields Pending. Endings the local user or the
        // peer's hotkey triggered go back to Off silently, and any unlisted reason gets the
        // generic closing message.
        return state.Reason switch
        {
            PrivacyReason.RequestedByYou => (Visual.Pending, "Karşı bilgisayardaki kişinin onayı bekleniyor…", 0),
            PrivacyReason.EndedByYou or PrivacyReason.PeerEndedByHotkey => (Visual.Off, null, 0),
            PrivacyReason.Cancelled => (Visual.Off, "Karşıdaki kişi Ctrl+Alt+Del ile gizlilik modunu kapattı.", 8),
            PrivacyReason.Rejected => (Visual.Off, "Karşıdaki kişi gizlilik modunu reddetti. Bu oturumda tekrar istenemez.", 8),
            PrivacyReason.Locked => (Visual.Off, "Gizlilik modu kapandı: ekran kilitlendi.", 8),
            PrivacyReason.OperationDied => (Visual.Off, "Gizlilik modu kapandı: bağlantı kesildi.", 8),
            PrivacyReason.CurtainOpenFailed => (Visual.Off, "Gizlilik modu açılamadı: ekran güvenli biçimde karartılamadı.", 8),
            PrivacyReason.RefusedByPolicy => (Visual.Off, "Karşı bilgisayar gizlilik moduna izin vermiyor ya da bu oturumda tekrar istenemez.", 8),
            PrivacyReason.Unsupported => (Visual.Off, "Bu bilgisayar gizlilik modunu desteklemiyor.", 8),
            PrivacyReason.Displaced => (Visual.Off, "Gizlilik modu başka bir oturum tarafından açıldı.", 8),
            _ => (Visual.Off, "Gizlilik modu kapandı.", 6),
        };
    }

    /// <summary>
    /// Off, and any value not listed, describes the action of turning privacy on, so the text names
    /// what pressing the button will do.
    /// </summary>
    public static string Tooltip(Visual v) => v switch
    {
        Visual.Pending => "Karşı bilgisayarın onayı bekleniyor",
        Visual.On => "Karşı bilgisayarın ekranını açık göster (gizlilik modunu kapat)",
        _ => "Karşı bilgisayarın ekranını karart (gizlilik modu)",
    };

    /// <summary>
    /// Accessible names follow the same three cases as the tooltip, with Off as the default arm.
    /// </summary>
    public static string AutomationName(Visual v) => v switch
    {
        Visual.Pending => "Gizlilik modu onay bekliyor",
        Visual.On => "Gizlilik modu açık, kapatmak için basın",
        _ => "Gizlilik modunu aç",
    };
}
