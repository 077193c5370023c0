using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.Windows.Agent;

/// <summary>
/// Line logs of the lock-screen parts in the protected data folder: <c>install.log</c>,
/// <c>service.log</c>, <c>agent.log</c>. Nothing is written unless the folder passes
/// <see cref="SecureDataFolder.IsSecure(string)"/>: a privileged write into a folder others control
/// could be redirected. Writing never throws.
/// </summary>
public static class LockScreenLog
{
    public const string Install = "install.log";
    public const string Service = "service.log";
    public const string Agent = "agent.log";

    private static readonly object Gate = new();
    private static bool _safe;

    public static void Write(string file, string line)
    {
        try
        {
            lock (Gate)
            {
                // Checked until it passes once; the folder's rules do not loosen afterwards.
                _safe = _safe || SecureDataFolder.IsSecure(LockScreenPaths.DataFolder);
                if (!_safe) return;
                File.AppendAllText(Path.Combine(LockScreenPaths.DataFolder, file),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {line}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
