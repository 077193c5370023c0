namespace RemoteDesktop.Windows.Agent;

/// <summary>What the command line asks of <see cref="CliInstallHost"/>.</summary>
public enum CliInstallAction { None, Install, Uninstall }

/// <summary>The action and, for an install, the SID of the user who may control the service.</summary>
public sealed record CliInstallMode(CliInstallAction Action, string? Sid = null)
{
    /// <summary>A normal start: no install or uninstall switch.</summary>
    public static CliInstallMode None { get; } = new(CliInstallAction.None);
}

/// <summary>
/// <c>--install-lockscreen --sid &lt;SID&gt;</c> (or <c>--kur</c>) and <c>--uninstall-lockscreen</c>
/// (or <c>--kaldir</c>), in any position and letter case, as <c>LockScreenElevation.Run</c> passes them.
/// </summary>
public static class CliInstallArgs
{
    public static CliInstallMode Parse(string[] args)
    {
        // Uninstall wins when both are given: it is the harmless one.
        if (Has(args, "--uninstall-lockscreen") || Has(args, "--kaldir"))
            return new CliInstallMode(CliInstallAction.Uninstall);
        if (!Has(args, "--install-lockscreen") && !Has(args, "--kur"))
            return CliInstallMode.None;
        int i = Array.FindIndex(args, a => string.Equals(a, "--sid", StringComparison.OrdinalIgnoreCase));
        var sid = i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        return new CliInstallMode(CliInstallAction.Install, string.IsNullOrWhiteSpace(sid) ? null : sid);
    }

    /// <summary>
    /// A SID in string form ("S-1-5-21-…"). It goes into the service's SDDL, so nothing else may
    /// pass.
    /// </summary>
    public static bool IsSid(string? sid)
    {
        if (sid is null || !sid.StartsWith("S-1-", StringComparison.Ordinal)) return false;
        var parts = sid[4..].Split('-');
        return parts.Length >= 2 && parts.All(p => p.Length is > 0 and <= 10 && p.All(char.IsAsciiDigit));
    }

    private static bool Has(string[] args, string flag) =>
        args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
}
