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
            ServiceBase.Run(new LockScreenService());
            return 0;
        }

        // The lock-screen agent, started by the service on the console session's input desktop.
        if (LockScreenAgent.IsAgentMode(args))
            return LockScreenAgent.Run(args);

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
