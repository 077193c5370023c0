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
    private readonly HostKeyMismatch _mismatch;
    private readonly KnownHostStore _store;

    private HostKeyMismatchDialog(HostKeyMismatch mismatch, KnownHostStore store, string displayTarget)
    {
        InitializeComponent();
        _mismatch = mismatch;
        _store = store;

        TargetText.Text = displayTarget;
        BodyText.Text = HostKeyDialogLogic.Body(mismatch.Kind);

        // Only a Mismatch shows the codes and the trust button. Any other kind shows just the body
        // text and offers no way to trust.
        bool changed = mismatch.Kind == PinCheck.HostKeyMismatch;
        ChangedPanel.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
        TrustButton.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
        if (changed)
        {
            (string pinned, string presented) = HostKeyDialogLogic.Codes(mismatch.PinnedKey, mismatch.PresentedKey);
            OldCodeText.Text = pinned;
            NewCodeText.Text = presented;
            CodeSourceWarningText.Text = HostKeyDialogLogic.CodeSourceWarning;
        }
    }

    private void TypedCode_Changed(object sender, TextChangedEventArgs e)
    {
        // This runs on every keystroke, so the button follows the typed text exactly.
        bool canTrust = HostKeyDialogLogic.TrustEnabled(_mismatch.Kind, TypedCodeBox.Text, _mismatch.PresentedKey);
        TrustButton.IsEnabled = canTrust;
        bool mismatch = HostKeyDialogLogic.ShowMismatchHint(_mismatch.Kind, TypedCodeBox.Text, _mismatch.PresentedKey);
        HintText.Text = mismatch ? HostKeyDialogLogic.MismatchHint : "";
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
        if (!HostKeyDialogLogic.TrustEnabled(_mismatch.Kind, TypedCodeBox.Text, _mismatch.PresentedKey) ||
            _mismatch.PresentedKey is null)
        {
            return;
        }
        // Trust is recorded under TargetDeviceId, never under the display text.
        _store.Trust(_mismatch.TargetDeviceId, _mismatch.PresentedKey, DateTime.UtcNow);
        AppDialog.Info(this, "Güvenlik kaydı güncellendi",
            HostKeyDialogLogic.TrustedInfo);
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// <paramref name="displayTarget"/> yalnız gösterim içindir; güven kaydı
    /// uyuşmazlığın TargetDeviceId değeriyle yapılır.
    /// </summary>
    public static void Show(Window owner, HostKeyMismatch mismatch, KnownHostStore store, string displayTarget)
    {
        var window = new HostKeyMismatchDialog(mismatch, store, displayTarget);
        // The owner is set only if it is visible. The dialog is modeless.
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        window.Show();
        window.Activate();
    }
}
