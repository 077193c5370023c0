using System.Drawing;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace RemoteDesktop.App.Services;

/// <summary>
/// Sistem tepsisi simgesi. Pencere simge durumuna küçültülünce gizlenir ve
/// simge gösterilir; uygulama arka planda çalışmayı sürdürür.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly Window _window;
    /// <summary>
    /// Ensures the balloon tip appears only the first time the window is sent to the tray in this
    /// process.
    /// </summary>
    private bool _informedOnce;

    public TrayIcon(Window window, string appName)
    {
        _window = window;

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Göster", null, (_, _) => Restore());
        menu.Items.Add("Sohbet", null, (_, _) =>
        {
            if (_window is MainWindow main) main.OpenChatForActiveSession();
        });
        menu.Items.Add(new WinForms.ToolStripSeparator());
        // Exit closes the window instead of ending the process directly, so the window's normal
        // close handling runs.
        menu.Items.Add("Çıkış", null, (_, _) => _window.Close());

        _icon = new WinForms.NotifyIcon
        {
            Icon = ExtractAppIcon(),
            Text = appName,
            ContextMenuStrip = menu,
            Visible = false,
        };
        _icon.DoubleClick += (_, _) => Restore();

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
            var path = Environment.ProcessPath;
            if (path is not null)
            {
                var icon = Icon.ExtractAssociatedIcon(path);
                if (icon is not null) return icon;
            }
        }
        catch (Exception)
        {
            // geçersiz durumda standart uygulama simgesine dön
        }
        return SystemIcons.Application;
    }

    /// <summary>
    /// Only minimizing hides the window; restoring or maximizing leaves the tray icon as it is.
    /// </summary>
    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (_window.WindowState != WindowState.Minimized) return;
        _window.Hide();
        _icon.Visible = true;

        if (_informedOnce) return;
        _informedOnce = true;
        _icon.ShowBalloonTip(4000, "Rallazo",
            "Arka planda çalışmaya devam ediyor. Simgeye çift tıklayarak açabilirsiniz.",
            WinForms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Show must come before setting Normal state, because a hidden window stays minimized
    /// otherwise; Activate brings it to the front.
    /// </summary>
    private void Restore()
    {
        _window.Show();
        _window.WindowState = WindowState.Normal;
        _window.Activate();
        _icon.Visible = false;
    }

    /// <summary>
    /// Unsubscribing first stops a later state change from using the disposed icon.
    /// </summary>
    public void Dispose()
    {
        _window.StateChanged -= OnStateChanged;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
