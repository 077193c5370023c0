using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RemoteDesktop.Windows.Agent;

/// <summary>
/// Starts the lock-screen agent from the service: a copy of the service's own LocalSystem token,
/// moved to the console session, runs the program on that session's Winlogon desktop (the input
/// desktop while locked or at sign-in). No user token exists there, so WTSQueryUserToken is no use.
/// </summary>
public static class AgentProcess
{
    private const uint TOKEN_ASSIGN_PRIMARY = 0x0001, TOKEN_DUPLICATE = 0x0002, TOKEN_QUERY = 0x0008,
        TOKEN_ADJUST_DEFAULT = 0x0080, TOKEN_ADJUST_SESSIONID = 0x0100, MAXIMUM_ALLOWED = 0x02000000;
    private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;
    private const uint WAIT_OBJECT_0 = 0;

    /// <summary>Starts <paramref name="exe"/> with <paramref name="arguments"/> in <paramref name="sessionId"/>; throws on failure.</summary>
    public static SafeProcessHandle Start(string exe, string arguments, int sessionId)
    {
        if (!OpenProcessToken(GetCurrentProcess(),
                TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID, out var own))
            throw new Win32Exception();
        nint token = 0;
        try
        {
            if (!DuplicateTokenEx(own, MAXIMUM_ALLOWED, 0, SecurityImpersonation, TokenPrimary, out token))
                throw new Win32Exception();
            // Needs SeTcbPrivilege, which LocalSystem holds.
            if (!SetTokenInformation(token, TokenSessionId, ref sessionId, sizeof(int)))
                throw new Win32Exception();
            var startup = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\winlogon" };
            if (!CreateProcessAsUser(token, exe, new StringBuilder($"\"{exe}\" {arguments}"), 0, 0, false, 0, 0,
                    Path.GetDirectoryName(exe), ref startup, out var info))
                throw new Win32Exception();
            CloseHandle(info.hThread);
            return new SafeProcessHandle(info.hProcess, ownsHandle: true);
        }
        finally
        {
            if (token != 0) CloseHandle(token);
            CloseHandle(own);
        }
    }

    public static bool HasExited(SafeProcessHandle process) => WaitForSingleObject(process, 0) == WAIT_OBJECT_0;

    public static void Kill(SafeProcessHandle process) => TerminateProcess(process, 1);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int level, int type, out nint newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(nint token, int infoClass, ref int info, int length);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(nint token, string application, StringBuilder commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, uint flags, nint environment,
        string? currentDirectory, ref STARTUPINFO startup, out PROCESS_INFORMATION info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(SafeProcessHandle process, int exitCode);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
