/*
 * Restarts the local machine on request and reports the outcome as a Win32 status number, where 0
 * means the restart was accepted. Initiate first refuses test instances through RestartGuard, then
 * EnablePrivilege turns on the shutdown privilege in the process token, and only after that is
 * InitiateShutdownW called. HasPrivilege is a separate read-only check that only looks for the
 * privilege in the token's list. No state is kept between calls, and each method opens and closes
 * its own token handle.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Windows.Power;

/// <summary>The Windows <c>ISystemRestarter</c>. It enables <c>SeShutdownPrivilege</c> on this process's
/// token and restarts the machine through <c>InitiateShutdownW</c>. The Win32 code is returned unchanged.</summary>
public sealed class SystemRestart : ISystemRestarter
{
    /// <summary>Returned when the restart is blocked because this is a test instance
    /// (<see cref="RestartGuard"/>), or when the privilege cannot be enabled and no error code is
    /// available.</summary>
    public const int BlockedCode = 5; // ERROR_ACCESS_DENIED

    /// <summary>
    /// OR-ing the reason parts leaves only the planned flag set, so the reason value passed is
    /// 0x80000000.
    /// </summary>
    private const uint SHUTDOWN_RESTART = 0x00000004;
    private const uint SHTDN_REASON_MAJOR_OTHER = 0x00000000;
    private const uint SHTDN_REASON_MINOR_OTHER = 0x00000000;
    private const uint SHTDN_REASON_FLAG_PLANNED = 0x80000000;
    private const string PrivilegeName = "SeShutdownPrivilege";

    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, uint length, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges state, uint length, IntPtr prev, IntPtr prevLen);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint InitiateShutdownW(string? machine, string? message, uint grace, uint flags, uint reason);

    /// <summary>True when this process's token lists the shutdown privilege.</summary>
    public bool HasPrivilege()
    {
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), 8u /*TOKEN_QUERY*/, out var token)) return false;
            try
            {
                if (!LookupPrivilegeValue(null, PrivilegeName, out var luid)) return false;
                // This sizing call is expected to fail for the empty buffer, and only needed is
                // used from it, so its result is ignored.
                GetTokenInformation(token, 3 /*TokenPrivileges*/, IntPtr.Zero, 0, out var needed);
                var buffer = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!GetTokenInformation(token, 3, buffer, needed, out _)) return false;
                    var count = Marshal.ReadInt32(buffer);
                    // Attributes are never read, so a privilege that is listed but disabled still
                    // gives true. For example, entry 2 starts at 4 + 2 * 12 = 28.
                    for (var i = 0; i < count; i++)
                    {
                        var offset = 4 + i * 12; // count + packed { long Luid; uint Attributes }
                        if (Marshal.ReadInt64(buffer, offset) == luid) return true;
                    }
                    return false;
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { CloseHandle(token); }
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// RestartHandler treats any non-zero return from here as a failed restart.
    /// </summary>
    public int Initiate(string comment)
    {
        // A test instance must never reach the real restart call.
        if (RestartGuard.IsBlockedByEnvironment(Environment.GetEnvironmentVariable(RestartGuard.EnvVar))
            || RestartGuard.IsRunningUnderTestHost(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name)))
            return BlockedCode;
        // Only interop and Win32 failures become BlockedCode, and any other exception reaches the
        // caller.
        try
        {
            if (!EnablePrivilege())
            {
                // The advapi32 imports set SetLastError, so the code from the failed token call is
                // available here. If none was recorded, BlockedCode is returned instead.
                var err = Marshal.GetLastWin32Error();
                return err != 0 ? err : BlockedCode;
            }
            // A zero grace period starts the restart with no waiting period on the host.
            return (int)InitiateShutdownW(null, comment,
                grace: 0,
                flags: SHUTDOWN_RESTART,
                reason: SHTDN_REASON_MAJOR_OTHER | SHTDN_REASON_MINOR_OTHER | SHTDN_REASON_FLAG_PLANNED);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
                                  or DllNotFoundException or EntryPointNotFoundException)
        { return BlockedCode; }
    }

    private static bool EnablePrivilege()
    {
        if (!OpenProcessToken(GetCurrentProcess(),
                0x20u /*TOKEN_ADJUST_PRIVILEGES*/ | 0x8u /*TOKEN_QUERY*/, out var token)) return false;
        try
        {
            if (!LookupPrivilegeValue(null, PrivilegeName, out var luid)) return false;
            var state = new TokenPrivileges { Count = 1, Luid = luid, Attributes = 0x2u /*SE_PRIVILEGE_ENABLED*/ };
            // AdjustTokenPrivileges can succeed without actually assigning the privilege and
            // reports that only through the last error, so a non-zero last error also counts as
            // failure.
            return AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero)
                && Marshal.GetLastWin32Error() == 0;
        }
        finally { CloseHandle(token); }
    }

    /// <summary>
    /// Pack = 4 puts Luid at offset 4 and makes the struct 16 bytes, which matches a
    /// token-privileges block with one entry. That is why Count is 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }
}
