/*
 * Shows a live remote session and sends local input to it. Frames from ClientSession are copied
 * under a lock so only the newest waits, then written into a WriteableBitmap on the UI thread.
 * Keys come from a low-level hook when one can be installed; otherwise KeyDown, KeyUp and
 * TextInput handlers are attached once instead. Mouse, wheel and file drops also become session
 * calls. Session events go through the Dispatcher to update the toolbar buttons for audio,
 * microphone, privacy, restart, quality, diagnostics and monitors, and all of their messages share
 * one notice strip and one timer, so each new notice replaces the last. The host drives the
 * connecting overlay, version label and transfer bar through the public methods and listens to the
 * public events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Input;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Windows.Input;
using RemoteDesktop.App.Services;
using RemoteDesktop.Windows.Power;

namespace RemoteDesktop.App;

/// <summary>
/// İzlenen bilgisayarı gösteren ekran. Görüntü WriteableBitmap'e canlı yazılır;
/// klavye ve fare olayları protokole çevrilip gönderilir.
/// </summary>
public partial class RemoteView : UserControl
{
    /// <summary>
    /// The session that every handler reads from and sends to. It is set once in the constructor
    /// before any event is subscribed.
    /// </summary>
    private readonly ClientSession _session;
    /// <summary>
    /// Null until the first frame is drawn, and replaced whenever the frame size changes. Scaling,
    /// the quality label and pointer mapping each have a separate path for the null case.
    /// </summary>
    private WriteableBitmap? _bitmap;
    private RemoteViewScale _scale = RemoteViewScale.FitWindow;
    /// <summary>
    /// Non-null only while a hook is installed. StopKeyboardCapture unsubscribes, disposes and
    /// clears it, so a null value means no hook is active.
    /// </summary>
    private LowLevelKeyboardHook? _hook; // kontrol tuşları, düşük seviyeli kancadan gelir
    /// <summary>
    /// Set once the fallback handlers are attached. This keeps them from being added twice and
    /// makes RefreshKeyboardHook stop retrying the hook.
    /// </summary>
    private bool _fallbackWired;
    /// <summary>
    /// Every hooked key passes through Track, and ToText decides whether that key is sent as text
    /// or as a key code.
    /// </summary>
    private readonly HookKeyTranslator _translator = new();
    /// <summary>
    /// The second Loaded handler reads this to decide whether focus goes back into the chat input
    /// or onto the view.
    /// </summary>
    private bool _chatHadFocus;     // sohbet odak süpürmesinden önceki odak

    /// <summary>
    /// Mirrors the last value passed to UpdateAudioButton. Audio_Click asks for the opposite of
    /// this value.
    /// </summary>
    private bool _audioOn;
    /// <summary>
    /// The last visual applied by SetPrivacyVisual. While it is Pending, Privacy_Click ignores
    /// clicks.
    /// </summary>
    private PrivacyUi.Visual _privacyVisual;
    /// <summary>
    /// True while a privacy notice with no timeout is on the strip, so a later settled privacy
    /// state knows it may hide that notice.
    /// </summary>
    private bool _privacyNoticeActive;
    /// <summary>
    /// One timer is shared by every notice on the strip. ShowAudioNotice replaces this 5-second
    /// interval whenever it is given a positive duration.
    /// </summary>
    private readonly DispatcherTimer _audioNoticeTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Drives RefreshDiag once a second, but only while the diagnostics strip is shown.
    /// </summary>
    private readonly DispatcherTimer _diagTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DiagRateMeter _diagMeter = new();
    /// <summary>
    /// The current quality choice. It is sanitized in the constructor, replaced by
    /// Quality_Option_Click, and sent to the session whenever the session supports it.
    /// </summary>
    private QualityPrefs _quality;
    /// <summary>
    /// Holds a boxed HostStats. It is written by the session event without the dispatcher and read
    /// on the UI timer, which is why the field is volatile.
    /// </summary>
    private volatile object? _lastHostStats; // ReceiveLoop iş parçacığından, Sample gibi

    /// <summary>
    /// True only while the echo notice is the one on the shared strip. Any other ShowAudioNotice
    /// call clears it, so Hide never removes someone else's notice.
    /// </summary>
    private bool _echoNoticeActive;
    /// <summary>
    /// Once true it stays true, and it is passed to MicEchoNotice.Decide on every echo state
    /// change.
    /// </summary>
    private bool _echoNoticeShown;

    // Mikrofon düğmesi için tek yerde de: Bağlanıyor sırasında dokunma yok.
    private enum MicUi { Off, On, Connecting, Rejected, WinPerm, NoDevice }
    /// <summary>
    /// Mic_Click branches on this value: Connecting ignores the click, On stops the microphone, and
    /// every other state starts it.
    /// </summary>
    private MicUi _micUi;

    /// <summary>
    /// Stored by ShowConnecting and called by OverlayCancel_Click. It stays set until the next
    /// ShowConnecting call.
    /// </summary>
    private Action? _onCancel;

    /// <summary>
    /// Three slots for frame pixels. TakeFreeBuffer hands one out to OnFrame, and RenderPending
    /// draws from whichever array is pending.
    /// </summary>
    private readonly byte[]?[] _frameBuffers = new byte[3][];
    /// <summary>
    /// Guards _pendingFrame, _renderScheduled, _rendering and _frameBuffers, which OnFrame and the
    /// UI-thread render both touch.
    /// </summary>
    private readonly object _frameLock = new();
    /// <summary>
    /// The newest frame not yet drawn. A later frame overwrites it before rendering, so
    /// intermediate frames are dropped.
    /// </summary>
    private CapturedFrame? _pendingFrame;
    /// <summary>
    /// True from the moment OnFrame posts RenderPending until RenderPending takes the frame, so at
    /// most one render is queued at a time.
    /// </summary>
    private bool _renderScheduled;
    /// <summary>
    /// The array RenderFrame is copying from right now. TakeFreeBuffer will not hand it out while
    /// the copy runs.
    /// </summary>
    private byte[]? _rendering;

    /// <summary>
    /// Raised by F11 (hooked or fallback) and by the full-screen button; the host performs the
    /// actual toggle.
    /// </summary>
    public event Action? FullScreenToggleRequested;
    public event Action? SidebarToggleRequested;
    /// <summary>
    /// Raised only on user toggles. The constructor's initial SetDiagnostics call passes notify
    /// false.
    /// </summary>
    public event Action<bool>? DiagnosticsToggled;
    /// <summary>
    /// Raised after each option pick, once the new prefs have already been sent to the session.
    /// </summary>
    public event Action<QualityPrefs>? QualityChanged;

    public RemoteView(ClientSession session, string? targetDeviceId = null,
                      bool showDiagnostics = false, QualityPrefs? quality = null)
    {
        // Must run first, because every handler below touches named XAML elements.
        InitializeComponent();
        _session = session;

        // Session events are routed through Dispatcher.BeginInvoke so that controls are touched on
        // the UI thread. Both availability events re-run ShowPrivacyButton, because its mode
        // depends on both flags.
        _session.PrivacyAvailable += () => Dispatcher.BeginInvoke(ShowPrivacyButton);
        _session.SecureAttentionAvailable += () => Dispatcher.BeginInvoke(ShowPrivacyButton);
        _session.PrivacyStateChanged += st => Dispatcher.BeginInvoke(() => OnPrivacyState(st));
        ShowPrivacyButton(); // özellik zaten açıksa (nadir) düğüm gizli kalmasın

        // The given or default prefs are sanitized before anything can send them.
        _quality = (quality ?? QualityPrefs.Default).Sanitize();
        _session.QualityPrefsAvailable += () => Dispatcher.BeginInvoke(OnQualityAvailable);
        // Covers a session whose quality support is already known when the view subscribes: the
        // prefs are sent at once.
        if (_session.SupportsQualityPrefs) OnQualityAvailable();
        RefreshQualityUi();

        // Stored with no dispatcher hop. RefreshDiag picks up the latest value on its next tick.
        _session.HostStatsReceived += st => _lastHostStats = st;
        _diagTimer.Tick += (_, _) => RefreshDiag();
        // notify false, so restoring the saved setting does not raise DiagnosticsToggled.
        if (showDiagnostics) SetDiagnostics(true, notify: false);

        // The warning text is built once from the formatted target id and shared by the event path
        // and the immediate path below.
        var legacyText = LegacyHostArgs.WarningText(FormatDeviceId(targetDeviceId));
        _session.LegacyHostAccepted += () =>
            Dispatcher.BeginInvoke(() => ShowLegacyHostStrip(legacyText));
        // A session that is already known to be legacy shows the strip straight away.
        if (_session.IsLegacyHostSession)
            ShowLegacyHostStrip(legacyText);
        // OnFrame does its own locking and posts rendering itself, so it is attached without a
        // dispatcher wrapper.
        _session.FrameReady += OnFrame;
        _session.MonitorListReceived += OnMonitorList;   // arka plan iş parçacığı; arayüz iş parçacığına düşür
        // The strip is visible exactly while the session reports input as blocked.
        _session.InputBlockedChanged += blocked =>
            Dispatcher.BeginInvoke(() => InputBlockedStrip.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed);

        _session.SecureAttentionAvailable += () =>
            Dispatcher.BeginInvoke(ShowSecureAttentionButton);
        // Same pattern as above: the event covers later availability, and this check covers
        // availability already known at construction.
        if (_session.IsSecureAttentionAvailable) ShowSecureAttentionButton();

        _session.RestartAvailable += () =>
            Dispatcher.BeginInvoke(() => RestartButton.Visibility = Visibility.Visible);
        // Shows the restart button at once if the session already allows restart.
        if (_session.IsRestartAvailable) RestartButton.Visibility = Visibility.Visible;
        // Restart progress reuses the shared notice strip for 5 seconds, with the text built by
        // RestartUi from state, reason and seconds.
        _session.RestartStateReceived += (state, reason, seconds) =>
            Dispatcher.BeginInvoke(() => ShowAudioNotice(RestartUi.Text(state, reason, seconds), 5));

        _session.AudioAvailable += () =>
            Dispatcher.BeginInvoke(ShowAudioButton);
        _session.AudioStateChanged += on => Dispatcher.BeginInvoke(() =>
        {
            // The button follows the state the session reports, whichever side changed it.
            UpdateAudioButton(on);
            if (!on) ShowAudioNotice("Uzak bilgisayar sesi durdurdu"); // kendi isteğimiz değil: karşı durdurdu
        });
        if (_session.IsAudioAvailable) ShowAudioButton();

        _session.MicAvailableChanged += () =>
            Dispatcher.BeginInvoke(ShowMicButton);
        _session.RemoteMicChanged += on => Dispatcher.BeginInvoke(() =>
            HostMicBadge.Visibility = on ? Visibility.Visible : Visibility.Collapsed);
        // The reason "no-output" selects the output message. Any other reason shows the generic
        // refusal. Both stay for 6 seconds.
        _session.MicRejected += reason => Dispatcher.BeginInvoke(() =>
        {
            SetMicState(MicUi.Rejected);
            ShowAudioNotice(reason == "no-output"
                ? "Karşı bilgisayarda ses çıkışı yok; sesiniz çalınamıyor."
                : "Karşı taraf mikrofon erişimini reddetti.", 6);
        });
        // A lost microphone resets the button to Off, so the next click starts a fresh attempt.
        _session.MicLost += () => Dispatcher.BeginInvoke(() =>
        {
            SetMicState(MicUi.Off);
            ShowAudioNotice("Mikrofon bağlantısı koptu. Yeniden açın.", 6);
        });

        // Echo-cancellation updates all go through ApplyMicEcho, which decides whether to show or
        // hide its notice.
        _session.MicEchoCancellationChanged += state =>
            Dispatcher.BeginInvoke(() => ApplyMicEcho(state));
        // Shows the microphone button now if it is already available; ShowMicButton itself skips
        // legacy sessions.
        if (_session.MicAvailable) ShowMicButton();

        // The first Loaded handler binds the chat panel and makes the session's visibility flag
        // and the unread badge match whether the panel is open now.
        Loaded += (_, _) =>
        {
            Chat.Bind(_session.Chat);
            var open = Chat.Visibility == Visibility.Visible;
            _session.Chat.IsVisible = open;
            if (open) _session.Chat.MarkRead();
            UpdateChatBadge();
        };
        // The panel is unbound and the session is told chat is no longer visible, until the next
        // Loaded binds it again.
        Unloaded += (_, _) =>
        {
            Chat.Unbind();
            _session.Chat.IsVisible = false;
        };

        // Chat text typed in the panel goes straight to the session.
        Chat.SendRequested += text => _session.SendChatText(text);
        // The badge is refreshed both on incoming text and when the chat history is cleared.
        _session.ChatTextReceived += _ =>
            Dispatcher.BeginInvoke(UpdateChatBadge);
        _session.Chat.Cleared += () => Dispatcher.BeginInvoke(UpdateChatBadge);

        // Any change of focus inside chat re-evaluates hook capture using the view's overall
        // focus.
        Chat.IsKeyboardFocusWithinChanged += (s, e) =>
        {
            // Only focus arriving in chat is recorded here. The GotKeyboardFocus handler below
            // overwrites the flag with where focus actually is.
            if (e.NewValue is true) _chatHadFocus = true;
            SetCapture(IsKeyboardFocusWithin);
        };
        // GotKeyboardFocus bubbles, so this also runs when a chat element gains focus. It records
        // whether that focus is now inside chat.
        GotKeyboardFocus += (_, _) => _chatHadFocus = Chat.IsKeyboardFocusWithin;

        // Uzak imlecin şekli uygulanır ya da yerel imleç ekranın üstünde gizlenir
        if (CursorSync.Mode == CursorSyncMode.HostHide)
            _session.CursorShapeReceived += OnCursorShape;
        else if (CursorSync.Mode == CursorSyncMode.ClientHide)
            Screen.Cursor = Cursors.None;

        // HighQuality scaling applies when fit mode shrinks the bitmap; in actual-size mode each
        // pixel maps 1:1.
        RenderOptions.SetBitmapScalingMode(Screen, BitmapScalingMode.HighQuality);
        // The second Loaded handler runs after the first, so chat is already bound when the focus
        // decision is made here.
        Loaded += (_, _) =>
        {
            // Sohbet açıkken odak oradaysa sohbet girdisine geri verilir
            // Focus goes into chat only if chat is open, had focus before, and FocusInput
            // succeeds; otherwise it goes to the view.
            if (!Chat.Visibility.Equals(Visibility.Visible) || !_chatHadFocus || !Chat.FocusInput())
                Keyboard.Focus(this);
            // Installs the hook or the fallback. It does nothing if a hook already exists.
            StartKeyboardCapture();
        };
        // The hook is removed on unload and installed again by the next Loaded.
        Unloaded += (_, _) => StopKeyboardCapture();
        // Sohbette yazarken tıklanan ekran kısımları odağı ekrana döndürür
        MouseDown += (s, e) =>
        {
            // A click inside the chat panel leaves focus where it is. Only clicks elsewhere in the
            // view pull focus back.
            if (e.OriginalSource is DependencyObject src && IsScreenSideClick(src))
                Keyboard.Focus(this);
        };
        // Kalite göstergesi pencere boyutu değişince güncellenir
        SizeChanged += (_, _) => UpdateQualityLabel(); // Pencere boyutu Değişirse sığdırmada oran da değişir
        // Hooks can stop receiving keys when focus moves, so the hook is rebuilt each time focus
        // returns.
        // Düşük seviyeli kanca odak olaylarını kaçırabiliyor; odak aldığımız
        // an her şeyi yeniden kuruyoruz
        GotKeyboardFocus += (_, _) => { RefreshKeyboardHook(); SetCapture(true); };
        // Losing focus or becoming hidden switches hook capture off, so keys typed into other
        // windows stay local.
        LostKeyboardFocus += (_, _) => SetCapture(false);
        IsVisibleChanged += (_, _) => SetCapture(IsVisible && IsKeyboardFocusWithin);
        // Applies the initial FitWindow settings, so the label, scrollbars and tooltip match
        // before the first frame.
        ApplyScale();
    }

    private void StartKeyboardCapture()
    {
        // Keeps repeated Loaded or focus events from installing a second hook.
        if (_hook is not null) return;
        try
        {
            // If the constructor throws, _hook stays null and the catch block below wires the
            // focus-only fallback.
            _hook = new LowLevelKeyboardHook();
            _hook.KeyIntercepted += OnHookedKey;
            // Capture starts from the current focus rather than being switched on unconditionally.
            SetCapture(IsKeyboardFocusWithin);
        }
        catch (Exception)
        {
            // Kanca kurulamazsa en azından odaktayken tuşların gitmesi korunur
            if (!_fallbackWired)
            {
                // The fallback only sees keys while the view has focus; IsControlKey and
                // IsShortcut decide which key-downs go as key codes.
                KeyDown += OnKeyDown;
                KeyUp += OnKeyUp;
                TextInput += OnTextInput;
                _fallbackWired = true;
            }
        }
    }

    private void RefreshKeyboardHook()
    {
        // Once the fallback is in use, the hook is never tried again.
        if (_fallbackWired) return;
        // Tearing down before reinstalling gives a new hook on every focus gain, as the
        // constructor's comment explains.
        StopKeyboardCapture();
        StartKeyboardCapture();
    }

    private void StopKeyboardCapture()
    {
        if (_hook is null) return;
        // Unsubscribes before Dispose, so a disposed hook cannot call OnHookedKey.
        _hook.KeyIntercepted -= OnHookedKey;
        _hook.Dispose();
        _hook = null;
    }

    /// <summary>
    /// Evaluated on every key event. It combines chat focus and the popup's open state through
    /// KeyboardCapturePolicy.
    /// </summary>
    private bool LocalUiOwnsKeyboard =>
        KeyboardCapturePolicy.LocalUiOwnsKeyboard(
            Chat.IsKeyboardFocusWithin, QualityPopup.IsOpen);

    /// <summary>Kancayı sahiplensin mi — sohbet yazarken tuşlar ekrana gitmesin.</summary>
    /// <remarks>
    /// The hook stays installed and Capture decides, per policy, whether keys are taken. While chat
    /// or the quality popup owns the keyboard, keys stay local.
    /// </remarks>
    private void SetCapture(bool on)
    {
        // Without a hook there is nothing to set. The fallback handlers check LocalUiOwnsKeyboard
        // on their own.
        if (_hook is not null)
            _hook.Capture = KeyboardCapturePolicy.ShouldCapture(
                on, Chat.IsKeyboardFocusWithin, QualityPopup.IsOpen);
    }

    /// <summary>Kancadan gelen tuşu uzak tarafa yollar.</summary>
    private void OnHookedKey(HookedKey key)
    {
        // Track runs before the ownership check, so the translator sees every hooked key,
        // including those that stay local.
        _translator.Track(key);
        if (LocalUiOwnsKeyboard) return;

        // Tam Ekran Geçiş düğmesi uzak bilgisayara gitmesin, kendimizde uygulansın.
        if (key.VirtualKey == KeyInterop.VirtualKeyFromKey(Key.F11))
        {
            // Only the press toggles full screen. The release is also swallowed, so neither half
            // reaches the remote side.
            if (key.IsPressed) Dispatcher.BeginInvoke(() => FullScreenToggleRequested?.Invoke());
            return;
        }

        // Çevirici karakter üretebiliyorsa metin, yoksa sanal tuş kodu gönderilir
        var text = _translator.ToText(key);
        // Text events carry no press or release flag; the translator alone decides which keys
        // produce them.
        if (text is not null) { Send(new InputEvent { Type = InputEventType.Text, Text = text }); return; }

        // Keys with no text go as their virtual-key code, with separate press and release events.
        Send(new InputEvent { Type = InputEventType.Key, KeyCode = key.VirtualKey, IsPressed = key.IsPressed });
    }

    private static bool IsControlKey(Key key)
    {
        // Used only by the fallback OnKeyDown. It returns true for keys that must go as key codes
        // because TextInput would not carry them.
        switch (key)
        {
            // Düzenleme tuşları: karakter üretmedikleri için metin yoluyla gidemezler
            case Key.Back: case Key.Tab: case Key.Enter: case Key.Escape:
            case Key.Insert: case Key.Delete:
            // Sayfa ve ok tuşları
            case Key.Left: case Key.Up: case Key.Right: case Key.Down:
            case Key.PageUp: case Key.PageDown: case Key.End: case Key.Home:
                return true;

            // Lock and system keys such as CapsLock, NumLock and PrintScreen.
            case Key.Pause: case Key.CapsLock: case Key.PrintScreen:
            case Key.NumLock: case Key.Scroll:
                return true;

            // Modifiers are sent on their own, so the remote side sees Ctrl, Alt, Shift or Win
            // held down during later keys.
            case Key.LeftShift: case Key.RightShift:
            case Key.LeftCtrl: case Key.RightCtrl:
            case Key.LeftAlt: case Key.RightAlt:
            case Key.LWin: case Key.RWin: case Key.Apps:
                return true;

            // İşlev ve sistem tuşları — izlenen sistemi etkilemeli (F2 yeniden adlandırma,
            // Alt+F4 pencereyi kapatmak, Windows tuşu başlat menüsü)
            case >= Key.F1 and <= Key.F24:
                // Relies on F1 through F24 being a contiguous range in the Key enum.
                return true;
        }
        return false;
    }

    /// <summary>
    /// Ctrl veya Windows tuşuyla birlikte basılan tuş bir uzak uygulama
    /// kısayolu demektir (Ctrl+C, Ctrl+A, Win+E...).
    /// Ctrl+Alt together is not treated as a shortcut, because Windows reports AltGr as Ctrl+Alt.
    /// Those keystrokes are left to TextInput so the composed character goes as text.
    /// </summary>
    private static bool IsShortcut()
    {
        // Examples: Ctrl+C gives true, Win+E gives true, Ctrl+Alt+Q (AltGr) gives false, and Shift
        // or Alt alone gives false.
        var m = Keyboard.Modifiers;
        // AltGr (Ctrl+Alt) karakter girme biçimi, kısayol değil
        if (m.HasFlag(ModifierKeys.Control) && m.HasFlag(ModifierKeys.Alt)) return false;
        return m.HasFlag(ModifierKeys.Control) || m.HasFlag(ModifierKeys.Windows);
    }

    /// <summary>
    /// Kanca kurulamadığında odaktayken tuşları gönderir.
    /// Sohbet kutusu odaktayken tuşlar sohbete ait — izlenen tarafa kaçmasın.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Escape while the quality popup is open only closes it. This check runs before the
        // ownership check, because the open popup makes the local UI own the keyboard.
        if (KeyboardCapturePolicy.EscapeClosesPopup(QualityPopup.IsOpen, e.Key is Key.Escape))
        {
            QualityPopup.IsOpen = false;
            e.Handled = true;
            return;
        }

        // With chat focused or the popup open, the key is left for local controls.
        if (LocalUiOwnsKeyboard) return;

        // WPF reports Key.System when Alt is held. For Alt+F4, e.Key is System and e.SystemKey is
        // F4, so F4 is what gets checked and sent.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // F11 tam ekranı aç/kapat — uzak sisteme gitmez
        if (key == Key.F11)
        {
            // Invoked directly, since the fallback already runs on the UI thread.
            FullScreenToggleRequested?.Invoke();
            e.Handled = true;
            return;
        }
        // Yalnız kontrol tuşları ve kısayollar burada gönderilir; karakterler
        // OnTextInput üzerinden metin olarak gider
        // Plain character keys stay unhandled so WPF raises TextInput for them. Only control keys
        // and Ctrl or Win combinations go as key codes.
        if (!IsControlKey(key) && !IsShortcut()) return;
        // Marking the event handled stops WPF from also producing TextInput for this press.
        SendKey(key, pressed: true);
        e.Handled = true;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        // Releases are filtered by the same ownership rule as presses.
        if (LocalUiOwnsKeyboard) return;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.F11) { e.Handled = true; return; }
        // There is no control-key filter here: every release except F11 is sent as a key code.
        SendKey(key, pressed: false);
        e.Handled = true;
    }

    private void SendKey(Key key, bool pressed)
    {
        var code = KeyInterop.VirtualKeyFromKey(key);
        // VirtualKeyFromKey gives 0 for keys that have no virtual-key mapping; those are dropped.
        if (code == 0) return;
        Send(new InputEvent { Type = InputEventType.Key, KeyCode = code, IsPressed = pressed });
    }

    /// <summary>
    /// Yazılan karakterleri metin olarak gönderir (Türkçe karakterler, AltGr);
    /// denetim karakterleri süzülür. Sohbet odakta değilken çalışır.
    /// </summary>
    private void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        if (LocalUiOwnsKeyboard) return;

        var raw = e.Text;
        if (string.IsNullOrEmpty(raw)) return;
        // Removes control characters below 0x20 and DEL. The "\r" that Enter produces is dropped
        // here, because Enter already goes as a key code.
        var text = new string(raw.Where(c => c >= 0x20 && c != 0x7f).ToArray());
        // Input made only of control characters sends nothing and stays unhandled.
        if (text.Length == 0) return;
        Send(new InputEvent { Type = InputEventType.Text, Text = text });
        e.Handled = true;
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e)
    {
        // Toolbar handlers return focus to the view so that the next keystrokes go to the remote
        // side again.
        FullScreenToggleRequested?.Invoke();
        Keyboard.Focus(this);
    }

    private void Sidebar_Click(object sender, RoutedEventArgs e)
    {
        SidebarToggleRequested?.Invoke();
        Keyboard.Focus(this);
    }

    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        // Confirm is evaluated first, so SendRestartRequest is only called after the user agrees.
        if (AppDialog.Confirm(
                Window.GetWindow(this),
                "Karşı bilgisayarı yeniden başlat",
                "Karşı bilgisayar yeniden başlatılsın mı? Kaydedilmemiş işler kaybolabilir.",
                confirmText: "Yeniden başlat",
                destructive: true) && !_session.SendRestartRequest())
        {
            // This notice appears only when the user confirmed and the request could not be sent.
            ShowAudioNotice("Yeniden başlatma isteği gönderilemedi.");
        }
        Keyboard.Focus(this);
    }

    private void ShowSecureAttentionButton()
        => SecureAttentionButton.Visibility = Visibility.Visible;

    private void SecureAttention_Click(object sender, RoutedEventArgs e)
    {
        // Secure attention goes as an input event through Send, so a send failure is silently
        // dropped.
        Send(new InputEvent { Type = InputEventType.SecureAttention });
        Keyboard.Focus(this);
    }

    private void ShowLegacyHostStrip(string text)
    {
        // The text is set before the strip becomes visible.
        LegacyHostText.Text = text;
        LegacyHostStrip.Visibility = Visibility.Visible;
    }

    private static string FormatDeviceId(string? id)
    {
        // Only the digits are kept. "123-456-789" becomes "123 456 789", "abc" is returned
        // unchanged, and null becomes "uzak bilgisayar".
        var digits = new string((id ?? "").Where(char.IsDigit).ToArray());
        return digits.Length == 9
            ? $"{digits[..3]} {digits[3..6]} {digits[6..]}"
            : id ?? "uzak bilgisayar";
    }

    private void ShowAudioButton()
    {
        AudioButton.Visibility = Visibility.Visible;
        // Showing the button always starts it in the off state.
        UpdateAudioButton(false);
    }

    private void UpdateAudioButton(bool on)
    {
        // Stores the state that Audio_Click toggles from; tooltip and automation name follow it.
        _audioOn = on;
        AudioButton.Content = on ? "\uE767" : "\uE74F";
        AudioButton.ToolTip = on ? "Sesi kapat" : "Uzak bilgisayarın sesi";
        AutomationProperties.SetName(AudioButton, on
            ? "Uzak bilgisayarın sesini kapat"
            : "Uzak bilgisayarın sesini aç");
    }

    private async void Audio_Click(object sender, RoutedEventArgs e)
    {
        // The requested state is the opposite of what the button currently shows.
        var want = !_audioOn;
        // Disabled during the call, so a second click cannot start an overlapping request.
        AudioButton.IsEnabled = false;
        try
        {
            // Enabling runs on the thread pool while disabling runs inline; both return whether
            // the call succeeded.
            var ok = want
                ? await Task.Run(() => _session.SetAudioEnabled(true))
                : _session.SetAudioEnabled(false);
            // The missing-output notice is shown only for a failed enable.
            if (!ok && want)
                ShowAudioNotice("Bu bilgisayarda ses çıkışı bulunamadı");
            // The final look comes from the session's IsAudioEnabled rather than the requested
            // value.
            UpdateAudioButton(_session.IsAudioEnabled);
        }
        finally
        {
            // Re-enabled in finally, so the button cannot stay disabled after an exception.
            AudioButton.IsEnabled = true;
        }
        Keyboard.Focus(this);
    }

    private void ShowPrivacyButton()
    {
        // PrivacyUi.Button chooses the mode from privacy availability together with
        // secure-attention availability.
        switch (PrivacyUi.Button(_session.IsPrivacyAvailable, _session.IsSecureAttentionAvailable))
        {
            case PrivacyUi.ButtonMode.Hidden:
                PrivacyButton.Visibility = Visibility.Collapsed;
                break;
            case PrivacyUi.ButtonMode.Disabled:
                PrivacyButton.Visibility = Visibility.Visible;
                PrivacyButton.IsEnabled = false;
                // In the disabled mode the tooltip and the automation help text carry the same
                // agent explanation.
                PrivacyButton.ToolTip = PrivacyUi.AgentTooltip;
                AutomationProperties.SetHelpText(PrivacyButton, PrivacyUi.AgentTooltip);
                break;
            default:
                PrivacyButton.Visibility = Visibility.Visible;
                PrivacyButton.IsEnabled = true;
                // Re-applies the stored visual first, then overlays the session's current status.
                SetPrivacyVisual(_privacyVisual);
                OnPrivacyState(_session.PrivacyStatus);
                break;
        }
    }

    private void SetPrivacyVisual(PrivacyUi.Visual v)
    {
        _privacyVisual = v;
        PrivacyButton.Content = v == PrivacyUi.Visual.On ? "\uE7F5" : "\uE7F4";
        // Pending dims the button to 0.55 opacity.
        PrivacyButton.Opacity = v == PrivacyUi.Visual.Pending ? 0.55 : 1.0;
        PrivacyButton.ToolTip = PrivacyUi.Tooltip(v);
        AutomationProperties.SetName(PrivacyButton, PrivacyUi.AutomationName(v));
    }

    private void OnPrivacyState(PrivacyState st)
    {
        // Describe yields the visual, an optional notice text, and how many seconds that notice
        // stays.
        var (visual, status, seconds) = PrivacyUi.Describe(st);
        SetPrivacyVisual(visual);
        // A status with seconds 0 stays on screen because ShowAudioNotice starts no timer for it.
        if (status is not null)
            ShowAudioNotice(status, seconds);
        else if (visual != PrivacyUi.Visual.Pending && _privacyNoticeActive)
            HideAudioNotice(null, EventArgs.Empty);
        // The flag is true only for a notice that has no timeout.
        _privacyNoticeActive = status is not null && seconds == 0;
    }

    private void Privacy_Click(object sender, RoutedEventArgs e)
    {
        // While a change is pending, clicks only return focus.
        if (_privacyVisual == PrivacyUi.Visual.Pending)
        {
            Keyboard.Focus(this);
            return;
        }
        var want = _privacyVisual != PrivacyUi.Visual.On;
        // Only a successful request to enable switches to Pending. Disabling keeps the current
        // visual until PrivacyStateChanged arrives.
        if (_session.SetPrivacy(want) && want)
            SetPrivacyVisual(PrivacyUi.Visual.Pending);
        Keyboard.Focus(this);
    }

    private void OnQualityAvailable()
    {
        // Sends the stored prefs as soon as the host can take them, then enables the panel.
        _session.SendQualityPrefs(_quality);
        RefreshQualityUi();
    }

    private void Quality_Click(object sender, RoutedEventArgs e)
    {
        // Refreshes before opening, so the radio buttons match _quality.
        RefreshQualityUi();
        QualityPopup.IsOpen = !QualityPopup.IsOpen;
    }

    private void QualityPopup_Opened(object? sender, EventArgs e)
    {
        // The button cannot be hit while the popup is open; the Closed handler turns hit testing
        // back on.
        QualityButton.IsHitTestVisible = false;
        // The open popup counts as owning the keyboard, so capture is re-evaluated now.
        SetCapture(IsKeyboardFocusWithin);
    }

    private void QualityPopup_Closed(object? sender, EventArgs e)
    {
        QualityButton.IsHitTestVisible = true;
        // Focus goes back to the view before capture is re-evaluated, so that the evaluation sees
        // the view focused.
        Keyboard.Focus(this);
        SetCapture(IsKeyboardFocusWithin);
    }

    private void RefreshQualityUi()
    {
        // Without session support the options are disabled and faded to 0.45, and the unsupported
        // note is shown.
        var capable = _session.SupportsQualityPrefs;
        QualityUnsupported.Visibility = capable ? Visibility.Collapsed : Visibility.Visible;
        QualityBody.IsEnabled = capable;
        QualityBody.Opacity = capable ? 1 : 0.45;

        // ToIndices converts the prefs into the four radio groups: preset, fps, bandwidth and
        // lossless.
        var (preset, fps, bandwidth, lossless) = QualitySelection.ToIndices(_quality);
        Check(QPreset, preset);
        Check(QFps, fps);
        Check(QBandwidth, bandwidth);
        // Lossless is a two-option group, with index 1 for on and 0 for off.
        Check(QLossless, lossless ? 1 : 0);
    }

    private static void Check(Panel panel, int index)
    {
        foreach (var radio in panel.Children.OfType<RadioButton>())
            radio.IsChecked = (radio.Tag as string) == index.ToString();
    }

    private void Quality_Option_Click(object sender, RoutedEventArgs e)
    {
        // Clicks on anything other than a radio with a numeric string Tag are ignored and stay
        // unhandled.
        if (e.OriginalSource is not RadioButton { Tag: string s } || !int.TryParse(s, out var picked))
            return;

        var (preset, fps, bandwidth, lossless) = QualitySelection.ToIndices(_quality);
        // The radio's parent panel tells which group the picked index belongs to.
        var parent = ((FrameworkElement)e.OriginalSource).Parent;
        if (ReferenceEquals(parent, QPreset)) preset = picked;
        else if (ReferenceEquals(parent, QFps)) fps = picked;
        else if (ReferenceEquals(parent, QBandwidth)) bandwidth = picked;
        else if (ReferenceEquals(parent, QLossless)) lossless = picked == 1;
        else return;

        // Prefs are rebuilt from all four indices, so the groups not clicked keep their values.
        _quality = QualitySelection.ToPrefs(preset, fps, bandwidth, lossless);
        _session.SendQualityPrefs(_quality);
        // The host hears about the change after the session already has the new prefs.
        QualityChanged?.Invoke(_quality);
        RefreshQualityUi();
        e.Handled = true;
    }

    private void Diag_Click(object sender, RoutedEventArgs e)
    {
        // Toggles based on the strip's current visibility, and notifies the host.
        SetDiagnostics(DiagStrip.Visibility != Visibility.Visible, notify: true);
        Keyboard.Focus(this);
    }

    private void SetDiagnostics(bool on, bool notify)
    {
        DiagStrip.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        DiagButton.ToolTip = on ? "Bağlantı bilgisini gizle" : "Bağlantı bilgisini göster";
        if (on)
        {
            // Samples the counters once so the first timed reading starts from this point; the
            // return value is discarded.
            _diagMeter.Sample(_session.DiagFramesDecoded, _session.DiagBinBytes, Environment.TickCount64);
            RefreshDiag();
            _diagTimer.Start();
        }
        else
        {
            // Stopping the timer ends sampling while the strip is hidden.
            _diagTimer.Stop();
        }
        if (notify) DiagnosticsToggled?.Invoke(on);
    }

    private void RefreshDiag()
    {
        // Sample compares the counters with the previous sample and returns the decode rate.
        var decodeFps = _diagMeter.Sample(
            _session.DiagFramesDecoded, _session.DiagBinBytes, Environment.TickCount64);
        // The "as HostStats?" cast gives null until any host stats have arrived.
        DiagText.Text = SessionDiagText.Format(
            _lastHostStats as HostStats?, decodeFps, _session.ActiveTransport);
    }

    private void ApplyMicEcho(EchoCancellationState? state)
    {
        // Decide receives whether the notice was ever shown and returns Show, Hide, or nothing.
        switch (MicEchoNotice.Decide(state, _echoNoticeShown))
        {
            case MicEchoNotice.Action.Show:
                _echoNoticeShown = true;
                // ShowAudioNotice clears _echoNoticeActive, so the flag is set only after the
                // call.
                ShowAudioNotice(MicEchoNotice.Text, MicEchoNotice.Seconds);
                _echoNoticeActive = true;
                break;
            case MicEchoNotice.Action.Hide:
                // Hides the strip only if the echo notice has not since been replaced by another
                // message.
                if (_echoNoticeActive)
                    HideAudioNotice(null, EventArgs.Empty);
                break;
        }
    }

    private void ShowAudioNotice(string text, int seconds = 5, bool settingsLink = false)
    {
        // Any new notice replaces whatever is on the strip, so the echo notice is no longer
        // active.
        _echoNoticeActive = false;
        AudioNoticeText.Text = text;
        AudioNoticeLink.Visibility = settingsLink ? Visibility.Visible : Visibility.Collapsed;
        AudioNoticeStrip.Visibility = Visibility.Visible;
        // Removing the handler before re-adding it keeps Tick from calling HideAudioNotice more
        // than once.
        _audioNoticeTimer.Tick -= HideAudioNotice;
        _audioNoticeTimer.Stop();
        // A zero or negative duration leaves the notice up until something else hides it.
        if (seconds <= 0) return;
        _audioNoticeTimer.Interval = TimeSpan.FromSeconds(seconds);
        _audioNoticeTimer.Tick += HideAudioNotice;
        _audioNoticeTimer.Start();
    }

    private void AudioNoticeLink_Click(object sender, RoutedEventArgs e)
        => MainWindow.OpenMicrophoneSettings();

    private void ShowMicButton()
    {
        // Legacy host sessions never show the microphone control.
        if (_session.IsLegacyHostSession)
            return;
        MicHost.Visibility = Visibility.Visible;
        // Each availability change resets the button to Off.
        SetMicState(MicUi.Off);
    }

    private void SetMicState(MicUi s)
    {
        _micUi = s;
        var on = s == MicUi.On;
        // Connecting uses the same icon as On but at 0.55 opacity; NoDevice is faded to 0.4.
        MicButton.Content = on || s == MicUi.Connecting ? "\uE720" : "\uE1D6";
        MicButton.Opacity = s == MicUi.Connecting ? 0.55 : s == MicUi.NoDevice ? 0.4 : 1.0;
        MicDot.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The warning mark appears only for a refusal or a Windows permission block.
        MicWarn.Visibility = s is MicUi.Rejected or MicUi.WinPerm ? Visibility.Visible : Visibility.Collapsed;
        (string tip, string name) = s switch
        {
            MicUi.On => ("Mikrofonu kapat", "Mikrofonum açık, kapatmak için basın"),
            MicUi.Connecting => ("Mikrofon bağlanıyor", "Mikrofon bağlanıyor"),
            MicUi.Rejected => ("Mikrofon kullanılamıyor", "Mikrofon açılamadı"),
            MicUi.WinPerm => ("Windows'ta mikrofon izni kapalı", "Mikrofon izni kapalı"),
            MicUi.NoDevice => ("Mikrofon bulunamadı", "Mikrofon bulunamadı"),
            _ => ("Mikrofonu aç", "Mikrofonumu aç"),
        };
        MicButton.ToolTip = tip;
        AutomationProperties.SetName(MicButton, name);
    }

    private async void Mic_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a start is in progress.
        if (_micUi == MicUi.Connecting) return;
        // Stopping is synchronous and switches straight to Off.
        if (_micUi == MicUi.On) { _session.StopMicrophone(); SetMicState(MicUi.Off); Keyboard.Focus(this); return; }

        SetMicState(MicUi.Connecting);
        try
        {
            // StartMicrophone runs on the thread pool, and its result selects the state and the
            // notice.
            switch (await Task.Run(_session.StartMicrophone))
            {
                case MicStartResult.Succeeded:
                    SetMicState(MicUi.On);
                    break;
                case MicStartResult.PermissionDenied:
                    SetMicState(MicUi.WinPerm);
                    // Duration 0 keeps the permission notice up, with the link to microphone
                    // settings visible.
                    ShowAudioNotice(
                        "Windows'ta mikrofon izni kapalı. Ayarlar > Gizlilik > Mikrofon bölümünden açın.",
                        0, settingsLink: true);
                    break;
                case MicStartResult.NoDevice:
                    SetMicState(MicUi.NoDevice);
                    ShowAudioNotice("Mikrofon bulunamadı. Takıp yeniden deneyin.", 6);
                    break;
                default:
                    // Any result not listed above is shown as a failure to open the microphone.
                    SetMicState(MicUi.Rejected);
                    ShowAudioNotice("Mikrofon açılamadı.", 6);
                    break;
            }
        }
        finally
        {
            // Focus returns to the view on every path, including exceptions.
            Keyboard.Focus(this);
        }
    }

    /// <summary>
    /// The signature matches EventHandler, so the notice timer can call this directly.
    /// </summary>
    private void HideAudioNotice(object? sender, EventArgs e)
    {
        _audioNoticeTimer.Stop();
        // Hiding also clears the echo flag and the settings link, so the next notice starts clean.
        _echoNoticeActive = false;
        AudioNoticeLink.Visibility = Visibility.Collapsed;
        AudioNoticeStrip.Visibility = Visibility.Collapsed;
    }

    // ── Chat paneli ────────────────────────────────────────────────────────

    private void Chat_Click(object sender, RoutedEventArgs e)
    {
        // Opening marks messages read, refreshes the badge and focuses the input. Closing hands
        // focus back to the view.
        var opening = Chat.Visibility != Visibility.Visible;
        Chat.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
        _session.Chat.IsVisible = opening;
        if (opening)
        {
            _session.Chat.MarkRead();
            UpdateChatBadge();
            Chat.FocusInput();
        }
        else Keyboard.Focus(this);
    }

    /// <summary>Sohbet düğmesi üzerindeki okunmamış mesaj rozeti.</summary>
    private void UpdateChatBadge()
    {
        var n = _session.Chat.UnreadCount;
        ChatBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts above 99 display as "99+". For example, 150 unread messages show "99+" and 7 show
        // "7".
        ChatBadgeText.Text = n > 99 ? "99+" : n.ToString();
    }

    /// <summary>Tıklanan öğe sohbet paneli dışında mı (o zaman ekrana odaklanılır)?</summary>
    /// <remarks>
    /// Walks up the visual tree, and uses the logical parent for non-Visual nodes. Chat is checked
    /// before this because Chat is a descendant of the view.
    /// </remarks>
    private bool IsScreenSideClick(DependencyObject src)
    {
        // Walks up parents until it reaches the chat panel, this view, or the root.
        for (var d = src; d is not null;
             d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        {
            if (ReferenceEquals(d, Chat)) return false;
            if (ReferenceEquals(d, this)) return true;
        }
        // Reaching the root without meeting this view counts as a click outside the screen.
        return false;
    }

    private void OnMonitorList(MonitorList list)
    {
        // Invoke blocks the raising thread until the buttons are rebuilt on the UI thread.
        Dispatcher.Invoke(() => PopulateMonitors(list));
    }

    /// <summary>
    /// Built cursors are cached by shape id so that repeated shapes are not rebuilt; the cache is
    /// only used on the UI thread.
    /// </summary>
    private readonly Dictionary<string, Cursor> _remoteCursors = new();

    private void OnCursorShape(CursorShape shape)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // A hidden remote cursor hides the local cursor over the image.
            if (shape.IsHidden) { Screen.Cursor = Cursors.None; return; }
            if (!_remoteCursors.TryGetValue(shape.Id, out var cursor))
            {
                var handle = CursorFactory.Create(shape);
                // If the factory cannot build a handle, the previous cursor stays in place.
                if (handle is null) return;
                // Şekil önbelleği sınırsız büyümesin
                if (_remoteCursors.Count >= 256) _remoteCursors.Clear();
                cursor = CursorInteropHelper.Create(handle);
                _remoteCursors[shape.Id] = cursor;
            }
            Screen.Cursor = cursor;
        });
    }

    private void PopulateMonitors(MonitorList list)
    {
        while (MonitorSwitcher.Children.Count > 1) MonitorSwitcher.Children.RemoveAt(MonitorSwitcher.Children.Count - 1);
        var style = (Style)FindResource("MonitorButton");
        foreach (var m in list.Monitors)
        {
            var button = new Button
            {
                Style = style,
                Content = (m.Index + 1).ToString(),
                Tag = m.Index,
                ToolTip = $"Monitör {m.Index + 1} — {m.Width}×{m.Height}" + (m.IsPrimary ? " (birincil)" : string.Empty),
            };
            // The current monitor gets a filled background with white text.
            if (m.Index == list.Current)
            {
                button.Background = new SolidColorBrush(Color.FromRgb(0x2F, 0x7C, 0xF6));
                button.Foreground = Brushes.White;
            }
            button.Click += MonitorButton_Click;
            MonitorSwitcher.Children.Add(button);
        }
        // The switcher is shown only when there is more than one monitor.
        MonitorSwitcher.Visibility = list.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MonitorButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: int index })
        {
            // A failed monitor switch is silently ignored.
            try { _session.SelectMonitor(index); } catch { }
        }
        Keyboard.Focus(this);
    }

    private void Scale_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between the two modes only.
        _scale = _scale == RemoteViewScale.FitWindow ? RemoteViewScale.Actual : RemoteViewScale.FitWindow;
        ApplyScale();
        Keyboard.Focus(this);
    }

    private void ApplyScale()
    {
        if (_scale == RemoteViewScale.FitWindow)
        {
            Screen.Stretch = Stretch.Uniform;
            // NaN restores automatic sizing, so Uniform stretch fits the image into the available
            // space.
            Screen.Width = double.NaN; Screen.Height = double.NaN;
            // Disabled scrollbars make the ScrollViewer hand its viewport size to the image, which
            // then shrinks to fit.
            Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            ScaleLabel.Text = "Pencereye sığdır";
            ScaleButton.ToolTip = "%100 gerçek boyuta geç (en net görüntü)";
        }
        else
        {
            // Fill together with the explicit DIP size from ApplyActualSize draws the bitmap pixel
            // for pixel.
            Screen.Stretch = Stretch.Fill;
            ApplyActualSize();
            Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            ScaleLabel.Text = "%100 gerçek boyut";
            ScaleButton.ToolTip = "Pencereye sığdırmaya dön";
        }
        // The label depends on the mode, so it is refreshed on every switch.
        UpdateQualityLabel();
    }

    /// <summary>Gerçek boyutta görüntüyü 1:1 piksel olarak boyutlandırır.</summary>
    /// <remarks>
    /// Sizes the element in DIPs so each remote pixel lands on one physical pixel: 1920 pixels at
    /// 125% scaling gives 1536 DIPs.
    /// </remarks>
    private void ApplyActualSize()
    {
        // Before the first frame there is no size to apply; RenderFrame calls this again when the
        // bitmap appears.
        if (_bitmap is null) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        Screen.Width = _bitmap.PixelWidth / dpi.DpiScaleX;
        Screen.Height = _bitmap.PixelHeight / dpi.DpiScaleY;
    }

    /// <summary>
    /// Görüntünün fiziksel piksel olarak hangi ölçekte gösterildiğini yazar:
    /// gerçek boyutta %100, sığdırılınca küçültme yüzdesi.
    /// </summary>
    private void UpdateQualityLabel()
    {
        // With no bitmap yet, the label is empty.
        if (_bitmap is null) { QualityLabel.Text = string.Empty; return; }
        var wpix = _bitmap.PixelWidth; var hpix = _bitmap.PixelHeight;
        if (_scale == RemoteViewScale.Actual)
        {
            QualityLabel.Text = $"{wpix}×{hpix} • %100";
            return;
        }
        var dpi = VisualTreeHelper.GetDpi(this);
        // The viewport is turned into physical pixels so it can be compared with bitmap pixels.
        var availW = Scroller.ActualWidth * dpi.DpiScaleX;
        var availH = Scroller.ActualHeight * dpi.DpiScaleY;
        // Before layout has a size, only the resolution is shown.
        if (availW <= 0 || availH <= 0) { QualityLabel.Text = $"{wpix}×{hpix}"; return; }
        // Example: a 1000×600 viewport at 100% DPI with a 1920×1080 image gives min(0.521, 0.556)
        // = 0.521, so the label reads "1920×1080 • %52 (küçültülmüş)". A larger viewport is capped
        // at 1.0, because fit mode never enlarges past 100% in the label.
        var scale = Math.Min(1.0, Math.Min(availW / wpix, availH / hpix));
        var pct = (int)Math.Round(scale * 100);
        QualityLabel.Text = pct >= 100 ? $"{wpix}×{hpix} • %100" : $"{wpix}×{hpix} • %{pct} (küçültülmüş)";
    }

    /// <summary>Karşı tarafın sürümünü gösterir; aynı yapım çalışmıyorsa belirgin uyarı.</summary>
    public void SetRemoteVersion(string? remote, string local)
    {
        // Invoke lets callers on any thread set the label.
        Dispatcher.Invoke(() =>
        {
            // This is plain string equality, so any difference, including build metadata, triggers
            // the orange warning.
            var same = remote == local;
            VersionLabel.Text = same
                ? "sürüm " + Shorten(local)
                : "SÜRÜM FARKLI — siz " + Shorten(local) + " · karşı " + Shorten(remote ?? "?");
            VersionLabel.Foreground = same ? (Brush)FindResource("TextMuted") : Brushes.Orange;
            VersionLabel.ToolTip = same
                ? "Her iki tarafta aynı yapım çalışıyor:\n" + local
                : $"Farklı yapımlar protokol uyuşmazlığına ve beklenmedik davranışa yol açar; " +
                  $"iki makineye de aynı sürümü kurun.\n\nBu bilgisayar : {local}\nKarşı taraf  : {remote}";
        });
    }

    /// <summary>1.0.0+abc.def.ghi → 1.0.0+abc.def</summary>
    private static string Shorten(string version)
    {
        // Without '+', parts[0] is the whole string and is returned as it is.
        var parts = version.Split('+');
        if (parts.Length < 2) return parts[0];
        var commit = parts[1].Split('.');
        // A suffix with fewer than two dot-separated pieces leaves the version unchanged:
        // "1.2.3+abc" stays "1.2.3+abc".
        return commit.Length < 2 ? version : $"{parts[0]}+{commit[0]}.{commit[1]}";
    }

    /// <summary>Bağlanma katmanındaki İptal düğmesine basılınca tetiklenir.</summary>
    public event Action? CancelRequested;

    /// <param name="text">Görüntülenecek metin; boşsa katman kapatılır.</param>
    /// <param name="spinner">Dönen gösterge — bağlanma sırasında açık; ilk kare katmanı kapatır.</param>
    public void SetOverlay(string? text, bool spinner = true)
        => Dispatcher.Invoke(() =>
        {
            // Null or empty text hides the overlay.
            var show = !string.IsNullOrEmpty(text);
            OverlayText.Text = text ?? string.Empty;
            // The title and the Cancel button are always hidden here, including after
            // ShowConnecting.
            OverlayTitle.Visibility = Visibility.Collapsed;
            Spinner.Visibility = spinner ? Visibility.Visible : Visibility.Collapsed;
            OverlayCancel.Visibility = Visibility.Collapsed;
            OverlayLayer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // Katman kapanınca klavye yeniden ekrana verilir
            if (!show && !Chat.IsKeyboardFocusWithin) { Keyboard.Focus(this); SetCapture(IsKeyboardFocusWithin); }
        });

    /// <summary>
    /// Bağlanma aşamasını gösterir: başlık + dönen gösterge + İptal.
    /// </summary>
    public void ShowConnecting(string title, string message, Action onCancel)
        => Dispatcher.Invoke(() =>
        {
            // The callback stays stored after the overlay closes, until the next ShowConnecting
            // call.
            _onCancel = onCancel;
            OverlayTitle.Text = title;
            OverlayTitle.Visibility = Visibility.Visible;
            OverlayText.Text = message;
            Spinner.Visibility = Visibility.Visible;
            OverlayCancel.Visibility = Visibility.Visible;
            OverlayLayer.Visibility = Visibility.Visible;
        });

    private void OverlayCancel_Click(object sender, RoutedEventArgs e)
    {
        // The stored callback runs first, then CancelRequested.
        _onCancel?.Invoke();
        CancelRequested?.Invoke();
    }

    private void OnFrame(CapturedFrame f)
    {
        // Decided inside the lock but acted on outside it, so the lock is never held across the
        // Dispatcher call.
        bool schedule;
        lock (_frameLock)
        {
            // Kare ortak üç arabellekten birine kopyalanır; çizim bekliyorsa
            // yalnız son kare tutulur
            var slot = TakeFreeBuffer(f.Bgra.Length);
            // The pixels are copied, so the pending frame never shares the incoming array.
            Buffer.BlockCopy(f.Bgra, 0, slot, 0, f.Bgra.Length);
            // Replacing the pending frame drops any earlier frame that was not drawn yet.
            _pendingFrame = new CapturedFrame(f.Width, f.Height, slot);
            schedule = !_renderScheduled; // çizim zaten sırada; son kare onunla alınır
            _renderScheduled = true;
        }
        // BeginInvoke queues the render without waiting for it, so this method returns right after
        // the copy.
        if (schedule) Dispatcher.BeginInvoke(RenderPending);
    }

    /// <summary>
    /// Ne çizilmekte olan ne de bekleyen karenin kullandığı bir arabellek
    /// döndürür; boyutu uymuyorsa yeniden ayrılır.
    /// Hands out one of three reusable pixel buffers, never the one being drawn or the one still
    /// waiting to be drawn. If a slot's length differs from the incoming frame, for example after a
    /// resolution change, it is replaced with an array of the new size.
    /// </summary>
    private byte[] TakeFreeBuffer(int size)
    {
        // The pending frame's array is about to be replaced, but it is still excluded from the
        // candidates here.
        var pendingBuffer = _pendingFrame?.Bgra;
        for (var i = 0; i < _frameBuffers.Length; i++)
        {
            var buf = _frameBuffers[i];
            // A slot qualifies only when it is neither the array being drawn nor the pending
            // array.
            if (!ReferenceEquals(buf, _rendering) && !ReferenceEquals(buf, pendingBuffer))
            {
                // A qualifying slot whose length differs is reallocated. For example, a 1920×1080
                // frame needs 1920*1080*4 = 8,294,400 bytes.
                if (buf is null || buf.Length != size) buf = _frameBuffers[i] = new byte[size];
                return buf;
            }
        }
        // When no slot qualifies, a fresh array is returned and not stored in the slots.
        return new byte[size]; // erişilebilmesi gerekmez
    }

    private void RenderPending()
    {
        CapturedFrame? frame;
        lock (_frameLock)
        {
            frame = _pendingFrame;
            _pendingFrame = null;
            // Cleared before drawing, so a frame arriving during the draw posts a new
            // RenderPending.
            _renderScheduled = false;
            // Marks the array in use, so OnFrame cannot hand it out while WritePixels reads it.
            _rendering = frame?.Bgra;
        }
        // A render posted after the frame was already taken finds nothing and returns.
        if (frame is null) return;
        // The finally block releases the array even when drawing throws.
        try { RenderFrame(frame); }
        finally { lock (_frameLock) _rendering = null; }
    }

    private void RenderFrame(CapturedFrame f)
    {
        // The first frame drawn closes the connecting overlay.
        if (OverlayLayer.Visibility == Visibility.Visible) SetOverlay(null);
        // The bitmap is rebuilt only when the size changes. At 96 DPI one bitmap pixel is one DIP,
        // and ApplyActualSize then corrects for the monitor's DPI.
        // The bitmap is only recreated when the frame size changes. Screen.Source, the 1:1 sizing
        // and the quality label all depend on the pixel size, so they are refreshed here too.
        if (_bitmap is null || _bitmap.PixelWidth != f.Width || _bitmap.PixelHeight != f.Height)
        {
            // 96 DPI makes one bitmap pixel equal one DIP before any DPI correction.
            _bitmap = new WriteableBitmap(f.Width, f.Height, 96, 96, PixelFormats.Bgra32, null);
            Screen.Source = _bitmap;
            if (_scale == RemoteViewScale.Actual) ApplyActualSize();
            UpdateQualityLabel();
        }
        // The stride is width times 4 bytes for Bgra32; for example, 1920 pixels give 7680 bytes
        // per row.
        _bitmap.WritePixels(new Int32Rect(0, 0, f.Width, f.Height), f.Bgra, f.Width * 4, 0);
    }

    /// <summary>
    /// Farenin ekran üzerindeki konumunu uzak ekran koordinatına çevirir.
    /// Sığdırılınca görüntünün kenarlarındaki boşluk çıkarılır; gerçek boyutta
    /// konum olduğu gibi kullanılır.
    /// Maps the pointer to image coordinates. In fit mode a uniformly scaled image is centred in
    /// the element, so the empty band is subtracted and the drawn size is returned. Example:
    /// element 1000×600 and image 1920×1080 give s = min(0.521, 0.556) = 0.521 and a drawn size of
    /// 1000×562.5, so y shifts by 18.75.
    /// </summary>
    private (double X, double Y, int ImgW, int ImgH) Pos(MouseEventArgs e)
    {
        var p = e.GetPosition(Screen);
        var vw = Screen.ActualWidth; var vh = Screen.ActualHeight;
        var iw = _bitmap?.PixelWidth ?? 0; var ih = _bitmap?.PixelHeight ?? 0;
        // Before a frame has arrived, or before layout, the raw position goes out with the element
        // size as the image size.
        if (iw <= 0 || ih <= 0 || vw <= 0 || vh <= 0) return (p.X, p.Y, (int)vw, (int)vh);
        // 1:1 piksel: görüntü tüm alanı kaplar
        if (_scale == RemoteViewScale.Actual) return (p.X, p.Y, (int)vw, (int)vh);
        var s = Math.Min(vw / iw, vh / ih);
        var dw = iw * s; var dh = ih * s;
        // Points in the empty band come out negative or beyond the drawn size, and are passed on
        // as they are.
        return (p.X - (vw - dw) / 2, p.Y - (vh - dh) / 2, (int)dw, (int)dh);
    }

    private void Screen_MouseMove(object sender, MouseEventArgs e)
    {
        var (x, y, w, h) = Pos(e);
        // The mapper receives the position relative to the drawn image together with the drawn
        // size.
        Send(CoordinateMapper.MouseMove(x, y, w, h));
    }
    /// <summary>
    /// Düğmeye basılırken fareyi yakalar; sürükleme ekran dışında bırakılsa
    /// da bırakma olayı gönderilir.
    /// </summary>
    private void Screen_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Capture is taken before the press is sent, so the matching release is received even
        // outside the element.
        Screen.CaptureMouse();
        SendButton(e, pressed: true);
    }
    private void Screen_MouseUp(object sender, MouseButtonEventArgs e)
    {
        SendButton(e, pressed: false);
        // Capture is released only after the release event has gone out.
        Screen.ReleaseMouseCapture();
    }
    private void SendButton(MouseButtonEventArgs e, bool pressed)
    {
        var (x, y, w, h) = Pos(e);
        // Right and Middle map directly; any other button, including the X buttons, is sent as
        // Left.
        var button = e.ChangedButton switch
        {
            System.Windows.Input.MouseButton.Right => RemoteDesktop.Core.Input.MouseButton.Right,
            System.Windows.Input.MouseButton.Middle => RemoteDesktop.Core.Input.MouseButton.Middle,
            _ => RemoteDesktop.Core.Input.MouseButton.Left
        };
        Send(CoordinateMapper.MouseButton(x, y, w, h, button, pressed));
    }
    private void Screen_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The raw WPF delta is sent with no position; one standard wheel notch is 120.
        Send(new InputEvent { Type = InputEventType.MouseWheel, WheelDelta = e.Delta });
        e.Handled = true;
    }

    private void Send(InputEvent ev)
    {
        // Errors from sending input are ignored, so a closed session does not throw from the UI
        // event handlers.
        // Any send exception is swallowed, so one event is lost and the input handlers keep
        // running.
        try { _session.SendInput(ev); } catch { }
    }

    // ── Dosya gönderme / sürükle-bırak ─────────

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and only when the session offers file transfer.
        var ok = e.Data.GetDataPresent(DataFormats.FileDrop) && _session.Files is not null;
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        DropHint.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    /// <summary>Sürükleme pencereden çıkınca ipucunu kaldırır.</summary>
    protected override void OnDragLeave(DragEventArgs e)
    {
        // The base handler still runs after the hint is hidden.
        DropHint.Visibility = Visibility.Collapsed;
        base.OnDragLeave(e);
    }

    private async void OnFilesDropped(object sender, DragEventArgs e)
    {
        DropHint.Visibility = Visibility.Collapsed;
        // Without file transfer, the drop is ignored.
        if (_session.Files is null) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;

        // File.Exists is false for folders, so folders are dropped from the list.
        var files = paths.Where(File.Exists).ToArray();
        if (files.Length == 0)
        {
            // If only folders were dropped, a message is shown for 2.5 seconds and nothing is
            // sent.
            ShowTransfer("Klasör gönderimi henüz desteklenmiyor.", 0);
            await Task.Delay(2500);
            HideTransfer();
            return;
        }
        await SendFilesAsync(files);
    }

    /// <summary>Sürüklenen dosyaları gönderirken işlem çubuğunu gösterir.</summary>
    public async Task SendFilesAsync(IReadOnlyList<string> files)
    {
        // Public callers reach this without the drop checks, so file-transfer support is checked
        // again.
        if (_session.Files is null) return;
        // Files are sent one after another; each waits for the previous one to finish or fail.
        for (var i = 0; i < files.Count; i++)
        {
            var name = System.IO.Path.GetFileName(files[i]);
            // With several files the label carries the position, for example "(2/3) report.pdf".
            var label = files.Count > 1 ? $"({i + 1}/{files.Count}) {name}" : name;
            void OnProgress(RemoteDesktop.Core.Files.FileProgress p) => ShowTransfer($"Gönderiliyor: {label}", p.Ratio);
            // Each file gets its own progress handler, which the finally block removes so handlers
            // do not pile up.
            _session.Files.OutgoingProgress += OnProgress;
            try
            {
                await _session.Files.SendFileAsync(files[i]);
                ShowTransfer("Gönderildi: " + label, 1);
            }
            catch (Exception ex)
            {
                // A failure is shown for 3 seconds, and then the next file is tried.
                ShowTransfer($"Gönderilemedi: {name} — {ex.Message}", 0);
                await Task.Delay(3000);
            }
            finally
            {
                _session.Files.OutgoingProgress -= OnProgress;
            }
        }
        // The last message stays for 1.5 seconds before the bar is hidden.
        await Task.Delay(1500);
        HideTransfer();
    }

    public void ShowTransfer(string text, double ratio)
        => Dispatcher.Invoke(() =>
        {
            TransferBar.Visibility = Visibility.Visible;
            TransferText.Text = text;
            // The ratio becomes a clamped percentage: 0.42 shows 42, and 1.3 is capped at 100.
            TransferProgress.Value = Math.Clamp(ratio * 100, 0, 100);
        });

    /// <summary>
    /// Hides the bar through Invoke as well, so callers on any thread can use it.
    /// </summary>
    public void HideTransfer() => Dispatcher.Invoke(() => TransferBar.Visibility = Visibility.Collapsed);
}
