using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Input;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Windows.Input;
using MouseButton = RemoteDesktop.Core.Input.MouseButton;

namespace RemoteDesktop.App;

/// <summary>
/// İzlenen bilgisayarı gösteren ekran. Görüntü WriteableBitmap'e canlı yazılır;
/// klavye ve fare olayları protokole çevrilip gönderilir.
/// </summary>
public partial class RemoteView : UserControl
{
    private readonly ClientSession _session;
    private WriteableBitmap? _bitmap;
    private RemoteViewScale _scale = RemoteViewScale.FitToWindow;

    public event Action? FullScreenToggleRequested;
    public event Action? SidebarToggleRequested;

    public RemoteView(ClientSession session)
    {
        InitializeComponent();
        _session = session;
        _session.FrameReady += OnFrame;
        _session.MonitorListReceived += OnMonitorList;
        Loaded += (_, _) =>
        {
            Chat.Bind(_session.Chat);
            // The remote session's read state matches the panel's visibility, so messages arriving
            // while the chat is open do not count as unread.
            bool open = Chat.Visibility == Visibility.Visible;
            _session.Chat.IsVisible = open;
            if (open)
                _session.Chat.MarkRead();
            UpdateChatBadge();
        };
        Unloaded += (_, _) =>
        {
            Chat.Unbind();
            _session.Chat.IsVisible = false;
        };
        Chat.SendRequested += text => _session.SendChatText(text);
        _session.ChatTextReceived += _ => Dispatcher.BeginInvoke(UpdateChatBadge);
        _session.Chat.Cleared += () => Dispatcher.BeginInvoke(UpdateChatBadge);
        Chat.IsKeyboardFocusWithinChanged += (_, e) =>
        {
            if (e.NewValue is true) _chatHadFocus = true;
            // Capture follows focus. It is on only while this view holds focus and the chat does
            // not.
            SetCapture(IsKeyboardFocusWithin);
        };
        // This remembers whether focus was inside the chat, so a later Loaded can hand focus back
        // to the chat input.
        GotKeyboardFocus += (_, _) => _chatHadFocus = Chat.IsKeyboardFocusWithin;
        // Uzak imlecin şekli uygulanır ya da yerel imleç ekranın üstünde gizlenir
        if (CursorSync.Mode == CursorSyncMode.Remote)
            _session.CursorShapeReceived += OnCursorShape;
        else if (CursorSync.Mode == CursorSyncMode.Hidden)
            Screen.Cursor = Cursors.None;

        RenderOptions.SetBitmapScalingMode(Screen, BitmapScalingMode.HighQuality);
        Loaded += (_, _) =>
        {
            // Sohbet açıkken odak oradaysa sohbet girdisine geri verilir
            if (Chat.Visibility != Visibility.Visible || !_chatHadFocus || !Chat.FocusInput())
                Keyboard.Focus(this);
            StartKeyboardCapture();
        };
        Unloaded += (_, _) => StopKeyboardCapture();
        // Sohbette yazarken tıklanan ekran kısımları odağı ekrana döndürür
        MouseDown += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source && IsScreenSideClick(source))
                Keyboard.Focus(this);
        };
        // Kalite göstergesi pencere boyutu değişince güncellenir
        SizeChanged += (_, _) => UpdateQualityLabel();
        // Hooks can stop receiving keys when focus moves, so the hook is rebuilt each time focus
        // returns.
        GotKeyboardFocus += (_, _) =>
        {
            // Düşük seviyeli kanca odak olaylarını kaçırabiliyor; odak aldığımız
            // an her şeyi yeniden kuruyoruz
            RefreshKeyboardHook();
            SetCapture(true);
        };
        LostKeyboardFocus += (_, _) => SetCapture(false);
        IsVisibleChanged += (_, _) => SetCapture(IsVisible && IsKeyboardFocusWithin);
        ApplyScale();
    }

    private readonly HookKeyTranslator _translator = new();
    private LowLevelKeyboardHook? _hook;
    private bool _fallbackWired;
    private bool _chatHadFocus; // ilk odakta sohbet girdisine odağı ver

    private void StartKeyboardCapture()
    {
        // Does nothing if already started. The Loaded handler and RefreshKeyboardHook can both
        // call this.
        if (_hook != null) return;
        try
        {
            _hook = new LowLevelKeyboardHook();
            _hook.KeyIntercepted += OnHookedKey;
            SetCapture(IsKeyboardFocusWithin);
        }
        catch (Exception)
        {
            // Kanca kurulamazsa en azından odaktayken tuşların gitmesi korunur
            if (_fallbackWired) return;
            KeyDown += OnKeyDown;
            KeyUp += OnKeyUp;
            TextInput += OnTextInput;
            _fallbackWired = true;
        }
    }

    private void RefreshKeyboardHook()
    {
        // In fallback mode no hook exists to rebuild. The KeyDown, KeyUp and TextInput handlers
        // stay wired.
        if (_fallbackWired) return;
        StopKeyboardCapture();
        StartKeyboardCapture();
    }

    private void StopKeyboardCapture()
    {
        if (_hook == null) return;
        _hook.KeyIntercepted -= OnHookedKey;
        _hook.Dispose();
        _hook = null;
    }

    /// <summary>Kancayı sahiplensin mi — sohbet yazarken tuşlar ekrana gitmesin.</summary>
    private void SetCapture(bool on)
    {
        // Even when asked to capture, the hook never takes keys while the chat has keyboard focus,
        // so typed chat text does not reach the remote machine.
        if (_hook != null) _hook.Capture = on && !Chat.IsKeyboardFocusWithin;
    }

    /// <summary>Kancadan gelen tuşu uzak tarafa yollar.</summary>
    private void OnHookedKey(HookedKey key)
    {
        // Key state is tracked before the chat check, so the translator's modifier state stays
        // correct while the user types in the chat.
        _translator.Track(key);
        if (Chat.IsKeyboardFocusWithin) return;
        // F11 tam ekranı aç/kapat; uzak sisteme gitmez
        if (key.VirtualKey == KeyInterop.VirtualKeyFromKey(Key.F11))
        {
            if (key.IsPressed)
                Dispatcher.BeginInvoke(new Action(() => FullScreenToggleRequested?.Invoke()));
            return;
        }

        // Çevirici karakter üretebiliyorsa metin, yoksa sanal tuş kodu gönderilir
        string? text = _translator.ToText(key);
        if (text != null)
            Send(new InputEvent { Type = InputEventType.KeyText, Text = text });
        else
            Send(new InputEvent { Type = InputEventType.Key, KeyCode = key.VirtualKey, IsPressed = key.IsPressed });
    }

    private static bool IsControlKey(Key key) => key switch
    {
        // Düzenleme tuşları: karakter üretmedikleri için metin yoluyla gidemezler
        Key.Enter or Key.Escape or Key.Tab => true,
        Key.Back or Key.Delete or Key.Insert => true,
        // Sayfa ve ok tuşları
        Key.Home or Key.End or Key.PageUp or Key.PageDown => true,
        Key.Left or Key.Right or Key.Up or Key.Down => true,
        // İşlev ve sistem tuşları — izlenen sistemi etkilemeli (F2 yeniden adlandırma,
        // Alt+F4 pencereyi kapatmak, Windows tuşu başlat menüsü)
        >= Key.F1 and <= Key.F24 => true,
        Key.LeftAlt or Key.RightAlt or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftShift or Key.RightShift => true,
        Key.LWin or Key.RWin or Key.Apps or Key.PrintScreen or Key.Scroll or Key.Pause
            or Key.CapsLock or Key.NumLock => true,
        _ => false
    };

    /// <summary>
    /// Ctrl veya Windows tuşuyla birlikte basılan tuş bir uzak uygulama
    /// kısayolu demektir (Ctrl+C, Ctrl+A, Win+E...).
    /// </summary>
    private static bool IsShortcut()
    {
        var mods = Keyboard.Modifiers;
        // AltGr (Ctrl+Alt) karakter girme biçimi, kısayol değil
        if (mods.HasFlag(ModifierKeys.Alt) && mods.HasFlag(ModifierKeys.Control))
            return false;
        return mods.HasFlag(ModifierKeys.Control) || mods.HasFlag(ModifierKeys.Windows);
    }

    /// <summary>
    /// Kanca kurulamadığında odaktayken tuşları gönderir.
    /// Sohbet kutusu odaktayken tuşlar sohbete ait — izlenen tarafa kaçmasın.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (Chat.IsKeyboardFocusWithin) return; // sohbeti yazma alanına ver

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // F11 tam ekranı aç/kapat — uzak sisteme gitmez
        if (key == Key.F11)
        {
            FullScreenToggleRequested?.Invoke();
            e.Handled = true;
            return;
        }
        // Yalnız kontrol tuşları ve kısayollar burada gönderilir; karakterler
        // OnTextInput üzerinden metin olarak gider
        if (!IsControlKey(key) && !IsShortcut()) return;
        // Ordinary characters return before this point and are sent by OnTextInput. Sending them
        // here as well would type them twice on the remote side.
        SendKey(key, true);
        e.Handled = true;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (Chat.IsKeyboardFocusWithin) return;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.F11) { e.Handled = true; return; }
        // Every key-up is sent, including character keys whose key-down was not, so the remote
        // side never keeps a key held down.
        SendKey(key, false);
        e.Handled = true;
    }

    private void SendKey(Key key, bool pressed)
    {
        int vk = KeyInterop.VirtualKeyFromKey(key);
        // A key with no virtual-key mapping returns 0, which cannot be sent.
        if (vk == 0) return;
        Send(new InputEvent { Type = InputEventType.Key, KeyCode = vk, IsPressed = pressed });
    }

    /// <summary>
    /// Yazılan karakterleri metin olarak gönderir (Türkçe karakterler, AltGr);
    /// denetim karakterleri süzülür. Sohbet odakta değilken çalışır.
    /// </summary>
    private void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        if (Chat.IsKeyboardFocusWithin) return;
        var text = e.Text;
        if (string.IsNullOrEmpty(text)) return;

        // Control characters below space and DEL are removed. Keys such as Enter and Backspace
        // already go through OnKeyDown as key codes.
        var sendText = new string(text.Where(c => c >= ' ' && c != '\u007F').ToArray());
        if (sendText.Length == 0) return;
        Send(new InputEvent { Type = InputEventType.KeyText, Text = sendText });
        e.Handled = true;
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e)
    {
        FullScreenToggleRequested?.Invoke();
        Keyboard.Focus(this);
    }

    private void Sidebar_Click(object sender, RoutedEventArgs e)
    {
        SidebarToggleRequested?.Invoke();
        Keyboard.Focus(this);
    }

    private void Chat_Click(object sender, RoutedEventArgs e)
    {
        bool open = Chat.Visibility != Visibility.Visible;
        Chat.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        _session.Chat.IsVisible = open;
        if (open)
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
        int unread = _session.Chat.UnreadCount;
        ChatBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts above 99 are shown as "99+", so 150 unread displays as "99+". A count of 0 hides
        // the badge.
        ChatBadgeText.Text = unread > 99 ? "99+" : unread.ToString();
    }

    /// <summary>Tıklanan öğe sohbet paneli dışında mı (o zaman ekrana odaklanılır)?</summary>
    private bool IsScreenSideClick(DependencyObject src)
    {
        // Content elements such as text runs are not Visuals, so the walk falls back to the
        // logical parent for them. Hitting the chat before this control means the click was inside
        // the chat.
        for (DependencyObject? cur = src; cur != null;
             cur = cur is Visual
                 ? VisualTreeHelper.GetParent(cur)
                 : LogicalTreeHelper.GetParent(cur))
        {
            if (cur == Chat) return false;
            if (cur == this) return true;
        }
        return false;
    }

    private void OnMonitorList(MonitorList list)
    {
        Dispatcher.Invoke(() => PopulateMonitors(list));
    }

    private readonly Dictionary<string, Cursor> _remoteCursors = [];

    private void OnCursorShape(CursorShape shape)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (shape.IsHidden)
            {
                Screen.Cursor = Cursors.None;
                return;
            }
            if (!_remoteCursors.TryGetValue(shape.Id, out var c))
            {
                var handle = CursorFactory.Create(shape);
                // If no cursor can be created from the shape, the current cursor is left
                // unchanged.
                if (handle == null) return;
                // Şekil önbelleği sınırsız büyümesin
                if (_remoteCursors.Count >= 256) _remoteCursors.Clear();
                c = CursorInteropHelper.Create(handle);
                _remoteCursors[shape.Id] = c;
            }
            Screen.Cursor = c;
        }
        );
    }

    private void PopulateMonitors(MonitorList list)
    {
        // Child 0 is the "Monitör:" label, so everything after it is removed and rebuilt.
        while (MonitorSwitcher.Children.Count > 1)
            MonitorSwitcher.Children.RemoveAt(MonitorSwitcher.Children.Count - 1);

        var style = (Style)FindResource("MonitorButton");
        foreach (var m in list.Monitors)
        {
            var b = new Button
            {
                Style = style,
                Content = (m.Index + 1).ToString(),
                Tag = m.Index,
                ToolTip = $"Monitör {m.Index + 1} — {m.Width}×{m.Height}"
                          + (m.IsPrimary ? " (birincil)" : "")
            };
            if (m.Index == list.Current)
            {
                b.Background = new SolidColorBrush(Color.FromRgb(47, 124, 246));
                b.Foreground = Brushes.White;
            }
            b.Click += MonitorButton_Click;
            MonitorSwitcher.Children.Add(b);
        }
        // The switcher is shown only when there is more than one monitor to choose from.
        MonitorSwitcher.Visibility = list.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MonitorButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is int index)
        {
            // Failures from the session are swallowed. Focus still goes back to the screen so
            // input keeps flowing.
            try { _session.SelectMonitor(index); } catch { }
        }
        Keyboard.Focus(this);
    }

    private void Scale_Click(object sender, RoutedEventArgs e)
    {
        // The two modes alternate on each click.
        _scale = _scale == RemoteViewScale.FitToWindow
            ? RemoteViewScale.Actual : RemoteViewScale.FitToWindow;
        ApplyScale();
        Keyboard.Focus(this);
    }

    private void ApplyScale()
    {
        if (_scale == RemoteViewScale.FitToWindow)
        {
            Screen.Stretch = Stretch.Uniform;
            // NaN clears the explicit size set by ApplyActualSize, so the image can stretch to the
            // available space again.
            Screen.Width = double.NaN;
            Screen.Height = double.NaN;
            Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            ScaleLabel.Text = "Pencereye sığdır";
            ScaleButton.ToolTip = "%100 gerçek boyuta geç (en net görüntü)";
        }
        else
        {
            // Fill is used because the width and height are set explicitly to the image's own
            // aspect ratio, so nothing is distorted.
            Screen.Stretch = Stretch.Fill;
            ApplyActualSize();
            Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            ScaleLabel.Text = "%100 gerçek boyut";
            ScaleButton.ToolTip = "Pencereye sığdırmaya dön";
        }
        UpdateQualityLabel();
    }

    /// <summary>Gerçek boyutta görüntüyü 1:1 piksel olarak boyutlandırır.</summary>
    private void ApplyActualSize()
    {
        if (_bitmap == null) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // WPF sizes elements in device-independent units. Dividing by the DPI scale makes one
        // image pixel fill one screen pixel. Example: 1920 px at 150% becomes 1280 units wide.
        Screen.Width = _bitmap.PixelWidth / dpi.DpiScaleX;
        Screen.Height = _bitmap.PixelHeight / dpi.DpiScaleY;
    }

    /// <summary>
    /// Görüntünün fiziksel piksel olarak hangi ölçekte gösterildiğini yazar:
    /// gerçek boyutta %100, sığdırılınca küçültme yüzdesi.
    /// </summary>
    private void UpdateQualityLabel()
    {
        if (_bitmap == null) { QualityLabel.Text = string.Empty; return; }
        int w = _bitmap.PixelWidth, h = _bitmap.PixelHeight;
        if (_scale == RemoteViewScale.Actual)
        {
            QualityLabel.Text = $"{w}×{h} • %100";
            return;
        }
        var dpi = VisualTreeHelper.GetDpi(this);
        double availW = Scroller.ActualWidth * dpi.DpiScaleX;
        double availH = Scroller.ActualHeight * dpi.DpiScaleY;
        // Before the first layout pass ActualWidth and ActualHeight are 0, so only the resolution
        // is shown.
        if (availW <= 0 || availH <= 0)
        {
            QualityLabel.Text = $"{w}×{h}";
            return;
        }
        // The fit ratio is capped at 1.0 because Stretch.Uniform is reported as 100% when the
        // window is larger. Example: 1280×720 physical space for 1920×1080 gives 0.667, shown as
        // "%67 (küçültülmüş)".
        double fit = Math.Min(1.0, Math.Min(availW / w, availH / h));
        int percent = (int)Math.Round(fit * 100);
        QualityLabel.Text = percent >= 100 ? $"{w}×{h} • %100" : $"{w}×{h} • %{percent} (küçültülmüş)";
    }

    /// <summary>Karşı tarafın sürümünü gösterir; aynı yapım çalışmıyorsa belirgin uyarı.</summary>
    public void SetRemoteVersion(string remote, string local)
    {
        Dispatcher.Invoke(() =>
        {
            bool same = remote == local;
            VersionLabel.Text = same
                ? "sürüm " + Shorten(local)
                : "SÜRÜM FARKLI — siz " + Shorten(local) + " · karşı " + Shorten(remote);
            VersionLabel.Foreground = same
                ? (Brush)FindResource("TextMuted")
                : Brushes.Orange;
            VersionLabel.ToolTip = same
                ? "Her iki tarafta aynı yapım çalışıyor:\n" + local
                : $"Farklı yapımlar protokol uyuşmazlığına ve beklenmedik davranışa yol açar; " +
                  $"iki makineye de aynı sürümü kurun.\n\nBu bilgisayar : {local}\nKarşı taraf  : {remote}";
        });
    }

    /// <summary>1.0.0+abc.def.ghi → 1.0.0+abc.def</summary>
    private static string Shorten(string version)
    {
        // Examples: "1.0.0" returns "1.0.0". "1.0.0+abc" has a single hash part, so the full
        // string is returned unchanged.
        var parts = version.Split('+');
        if (parts.Length < 2) return parts[0];
        var hash = parts[1].Split('.');
        return hash.Length < 2 ? version : $"{parts[0]}+{hash[0]}.{hash[1]}";
    }

    /// <summary>Bağlanma katmanındaki İptal düğmesine basılınca tetiklenir.</summary>
    public event Action? CancelRequested;

    private Action? _onCancel;

    /// <param name="text">Görüntülenecek metin; boşsa katman kapatılır.</param>
    /// <param name="busy">Dönen gösterge — bağlanma sırasında açık.</param>
    public void SetOverlay(string? text, bool busy = true)
    {
        Dispatcher.Invoke(() =>
        {
            bool show = !string.IsNullOrEmpty(text);
            OverlayText.Text = text ?? string.Empty;
            // A plain message hides the title and the Cancel button that ShowConnecting may have
            // shown earlier.
            OverlayTitle.Visibility = Visibility.Collapsed;
            Spinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            OverlayCancel.Visibility = Visibility.Collapsed;
            OverlayLayer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // Katman kapanınca klavye yeniden ekrana verilir
            if (!show && !Chat.IsKeyboardFocusWithin)
            {
                Keyboard.Focus(this);
                SetCapture(IsKeyboardFocusWithin);
            }
        });
    }

    /// <summary>
    /// Bağlanma aşamasını gösterir: başlık + dönen gösterge + İptal.
    /// </summary>
    public void ShowConnecting(string title, string message, Action onCancel)
    {
        Dispatcher.Invoke(() =>
        {
            _onCancel = onCancel;
            OverlayTitle.Text = title;
            OverlayTitle.Visibility = Visibility.Visible;
            OverlayText.Text = message;
            Spinner.Visibility = Visibility.Visible;
            OverlayCancel.Visibility = Visibility.Visible;
            OverlayLayer.Visibility = Visibility.Visible;
        });
    }

    private void OverlayCancel_Click(object sender, RoutedEventArgs e)
    {
        // The per-connection callback runs first, then any listeners on the public event.
        _onCancel?.Invoke();
        CancelRequested?.Invoke();
    }

    private readonly object _frameLock = new();
    /// <summary>
    /// Three buffers are enough because at most two are in use at a time: one being drawn
    /// (_rendering) and one waiting (_pendingFrame). The third is always free for the next incoming
    /// frame.
    /// </summary>
    private readonly byte[]?[] _frameBuffers = new byte[3][];
    private CapturedFrame? _pendingFrame;
    private bool _renderScheduled;
    private byte[]? _rendering;

    private void OnFrame(CapturedFrame f)
    {
        lock (_frameLock)
        {
            // Kare ortak üç arabellekten birine kopyalanır; çizim bekliyorsa
            // yalnız son kare tutulur
            var buffer = TakeFreeBuffer(f.Bgra.Length);
            Buffer.BlockCopy(f.Bgra, 0, buffer, 0, f.Bgra.Length);
            _pendingFrame = new CapturedFrame(f.Width, f.Height, buffer);
            // Only one RenderPending is queued at a time. Frames that arrive before it runs
            // overwrite _pendingFrame, so a slow UI thread skips stale frames instead of piling up
            // work.
            if (_renderScheduled) return; // çizim zaten sırada; son kare onunla alınır
            _renderScheduled = true;
        }
        Dispatcher.BeginInvoke(RenderPending);
    }

    /// <summary>
    /// Ne çizilmekte olan ne de bekleyen karenin kullandığı bir arabellek
    /// döndürür; boyutu uymuyorsa yeniden ayrılır.
    /// </summary>
    private byte[] TakeFreeBuffer(int size)
    {
        var pending = _pendingFrame?.Bgra;
        for (int i = 0; i < _frameBuffers.Length; i++)
        {
            var b = _frameBuffers[i];
            // Skip the buffer being drawn and the one still waiting. Writing into either would
            // change pixels that are being read or are about to be shown.
            if (ReferenceEquals(b, _rendering) || ReferenceEquals(b, pending)) continue;
            // A size change, such as a different monitor or resolution, reallocates the slot.
            // Buffers of the old size are replaced one by one as they are reused.
            if (b == null || b.Length != size) b = _frameBuffers[i] = new byte[size];
            return b;
        }
        // With three slots and at most two excluded, the loop always returns. This line only
        // satisfies the compiler.
        return new byte[size]; // erişilebilmesi gerekmez
    }

    private void RenderPending()
    {
        CapturedFrame? frame;
        lock (_frameLock)
        {
            frame = _pendingFrame;
            _pendingFrame = null;
            _renderScheduled = false;
            // _rendering is set under the lock so that a concurrent OnFrame will not choose this
            // buffer while WritePixels reads it.
            _rendering = frame?.Bgra;
        }
        if (frame == null) return;
        try
        {
            RenderFrame(frame);
        }
        finally
        {
            // Cleared in finally so the buffer goes back to the free set even if RenderFrame
            // throws.
            lock (_frameLock) _rendering = null;
        }
    }

    private void RenderFrame(CapturedFrame f)
    {
        // The first frame to arrive closes the connecting overlay. SetOverlay also hands keyboard
        // focus back to the screen.
        if (OverlayLayer.Visibility == Visibility.Visible)
            SetOverlay(null);
        // The bitmap is only recreated when the frame size changes. Screen.Source, the 1:1 sizing
        // and the quality label all depend on the pixel size, so they are refreshed here too.
        if (_bitmap == null || _bitmap.PixelWidth != f.Width || _bitmap.PixelHeight != f.Height)
        {
            _bitmap = new WriteableBitmap(f.Width, f.Height, 96, 96, PixelFormats.Bgra32, null);
            Screen.Source = _bitmap;
            if (_scale == RemoteViewScale.Actual)
                ApplyActualSize();
            UpdateQualityLabel();
        }
        // Stride is four bytes per pixel for Bgra32. For example, 1920 wide gives 7680 bytes per
        // row.
        _bitmap.WritePixels(new Int32Rect(0, 0, f.Width, f.Height), f.Bgra, f.Width * 4, 0);
    }

    /// <summary>
    /// Farenin ekran üzerindeki konumunu uzak ekran koordinatına çevirir.
    /// Sığdırılınca görüntünün kenarlarındaki boşluk çıkarılır; gerçek boyutta
    /// konum olduğu gibi kullanılır.
    /// </summary>
    private (double x, double y, int w, int h) Pos(MouseEventArgs e)
    {
        var p = e.GetPosition(Screen);
        double viewW = Screen.ActualWidth, viewH = Screen.ActualHeight;
        int imgW = _bitmap?.PixelWidth ?? 0, imgH = _bitmap?.PixelHeight ?? 0;
        // Until a frame has been drawn, or while the layout has no size, the raw position and the
        // view size are passed through as they are.
        if (imgW <= 0 || imgH <= 0 || viewW <= 0 || viewH <= 0)
            return (p.X, p.Y, (int)viewW, (int)viewH);
        if (_scale == RemoteViewScale.Actual)
            // 1:1 piksel: görüntü tüm alanı kaplar
            return (p.X, p.Y, (int)viewW, (int)viewH);
        // In fit mode the image is letterboxed. Example: a 1000×600 view and a 1920×1080 image
        // give s = min(0.521, 0.556) = 0.521, so the drawn size is 1000×562.5. The bars are 18.75
        // at top and bottom, and that is subtracted from Y.
        double s = Math.Min(viewW / imgW, viewH / imgH);
        double w = imgW * s, h = imgH * s;
        return (p.X - (viewW - w) / 2, p.Y - (viewH - h) / 2, (int)w, (int)h);
    }

    private void Screen_MouseMove(object sender, MouseEventArgs e)
    {
        var (x, y, w, h) = Pos(e);
        Send(CoordinateMapper.MouseMove(x, y, w, h));
    }

    /// <summary>
    /// Düğmeye basılırken fareyi yakalar; sürükleme ekran dışında bırakılsa
    /// da bırakma olayı gönderilir.
    /// </summary>
    private void Screen_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Capturing the mouse keeps MouseUp arriving here even if it is released outside the
        // image, so the remote button is not left pressed.
        Screen.CaptureMouse();
        SendButton(e, true);
    }

    private void Screen_MouseUp(object sender, MouseButtonEventArgs e)
    {
        SendButton(e, false);
        Screen.ReleaseMouseCapture();
    }

    private void SendButton(MouseButtonEventArgs e, bool pressed)
    {
        var (x, y, w, h) = Pos(e);
        var button = e.ChangedButton switch
        {
            System.Windows.Input.MouseButton.Left => MouseButton.Left,
            System.Windows.Input.MouseButton.Right => MouseButton.Right,
            System.Windows.Input.MouseButton.Middle => MouseButton.Middle,
            _ => MouseButton.Left
        };
        Send(CoordinateMapper.MouseButton(x, y, w, h, button, pressed));
    }

    private void Screen_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only the wheel delta is sent, with no position. WPF reports 120 per notch.
        Send(new InputEvent { Type = InputEventType.Wheel, WheelDelta = e.Delta });
        e.Handled = true;
    }

    private void Send(InputEvent ev)
    {
        // Errors from sending input are ignored, so a closed session does not throw from the UI
        // event handlers.
        try { _session.SendInput(ev); } catch { }
    }

    /// <summary>Sürüklenen dosyaları gönderirken işlem çubuğunu gösterir.</summary>
    public async Task SendFilesAsync(IReadOnlyList<string> files)
    {
        if (_session.Files == null) return;
        for (int i = 0; i < files.Count; i++)
        {
            string name = Path.GetFileName(files[i]);
            string label = files.Count > 1 ? $"({i + 1}/{files.Count}) {name}" : name;
            Action<RemoteDesktop.Core.Files.FileProgress>? onProgress =
                p => ShowTransfer($"Gönderiliyor: {label}", p.Ratio);
            // A new handler is attached for each file so the progress label shows that file's
            // number. It is removed in finally so handlers do not stack up across files.
            _session.Files.OutgoingProgress += onProgress;
            try
            {
                await _session.Files.SendFileAsync(files[i]);
                ShowTransfer($"Gönderildi: {label}", 1);
            }
            catch (Exception ex)
            {
                ShowTransfer($"Gönderilemedi: {name} — {ex.Message}", 0);
                // The error stays visible for 3 seconds before the next file overwrites it.
                await Task.Delay(3000);
            }
            finally
            {
                _session.Files.OutgoingProgress -= onProgress;
            }
        }
        // The bar stays visible for 1.5 s after the last file so the final status can be read.
        await Task.Delay(1500);
        HideTransfer();
    }

    public void ShowTransfer(string text, double ratio)
    {
        Dispatcher.Invoke(() =>
        {
            TransferBar.Visibility = Visibility.Visible;
            TransferText.Text = text;
            TransferProgress.Value = Math.Clamp(ratio * 100, 0, 100);
        });
    }

    public void HideTransfer()
    {
        Dispatcher.Invoke(() => TransferBar.Visibility = Visibility.Collapsed);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // A drop is accepted only when there are files and the session supports file transfer. The
        // hint follows the same rule.
        bool ok = e.Data.GetDataPresent(DataFormats.FileDrop) && _session.Files != null;
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        DropHint.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    /// <summary>Sürükleme pencereden çıkınca ipucunu kaldırır.</summary>
    protected override void OnDragLeave(DragEventArgs e)
    {
        DropHint.Visibility = Visibility.Collapsed;
        base.OnDragLeave(e);
    }

    private async void OnFilesDropped(object sender, DragEventArgs e)
    {
        DropHint.Visibility = Visibility.Collapsed;
        if (_session.Files == null) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] all) return;
        // Only existing files are kept, so folders in the drop are left out. If nothing remains,
        // the folder notice is shown.
        var files = all.Where(File.Exists).ToArray();
        if (files.Length == 0)
        {
            ShowTransfer("Klasör gönderimi henüz desteklenmiyor.", 0);
            await Task.Delay(2500);
            HideTransfer();
            return;
        }
        await SendFilesAsync(files);
    }
}

/// <summary>Uzak ekranın gösterilme biçimi.</summary>
public enum RemoteViewScale
{
    /// <summary>Pencereye sığacak şekilde küçültülür (varsayılan).</summary>
    FitToWindow,
    /// <summary>Gerçek boyutta (1:1 piksel) gösterilir; küçültme bulanıklaştırmayı giderir.</summary>
    Actual
}
