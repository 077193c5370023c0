namespace RemoteDesktop.Core.Update;

/// <summary>
/// Compares versions like "1.4.0", "1.4.0-beta.2" or informational ones like "1.2.3+sha.x.y":
/// build metadata after '+' is ignored, numbers compare numerically, and a pre-release comes before
/// its release.
/// </summary>
public static class VersionComparer
{
    /// <summary>True when <paramref name="candidate"/> is strictly newer; false when either does not parse.</summary>
    public static bool IsNewer(string candidate, string current)
        => Parse(candidate) is { } c && Parse(current) is { } k && Compare(c, k) > 0;

    private static (Version Core, string[]? Pre)? Parse(string? text)
    {
        var v = (text ?? "").Split('+')[0].Trim().TrimStart('v', 'V');
        int dash = v.IndexOf('-');
        var core = dash < 0 ? v : v[..dash];
        // Version.TryParse wants at least "major.minor".
        if (!Version.TryParse(core.Contains('.') ? core : core + ".0", out var ver)) return null;
        // Missing parts count as 0, so "1.2" equals "1.2.0".
        var norm = new Version(ver.Major, ver.Minor, Math.Max(0, ver.Build), Math.Max(0, ver.Revision));
        return (norm, dash < 0 ? null : v[(dash + 1)..].Split('.'));
    }

    private static int Compare((Version Core, string[]? Pre) a, (Version Core, string[]? Pre) b)
    {
        int c = a.Core.CompareTo(b.Core);
        if (c != 0) return c;
        if (a.Pre is null || b.Pre is null) return (a.Pre is null ? 1 : 0) - (b.Pre is null ? 1 : 0);
        for (int i = 0; i < Math.Min(a.Pre.Length, b.Pre.Length); i++)
        {
            bool an = int.TryParse(a.Pre[i], out var x), bn = int.TryParse(b.Pre[i], out var y);
            // Numeric identifiers compare as numbers and come before alphanumeric ones.
            c = an && bn ? x.CompareTo(y) : an != bn ? (an ? -1 : 1) : string.CompareOrdinal(a.Pre[i], b.Pre[i]);
            if (c != 0) return c;
        }
        return a.Pre.Length.CompareTo(b.Pre.Length);
    }
}
