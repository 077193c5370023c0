using System.Windows;
using System.Drawing;
using System.Windows.Forms;
using RemoteDesktop.Windows.Input;

namespace RemoteDesktop.App.Services;

/// <summary>
/// Bildirim alanı simgesi: pencere küçültülünce gizlenir ve bu simge gösterilir; çift tıklama ya da baloncuğa tıklama
/// pencereyi geri getirir. Menü: göster, sohbet, mikrofon aç/kapat, uzak sesi kıs/aç, çıkış. İlk küçültmede bir kez
/// bilgi baloncuğu gösterilir.
/// Sistem tepsisi simgesi. Pencere simge durumuna küçültülünce gizlenir ve
/// simge gösterilir; uygulama arka planda çalışmayı sürdürür.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly Window _window;
    private readonly string _appName;
    /// <summary>
    /// Ensures the balloon tip appears only the first time the window is sent to the tray in this
    /// process.
    /// </summary>
    private bool _informedOnce;
    private readonly ToolStripMenuItem _micItem;
    private readonly ToolStripMenuItem _muteItem;
    private readonly ToolStripSeparator _micSeparator;

    /// <summary>Menüden mikrofon aç/kapat istendi (argüman: son girdinin uygulamanın kendisince enjekte edilip edilmediği).</summary>
    public event Action<bool>? MicToggleRequested;

    /// <summary>Menüden uzak sesi kısma/açma istendi.</summary>
    public event Action? MuteToggleRequested;

    /// <summary>
    /// Mikrofon ve ses maddelerini günceller: bağlantı yoksa gizlenir; mikrofon açıkken madde işaretli ve her zaman
    /// tıklanabilir, kapalıyken yalnız <paramref name="micEnabled"/> ise tıklanabilir.
    /// </summary>
    public void SetMicMenu(bool visible, bool micOn, bool micEnabled, string? disabledSuffix, bool muted)
    {
        // The mic item, mute item and separator always share one visibility.
        _micItem.Visible = _muteItem.Visible = _micSeparator.Visible = visible;
        _micItem.Checked = micOn; // mikrofon açıkken işaretli
        _micItem.Text = (micOn ? "Mikrofonumu kapat" : "Mikrofonumu aç")
                        + (!micEnabled && !string.IsNullOrEmpty(disabledSuffix) ? " (" + disabledSuffix + ")" : "");
        // While the mic is on the item stays clickable, so it can always be turned off even when
        // turning it on is not allowed.
        _micItem.Enabled = micOn || micEnabled;
        _muteItem.Text = muted ? "Uzak sesi aç" : "Uzak sesi kıs";
    }

    // Mikrofon açıkken simgeye kırmızı bir rozet eklenir; rozetli simge ilk gerektiğinde bir kez üretilir.
    private readonly Icon _baseIcon;
    /// <summary>
    /// Built on first use and reused afterwards. If building throws it stays null, so the next call
    /// tries again.
    /// </summary>
    private Icon? _badgeIcon;

    public void SetMicBadge(bool on)
    {
        // Turning the badge off restores the base icon and keeps the cached badge for later.
        if (!on) { _icon.Icon = _baseIcon; return; }
        try
        {
            _badgeIcon ??= Compose(_baseIcon);
            _icon.Icon = _badgeIcon;
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine("TrayIcon.SetMicBadge: " + ex.Message); } // temel simge kalır.
    }

    public TrayIcon(Window window, string appName)
    {
        _window = window;
        _appName = appName;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Göster", null, (_, _) => Restore());
        // Does nothing unless the window is a MainWindow.
        menu.Items.Add("Sohbet", null, (_, _) => { if (_window is MainWindow m) m.OpenChatForActiveSession(); });
        menu.Items.Add(new ToolStripSeparator());
        // Mikrofonumu aç/kapat: asıl işlem pencere tarafında (MicToggleRequested); maddeler yalnız bağlantı varken görünür (SetMicMenu).
        _micItem = new ToolStripMenuItem("Mikrofonumu aç", null,
            (_, _) => MicToggleRequested?.Invoke(InjectedInputCheck.LastMessageWasInjectedByRallazo()));
        // Stays hidden until SetMicMenu shows it.
        _micItem.Visible = false;
        // Uzak sesi kıs/aç: asıl işlem pencere tarafında (MuteToggleRequested).
        _muteItem = new ToolStripMenuItem("Uzak sesi kıs", null,
            (_, _) => MuteToggleRequested?.Invoke());
        _muteItem.Visible = false;
        menu.Items.Add(_micItem);
        menu.Items.Add(_muteItem);
        _micSeparator = new ToolStripSeparator();
        _micSeparator.Visible = false;
        menu.Items.Add(_micSeparator);
        // Exit closes the window instead of ending the process directly, so the window's normal
        // close handling runs.
        menu.Items.Add("Çıkış", null, (_, _) => _window.Close());

        // Hidden at start; it appears only after the window is minimized.
        _icon = new NotifyIcon
        {
            Icon = _baseIcon = ExtractAppIcon(),
            Text = appName,
            ContextMenuStrip = menu,
            Visible = false,
        };
        _icon.DoubleClick += (_, _) => Restore();
        _icon.BalloonTipClicked += (_, _) => Restore();

        // Removed again in Dispose.
        _window.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Any failure while extracting the icon falls back to the standard system application icon.
    /// </summary>
    private static Icon ExtractAppIcon()
    {
        // Simge çalışan .exe dosyasından alınır; ayrı bir kaynak dosyası gerekmez.
        try
        {
            var exe = Environment.ProcessPath;
            if (exe != null)
            {
                var icon = Icon.ExtractAssociatedIcon(exe);
                if (icon != null) return icon;
            }
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine("TrayIcon.ExtractAppIcon: " + ex.Message); } // varsayılan simge kullanılır.
        // geçersiz durumda standart uygulama simgesine dön
        // Used when there is no process path, no associated icon, or extraction throws.
        return SystemIcons.Application;
    }

    /// <summary>
    /// Only minimizing hides the window; restoring or maximizing leaves the tray icon as it is.
    /// </summary>
    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Only minimizing hides the window. Restore sets Normal, so its own state change passes
        // through here harmlessly.
        if (_window.WindowState != System.Windows.WindowState.Minimized) return;
        _window.Hide();
        _icon.Visible = true;
        // The info balloon appears once per instance, on the first minimize.
        if (_informedOnce) return;
        _informedOnce = true;
        _icon.ShowBalloonTip(4000, "Rallazo", "Arka planda çalışmaya devam ediyor. Simgeye çift tıklayarak açabilirsiniz.", ToolTipIcon.Info);
    }

    /// <summary>Baloncuk bildirimi gösterir (arama alındı, bağlantı geldi vb.). Simge görünmüyorsa sessizce düşer.</summary>
    public void Notify(string title, string text, ToolTipIcon icon = ToolTipIcon.Warning)
    {
        // While the window is shown the icon is hidden, so the notification is dropped.
        if (_icon.Visible) _icon.ShowBalloonTip(5000, title, text, icon);
    }

    // Temel simgenin sağ alt köşesine kırmızı bir daire çizer.
    private static Icon Compose(Icon baseIcon)
    {
        using var bmp = baseIcon.ToBitmap();
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            // The badge is half the icon width and at least 6 px. A 32 px icon gets a 15 px circle
            // starting at (16, 16).
            int size = Math.Max(6, bmp.Width / 2);
            using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(207, 34, 46)); // kırmızı rozet
            g.FillEllipse(brush, bmp.Width - size, bmp.Height - size, size - 1, size - 1);
        }
        // The bitmap can be disposed because the icon is built from a separate HICON created by
        // GetHicon.
        return Icon.FromHandle(bmp.GetHicon());
    }

    /// <summary>
    /// Show must come before setting Normal state, because a hidden window stays minimized
    /// otherwise; Activate brings it to the front.
    /// </summary>
    private void Restore()
    {
        // The window is shown before leaving the minimized state, and the tray icon is hidden
        // last.
        _window.Show();
        _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
        _icon.Visible = false;
    }

    /// <summary>
    /// Unsubscribing first stops a later state change from using the disposed icon.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribes first so later state changes cannot touch the disposed icon.
        _window.StateChanged -= OnStateChanged;
        _icon.Visible = false;
        _icon.Dispose();
    }

    public void SetActivity(string? text)
    {
        // Simge metni en çok 127 karakter olabilir.
        var tip = string.IsNullOrEmpty(text) ? _appName : _appName + " — " + text;
        // Longer tips are cut to 127 characters, so a long activity text loses its end.
        _icon.Text = tip.Length <= 127 ? tip : tip[..127];
    }
}
