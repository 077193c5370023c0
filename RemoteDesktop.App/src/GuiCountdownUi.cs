using System.Windows.Threading;
using RemoteDesktop.Windows.Agent;
using RemoteDesktop.Windows.Power;

namespace RemoteDesktop.App;

/// ICountdownUi'nin WPF tarafındaki hali: geri sayım penceresini UI thread'inde
/// açar, pencere kapanana kadar bekler ve pencerenin sonucunu döndürür.
///
/// Dış iptal doğrudan sonuç döndürmez, pencereye bildirilir; sonuç her zaman
/// pencerenin kendi halinden okunur.
internal sealed class GuiCountdownUi : ICountdownUi
{
    private readonly Dispatcher _dispatcher;

    public GuiCountdownUi(Dispatcher dispatcher) => _dispatcher = dispatcher;

    public CountdownResult Show(string maskedPeer, int seconds, CancellationToken cancel)
    {
        var done = new ManualResetEventSlim(false);
        RestartCountdownWindow? window = null;
        try
        {
            // Invoke is synchronous, so window is set before the cancel callback can read it.
            _dispatcher.Invoke(() =>
            {
                window = new RestartCountdownWindow(maskedPeer, seconds);
                window.Closed += (_, _) => done.Set();
                window.Show();
            });
        }
        catch (Exception)
        {
            // UI thread'ine ulaşılamadı (kapanıyor)
            return CountdownResult.Failed;
        }

        // An already-cancelled token runs the callback at once, after window exists.
        using (cancel.Register(() =>
        {
            try
            {
                _dispatcher.BeginInvoke(() => window?.CancelFromOutside());
            }
            catch (Exception)
            {
                /* UI kapanıyor */
            }
        }))
        {
            // Blocks the caller; on the dispatcher thread this would hang, since the window could
            // never close.
            done.Wait();
        }
        return window?.Result ?? CountdownResult.Failed;
    }
}
