using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;

namespace RemoteDesktop.Core.Files;

/// <summary>
/// Sends files to the other side of a session and saves the files it sends into the download
/// folder; with no folder every incoming file is refused. One file is offered, accepted or refused,
/// then sent in chunks and confirmed by the receiver.
/// </summary>
public sealed class FileTransfer
{
    private const byte Offer = 1, Accept = 2, Refuse = 3, Chunk = 4, End = 5, Done = 6;
    internal const string RefusedText = "Karşı bilgisayara dosya aktarımı kapalı.";
    internal const string LostText = "Bağlantı kesildi.";

    private readonly byte _kind;
    private readonly Action<byte[]> _send;
    private readonly Func<bool> _congested;
    private readonly string? _targetDirectory;
    private readonly ConcurrentDictionary<int, Outgoing> _outgoing = new();
    private readonly ConcurrentDictionary<int, Incoming> _incoming = new();
    private int _nextId;

    /// <param name="send">Sends one binary message; throws when the session is not ready.</param>
    /// <param name="congested">True while the link's send queue is too full for another chunk.</param>
    internal FileTransfer(byte kind, Action<byte[]> send, Func<bool> congested, string? targetDirectory)
    {
        _kind = kind;
        _send = send;
        _congested = congested;
        _targetDirectory = targetDirectory;
    }

    /// <summary>Full path of a file received and saved; raised off the receive path, so it may block.</summary>
    public event Action<string>? FileReceived;
    /// <summary>An incoming file could not be saved (reason text); raised off the receive path, so it may block.</summary>
    public event Action<string>? Failed;
    public event Action<FileProgress>? IncomingProgress;
    public event Action<FileProgress>? OutgoingProgress;

    /// <summary>Sends one file; throws <see cref="IOException"/> with the reason when it is refused or fails.</summary>
    public async Task SendFileAsync(string path)
    {
        var name = Path.GetFileName(path);
        await using var file = File.OpenRead(path);
        var size = file.Length;
        var id = Interlocked.Increment(ref _nextId);
        var state = _outgoing[id] = new Outgoing();
        try
        {
            var offer = new byte[8 + Encoding.UTF8.GetByteCount(name)];
            BinaryPrimitives.WriteInt64LittleEndian(offer, size);
            Encoding.UTF8.GetBytes(name, offer.AsSpan(8));
            _send(FilePacket.Build(_kind, Offer, id, offer));
            if (await state.Answer.Task is { } refusal) throw new IOException(refusal);

            var buffer = new byte[FilePacket.ChunkSize];
            long sent = 0;
            int n;
            while ((n = await file.ReadAsync(buffer)) > 0)
            {
                while (_congested() && !state.Done.Task.IsCompleted) await Task.Delay(10);
                if (state.Done.Task.IsCompleted) break;
                _send(FilePacket.Build(_kind, Chunk, id, buffer.AsSpan(0, n)));
                sent += n;
                OutgoingProgress?.Invoke(new FileProgress(name, (double)sent / size));
            }
            _send(FilePacket.Build(_kind, End, id));
            if (await state.Done.Task is { } error) throw new IOException(error);
            if (size == 0) OutgoingProgress?.Invoke(new FileProgress(name, 1));
        }
        finally { _outgoing.TryRemove(id, out _); }
    }

    /// <summary>Handles one file message from the other side.</summary>
    internal void Receive(byte[] msg)
    {
        var (op, id, body) = FilePacket.Parse(msg);
        switch (op)
        {
            case Offer: OnOffer(id, BinaryPrimitives.ReadInt64LittleEndian(body.Span), FilePacket.Text(body[8..])); break;
            case Accept: if (_outgoing.TryGetValue(id, out var a)) a.Answer.TrySetResult(null); break;
            case Refuse: if (_outgoing.TryGetValue(id, out var r)) r.Answer.TrySetResult(FilePacket.Text(body)); break;
            case Done:
                if (_outgoing.TryGetValue(id, out var d))
                {
                    var text = FilePacket.Text(body);
                    d.Answer.TrySetResult(text);   // an early failure also ends the wait for an answer
                    d.Done.TrySetResult(text.Length == 0 ? null : text);
                }
                break;
            case Chunk when _incoming.TryGetValue(id, out var c): OnChunk(id, c, body.Span); break;
            case End when _incoming.TryRemove(id, out var e): Finish(id, e); break;
        }
    }

