namespace RemoteDesktop.Core.Update;

/// <summary>When and whether the self-updater checks, downloads and applies updates.</summary>
public static class UpdatePolicy
{
    /// <summary>Time between two update checks.</summary>
    public static TimeSpan CheckInterval { get; } = TimeSpan.FromHours(6);

    /// <summary>A random wait of up to 10 minutes before downloading, so clients do not all come at once.</summary>
    public static TimeSpan Jitter(Random rng) => TimeSpan.FromSeconds(rng.Next(0, 600));

    /// <summary>Updates are neither downloaded nor applied while a session runs.</summary>
    public static bool MayDownloadOrApply(bool sessionActive) => !sessionActive;

    /// <summary>
    /// A packaged install is updated by the Store; an off channel or an elevated process updates
    /// nothing; an exe folder that cannot be written leaves only the legacy flow.
    /// </summary>
    public static UpdateGate Gate(UpdateChannel channel, bool isPackaged, bool isElevated, bool exeFolderWritable)
        => isPackaged ? UpdateGate.NotOwnedHere
        : channel == UpdateChannel.Off || isElevated ? UpdateGate.Blocked
        : !exeFolderWritable ? UpdateGate.Engine
        : UpdateGate.Proceed;

    /// <summary>The channel's tag in manifest paths and in the manifest itself, e.g. "stable".</summary>
    public static string ChannelName(UpdateChannel channel) => channel.ToString().ToLowerInvariant();

    /// <summary>A version that failed to start before is not offered again.</summary>
    public static bool IsOfferable(string version, string? failedUpdateVersion)
        => !string.Equals(version, failedUpdateVersion, StringComparison.OrdinalIgnoreCase);
}
