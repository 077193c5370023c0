using Microsoft.Win32;

namespace RemoteDesktop.Windows.Agent;

/// <summary>The SoftwareSASGeneration policy: who may raise Ctrl+Alt+Del by software.</summary>
public enum SecureAttentionSetting { None = 0, Services = 1, EaseOfAccess = 2, ServicesAndEaseOfAccess = 3 }

/// <summary>
/// Reads and sets the Ctrl+Alt+Del policy. The lock-screen agent (LocalSystem) can send
/// Ctrl+Alt+Del only while services are allowed to (1 or 3), see <c>SendInputInjector</c>.
/// </summary>
public static class SecureAttentionPolicy
{
    private const string KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string ValueName = "SoftwareSASGeneration";

    /// <summary>The current value; a missing or unreadable one counts as <see cref="SecureAttentionSetting.None"/>.</summary>
    public static SecureAttentionSetting ReadCurrent()
    {
        try
        {
            using var key = OpenKey(writable: false);
            return key?.GetValue(ValueName) is int value ? (SecureAttentionSetting)(value & 3) : SecureAttentionSetting.None;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return SecureAttentionSetting.None;
        }
    }

    public static bool AllowsServices(SecureAttentionSetting setting) =>
        (setting & SecureAttentionSetting.Services) != 0;

    /// <summary>Lets services raise Ctrl+Alt+Del, keeping an Ease of Access permission (needs admin).</summary>
    public static void EnableForServices()
    {
        var current = ReadCurrent();
        if (AllowsServices(current)) return;
        using var key = OpenKey(writable: true) ?? throw new IOException("İlke anahtarı açılamadı: " + KeyPath);
        key.SetValue(ValueName, (int)(current | SecureAttentionSetting.Services), RegistryValueKind.DWord);
    }

    /// <summary>The 64-bit view, whatever this process's bitness.</summary>
    private static RegistryKey? OpenKey(bool writable)
    {
        using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return writable ? view.CreateSubKey(KeyPath, writable: true) : view.OpenSubKey(KeyPath);
    }
}
