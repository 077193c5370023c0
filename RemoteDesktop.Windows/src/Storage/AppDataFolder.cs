namespace RemoteDesktop.Windows.Storage;

/// <summary>
/// Uygulama verisinin tutulduğu yerel AppData klasörü; eski sürümlerin klasörleri buraya taşınır.
/// </summary>
public static class AppDataFolder
{
    private const string FolderName = "Uzaera";

    /// <summary>
    /// Checked in this order. The first folder found is renamed to the current one, and any later
    /// ones are merged into it.
    /// </summary>
    private static readonly string[] LegacyFolderNames =
    [
        "AddConnect",
        "GarsaliaConnect",
        "GarsaliaRemoteDesktop",
    ];

    public static string Path
        => Resolve(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>
    /// The migration check runs on every call, including each read of Path.
    /// </summary>
    internal static string Resolve(string root)
    {
        var current = System.IO.Path.Combine(root, FolderName);

        foreach (var legacyName in LegacyFolderNames)
        {
            var legacy = System.IO.Path.Combine(root, legacyName);
            if (!Directory.Exists(legacy))
            {
                continue;
            }

            if (!Directory.Exists(current))
            {
                try
                {
                    Directory.Move(legacy, current);
                }
                catch (IOException)
                {
                    // If the rename fails, the legacy folder itself is used, so its data stays
                    // reachable.
                    return legacy;
                }
            }
            else
            {
                MergeMissingFiles(legacy, current);
            }
        }

        // Creating an existing directory is a no-op.
        Directory.CreateDirectory(current);
        return current;
    }

    /// <summary>
    /// Daha önce aynı makinede ayrı çalıştırılan sürümlerden kalan veriyi taşır; aynı ada sahip
    /// dosya varsa güncel olanın üzerine yazmaz.
    /// </summary>
    private static void MergeMissingFiles(string legacy, string current)
    {
        try
        {
            // Only top-level files move. A legacy folder with subfolders is never empty, so it is
            // kept.
            foreach (var file in Directory.GetFiles(legacy))
            {
                var target = System.IO.Path.Combine(current, System.IO.Path.GetFileName(file));
                if (!System.IO.File.Exists(target))
                {
                    System.IO.File.Move(file, target);
                }
            }

            if (Directory.GetFileSystemEntries(legacy).Length == 0)
            {
                Directory.Delete(legacy);
            }
        }
        catch (IOException)
        {
            // Eski klasör taşınamayan dosyaları kilitleyebilir; bu durum uygulamanın açılmasını
            // engellemez.
        }
    }

    public static string File(string fileName)
        => System.IO.Path.Combine(Path, fileName);
}
