using System.Runtime.InteropServices;

namespace RemoteDesktop.Windows.Desktop;

/// <summary>
/// Ön plandaki pencere bu süreçten daha yüksek bütünlük düzeyinde mi? Öyleyse Windows (UIPI)
/// enjekte edilen fare ve klavye girdisini o pencereye iletmez; uzak taraf bunu bilmelidir.
/// </summary>
public sealed class ForegroundIntegrity
{
    /// <summary>
    /// Ön plan penceresi yoksa engel yoktur. Sahibi açılamayan süreç (ör. korumalı ya da başka
    /// kullanıcının süreci) engelli sayılır.
    /// </summary>
    public bool IsBlocked()
    {
        if (ProcessToken.OwnIntegrity == 0) return false;
        var window = GetForegroundWindow();
        if (window == 0) return false;
        GetWindowThreadProcessId(window, out var pid);
        if (pid == 0 || pid == Environment.ProcessId) return false;
        var rid = ProcessToken.IntegrityOfProcess((int)pid);
        return rid is null || rid > ProcessToken.OwnIntegrity;
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
}
