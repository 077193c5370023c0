using System.ServiceProcess;
using RemoteDesktop.Core;
using RemoteDesktop.Windows.Agent;

namespace RemoteDesktop.App;

internal static class Program
{
    /// <summary>
    /// WPF needs an STA thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Service mode is checked first; ServiceBase.Run blocks until the service stops.
        if (args.Any(a => string.Equals(a, "--service", StringComparison.OrdinalIgnoreCase)))
        {
            ServiceBase.Run(new LockScreenService());
            return 0;
        }

        var cliMode = CliInstallArgs.Parse(args);
        if (cliMode != CliInstallMode.None)
            return CliInstallHost.Run(cliMode);

        if (ElevatedRestart.RelaunchInProtectedBundle(args))
            return Environment.ExitCode;

        var app = new App();
        app.InitializeComponent();
        app.Run();
        return Environment.ExitCode;
    }
}
