namespace RemoteDesktop.Core.Update;

/// <summary>
/// A new file beside the exe ("{exe}.{random}.update") that a download is written to. It stays open
/// without sharing until the swap, so nothing can change it between the hash check and the swap.
/// </summary>
public sealed class StagedFile : IDisposable
{
    internal const string Suffix = ".update";

    private StagedFile(string path)
    {
        Path = path;
        Stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
    }

    public string Path { get; }
    public FileStream Stream { get; }

    /// <summary>Creates the file; throws when the folder cannot be written.</summary>
    public static StagedFile CreateNew(string directory, string exeFileName)
    {
        var random = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName());
        return new StagedFile(System.IO.Path.Combine(directory, $"{exeFileName}.{random}{Suffix}"));
    }

    /// <summary>Closes the file and keeps it (the swap moves it into place).</summary>
    public void Dispose() => Stream.Dispose();

    /// <summary>Closes the file and deletes it; a failed delete is left to <see cref="UpdateLeftovers"/>.</summary>
    public void DisposeAndDelete()
    {
        Dispose();
        UpdateLeftovers.TryDelete(Path);
    }
}
