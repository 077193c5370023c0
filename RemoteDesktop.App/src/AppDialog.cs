using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RemoteDesktop.App;

/// <summary>
/// Uygulamanın bilgi, uyarı ve onay kutuları. Pencere kodla kurulur (bkz. <see cref="LicensesWindow"/>);
/// düğme metinleri çağırana göre değişir.
/// </summary>
public static class AppDialog
{
    public static void Info(Window? owner, string title, string message)
        => Show(owner, title, message, "Tamam", cancelText: null, destructive: false, warning: false);

    /// <summary>Uyarı: metnin solunda uyarı renginde bir çizgi.</summary>
    public static void Warn(Window? owner, string title, string message)
        => Show(owner, title, message, "Tamam", cancelText: null, destructive: false, warning: true);

    /// <summary>
    /// Onay ister; onay düğmesine basılırsa true, vazgeçilir ya da pencere kapatılırsa false.
    /// <paramref name="destructive"/> ise onay düğmesi tehlike renginde olur ve Enter vazgeçer.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string message, string confirmText = "Tamam",
        bool destructive = false, string? cancelText = null)
        => Show(owner, title, message, confirmText, cancelText ?? "Vazgeç", destructive, warning: false);

    private static bool Show(Window? owner, string title, string message, string okText, string? cancelText,
        bool destructive, bool warning)
    {
        // A window that was never shown cannot own another, so such an owner is left out.
        owner = owner is { IsLoaded: true } ? owner : null;
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            Owner = owner,
            ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
        var body = new Border { Child = text, Margin = new Thickness(0, 0, 0, 16) };
        if (warning)
        {
            body.BorderBrush = Application.Current?.TryFindResource("Warning") as Brush ?? Brushes.Orange;
            body.BorderThickness = new Thickness(3, 0, 0, 0);
            body.Padding = new Thickness(10, 0, 0, 0);
        }

        var ok = new Button { Content = okText, MinWidth = 90, Padding = new Thickness(10, 2, 10, 2) };
        if (destructive && Application.Current?.TryFindResource("Danger") is Brush danger) ok.Foreground = danger;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        UIElement focus = ok;
        if (cancelText is null)
        {
            // A single button answers both Enter and Escape and just closes the box.
            ok.IsDefault = ok.IsCancel = true;
        }
        else
        {
            ok.Click += (_, _) => dialog.DialogResult = true;
            // Enter confirms, unless the action is destructive; then Enter cancels like Escape.
            var cancel = new Button
            {
                Content = cancelText, MinWidth = 90, Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(8, 0, 0, 0), IsCancel = true, IsDefault = destructive,
            };
            ok.IsDefault = !destructive;
            buttons.Children.Add(cancel);
            if (destructive) focus = cancel;
        }

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(body);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.Loaded += (_, _) => focus.Focus();
        return dialog.ShowDialog() == true;
    }
}
