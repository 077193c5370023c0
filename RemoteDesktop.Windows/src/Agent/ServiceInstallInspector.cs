using RemoteDesktop.Core.Update;

namespace RemoteDesktop.Windows.Agent;

/// <summary>How the installed service's executable compares with the expected copy.</summary>
public enum ServiceExeStatus
{
    Ok,
    Missing,
    /// <summary>The service runs an older version than this program.</summary>
    OlderThanApp,
    /// <summary>The service runs some other file, not the Program Files copy.</summary>
    NotInProgramFiles,
}

/// <summary>Reads what the registry and <c>sc sdshow</c> say about the installed service. Pure string logic.</summary>
public static class ServiceInstallInspector
{
    /// <summary>Rights the default service DACL gives interactive users: query config and status,
    /// enumerate dependents, interrogate, user-defined control, read.</summary>
    private static readonly string[] DefaultInteractiveRights = ["CC", "LC", "SW", "LO", "CR", "RC"];

    /// <summary>
    /// The executable of a service ImagePath such as <c>"C:\…\Rallazo.exe" --service</c> (quoted or
    /// not); null when there is none.
    /// </summary>
    public static string? ParseImagePath(string imagePath)
    {
        var text = imagePath.Trim();
        if (text.StartsWith('"'))
        {
            int end = text.IndexOf('"', 1);
            return end > 1 ? text[1..end] : null;
        }
        // Unquoted: up to ".exe" when present (the path may hold spaces), else up to the first space.
        int exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe >= 0) return text[..(exe + 4)];
        int space = text.IndexOf(' ');
        var path = space < 0 ? text : text[..space];
        return path.Length == 0 ? null : path;
    }

    /// <summary>
    /// Missing before anything else; then the location (the Program Files copy); then the version,
    /// which is only judged when both are known.
    /// </summary>
    public static ServiceExeStatus EvaluateExe(string? serviceExe, string expectedExe, bool exists,
        string? serviceVersion, string? appVersion)
    {
        if (serviceExe is null || !exists) return ServiceExeStatus.Missing;
        if (!string.Equals(serviceExe.Trim(), expectedExe, StringComparison.OrdinalIgnoreCase))
            return ServiceExeStatus.NotInProgramFiles;
        return serviceVersion is not null && appVersion is not null && VersionComparer.IsNewer(appVersion, serviceVersion)
            ? ServiceExeStatus.OlderThanApp
            : ServiceExeStatus.Ok;
    }

    /// <summary>
    /// True when an allow entry of the DACL gives interactive users (IU, S-1-5-4) more than the
    /// default rights, e.g. start or stop: what older installs granted everyone at the console.
    /// Today only the installing user (<c>--sid</c>) gets control. Null or unreadable gives false.
    /// </summary>
    public static bool InteractiveUserHasCustomControl(string? sddl)
    {
        if (string.IsNullOrEmpty(sddl)) return false;
        int start = sddl.IndexOf("D:", StringComparison.Ordinal);
        if (start < 0) return false;
        int end = sddl.IndexOf("S:", start, StringComparison.Ordinal);
        var dacl = end < 0 ? sddl[start..] : sddl[start..end];
        foreach (var ace in dacl.Split('(', ')'))
        {
            // ace_type;ace_flags;rights;object_guid;inherit_object_guid;account_sid
            var parts = ace.Split(';');
            if (parts.Length != 6 || parts[0] != "A") continue;
            if (parts[5] is not ("IU" or "S-1-5-4")) continue;
            var rights = parts[2];
            if (rights.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || rights.Length % 2 != 0) return true;
            for (int i = 0; i < rights.Length; i += 2)
                if (!DefaultInteractiveRights.Contains(rights.Substring(i, 2))) return true;
        }
        return false;
    }
}
