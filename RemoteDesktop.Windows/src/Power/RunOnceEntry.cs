using Microsoft.Win32;

namespace RemoteDesktop.Windows.Power;

/// <summary>The per-user <c>RunOnce</c> value that starts the app again after the user signs back in. It
/// runs once, and a missing value is harmless.</summary>
public static class RunOnceEntry
{
    public const string DefaultSubKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    public const string ValueName = "Rallazo";

    /// <summary>Arms the self-launch for the next sign-in. Quotes in the path are stripped before it is
    /// stored.</summary>
    public static void Arm(string exePath, string subKey = DefaultSubKey)
    {
        // A null or blank path writes nothing and leaves any existing value in place.
        if (string.IsNullOrWhiteSpace(exePath)) return;
        using var key = Registry.CurrentUser.CreateSubKey(subKey, writable: true);
        // The path is stored in exactly one pair of quotes, so a path with spaces stays one token:
        // C:\My App\a.exe becomes "C:\My App\a.exe".
        key.SetValue(ValueName, $"\"{exePath.Replace("\"", "")}\"", RegistryValueKind.String);
    }

    /// <summary>Removes the self-launch value, if it is there.</summary>
    public static void Disarm(string subKey = DefaultSubKey)
    {
        using var key = Registry.CurrentUser.OpenSubKey(subKey, writable: true);
        // A missing key gives null and a missing value is ignored, so disarming twice is harmless.
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>Disarm on exit only when the session is not ending and no other instance is running.</summary>
    public static bool ShouldDisarmOnExit(bool sessionEnding, bool otherInstanceRunning)
        => !sessionEnding && !otherInstanceRunning;

    public static string? Read(string subKey = DefaultSubKey)
    {
        using var key = Registry.CurrentUser.OpenSubKey(subKey);
        // Returns null when the key or the value is missing, or when the value is not a string.
        return key?.GetValue(ValueName) as string;
    }
}
