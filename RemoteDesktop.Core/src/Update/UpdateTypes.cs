namespace RemoteDesktop.Core.Update;

/// <summary>Update channel chosen in the settings; the default value is <see cref="Stable"/>.</summary>
public enum UpdateChannel { Stable, Beta, Off }

/// <summary>Whether a downloaded update asks first or is applied while no session runs.</summary>
public enum UpdateApplyMode { Prompted, Automatic }

/// <summary>What the self-updater may do on this install (see <see cref="UpdatePolicy.Gate"/>).</summary>
public enum UpdateGate
{
    /// <summary>The self-updater downloads and applies updates.</summary>
    Proceed,
    /// <summary>Updates belong to someone else (the Store, for a packaged install).</summary>
    NotOwnedHere,
    /// <summary>Updates are off: the channel is off or the process runs elevated.</summary>
    Blocked,
    /// <summary>The exe folder is not writable: only the legacy "new version" prompt is left.</summary>
    Engine,
}

/// <summary>Verdict of <see cref="UpdateVerifier.Verify"/>; only <see cref="Ok"/> yields a manifest.</summary>
public enum ManifestCheck { Ok, BadSignature, RevokedKey, Malformed, WrongChannel, NotNewer }

/// <summary>
/// A channel's signed update manifest (JSON, camelCase): the version offered, the channel it is for,
/// where the new exe is, its SHA-256 (hex) and size, and key ids the publisher has revoked.
/// </summary>
public sealed record WindowsUpdateManifest(
    string Version, string Channel, string Url, string Sha256, long Size, int[]? RevokedKeys = null);
