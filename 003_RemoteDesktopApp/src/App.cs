using System;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RemoteDesktop.Core;
using RemoteDesktop.Rtc;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using TextBox = System.Windows.Controls.TextBox;

namespace RemoteDesktop.App;

/// <summary>
/// Modal password entry for a connection.
/// </summary>
public partial class PasswordPromptDialog : Window
{
    /// <summary>The password entered, or empty when cancelled.</summary>
    public string Password { get; private set; } = string.Empty;

    public PasswordPromptDialog(string displayName, string deviceId)
    {
        InitializeComponent();

        TitleText.Text = displayName;
        SubtitleText.Text = deviceId;

        Loaded += (_, _) => PasswordBox.Focus();
    }

    private void Reveal_Changed(object sender, RoutedEventArgs e)
    {
        // Only one of PasswordBox and PlainBox is visible at a time; the text is copied across on
        // each toggle so the hidden box never holds a stale value when it is shown again.
        if (RevealBox.IsChecked == true)
        {
            PlainBox.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PlainBox.Visibility = Visibility.Visible;
            PlainBox.Focus();
            // Moves the caret to the end so typing continues after the copied text rather than at
            // the start.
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
    /// Reads whichever box is currently visible, since the other may hold an older value until the
    /// next toggle.
    /// </summary>
    private string CurrentPassword =>
        RevealBox.IsChecked == true ? PlainBox.Text : PasswordBox.Password;

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // An empty password neither closes the dialog nor sets Password; focus returns to the
        // visible box so the user can type.
        if (string.IsNullOrEmpty(CurrentPassword))
        {
            if (RevealBox.IsChecked == true)
                PlainBox.Focus();
            else
                PasswordBox.Focus();
            return;
        }

        Password = CurrentPassword;
        // Setting DialogResult closes the modal dialog, and ShowDialog returns true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

/// <summary>
/// Rallazo entry point.
/// A normal launch opens the WPF client. Launched with <c>--service</c> by the
/// Windows service control manager, it hosts the lock-screen service instead.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Matches the switch in any position and in any letter case.
        if (args.Any(a => string.Equals(a, "--service",
            StringComparison.OrdinalIgnoreCase)))
        {
            // Blocks until the service stops, so the WPF client never starts in service mode.
            ServiceBase.Run(new LockScreenService());
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
