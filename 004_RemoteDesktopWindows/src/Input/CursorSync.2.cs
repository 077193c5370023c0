namespace RemoteDesktop.Windows.Input;

/// <summary>
/// İmlecin hangi tarafta gizlenip çizileceğini belirler.
/// </summary>
public enum CursorSyncMode
{
    HostHide,
    ClientHide,
    Off
}

public static class CursorSync
{
    /// <summary>
    /// HostHide is the first member, so an unset Mode means HostHide.
    /// </summary>
    public static CursorSyncMode Mode { get; set; }

    /// Tanınmayan ya da boş değer HostHide sayılır.
    public static CursorSyncMode Parse(string? raw)
    {
        // Input is trimmed and case-insensitive. "2" and "0" are recognised; "1" falls through to
        // HostHide.
        return raw?.Trim().ToLowerInvariant() switch
        {
            "client-hide" or "clienthide" or "client" or "2" => CursorSyncMode.ClientHide,
            "off" or "none" or "false" or "0" => CursorSyncMode.Off,
            _ => CursorSyncMode.HostHide,
        };
    }
}
