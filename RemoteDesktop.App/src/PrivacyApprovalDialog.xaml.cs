/*
 * Asks the local user to approve a viewer's request to darken the screen and lock input. It counts
 * down once a second from 30 and closes on its own at zero. An approval counts only if the click
 * passes the physical-input check. Rejection, timeout or cancellation close the window with
 * Approved false. AskAsync shows the window without blocking and returns a task that its Closed
 * event completes with Approved.
 */
using System.Windows;
using System.Windows.Threading;
using RemoteDesktop.App.Services;
using RemoteDesktop.Windows.Input;

namespace RemoteDesktop.App;

/// <summary>
/// Bir viewer ekrani karartmak ve klavye/fareyi kilitlemek istediginde acilan onay penceresi;
/// 30 sn icinde yanitlanmazsa kendiliginden kapanir ve istek reddedilmis sayilir.
/// </summary>
public partial class PrivacyApprovalDialog : Window
{
    /// <summary>Kullanici (hala fiziksel girdiyle) onayladiysa true.</summary>
    public bool Approved { get; private set; }

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Decremented on each tick, so the text shows 30 down to 1, and the tick that brings it from 1
    /// to 0 closes the dialog.
    /// </summary>
    private int _secondsLeft = 30;

    private PrivacyApprovalDialog(string peerDisplayId)
    {
        InitializeComponent();
        MessageText.Text =
            $"Bağlanan kişi ({peerDisplayId}) ekranınızı karartmak ve klavye/farenizi kilitlemek istiyor. Ne yaptığını göremeyeceksiniz.";
        UpdateCountdown();

        _timer.Tick += (_, _) =>
        {
            _secondsLeft--;
            if (_secondsLeft <= 0)
                Close();
            else
                UpdateCountdown();
        };
        _timer.Start();
    }

    private void UpdateCountdown() =>
        CountdownText.Text = $"{_secondsLeft} saniye içinde yanıtlanmazsa otomatik reddedilecek.";

    private void Approve_Click(object sender, RoutedEventArgs e)
    {
        // Whether the last message was injected and whether remote input arrived within the
        // default window go to PrivacyUi.PhysicalInputOnly. If the check fails, a notice appears
        // and the dialog stays open with Approved still false.
        var wasInjected = InjectedInputCheck.LastMessageWasInjectedByRallazo();
        var remoteInput = InjectedInputCheck.RemoteInputWithin(InjectedInputCheck.DefaultWindow);
        if (!PrivacyUi.PhysicalInputOnly(wasInjected, remoteInput))
        {
            PhysicalOnlyText.Visibility = Visibility.Visible;
            return;
        }

        Approved = true;
        Close();
    }

    private void Reject_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Stops the countdown so no tick runs against the closed window.
        _timer.Stop();
        base.OnClosed(e);
    }

    /// <summary>Onay penceresini acar; onaylanirsa true, reddedilir, sure dolar ya da iptal edilirse false
    /// ile sonuclanir.</summary>
    public static Task<bool> AskAsync(string peerDisplayId, CancellationToken ct)
    {
        // Continuations run asynchronously, so awaiting code does not run inline inside the Closed
        // handler.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var dialog = new PrivacyApprovalDialog(peerDisplayId);

        // Every way of closing raises Closed, so the task completes with Approved, which is set to
        // true only after an accepted click.
        dialog.Closed += (_, _) => tcs.TrySetResult(dialog.Approved);

        // The token may fire on another thread, so Close is queued on the dialog's dispatcher. The
        // registration is disposed once the dialog closes.
        var reg = ct.Register(() => dialog.Dispatcher.BeginInvoke(new Action(dialog.Close)));
        dialog.Closed += (_, _) => reg.Dispose();

        dialog.Show();
        return tcs.Task;
    }
}
