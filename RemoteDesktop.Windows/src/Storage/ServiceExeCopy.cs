namespace RemoteDesktop.Windows.Storage;

/// <summary>
/// Servis ikilisinin kopyalanması: kaynak salt okunur açık tutulur, hedef önce aynı klasördeki
/// geçici bir dosyaya yazılır, sonra hedefin üzerine taşınır.
/// </summary>
public static class ServiceExeCopy
{
    /// <summary>Kaynağı okumak için açar; başkaları yalnız okuyabilir.</summary>
    public static FileStream OpenLocked(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    /// <summary>Kaynağın baştan sona içeriğini geçici dosyaya yazar ve hedefin üzerine taşır;
    /// hata olursa geçici dosya silinir.</summary>
    public static void CopyTo(FileStream source, string target)
    {
        var directory = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target's folder, so the final move stays on the same
        // volume.
        var temp = Path.Combine(directory, Path.GetRandomFileName() + ".tmp");
        try
        {
            // The stream is rewound so that a source already read still copies from its first
            // byte.
            source.Position = 0;
            // CreateNew fails rather than overwrite a file that already has the random name.
            using (var dest = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(dest);
            }
            // The target is replaced only after the full copy has been written and closed.
            File.Move(temp, target, overwrite: true);
        }
        catch
        {
            try
            {
                File.Delete(temp);
            }
            catch (Exception)
            {
            }
            // Delete errors are swallowed so that the caller sees the original exception.
            throw;
        }
    }
}
