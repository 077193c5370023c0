namespace RemoteDesktop.Core.Files;

/// <summary>Progress of one file transfer: the file's name and the share done, 0..1.</summary>
public readonly record struct FileProgress(string FileName, double Ratio);

/// <summary>A file the other side has on its clipboard.</summary>
public sealed record ClipboardFileEntry(string Name, long Size);
