namespace RemoteDesktop.Windows.Clipboard;

/// <summary>
/// Producer/consumer buffer between the transport receive thread (which pushes
/// ClipboardFileContentsMessage payloads) and the STA thread that's dispatching
/// data-object.GetData → RemoteFileStream.Read (which blocks until enough bytes
/// arrive or the buffer completes).
///
/// Thread-safe.
/// </summary>
public sealed class RemoteFileBuffer : IDisposable
{
    private readonly object _gate = new();
    private readonly Queue<byte[]> _chunks = new();
    private int _offset;          // bytes consumed from the head chunk
    private bool _completed;      // EOF marker received
    private bool _cancelled;      // local user or upstream cancel

    public long TotalSize { get; }
    public bool Cancelled { get { lock (_gate) return _cancelled; } }

    public RemoteFileBuffer(long totalSize) => TotalSize = totalSize;

    public void Push(byte[] chunk)
    {
        // Empty chunks are dropped so Read never meets a zero-length head chunk and returns 0 in
        // mid-stream.
        if (chunk.Length == 0) return;
        lock (_gate)
        {
            // Data arriving after Complete or Cancel is discarded.
            if (_completed || _cancelled) return;
            _chunks.Enqueue(chunk);
            Monitor.PulseAll(_gate);
        }
    }

    public void Complete()
    {
        lock (_gate)
        {
            _completed = true;
            Monitor.PulseAll(_gate);
        }
    }

    public void Cancel()
    {
        lock (_gate)
        {
            _cancelled = true;
            // Cancel throws away buffered data, so Read returns 0 at once even if chunks were
            // pending.
            _chunks.Clear();
            _offset = 0;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Block until at least one chunk is available or the buffer completed/cancelled.
    /// Returns 0 at end-of-data so the shell can close gracefully.
    /// </summary>
    public int Read(Span<byte> target)
    {
        if (target.Length == 0)
            return 0;

        lock (_gate)
        {
            // After Complete, queued chunks are still read out before 0 is returned.
            while (_chunks.Count == 0)
            {
                if (_cancelled || _completed)
                    return 0;
                Monitor.Wait(_gate);
            }

            int copied = 0;
            // Copies across chunks without waiting again, so a read may return fewer bytes than
            // requested.
            while (copied < target.Length && _chunks.Count > 0)
            {
                var head = _chunks.Peek();
                int available = head.Length - _offset;
                int needed    = target.Length - copied;
                int take      = Math.Min(available, needed);

                head.AsSpan(_offset, take).CopyTo(target[copied..]);
                copied += take;
                _offset += take;

                if (_offset >= head.Length)
                {
                    _chunks.Dequeue();
                    _offset = 0;
                }
            }
            return copied;
        }
    }

    /// <summary>
    /// Disposing cancels, which wakes any blocked reader.
    /// </summary>
    public void Dispose() => Cancel();
}
