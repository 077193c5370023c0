using System.Diagnostics;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Settings;

namespace RemoteDesktop.App;

/// <summary>Ayarlar penceresi.</summary>
public partial class SettingsWindow : Window
{
    private readonly IAppSettingsStore _store;
    private AppSettings _settings;
    private const int MinPasswordLength = 6;

    public AppSettings Saved { get; private set; }

    public SettingsWindow(IAppSettingsStore store)
    {
        InitializeComponent();
        _store = store;
        _settings = store.LoadOrCreate();

        // Stored values with no matching radio button fall back to the first option, so the groups
        // never start empty.
        Select(PasswordLengthGroup, _settings.SessionPasswordLength);
        Select(MaxSessionsGroup, _settings.MaxConcurrentSessions);

        RefreshPersistentState();
        RefreshLockScreenState();
        if (RemoteDesktop.Windows.Storage.PackagedApp.IsPackaged)
            NavLock.Visibility = System.Windows.Visibility.Collapsed;
    }

    // ---- Yardımcılar -----------------------------------------------------

    private static void Select(Panel group, int value)
    {
        RadioButton? first = null;
        foreach (var child in group.Children)
        {
            if (child is not RadioButton rb) continue;
            first ??= rb;
            if (rb.Tag?.ToString() == value.ToString()) { rb.IsChecked = true; return; }
        }
        if (first is not null) first.IsChecked = true;
    }

    /// <summary>
    /// Returns the fallback when nothing is checked or the checked Tag is not an integer, keeping
    /// the stored value.
    /// </summary>
    private static int Read(Panel group, int fallback)
    {
        foreach (var child in group.Children)
            if (child is RadioButton rb && rb.IsChecked == true)
                if (int.TryParse(rb.Tag?.ToString(), out var value)) return value;
        return fallback;
    }

    private void RefreshPersistentState()
    {
        var has = _settings.HasPersistentPassword;
        PersistentStateDot.Fill = (Brush)FindResource(has ? "Success" : "TextMuted");
        PersistentStateText.Text = has
            ? "Kalıcı şifre tanımlı — denetimsiz erişim açık."
            : "Kalıcı şifre yok — her bağlantı için onay istenir.";
        RemovePersistentButton.IsEnabled = has;
    }

    private void ShowError(string? message)
    {
        PasswordError.Text = message ?? "";
        PasswordError.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- Kaydet ----------------------------------------------------------

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var newPass = NewPasswordBox.Password;
        var confirm = ConfirmPasswordBox.Password;

        var updated = _settings with
        {
            SessionPasswordLength = Read(PasswordLengthGroup, _settings.SessionPasswordLength),
            MaxConcurrentSessions = Read(MaxSessionsGroup, _settings.MaxConcurrentSessions),
        };

        // Kalıcı şifre boşsa dokunma (mevcut kalır); doluysa doğrula ve sakla.
        if (!string.IsNullOrEmpty(newPass) || !string.IsNullOrEmpty(confirm))
        {
            if (newPass.Length < MinPasswordLength)
            {
                ShowError($"Kalıcı şifre en az {MinPasswordLength} karakter olmalı.");
                NewPasswordBox.Focus();
                return;
            }
            if (newPass != confirm)
            {
                ShowError("Şifreler eşleşmiyor.");
                ConfirmPasswordBox.Focus();
                return;
            }
            // The key is derived with the existing AuthSalt, so the salt must stay unchanged for
            // old and new keys to verify alike.
            updated = updated with
            {
                PersistentPasswordKey = PasswordVerifier.DeriveKey(newPass, _settings.AuthSalt),
            };
        }

        // The store is written before DialogResult is set; a throwing Save leaves the window open
        // and Saved unchanged.
        _store.Save(updated);
        Saved = updated;
        DialogResult = true;
    }

    /// <summary>
    /// Removal saves at once, independent of the Save button, and updates Saved so the caller sees
    /// the change even if the window is then closed.
    /// </summary>
    private void RemovePersistent_Click(object sender, RoutedEventArgs e)
    {
        if (!AppDialog.Confirm(this, "Kalıcı şifreyi kaldır",
            "Denetimsiz erişim kapatılacak. Bundan sonra bu makineye gelen her bağlantı için sizin onayınız istenecek.",
            "Kaldır", danger: true))
            return;

        _settings = _settings with { PersistentPasswordKey = null };
        _store.Save(_settings);
        Saved = _settings;
        NewPasswordBox.Clear();
        ConfirmPasswordBox.Clear();
        ShowError(null);
        RefreshPersistentState();
    }

    // ---- Kilit ekranı servisi --------------------------------------------

    private const string LockScreenServiceName = "RallazoService";

    /// <summary>
    /// Any failure while listing services is reported as not installed, so the toggle then offers
    /// installation.
    /// </summary>
    private static bool IsLockScreenInstalled()
    {
        // Hizmet denetleyicisi kurulu olmayan hedefte az bilinen istisnalar fırlatabilir.
        try
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == LockScreenServiceName);
        }
        catch
        {
            return false;
        }
    }

    private void RefreshLockScreenState()
    {
        var installed = IsLockScreenInstalled();
        LockScreenStateDot.Fill = (Brush)FindResource(installed ? "Success" : "TextMuted");
        LockScreenStateText.Text = installed
            ? "Kilitliyken erişim AÇIK — servis kurulu."
            : "Kilitliyken erişim kapalı.";
        LockScreenToggleButton.Content = installed ? "Kilitliyken erişimi kaldır" : "Kilitliyken erişime izin ver";
    }

    private void LockScreenToggle_Click(object sender, RoutedEventArgs e)
    {
        // Installation state is re-read from the service list on click rather than trusted from
        // what the window last displayed.
        var installed = IsLockScreenInstalled();

        // Kurulum öncesi koşul — kalıcı şifre yoksa kilit ekranında şifre sorulamaz.
        if (!installed && !_store.LoadOrCreate().HasPersistentPassword)
        {
            AppDialog.Info(this, "Kilitliyken erişim",
                "Önce bir KALICI şifre belirleyip Kaydet'e basın; kilitliyken erişim kalıcı şifreye dayanır.");
            return;
        }

        // The same executable is relaunched elevated with a flag; a missing process path silently
        // does nothing.
        var path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path)) return;

        var psi = new ProcessStartInfo
        {
            FileName = path,
            Arguments = installed ? "--uninstall-lockscreen" : "--install-lockscreen",
            UseShellExecute = true, // yetki yükseltme (UAC) için
            Verb = "runas",
        };
        try
        {
            var process = Process.Start(psi);
            if (process is not null)
            {
                process.EnableRaisingEvents = true;
                // Exited fires on a worker thread, so the refresh is marshalled back to the UI
                // thread.
                process.Exited += (_, _) => Dispatcher.Invoke(RefreshLockScreenState);
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // UAC istemi iptal edildi — sessizce geç (durum değişmedi).
        }
    }

    // ---- Kapat -----------------------------------------------------------

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Checked fires during InitializeComponent for the IsChecked radio button, before later named
    /// elements exist, hence the null guard.
    /// </summary>
    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (CatSecurity is null || CatLock is null || CatSession is null
            || NavSecurity is null || NavLock is null || NavSession is null)
            return;
        CatSecurity.Visibility = NavSecurity.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CatLock.Visibility = NavLock.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CatSession.Visibility = NavSession.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }
}
