/*
 * Collects a password in a modal window, keeping a masked box and a plain-text box in step so the
 * user can toggle whether the text is shown. Connect stores the typed text in Password and closes
 * with a true result only when it is non-empty. Cancel closes with false and leaves Password
 * empty.
 */
using System.Windows;

namespace RemoteDesktop.App;

/// <summary>
/// Bir cihaza baglanirken sifre ister.
/// Modal password entry for a connection.
/// </summary>
public partial class PasswordPromptDialog : Window
{
    /// <summary>Kullanicinin girdigi sifre; iptal edilirse bos kalir.</summary>
    /// <remarks>The password entered, or empty when cancelled.</remarks>
    public string Password { get; private set; } = string.Empty;

    public PasswordPromptDialog(string displayName, string deviceId)
    {
        InitializeComponent();
        TitleText.Text = displayName;
        SubtitleText.Text = deviceId;
        // Focus waits for Loaded so typing goes straight into the masked box once the window is
        // shown.
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private void Reveal_Changed(object sender, RoutedEventArgs e)
    {
        if (RevealBox.IsChecked == true)
        {
            // The text is copied before the boxes swap visibility, so the newly visible box holds
            // what was typed so far.
            PlainBox.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PlainBox.Visibility = Visibility.Visible;
            PlainBox.Focus();
            // Moves the caret to the end so typing continues after the existing text.
            PlainBox.CaretIndex = PlainBox.Text.Length;
        }
        else
        {
            PasswordBox.Password = PlainBox.Text;
            PlainBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
        }
    }

    /// <summary>
    /// Reads whichever box is currently visible, since only that one is being edited.
    /// </summary>
    private string CurrentPassword =>
        RevealBox.IsChecked == true ? PlainBox.Text : PasswordBox.Password;

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Empty input keeps the dialog open and returns focus to the active box instead of
        // closing.
        if (string.IsNullOrEmpty(CurrentPassword))
        {
            if (RevealBox.IsChecked == true)
                PlainBox.Focus();
            else
                PasswordBox.Focus();
            return;
        }

        Password = CurrentPassword;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
