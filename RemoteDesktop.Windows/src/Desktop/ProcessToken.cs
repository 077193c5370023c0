using System.Runtime.InteropServices;

namespace RemoteDesktop.Windows.Desktop;

/// <summary>
/// Süreç belirtecinin bütünlük düzeyi ve yükseltme durumu (UAC). Belirteç süreç boyunca
/// değişmediği için bu sürecin değerleri bir kez okunur.
/// </summary>
public static class ProcessToken
{
    private const int HighRid = 0x3000;           // SECURITY_MANDATORY_HIGH_RID
    private const uint TokenQuery = 0x0008;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int TokenElevationTypeClass = 18;
    private const int TokenIntegrityLevelClass = 25;
    private const int TokenElevationTypeLimited = 3;

    /// <summary>Bu sürecin bütünlük RID'i (0x2000 orta, 0x3000 yüksek, 0x4000 sistem); okunamazsa 0.</summary>
    internal static int OwnIntegrity { get; } = IntegrityOf(GetCurrentProcess()) ?? 0;

    /// <summary>Bu süreç yüksek (ya da sistem) bütünlük düzeyinde, yani yönetici olarak çalışıyor.</summary>
    public static bool IsHigh => OwnIntegrity >= HighRid;

    /// <summary>
    /// Kullanıcı yöneticidir ama süreç bölünmüş belirtecin kısıtlı yarısıyla çalışıyor; UAC onayıyla
    /// yükseltilebilir.
    /// </summary>
    public static bool IsElevationLimited()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token)) return false;
        try
        {
            return GetTokenInformation(token, TokenElevationTypeClass, out int type, sizeof(int), out _)
                && type == TokenElevationTypeLimited;
        }
        finally { CloseHandle(token); }
    }

    /// <summary>Verilen sürecin bütünlük RID'i; süreç açılamazsa null.</summary>
    internal static int? IntegrityOfProcess(int processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == 0) return null;
        try { return IntegrityOf(process); }
        finally { CloseHandle(process); }
    }

    private static int? IntegrityOf(nint process)
    {
        if (!OpenProcessToken(process, TokenQuery, out var token)) return null;
        try
        {
            // Size probe first: TOKEN_MANDATORY_LABEL holds a pointer to a SID stored in the same buffer.
            GetTokenInformation(token, TokenIntegrityLevelClass, 0, 0, out var needed);
            if (needed == 0) return null;
            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!GetTokenInformation(token, TokenIntegrityLevelClass, buffer, needed, out _)) return null;
                var sid = Marshal.ReadIntPtr(buffer);
                var count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                // The last sub-authority of the label SID is the integrity RID (0x2000 medium, 0x3000 high).
                return count == 0 ? null : Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(count - 1)));
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { CloseHandle(token); }
    }

    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, nint info, uint length, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, out int info, uint length, out uint needed);
    [DllImport("advapi32.dll")] private static extern nint GetSidSubAuthorityCount(nint sid);
    [DllImport("advapi32.dll")] private static extern nint GetSidSubAuthority(nint sid, uint index);
}
