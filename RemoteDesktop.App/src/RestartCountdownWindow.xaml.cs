/*
 * Shows a restart warning that refreshes every 250 ms and closes itself with Restart once the
 * deadline passes. The cancel button or CancelFromOutside closes it with Cancelled. Finish keeps
 * only the first outcome, and closing the window any other way leaves Result at Failed.
 */
using System.Windows;
using System.Windows.Threading;
using RemoteDesktop.Windows.Agent;
using RemoteDesktop.Windows.Power;

namespace RemoteDesktop.App;

/// Yeniden başlatmadan önce kullanıcı iptal edebilsin diye geri sayım.
/// Sonuç: Restart (süre doldu), Cancelled (iptal düğmesi / harici iptal),
/// Failed (pencere sonuç verilmeden kapandı).
public partial class RestartCountdownWindow : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly DateTime _deadline;
    private readonly string _peer;

    public CountdownResult Result { get; private set; } = CountdownResult.Failed;

    public RestartCountdownWindow(string maskedPeer, int seconds)
    {
        InitializeComponent();
        _peer = maskedPeer;
        // The deadline is fixed once in UTC, so the countdown follows the clock rather than the
        // number of timer ticks.
        _deadline = DateTime.UtcNow + TimeSpan.FromSeconds(seconds);
        Refresh();
        _timer.Tick += (_, _) =>
        {
            if (DateTime.UtcNow >= _deadline) Finish(CountdownResult.Restart);
            else Refresh();
        };
        Loaded += (_, _) =>
        {
            _timer.Start();
            CancelButton.Focus();
        };
        Closed += (_, _) => _timer.Stop();
    }

    private void Refresh()
    {
        // Rounds up, so 4.2 seconds left shows as 5, and clamps to 0 once the deadline has passed.
        var remaining = Math.Max(0, (int)Math.Ceiling((_deadline - DateTime.UtcNow).TotalSeconds));
        MessageText.Text =
            $"Uzak bağlantı ({_peer}) bu bilgisayarı {remaining} saniye içinde yeniden başlatacak. " +
            "Kaydedilmemiş işlerinizi kaydedin.";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Finish(CountdownResult.Cancelled);

    /// Geri sayım dışarıdan iptal edildiğinde UI thread'i üzerinden çağrılır.
    public void CancelFromOutside() => Finish(CountdownResult.Cancelled);

    private void Finish(CountdownResult result)
    {
        // Failed doubles as "not finished yet", so a later tick or cancel after the first outcome
        // is ignored.
        if (Result != CountdownResult.Failed) return; // zaten bitti
        Result = result;
        _timer.Stop();
        Close();
    }
}
