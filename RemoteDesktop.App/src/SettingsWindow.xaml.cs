/*
 * Shows the host's settings, lets the user edit them, and writes them back through the settings
 * store. The constructor loads stored settings into radio groups, check boxes and text boxes. It
 * then takes a string snapshot of the form; every later change event compares a new snapshot
 * against it to mark unsaved sections and to ask before closing. Save_Click checks permissions,
 * the proxy and the password in turn, and stores one updated record only if every check passes.
 * Removing the persistent password and the lock-screen toggle take effect at once, apart from
 * Save.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RemoteDesktop.App.Services;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Net;
using RemoteDesktop.Core.Settings;
using RemoteDesktop.Windows.Input;

namespace RemoteDesktop.App;

/// <summary>Host ayar penceresi: sol kategori listesi, başlıklı bölümler. Kalıcı şifre ve kilit
/// ekranında erişim doğrudan eylemdir; diğer ayarlar Kaydet ile yazılır.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Load and save go through this store; LockScreenToggle_Click reads it again so that it sees
    /// stored settings rather than form values.
    /// </summary>
    private readonly IAppSettingsStore _store;
    /// <summary>
    /// Working copy of the stored settings. RemovePersistent_Click replaces it, so a later Save
    /// builds on the version without the key.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// Base address used only by the proxy test. When it is empty, the test stops before any
    /// request is made.
    /// </summary>
    private readonly string _serverBaseUrl;
    /// <summary>
    /// Null until something is written. Both Save and removing the persistent password set it, so
    /// the caller can read the last stored record even when no dialog result is set.
    /// </summary>
    public AppSettings? Saved { get; private set; }

    /// <summary>Formun açılıştaki (kaydedilmiş) durumunun anlık görüntüsü.</summary>
    private string[]? _baseline;
    /// <summary>
    /// True when the proxy password box was empty as loaded. OnFormChanged uses it to decide
    /// whether clearing the box again still counts as a change.
    /// </summary>
    private bool _proxyPassBaselineEmpty;
    /// <summary>
    /// Stands in for the proxy password inside the snapshot, so the secret itself is never read
    /// into a comparison string.
    /// </summary>
    private bool _proxyPassTouched;
    /// <summary>
    /// Set after a successful Save or a confirmed discard, so OnClosing does not ask again.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Set when the Windows session ends, so closing never stops on the unsaved-changes prompt.
    /// </summary>
    private bool _sessionEnding;

    /// <summary>
    /// When false, Save keeps the stored update channel and apply mode and ignores the radio
    /// groups. The snapshot still reads those groups.
    /// </summary>
    private readonly bool _updateEditable;

    public SettingsWindow(IAppSettingsStore store, string? hostSecurityCode = null,
        string currentVersion = "", bool packaged = false, bool elevated = false,
        string serverBaseUrl = "")
    {
        InitializeComponent();
        // Keeps the window 40 units shorter than the work area, so it fits on screen.
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        _store = store;
        _serverBaseUrl = serverBaseUrl;
        _settings = store.LoadOrCreate();
        LoadProxy();
        // The Select helpers fall back to the first button when no tag matches the stored value.
        Select(PasswordLengthGroup, _settings.SessionPasswordLength);
        Select(MaxSessionsGroup, _settings.MaxConcurrentSessions);
        AllowPrivacyCheck.IsChecked = _settings.AllowPrivacyMode;
        AllowRestartCheck.IsChecked = _settings.AllowRemoteRestart;
        SecurityCodeText.Text = hostSecurityCode ?? "—";
        VersionLine.Text = UpdateSettingsLogic.VersionLine(currentVersion);
        VersionLine.ToolTip = currentVersion;
        // Both the visibility of the update options and the save-time editable flag come from this
        // one availability value.
        var avail = UpdateSettingsLogic.For(packaged, elevated);
        UpdateOptions.Visibility = avail == UpdateSettingsLogic.Availability.Editable
            ? Visibility.Visible : Visibility.Collapsed;
        var note = UpdateSettingsLogic.Note(avail);
        if (note is not null) { UpdateNote.Text = note; UpdateNote.Visibility = Visibility.Visible; }
        Select(UpdateChannelGroup, UpdateSettingsLogic.ChannelIndex(_settings.UpdateChannel));
        Select(UpdateModeGroup, UpdateSettingsLogic.ModeIndex(_settings.UpdateApplyMode));
        _updateEditable = avail == UpdateSettingsLogic.Availability.Editable;
        // Both refresh methods end in RefreshRestartPanel, so the restart panel already matches
        // password and service state before the baseline is taken.
        RefreshPersistentState();
        RefreshLockScreenState();
        if (RemoteDesktop.Windows.Storage.PackagedApp.IsPackaged)
            NavLock.Visibility = Visibility.Collapsed;   // kilit ekranı servisi Paketlenmiş'ta yok
        // Read before the snapshot, after LoadProxy has filled the box with the stored password.
        _proxyPassBaselineEmpty = !HasText(ProxyPassBox);
        // Every control is filled before this point, so values set during loading never count as
        // unsaved. The change handlers are attached only afterwards.
        _baseline = Snapshot();                                  // poz: kaydedilmiş durum
        // The handler is detached again when the window closes, so the application-level event
        // does not keep calling into a closed window.
        Application.Current.SessionEnding += OnSessionEnding;
        Closed += (_, _) => Application.Current.SessionEnding -= OnSessionEnding;
        // Window-level routed handlers catch Checked, Unchecked, TextChanged and PasswordChanged
        // events bubbling from every control inside the window. All of them lead to one dirty
        // check.
        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(OnFormChanged));
        AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(OnFormChanged));
        AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(OnFormChanged));
        AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler(OnFormChanged));
    }

    /// <summary>Görünür formun kaydedilmiş taban değeriyle karşılaştırılabilir anlık görüntüsü
    /// (max oturum · parola · privacy izni · restart izni · vekil · güncelleme).</summary>
    private string[] Snapshot() => new[]
    {
        $"{Read(MaxSessionsGroup, -1)}",
        $"{Read(PasswordLengthGroup, -1)}|{HasText(NewPasswordBox)}|{HasText(ConfirmPasswordBox)}",
        $"{AllowPrivacyCheck.IsChecked}",
        $"{AllowRestartCheck.IsChecked}",
        $"{Read(ProxyModeGroup, -1)}|{ProxySysWinCheck.IsChecked}|{Read(ProxyTypeGroup, -1)}|"
            + $"{ProxyHostBox.Text}|{ProxyPortBox.Text}|{ProxyAuthCheck.IsChecked}|{ProxyUserBox.Text}|"
            + $"{PasswordTouched(ProxyPassBox)}|{ProxyWinCheck.IsChecked}",
        $"{Read(UpdateChannelGroup, -1)}|{Read(UpdateModeGroup, -1)}",
    };

    /// <summary>
    /// Checks the length through SecurePassword and disposes the copy it gets, rather than reading
    /// the password as plain text.
    /// </summary>
    private static bool HasText(PasswordBox box) { using var s = box.SecurePassword; return s.Length > 0; }

    /// <summary>
    /// Only the proxy password box has a touched flag. The two new-password boxes go into the
    /// snapshot as has-text flags instead.
    /// </summary>
    private bool PasswordTouched(PasswordBox box) => box == ProxyPassBox && _proxyPassTouched;

    private void OnFormChanged(object sender, RoutedEventArgs e)
    {
        // With a stored password, any edit marks it touched for good, even typing the same text
        // again. With an empty start, it counts as touched only while text is present. The null
        // check skips events that fire before the baseline exists.
        if (_baseline is not null && e.OriginalSource == ProxyPassBox)
            _proxyPassTouched = !_proxyPassBaselineEmpty || HasText(ProxyPassBox);
        UpdateDirty();
    }

    /// <summary>Kaydedilmemiş değişiklik var mı: taban anlık görüntüsünden farklı her bölümün
    /// kategori satırında nokta, altta genel gösterge. Çıkışta onay (bkz. OnClosing).</summary>
    private bool UpdateDirty()
    {
        // Before the baseline exists, nothing is dirty.
        if (_baseline is null) return false;
        var now = Snapshot();
        // Snapshot entries and these dots must stay in the same order: sessions, password,
        // privacy, restart, proxy, update. For example, editing only the proxy port changes entry
        // 4, so only the connection dot shows.
        var navs = new[] { NavGeneralDot, NavSecurityDot, NavPrivacyDot, NavLockDot, NavConnectionDot, NavUpdateDot };
        var any = false;
        for (var i = 0; i < now.Length; i++)
        {
            // Compares one section at a time, so each dot reflects only its own section.
            var dirty = now[i] != _baseline[i];
            navs[i].Visibility = dirty ? Visibility.Visible : Visibility.Collapsed;
            any |= dirty;
        }
        DirtyIndicator.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        return any;
    }

    /// <summary>Doğrulama hatasında bölüme gidip odağı (varsa) hataya taşır.</summary>
    private void GoTo(RadioButton nav, UIElement? focus = null)
    {
        // Checking the category button runs Nav_Checked, which shows that section before focus
        // moves.
        nav.IsChecked = true;
        focus?.Focus();
    }

    // ---- Yardımcılar -----------------------------------------------------

    private static void Select(Panel group, int value)
    {
        RadioButton? first = null;
        foreach (var child in group.Children)
            if (child is RadioButton b)
            {
                first ??= b;
                if (b.Tag?.ToString() == value.ToString()) { b.IsChecked = true; return; }
            }
        if (first is not null) first.IsChecked = true;
    }

    /// <summary>
    /// Returns the parsed Tag of the first checked radio button. If nothing is checked, or the tag
    /// is not an integer, it returns the fallback.
    /// </summary>
    private static int Read(Panel group, int fallback)
    {
        foreach (var child in group.Children)
            if (child is RadioButton { IsChecked: true } b && int.TryParse(b.Tag?.ToString(), out var v))
                return v;
        return fallback;
    }

    // ---- Kalıcı şifre (doğrudan eylem; Kaydet'ten bağımsız) -------------------

    private void RefreshPersistentState()
    {
        var on = _settings.HasPersistentPassword;
        // Brushes come from the window's resources by key, so the keys "Success" and "TextHint"
        // must exist there.
        PersistentStateDot.Fill = (Brush)FindResource(on ? "Success" : "TextHint");
        PersistentStateText.Text = on
            ? "Kalıcı şifre tanımlı: denetimsiz erişim açık."
            : "Kalıcı şifre yok: her bağlantı için onay istenir.";
        RemovePersistentButton.IsEnabled = on;
        RefreshRestartPanel();
    }

    /// <summary>"Uzaktan yeniden başlatmaya izin ver" yalnız kalıcı şifre + kurulu kilit ekranı
    /// servisiyle anlam taşır; değilse panel gizlenir, bir açıklama kutusu gösterilir.</summary>
    private void RefreshRestartPanel()
    {
        // The panel also stays hidden in a packaged install, matching the hidden lock-screen
        // category.
        var usable = _settings.HasPersistentPassword && LockScreenElevation.IsInstalled()
            && !RemoteDesktop.Windows.Storage.PackagedApp.IsPackaged;
        RestartPanel.Visibility = usable ? Visibility.Visible : Visibility.Collapsed;
        RestartUnavailableNote.Visibility = usable ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowError(string? message)
    {
        // A null message hides the error line. Any text, even an empty string, shows it.
        PasswordError.Text = message ?? "";
        PasswordError.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AllowPrivacy_Click(object sender, RoutedEventArgs e)
    {
        // Bu ayar yalnız bilgisayarın başındaki fiziksel girdiyle AÇILABİLİR; uzak oturumdaki
        // (enjekte) tıklamayla açılmaz. Engelle: kutucuğu geri al.
        bool injected = InjectedInputCheck.LastMessageWasInjectedByRallazo();
        bool remoteInput = InjectedInputCheck.RemoteInputWithin(InjectedInputCheck.DefaultWindow);
        // Only turning the option on is checked. Unchecking is always allowed.
        if (AllowPrivacyCheck.IsChecked == true && !PrivacyUi.PhysicalInputOnly(injected, remoteInput))
        {
            AllowPrivacyCheck.IsChecked = false;
            AllowPrivacyError.Text = PrivacyUi.PhysicalOnlyMessage;
            AllowPrivacyError.Visibility = Visibility.Visible;
            return;
        }
        AllowPrivacyError.Visibility = Visibility.Collapsed;
    }

    private void AllowRestart_Click(object sender, RoutedEventArgs e)
    {
        bool injected = InjectedInputCheck.LastMessageWasInjectedByRallazo();
        bool remoteInput = InjectedInputCheck.RemoteInputWithin(InjectedInputCheck.DefaultWindow);
        // Same rule as the privacy option, applied to the remote-restart permission. The error
        // shows under its own check box.
        if (AllowRestartCheck.IsChecked == true && !PrivacyUi.PhysicalInputOnly(injected, remoteInput))
        {
            AllowRestartCheck.IsChecked = false;
            AllowRestartError.Text = PrivacyUi.PhysicalOnlyMessage;
            AllowRestartError.Visibility = Visibility.Visible;
            return;
        }
        AllowRestartError.Visibility = Visibility.Collapsed;
    }

    // ---- Kaydet ----------------------------------------------------------

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // İki izin yeni açılıyorsa Kaydet de fiziksel girdiyi denetler; bayrak uzaktan
        // açılamaz.
        bool injected = InjectedInputCheck.LastMessageWasInjectedByRallazo();
        // The injected and remote-input flags are read once and used for both permission checks
        // below.
        bool remoteInput = InjectedInputCheck.RemoteInputWithin(InjectedInputCheck.DefaultWindow);
        bool wantPrivacy = AllowPrivacyCheck.IsChecked == true;
        // Rechecks only when the stored value is off. A permission already on can be kept from any
        // input.
        if (wantPrivacy && !_settings.AllowPrivacyMode
            && !PrivacyUi.PhysicalInputOnly(injected, remoteInput))
        {
            AllowPrivacyCheck.IsChecked = false;
            AllowPrivacyError.Text = PrivacyUi.PhysicalOnlyMessage;
            AllowPrivacyError.Visibility = Visibility.Visible;
            GoTo(NavPrivacy);
            return;
        }
        bool wantRestart = AllowRestartCheck.IsChecked == true;
        // On failure this goes to the lock category, where the restart option sits. Every early
        // return leaves the store untouched.
        if (wantRestart && !_settings.AllowRemoteRestart
            && !PrivacyUi.PhysicalInputOnly(injected, remoteInput))
        {
            AllowRestartCheck.IsChecked = false;
            AllowRestartError.Text = PrivacyUi.PhysicalOnlyMessage;
            AllowRestartError.Visibility = Visibility.Visible;
            GoTo(NavLock);
            return;
        }
        var newPass = NewPasswordBox.Password;
        var confirm = ConfirmPasswordBox.Password;
        // Proxy problems stop Save before the password is checked. Focus moves to the host box
        // only while the manual panel is visible.
        if (!TryReadProxy(out var proxy, out var vError))
        {
            ProxyError.Text = vError;
            ProxyError.Visibility = Visibility.Visible;
            GoTo(NavConnection, ProxyManualPanel.Visibility == Visibility.Visible ? ProxyHostBox : null);
            return;
        }
        ProxyError.Visibility = Visibility.Collapsed;
        // A changed proxy gets a fresh stamp. An unchanged one keeps the stored object, stamp
        // included, so saving without edits adds no new stamp.
        var proxyChanged = !ProxySame(_settings.Proxy, proxy);
        if (proxyChanged) proxy = proxy?.WithNewStamp();
        else proxy = _settings.Proxy;

        // Each value read here falls back to the stored one when no radio button in its group is
        // checked.
        var updated = _settings with
        {
            AllowRemoteRestart = wantRestart, Proxy = proxy,
            SessionPasswordLength = Read(PasswordLengthGroup, _settings.SessionPasswordLength),
            MaxConcurrentSessions = Read(MaxSessionsGroup, _settings.MaxConcurrentSessions),
            AllowPrivacyMode = wantPrivacy,
            UpdateChannel = _updateEditable
                ? UpdateSettingsLogic.ChannelFromIndex(
                    Read(UpdateChannelGroup, UpdateSettingsLogic.ChannelIndex(_settings.UpdateChannel)))
                : _settings.UpdateChannel,
            UpdateApplyMode = _updateEditable
                ? UpdateSettingsLogic.ModeFromIndex(
                    Read(UpdateModeGroup, UpdateSettingsLogic.ModeIndex(_settings.UpdateApplyMode)))
                : _settings.UpdateApplyMode,
        };

        // Kalıcı şifre boşsa dokunma (mevcut kalır); doluysa doğrula ve sakla.
        // With both boxes empty the current persistent key is kept. Typing in either box puts both
        // through the strength and match checks.
        if (!string.IsNullOrEmpty(newPass) || !string.IsNullOrEmpty(confirm))
        {
            // A null description means the password passed the policy check. Any text returned is
            // shown as the error.
            var strength = PasswordPolicy.Describe(PasswordPolicy.Check(newPass));
            if (strength is not null) { ShowError(strength); GoTo(NavSecurity, NewPasswordBox); return; }
            if (newPass != confirm) { ShowError("Şifreler eşleşmiyor."); GoTo(NavSecurity, ConfirmPasswordBox); return; }
            // Derives the key from the new password with the stored salt and a fixed third
            // argument of 100000. Only the derived key is put into the record.
            var key = PasswordVerifier.DeriveKey(newPass, _settings.AuthSalt, 100000);
            // Şifre kurtarma modeli yok: kullanıcı yeni şifreyi görüp kaydetmiş sayılır.
            updated = updated with { PersistentPasswordKey = key, PersistentPasswordReviewed = true };
        }

        // Written only after every check has passed. The password boxes are not stored, only the
        // derived key.
        _store.Save(updated);
        Saved = updated;
        // Set before DialogResult, because setting DialogResult closes the dialog and runs
        // OnClosing, which must not prompt.
        _allowClose = true;
        if (proxyChanged)
            AppDialog.Info(this, "Vekil ayarı kaydedildi",
                "Değişikliğin geçerli olması için Rallazo'yı kapatıp yeniden açın. Kilitliyken erişim açıksa uygulama kilit ekranı servisine eşitleme için yönetici onayı isteyecektir.");
        DialogResult = true;
    }

    // ---- Bağlantı: vekil (nadir; aynı sekme) -----------------------------------

    private void LoadProxy()
    {
        // A missing proxy loads as mode None with no address, user or password.
        var p = _settings.Proxy ?? new ProxySettings(ProxyMode.None, null, null, null, false, null);
        Select(ProxyModeGroup, (int)p.Mode);
        // The two Windows-credentials boxes share one stored flag. The mode decides which box
        // shows it.
        ProxySysWinCheck.IsChecked = p.Mode == ProxyMode.None && p.UseWindowsCredentials;
        ProxyWinCheck.IsChecked = p.Mode == ProxyMode.Manual && p.UseWindowsCredentials;
        Select(ProxyTypeGroup, 0);
        // The type is reset to HTTP first. Only a normalizable address sets the type, host and
        // port. Otherwise the host and port boxes stay as they were.
        if (ProxySettings.TryNormalizeAddress(p.Address, out var uri, out _))
        {
            Select(ProxyTypeGroup, uri!.Scheme == "socks5" ? 1 : 0);
            ProxyHostBox.Text = uri.Host;
            ProxyPortBox.Text = uri.Port.ToString();
        }
        ProxyUserBox.Text = p.UserName ?? "";
        ProxyPassBox.Password = p.Password ?? "";
        // The authentication section opens when a user name is stored, or when a manual proxy uses
        // Windows credentials.
        ProxyAuthCheck.IsChecked = !string.IsNullOrEmpty(p.UserName)
                                   || (p.Mode == ProxyMode.Manual && p.UseWindowsCredentials);
        ApplyProxyVisibility();
    }

    private void ApplyProxyVisibility()
    {
        // Tag 1 shows the manual panel and tag 0 shows the system Windows-credentials box. The
        // auth panel follows its check box whatever the mode is.
        var mode = Read(ProxyModeGroup, 0);
        ProxyManualPanel.Visibility = mode == 1 ? Visibility.Visible : Visibility.Collapsed;
        ProxySysWinCheck.Visibility = mode == 0 ? Visibility.Visible : Visibility.Collapsed;
        ProxyAuthPanel.Visibility = ProxyAuthCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Before the window loads, Checked events can fire while the form is still being filled.
    /// LoadProxy applies visibility itself at that point.
    /// </summary>
    private void ProxyMode_Changed(object sender, RoutedEventArgs e) { if (IsLoaded) ApplyProxyVisibility(); }
    private void ProxyAuth_Click(object sender, RoutedEventArgs e) => ApplyProxyVisibility();

    private bool TryReadProxy(out ProxySettings? proxy, out string? error)
    {
        error = null;
        var mode = (ProxyMode)Read(ProxyModeGroup, 0);
        // Mode None becomes a null proxy unless Windows credentials are ticked. A plain None form
        // therefore compares equal to stored null.
        if (mode == ProxyMode.None)
        {
            proxy = ProxySysWinCheck.IsChecked == true
                ? new ProxySettings(ProxyMode.None, null, null, null, true, null) : null;
            return true;
        }
        if (mode == ProxyMode.DirectOnly) { proxy = new ProxySettings(ProxyMode.DirectOnly, null, null, null, false, null); return true; }
        // Tag 1 means SOCKS5. Any other value, including no selection, means HTTP.
        var scheme = Read(ProxyTypeGroup, 0) == 1 ? "socks5" : "http";
        var authOn = ProxyAuthCheck.IsChecked == true;
        // Error comes from whichever step failed: the input validator or the address normalizer.
        if (ProxyInputValidator.TryBuildAddress(scheme, ProxyHostBox.Text, ProxyPortBox.Text, authOn,
                ProxyUserBox.Text, ProxyWinCheck.IsChecked == true, out var address, out error)
            && ProxySettings.TryNormalizeAddress(address, out var uri, out error))
        {
            var user = ProxyUserBox.Text.Trim();
            // User name and password are stored only with authentication on and a non-blank user.
            // A password typed with no user is dropped.
            var useAuth = authOn && user.Length > 0;
            // The trailing slash is trimmed from the normalized address, so a stored address and a
            // newly read one compare equal in ProxySame.
            proxy = new ProxySettings(ProxyMode.Manual, uri!.ToString().TrimEnd('/'),
                useAuth ? user : null, useAuth ? ProxyPassBox.Password : null,
                authOn && ProxyWinCheck.IsChecked == true, null);
            return true;
        }
        proxy = null;
        return false;
    }

    private static bool ProxySame(ProxySettings? a, ProxySettings? b)
    {
        // Null counts as an empty None proxy on both sides. The final constructor argument is not
        // compared, so a different stamp alone never counts as a change.
        a ??= new ProxySettings(ProxyMode.None, null, null, null, false, null);
        b ??= new ProxySettings(ProxyMode.None, null, null, null, false, null);
        return a.Mode == b.Mode
               && string.Equals(a.Address, b.Address, StringComparison.OrdinalIgnoreCase)
               && a.UserName == b.UserName && a.Password == b.Password
               && a.UseWindowsCredentials == b.UseWindowsCredentials;
    }

    /// <summary>Form değerlerinden bir işleyici kurar, geçici HttpClient'la 10 sn zaman aşımıyla
    /// sunucunun sürüm adresine GET ister; sonucu satırın yanına yazar.</summary>
    private async void ProxyTest_Click(object sender, RoutedEventArgs e)
    {
        // Tests the unsaved form values, not the stored proxy, using the same validation as Save.
        if (!TryReadProxy(out var proxy, out var vError)) { ProxyTestResult.Text = vError; return; }
        if (string.IsNullOrEmpty(_serverBaseUrl)) { ProxyTestResult.Text = "Sunucu adresi bilinmiyor."; return; }
        // The button stays disabled until the finally block, so two tests cannot overlap.
        ProxyTestButton.IsEnabled = false;
        ProxyTestResult.Text = "Deneniyor…";
        try
        {
            using var http = new HttpClient(ProxyFactory.CreateHandler(proxy))
                { Timeout = TimeSpan.FromSeconds(10) };
            var sw = Stopwatch.StartNew();
            // The time shown covers the whole request, up to the response.
            using var response = await http.GetAsync(_serverBaseUrl.TrimEnd('/') + "/api/version/latest");
            ProxyTestResult.Text = response.IsSuccessStatusCode
                ? $"Sunucuya ulaşıldı ({sw.ElapsedMilliseconds} ms)."
                : $"Sunucu yanıt verdi ama durum {(int)response.StatusCode}.";
        }
        catch (Exception ex)
        {
            // Any failure, timeout included, turns into text here. Nothing is thrown out of this
            // async void handler.
            ProxyTestResult.Text = ProxyFactory.DescribeFailure(ex);
        }
        finally
        {
            ProxyTestButton.IsEnabled = true;
        }
    }

    private void GeneratePassword_Click(object sender, RoutedEventArgs e)
    {
        var generated = PasswordPolicy.Generate();
        // Üretilen şifre gösterilmez; Kopyala tuşu görünür olur.
        NewPasswordBox.Password = generated;
        // Both boxes get the same value, so the match check on Save passes. The PasswordChanged
        // events also mark the security section dirty.
        ConfirmPasswordBox.Password = generated;
        ShowError(null);
        CopyGeneratedButton.Visibility = Visibility.Visible;
        PasswordHint.Text = "Şifre üretildi. Kaydet'ten önce Kopyala ile parola yöneticinize saklayın; sonradan görüntülenemez. Kopya yalnız bu bilgisayarda kalır, 60 sn sonra silinir.";
    }

    private void CopyGenerated_Click(object sender, RoutedEventArgs e)
    {
        // Copies whatever is in the new-password box now, which may be typed text rather than the
        // generated password.
        if (string.IsNullOrEmpty(NewPasswordBox.Password)) return;
        PasswordHint.Text = SecretClipboard.CopyLocalOnly(NewPasswordBox.Password)
            ? "Şifre panoya kopyalandı (yalnız bu bilgisayarda; 60 saniye sonra silinir). Güvenli bir yere yapıştırıp saklayın."
            : "Pano başka bir uygulama tarafından kilitli; yeniden deneyin.";
    }

    private void RemovePersistent_Click(object sender, RoutedEventArgs e)
    {
        if (!AppDialog.Confirm(this, "Kalıcı şifreyi kaldır",
            "Denetimsiz erişim kapatılacak. Bundan sonra bu makineye gelen her bağlantı için sizin onayınız istenecek.",
            "Kaldır", destructive: true, cancelText: "Vazgeç")) return;
        // Stored at once, without Save. Only the key is cleared. Other unsaved form edits stay in
        // the form and are not written here.
        _settings = _settings with { PersistentPasswordKey = null };
        _store.Save(_settings);
        Saved = _settings;
        NewPasswordBox.Clear();
        ConfirmPasswordBox.Clear();
        ShowError(null);
        RefreshPersistentState();
    }

    // ---- Kilit ekranında erişim (doğrudan eylem; Kaydet'ten bağımsız) ---------

    private void RefreshLockScreenState()
    {
        // The state shown comes from whether the service is installed, not from the stored
        // settings.
        var on = LockScreenElevation.IsInstalled();
        LockScreenStateDot.Fill = (Brush)FindResource(on ? "Success" : "TextHint");
        LockScreenStateText.Text = on
            ? "Kilitliyken erişim AÇIK: servis kurulu."
            : "Kilitliyken erişim kapalı.";
        LockScreenToggleButton.Content = on ? "Kilitliyken erişimi kaldır" : "Kilitliyken erişime izin ver";
        RefreshRestartPanel();
    }

    private void LockScreenToggle_Click(object sender, RoutedEventArgs e)
    {
        // The direction comes from the current install state: install when absent, remove when
        // present.
        bool installing = !LockScreenElevation.IsInstalled();
        // Kurulum öncesi koşul — kalıcı şifre yoksa kilit ekranında şifre sorulamaz.
        // Reads the stored settings, not the form, so a password typed but not yet saved does not
        // count.
        if (installing && !_store.LoadOrCreate().HasPersistentPassword)
        {
            AppDialog.Info(this, "Kilitliyken erişim",
                "Önce bir KALICI şifre belirleyip Kaydet'e basın; kilitliyken erişim kalıcı şifreye dayanır.");
            return;
        }
        var process = LockScreenElevation.Run(installing);
        if (process is not null)
        {
            // Exited is raised only once EnableRaisingEvents is on.
            process.EnableRaisingEvents = true;
            // Exited is raised off the UI thread, so the refresh is sent back through the
            // dispatcher, and the process handle is released after it. If Run returns null, the
            // shown state is not refreshed.
            process.Exited += (_, _) => { using (process) Dispatcher.Invoke(RefreshLockScreenState); };
        }
    }

    // ---- Kapat -----------------------------------------------------------

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Only records the flag. OnClosing reads it to skip the prompt while Windows is logging off or
    /// shutting down.
    /// </summary>
    private void OnSessionEnding(object? sender, SessionEndingCancelEventArgs e) => _sessionEnding = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        // UpdateDirty also refreshes the section dots, so the form shows what would be lost.
        if (!_allowClose && !_sessionEnding && UpdateDirty())
        {
            if (!AppDialog.Confirm(this, "Kaydedilmemiş değişiklikler",
                    "Değişiklikler kaydedilmeden kapatılacak.", "Kapat", destructive: false,
                    cancelText: "Geri dön"))
            {
                // Cancelling keeps the window open with the edits as they were.
                e.Cancel = true;
                return;
            }
            _allowClose = true; // onaylandı: tekrarlı kapatma sormasın
        }
        base.OnClosing(e);
    }

    private void CopySecurityCode_Click(object sender, RoutedEventArgs e)
    {
        var text = SecurityCodeText.Text;
        // The one-character "—" placeholder shown when no code was passed is never copied.
        if (text is not null && text.Length > 1)
        {
            // The copy fails silently when another application holds the clipboard.
            try { Clipboard.SetText(text); }
            catch (System.Runtime.InteropServices.ExternalException) { /* pano meşgul */ }
        }
    }

    /// <summary>
    /// Opens as a modal dialog owned by this window.
    /// </summary>
    private void Licenses_Click(object sender, RoutedEventArgs e)
        => new LicensesWindow(this).ShowDialog();

    /// <summary>Sol kategori listesi: yalnız seçilen kategori panosu görünür; kaydırıcı başa
    /// alınır.</summary>
    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires during InitializeComponent for the IsChecked radio button, before later named
        // elements exist, hence the null guard.
        // NavGeneral is checked in XAML, so this runs during InitializeComponent before later
        // named elements are created.
        if (CatGeneral is null || CatSecurity is null || CatLock is null || CatPrivacy is null
            || CatConnection is null || CatUpdate is null || NavGeneral is null || NavSecurity is null
            || NavPrivacy is null || NavLock is null || NavConnection is null || NavUpdate is null)
            return;
        // The category buttons act as one radio group, so exactly one category panel is visible.
        // The others collapse.
        CatGeneral.Visibility = NavGeneral.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CatSecurity.Visibility = NavSecurity.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CatPrivacy.Visibility = NavPrivacy.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CatLock.Visibility = NavLock.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CatConnection.Visibility = NavConnection.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CatUpdate.Visibility = NavUpdate.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Reset to the top so that a newly chosen category starts at its heading.
        ContentScroll?.ScrollToTop();
    }
}
