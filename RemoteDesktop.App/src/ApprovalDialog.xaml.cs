using System.Windows;
using System.Windows.Threading;

namespace RemoteDesktop.App;

/// <summary>
/// Gelen bir bağlantı için onay penceresi; süre içinde yanıtlanmazsa kendiliğinden
/// kapanır ve bağlantı reddedilmiş sayılır. Mikrofon açıksa yeni kişinin de duyacağı söylenir.
/// </summary>
public partial class ApprovalDialog : Window
{
    /// <summary>Kullanıcı Onayla'ya bastıysa true.</summary>
    public bool Approved { get; private set; }

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _secondsLeft;

    public ApprovalDialog(string peerDisplayId, int timeoutSeconds, bool hostMicOpen)
    {
        InitializeComponent();
        MessageText.Text = $"{peerDisplayId} bu bilgisayara bağlanmak istiyor. Onaylarsanız ekranınızı görebilir ve denetleyebilir.";
        HostMicText.Visibility = hostMicOpen ? Visibility.Visible : Visibility.Collapsed;
        _secondsLeft = timeoutSeconds;
        UpdateCountdown();

        // When the count reaches zero the window closes with Approved still false: a rejection.
        _timer.Tick += (_, _) =>
        {
            if (--_secondsLeft <= 0) Close();
            else UpdateCountdown();
        };
        _timer.Start();
    }

    private void UpdateCountdown() =>
        CountdownText.Text = $"{_secondsLeft} saniye içinde yanıtlanmazsa otomatik reddedilecek.";

    private void Approve_Click(object sender, RoutedEventArgs e)
    {
        Approved = true;
        Close();
    }

    private void Reject_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Stops the ticks so none reach a closed window.
        _timer.Stop();
        base.OnClosed(e);
    }
}
