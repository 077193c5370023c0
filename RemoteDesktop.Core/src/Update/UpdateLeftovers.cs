namespace RemoteDesktop.Core.Update;

/// <summary>
/// Files an update leaves beside the exe: the previous build ("{exe}.old"), staged downloads
/// ("{exe}.*.update") and handshake markers ("{exe}.*.started"). Nothing else is touched.
/// </summary>
public static class UpdateLeftovers
{
    /// <summary>Staged files and markers younger than this may belong to an update still running.</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Deletes the previous build and the older staged files and markers; with
    /// <paramref name="includeRecent"/> the recent ones too. Files that cannot be deleted (e.g. the
    /// old build while it still runs) are left for a later start.
    /// </summary>
    public static void Delete(string directory, string exeFileName, bool includeRecent = false)
    {
        var prefix = exeFileName + ".";
        var cutoff = DateTime.UtcNow - RecentWindow;
        foreach (var path in Directory.EnumerateFiles(directory, prefix + "*"))
        {
            var name = Path.GetFileName(path);
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            bool old = name.Length == exeFileName.Length + UpdateHandshake.OldSuffix.Length
                && name.EndsWith(UpdateHandshake.OldSuffix, StringComparison.OrdinalIgnoreCase);
            bool temp = name.EndsWith(StagedFile.Suffix, StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(UpdateHandshake.MarkerSuffix, StringComparison.OrdinalIgnoreCase);
            if (old || temp && (includeRecent || File.GetLastWriteTimeUtc(path) < cutoff))
                TryDelete(path);
        }
    }

    /// <summary>True when the file is gone afterwards.</summary>
    internal static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return !File.Exists(path); }
    }
}
