namespace RemoteDesktop.Windows.Update;

public enum ManifestFetchStatus { Ok, NotFound, Error }
public enum DownloadStatus { Ok, Failed, TooLarge, HashMismatch }
public enum SwapOutcome { Started, RolledBack, Failed }

/// <summary>
/// Launched child process the updater can check, kill or wait on.
/// </summary>
public interface IUpdateChild
{
    bool HasExited { get; }
    void Kill();
    bool WaitForExit(int milliseconds);
}
