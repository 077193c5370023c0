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
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            // A window that was never shown cannot own another, so such an owner is left out.
            Owner = owner is { IsLoaded: true } ? owner : null,
            ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is { IsLoaded: true }
                ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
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
        ok.Click += (_, _) => dialog.DialogResult = true;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        if (cancelText is null)
        {
            // A single button answers both Enter and Escape.
            ok.IsDefault = ok.IsCancel = true;
        }
        else
        {
            // Enter confirms, unless the action is destructive; then Enter cancels like Escape.
            var cancel = new Button
            {
                Content = cancelText, MinWidth = 90, Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(8, 0, 0, 0), IsCancel = true, IsDefault = destructive,
            };
            ok.IsDefault = !destructive;
            buttons.Children.Add(cancel);
        }

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(body);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.Loaded += (_, _) => (destructive ? (UIElement)buttons.Children[^1] : ok).Focus();
        return dialog.ShowDialog() == true;
    }
}
