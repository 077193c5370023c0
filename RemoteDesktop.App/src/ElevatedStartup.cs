using System.IO;

namespace RemoteDesktop.App;

/// <summary>
/// Yönetici kipinde açılışın kuralları: yeniden başlatma onay olayının adı ve tek dosyalık paketin
/// korumalı klasörde yeniden açılıp açılmayacağı.
/// </summary>
internal static class ElevatedStartup
{
    /// <summary>
    /// Yeni (yönetici) sürecin, önceki sürece hazır olduğunu bildirdiği olayın adı. İki süreç aynı
    /// oturumda çalışır, bu yüzden ad oturuma yereldir.
    /// </summary>
    public static string ReadyEventName(int processId) => $@"Local\Rallazo-ElevatedReady-{processId}";

    /// <summary>
    /// A single-file build unpacks its native parts under this folder when it runs elevated. It
    /// sits under Program Files, where only administrators can write.
    /// </summary>
    public static string BundleBaseDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Rallazo", "bundle");

    /// <summary>
    /// An elevated single-file build must not load code unpacked into a folder the user can write
    /// (by default under %TEMP%), so it starts again with extraction moved to
    /// <see cref="BundleBaseDirectory"/>. A process already unpacked there skips the relaunch only
    /// while <paramref name="gateOpen"/> (the folder is verified secure); otherwise the folder is
    /// prepared afresh and the process starts again.
    /// </summary>
    /// <param name="args">The command line; the relaunch passes it on unchanged.</param>
    /// <param name="containerDll">The file the app's code was loaded from; null looks it up. A
    /// plain dll on disk means this is no single-file bundle, so nothing was unpacked.</param>
    public static bool ShouldRelaunchInProtectedBundle(string[] args, bool elevated, string? extractedTo,
        string? containerDll, bool gateOpen)
    {
        if (!elevated) return false;
        containerDll ??= typeof(ElevatedStartup).Assembly.Location;
        if (!string.IsNullOrEmpty(containerDll)) return false;
        bool inProtectedFolder = !string.IsNullOrEmpty(extractedTo) && string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(extractedTo)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(BundleBaseDirectory)),
            StringComparison.OrdinalIgnoreCase);
        return !(inProtectedFolder && gateOpen);
    }

    /// <summary>Switch names are matched in any position and any letter case.</summary>
    public static bool HasArg(string[] args, string arg)
        => args.Any(a => string.Equals(a, arg, StringComparison.OrdinalIgnoreCase));
}
