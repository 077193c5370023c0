using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// HostHide hides the host pointer, ClientHide hides it on the client, and Off disables cursor
/// syncing.
/// </summary>
public enum CursorSyncMode
{
    HostHide,
    ClientHide,
    Off
}

internal interface ICursorApi
{
    (bool Visible, nint Handle) GetCurrent();
    CursorShape ReadShape(nint handle);
    nint GetSystemCursor(int id);
    bool HideSystemCursor(int id);
    bool RestoreSystemCursors();
}
