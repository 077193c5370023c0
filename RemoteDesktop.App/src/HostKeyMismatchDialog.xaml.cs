using System.Windows;
using System.Windows.Controls;
using RemoteDesktop.App.Services;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Windows.Input;

namespace RemoteDesktop.App;

/// <summary>
/// Uzak bilgisayarın güvenlik kaydı uyuşmadığında gösterilen uyarı. Değişen kodu
/// gösterir; yeni koda yalnız kullanıcı onu yazınca ve fiziksel girdiyle güvenilir.
/// </summary>
public partial class HostKeyMismatchDialog : Window
{
    private readonly HostKeyMismatch _m;
    private readonly KnownHostStore _store;

    private HostKeyMismatchDialog(HostKeyMismatch m, KnownHostStore store, string displayTarget)
    {
        InitializeComponent();
        _m = m;
        _store = store;

        TargetText.Text = displayTarget;
        BodyText.Text = HostKeyDialogLogic.Body(m.Kind);

        // Only a Mismatch shows the codes and the trust button. Any other kind shows just the body
        // text and offers no way to trust.
        bool changed = m.Kind == PinCheck.HostKeyMismatch;
        ChangedPanel.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
        TrustButton.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
        if (changed)
        {
            (string pinned, string presented) = HostKeyDialogLogic.Codes(m.PinnedKey, m.PresentedKey);
            OldCodeText.Text = pinned;
            NewCodeText.Text = presented;
            Sec01Text.Text = "Kodu yalnız karşı bilgisayarın Ayarlar ekranından, tanıdığınız " +
                "birinin okumasıyla alın. Sizi arayan birinin söylediği koda güvenmeyin.";
        }
    }

    private void TypedCode_Changed(object sender, TextChangedEventArgs e)
    {
        // This runs on every keystroke, so the button follows the typed text exactly.
        bool canTrust = HostKeyDialogLogic.TrustEnabled(_m.Kind, TypedCodeBox.Text, _m.PresentedKey);
        TrustButton.IsEnabled = canTrust;
        bool mismatch = HostKeyDialogLogic.ShowMismatchHint(_m.Kind, TypedCodeBox.Text, _m.PresentedKey);
        HintText.Text = mismatch ? "Kodlar uyuşmuyor; bağlanmayın." : "";
        HintText.Visibility = mismatch ? Visibility.Visible : Visibility.Collapsed;
        // Editing hides the physical-input warning, so it only reflects the latest click.
        PhysicalOnlyText.Visibility = Visibility.Collapsed;
    }

    private void Trust_Click(object sender, RoutedEventArgs e)
    {
        // Input counts as physical only if the last message was not injected by Rallazo and there
        // was no remote input within the default window.
        bool physical = PrivacyUi.PhysicalInputOnly(
            InjectedInputCheck.LastMessageWasInjectedByRallazo(),
            InjectedInputCheck.RemoteInputWithin(InjectedInputCheck.DefaultWindow));
        if (!physical)
        {
            PhysicalOnlyText.Visibility = Visibility.Visible;
            return;
        }
        // The check is repeated at click time instead of relying on the button state, and a null
        // presented key is never stored.
        if (!HostKeyDialogLogic.TrustEnabled(_m.Kind, TypedCodeBox.Text, _m.PresentedKey) ||
            _m.PresentedKey is null)
        {
            return;
        }
        // Trust is recorded under TargetDeviceId, never under the display text.
        _store.Trust(_m.TargetDeviceId, _m.PresentedKey, DateTime.UtcNow);
        AppDialog.Info(this, "Güvenlik kaydı güncellendi",
            "Güvenlik kaydı güncellendi. Şimdi isterseniz yeniden bağlanabilirsiniz.");
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// <paramref name="displayTarget"/> yalnız gösterim içindir; güven kaydı
    /// uyuşmazlığın TargetDeviceId değeriyle yapılır.
    /// </summary>
    public static void Show(Window owner, HostKeyMismatch m, KnownHostStore store, string displayTarget)
    {
        var window = new HostKeyMismatchDialog(m, store, displayTarget);
        // The owner is set only if it is visible. The dialog is modeless.
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        window.Show();
        window.Activate();
    }
}
