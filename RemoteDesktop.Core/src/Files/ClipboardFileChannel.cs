using System.Text.Json;

namespace RemoteDesktop.Core.Files;

/// <summary>
/// Files copied on one side, pasted on the other: <see cref="Offer"/> announces the local files,
/// the other side raises <see cref="FilesOffered"/> and fetches a file's content on demand with
/// <see cref="RequestContent"/>. Only offered files can be read.
/// </summary>
public sealed class ClipboardFileChannel
{
    private const byte OfferOp = 1, Get = 2, Chunk = 3, End = 4;

    private readonly byte _kind;
    private readonly Action<byte[]> _send;
    private readonly Func<bool> _congested;
    private volatile string[] _offered = [];

    internal ClipboardFileChannel(byte kind, Action<byte[]> send, Func<bool> congested)
    {
        _kind = kind;
        _send = send;
        _congested = congested;
    }

    public event Action<IReadOnlyList<ClipboardFileEntry>>? FilesOffered;
    /// <summary>(index, data): the next piece of a requested file.</summary>
    public event Action<int, byte[]>? ContentChunk;
    /// <summary>(index, error): the requested file is complete (error null) or failed.</summary>
    public event Action<int, string?>? ContentCompleted;

    /// <summary>Asks the other side for the content of its offered file number <paramref name="index"/>.</summary>
    public void RequestContent(int index) => _send(FilePacket.Build(_kind, Get, index));

    /// <summary>Announces the local files (folders are left out) to the other side.</summary>
    public void Offer(IReadOnlyList<string> paths)
    {
        var files = paths.Where(File.Exists).ToArray();
        if (files.Length == 0) return;
        var entries = files.Select(p => new ClipboardFileEntry(Path.GetFileName(p), new FileInfo(p).Length)).ToArray();
        _offered = files;
        _send(FilePacket.Build(_kind, OfferOp, 0, JsonSerializer.SerializeToUtf8Bytes(entries)));
    }

    internal void Receive(byte[] msg)
    {
        var (op, index, body) = FilePacket.Parse(msg);
        switch (op)
        {
            case OfferOp:
                var entries = JsonSerializer.Deserialize<ClipboardFileEntry[]>(body.Span) ?? [];
                FilesOffered?.Invoke(entries);
                break;
            case Get:
                var offered = _offered;
                if (index >= 0 && index < offered.Length) _ = Task.Run(() => SendContentAsync(index, offered[index]));
                else _send(FilePacket.Build(_kind, End, index, "Dosya artık yok."));
                break;
            case Chunk: ContentChunk?.Invoke(index, body.ToArray()); break;
            case End: ContentCompleted?.Invoke(index, body.Length == 0 ? null : FilePacket.Text(body)); break;
        }
    }

    private async Task SendContentAsync(int index, string path)
    {
        try
        {
            string? error = null;
            try
            {
                await using var file = File.OpenRead(path);
                var buffer = new byte[FilePacket.ChunkSize];
                int n;
                while ((n = await file.ReadAsync(buffer)) > 0)
                {
                    while (_congested()) await Task.Delay(10);
                    _send(FilePacket.Build(_kind, Chunk, index, buffer.AsSpan(0, n)));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { error = ex.Message; }
            _send(error is null ? FilePacket.Build(_kind, End, index) : FilePacket.Build(_kind, End, index, error));
        }
        catch (InvalidOperationException) { /* the session ended meanwhile */ }
    }
}
