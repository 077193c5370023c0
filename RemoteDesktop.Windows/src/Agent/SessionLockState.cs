using System.Runtime.InteropServices;

namespace RemoteDesktop.Windows.Agent;

/// <summary>Lock state of Windows (WTS) sessions.</summary>
public static class SessionLockState
{
    private const int WTSSessionInfoEx = 25;
    private const int WTSActive = 0;
    private const int WTS_SESSIONSTATE_UNLOCK = 1;

    /// <summary>The session attached to the physical console; -1 when none is (during a switch).</summary>
    public static int ConsoleSessionId => unchecked((int)WTSGetActiveConsoleSessionId());

    /// <summary>True for an active session with a signed-in user whose desktop is not locked.</summary>
    public static bool IsUnlockedUserSession(int sessionId) =>
        Query(sessionId) is { } info && info.SessionState == WTSActive
        && info.SessionFlags == WTS_SESSIONSTATE_UNLOCK && info.UserName.Length > 0;

    /// <summary>
    /// True when any session has a signed-in user, locked or disconnected ones included; false when
    /// the machine shows only the sign-in screen (after a start or once everyone signed out).
    /// </summary>
    public static bool AnyUserSignedIn()
    {
        if (!WTSEnumerateSessions(nint.Zero, 0, 1, out var sessions, out var count)) return false;
        try
        {
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int i = 0; i < count; i++)
            {
                var session = Marshal.PtrToStructure<WTS_SESSION_INFO>(sessions + i * size);
                if (Query(session.SessionId) is { UserName.Length: > 0 }) return true;
            }
            return false;
        }
        finally
        {
            WTSFreeMemory(sessions);
        }
    }

    private static WTSINFOEX_LEVEL1? Query(int sessionId)
    {
        if (sessionId < 0 || !WTSQuerySessionInformation(nint.Zero, sessionId, WTSSessionInfoEx, out var buffer, out _))
            return null;
        try
        {
            // WTSINFOEX: a DWORD level, then the level-1 data aligned to 8 bytes.
            return Marshal.ReadInt32(buffer) == 1 ? Marshal.PtrToStructure<WTSINFOEX_LEVEL1>(buffer + 8) : null;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>The leading fields of WTSINFOEX_LEVEL1_W; the counters after them are not read.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTSINFOEX_LEVEL1
    {
        public int SessionId;
        public int SessionState;
        public int SessionFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)] public string DomainName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public nint WinStationName;
        public int State;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(nint server, int reserved, int version, out nint sessions, out int count);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(nint server, int sessionId, int infoClass, out nint buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);
}
