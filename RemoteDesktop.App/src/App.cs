using System.Windows;
using RemoteDesktop.App.Services;
using RemoteDesktop.App.Update;
using RemoteDesktop.Windows.Storage;
using Application = System.Windows.Application;

namespace RemoteDesktop.App;

/// <summary>
/// Rallazo istemcisi: uygulama kaynakları (App.xaml) ve açılış. Program.Main onu yalnız normal
/// açılışta kurar; hizmet, kurulum ve korumalı yeniden başlatma kipleri buraya gelmez.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// <c>--eski-host</c> ile verilen ve kimliği doğrulanmadan bağlanılabilecek 9 haneli cihaz; yoksa null.
    /// </summary>
    public static string? LegacyHostId { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Yönetici olarak yeniden başlatıldıysa önceki süreç beklenir ve devredilen şifre alınır,
        // böylece bağlı kişiler aynı şifreyle bağlanmayı sürdürür.
        string? handoffPassword = ElevatedRestart.AwaitPreviousAndTakePassword(e.Args);
        // A finished self-update is acknowledged, or the leftovers of an older one are removed.
        SelfUpdater.FinishIfRequested(e.Args);

        var legacy = LegacyHostArgs.Parse(e.Args, PackagedApp.IsPackaged);
        LegacyHostId = legacy.Id;

        // The main window comes first: WPF takes the first window opened as the main one, and the
        // application ends when that one closes.
        MainWindow = new MainWindow(handoffPassword);
        MainWindow.Show();
        if (legacy.Malformed)
            AppDialog.Warn(MainWindow, "Rallazo",
                LegacyHostArgs.Flag + " 9 haneli bir cihaz kimliği bekler; verilen değer yok sayıldı.");
    }
}
