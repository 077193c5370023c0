namespace RemoteDesktop.Windows.Input;

/// <summary>Cursor-sync policy: how the host keeps its own arrow off the captured frames.</summary>
public static class CursorSync
{
    /// <summary>
    /// Parse never sets this, so a session must assign Mode itself. "1" parses as HostHide; only
    /// "2" and "0" select the other modes.
    /// HostHide is the first member, so an unset Mode means HostHide.
    /// </summary>
    private static CursorSyncMode _mode;

    /// <summary>The mode in effect for the current session.</summary>
    public static CursorSyncMode Mode
    {
        get => _mode;
        set => _mode = value;
    }

    /// <summary>Parses the session's cursor property. A missing or unrecognised value means "host hides".</summary>
    /// <remarks>
    /// Tanınmayan ya da boş değer HostHide sayılır.
    /// Input is trimmed and case-insensitive. "2" and "0" are recognised; "1" falls through to
    /// HostHide.
    /// </remarks>
    public static CursorSyncMode Parse(string? raw) =>
        raw?.Trim().ToLowerInvariant() switch
        {
            "client-hide" or "clienthide" or "client" or "2" => CursorSyncMode.ClientHide,
            "off" or "none" or "false" or "0" => CursorSyncMode.Off,
            _ => CursorSyncMode.HostHide,
        };
}
