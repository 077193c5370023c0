/*
 * Picks the folder for diagnostic logs: the executable's directory if a probe file can be written
 * there, otherwise the AppData folder. Enabled reads UZAERA_DIAG once, and Path probes again on
 * every access.
 */
namespace RemoteDesktop.Windows.Storage;

/// <summary>
/// Teşhis günlükleri uygulamanın çalıştığı klasöre yazılır; oraya yazılamıyorsa
/// <see cref="AppDataFolder"/> kullanılır.
/// </summary>
public static class DiagnosticsFolder
{
    public static readonly bool Enabled = Environment.GetEnvironmentVariable("UZAERA_DIAG") == "1";

    public static string Path
        => Resolve(ExecutableFolder(), AppDataFolder.Path);

    public static string File(string fileName)
        => System.IO.Path.Combine(Path, fileName);

    private static string ExecutableFolder()
    {
        var executablePath = Environment.ProcessPath;
        var folder = executablePath is null ? null : System.IO.Path.GetDirectoryName(executablePath);
        // Falls back to AppData when ProcessPath is null or has no directory part.
        return string.IsNullOrEmpty(folder) ? AppDataFolder.Path : folder;
    }

    internal static string Resolve(string preferred, string fallback)
    {
        var probe = System.IO.Path.Combine(preferred, ".uzaera-yazma-denemesi");

        try
        {
            Directory.CreateDirectory(preferred);
            // Writing an empty file tests real write permission, which CreateDirectory cannot
            // prove for a folder that already exists.
            System.IO.File.WriteAllBytes(probe, []);
            return preferred;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Program Files gibi yazma izni olmayan bir klasörde yedek klasör kullanılır.
            return fallback;
        }
        finally
        {
            try
            {
                // The probe is removed after both outcomes, and File.Delete does not throw for a
                // missing file.
                System.IO.File.Delete(probe);
            }
            catch (IOException)
            {
            }
        }
    }
}
