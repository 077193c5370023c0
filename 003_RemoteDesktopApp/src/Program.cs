using System.ServiceProcess;
using RemoteDesktop.Core;
using RemoteDesktop.Windows.Agent;

namespace RemoteDesktop.App;

/// <summary>
/// Rallazo entry point.
/// A normal launch opens the WPF client. Launched with <c>--service</c> by the
/// Windows service control manager, it hosts the lock-screen service instead.
/// </summary>
internal static class Program
{
    /// <summary>
    /// WPF needs an STA thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Service mode is checked first; ServiceBase.Run blocks until the service stops.
        // Matches the switch in any position and in any letter case.
        if (args.Any(a => string.Equals(a, "--service", StringComparison.OrdinalIgnoreCase)))
        {
            // Blocks until the service stops, so the WPF client never starts in service mode.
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
