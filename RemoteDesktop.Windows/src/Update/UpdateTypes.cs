namespace RemoteDesktop.Windows.Update;

public enum ManifestFetchStatus { Ok, NotFound, Error }
public enum DownloadStatus { Verified, Failed, TooLarge, HashMismatch }

/// <summary>
/// Result of <see cref="UpdateSwap.Apply"/>. <see cref="Swapped"/>: the new build has started and
/// takes over. <see cref="SwapButStartFailed"/>: the new build did not start in time and the old one
/// was put back; the updater records the version so it is not tried again (it calls this outcome
/// <see cref="Rearming"/>). <see cref="Failed"/>: the exe could not be replaced; nothing changed.
/// </summary>
public enum SwapOutcome { Swapped, SwapButStartFailed, Failed, Rearming = SwapButStartFailed }

/// <summary>Manifest and signature bytes as served; both empty unless <see cref="Status"/> is Ok.</summary>
public sealed record ManifestFetch(ManifestFetchStatus Status, byte[] Manifest, byte[] Signature);

/// <summary>
/// Launched child process the updater can check, kill or wait on.
/// </summary>
public interface IUpdateChild
{
    bool HasExited { get; }
    void Kill();
    bool WaitForExit(int milliseconds);
}