    /// <summary>The session ended: waiting sends fail and partly received files are deleted.</summary>
    internal void Abort()
    {
        foreach (var o in _outgoing.Values)
        {
            o.Answer.TrySetResult(LostText);
            o.Done.TrySetResult(LostText);
        }
        foreach (var id in _incoming.Keys)
            if (_incoming.TryRemove(id, out var i)) Discard(i);
    }

    private void OnOffer(int id, long size, string name)
    {
        if (_targetDirectory is null)
        {
            _send(FilePacket.Build(_kind, Refuse, id, RefusedText));
            return;
        }
        try
        {
            Directory.CreateDirectory(_targetDirectory);
            var path = FreePath(_targetDirectory, SafeName(name));
            _incoming[id] = new Incoming(Path.GetFileName(path), path, size, new FileStream(path, FileMode.CreateNew));
            _send(FilePacket.Build(_kind, Accept, id));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _send(FilePacket.Build(_kind, Done, id, ex.Message));
            Report(Failed, ex.Message);
        }
    }

    private void OnChunk(int id, Incoming file, ReadOnlySpan<byte> data)
    {
        try
        {
            file.Stream.Write(data);
            file.Received += data.Length;
            IncomingProgress?.Invoke(new FileProgress(file.Name, file.Size == 0 ? 1 : Math.Min(1, (double)file.Received / file.Size)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _incoming.TryRemove(id, out _);
            Fail(id, file, ex.Message);
        }
    }

    private void Finish(int id, Incoming file)
    {
        file.Stream.Dispose();
        if (file.Received != file.Size)
        {
            Fail(id, file, "Dosya eksik geldi.");
            return;
        }
        _send(FilePacket.Build(_kind, Done, id));
        IncomingProgress?.Invoke(new FileProgress(file.Name, 1));
        Report(FileReceived, file.Path);
    }

    private void Fail(int id, Incoming file, string reason)
    {
        Discard(file);
        try { _send(FilePacket.Build(_kind, Done, id, reason)); } catch (InvalidOperationException) { }
        Report(Failed, reason);
    }

    /// <summary>A handler may wait for the user (a dialog); the link's messages keep flowing meanwhile.</summary>
    private static void Report(Action<string>? handler, string text)
    {
        if (handler is not null) _ = Task.Run(() => handler(text));
    }

    private static void Discard(Incoming file)
    {
        file.Stream.Dispose();
        try { File.Delete(file.Path); } catch (IOException) { }
    }

    /// <summary>Only the bare name is kept, so a sender cannot write outside the folder.</summary>
    private static string SafeName(string name)
    {
        var bare = Path.GetFileName(name.Replace('\\', '/').Split('/')[^1]);
        foreach (var c in Path.GetInvalidFileNameChars()) bare = bare.Replace(c, '_');
        return bare.Trim().Trim('.').Length == 0 ? "dosya" : bare;
    }

    /// <summary>"a.txt", then "a (1).txt", "a (2).txt"… so nothing is overwritten.</summary>
    private static string FreePath(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        for (var i = 1; File.Exists(path); i++)
            path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
        return path;
    }

    private sealed class Outgoing
    {
        public TaskCompletionSource<string?> Answer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<string?> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class Incoming(string name, string path, long size, FileStream stream)
    {
        public string Name { get; } = name;
        public string Path { get; } = path;
        public long Size { get; } = size;
        public FileStream Stream { get; } = stream;
        public long Received { get; set; }
    }
}
