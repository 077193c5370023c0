using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RemoteDesktop.Core.Files;

namespace RemoteDesktop.Windows.Clipboard;

/// <summary>
/// Uzak taraftan sunulan dosyalari Windows panosuna koyar ve iceriklerini
/// istendikce kanaldan ceker.
/// </summary>
public sealed class VirtualFileClipboard : System.IDisposable
{
    private readonly ClipboardFileChannel _channel;
    private readonly Dictionary<int, RemoteFileBuffer> _active = new Dictionary<int, RemoteFileBuffer>();
    /// <summary>Indexes whose earlier transfer is still running: its chunks are dropped and its
    /// end sends the waiting request, so the two transfers never mix.</summary>
    private readonly HashSet<int> _superseded = new HashSet<int>();
    private readonly object _gate = new object();
    private IReadOnlyList<ClipboardFileEntry> _lastOffer = System.Array.Empty<ClipboardFileEntry>();
    private RemoteFileDataObject _published;
    private readonly System.Action<System.Action> _runOnUiThread;

    [DllImport("ole32.dll")]
    private static extern int OleSetClipboard(System.Runtime.InteropServices.ComTypes.IDataObject pDataObj);

    public VirtualFileClipboard(ClipboardFileChannel channel, System.Action<System.Action> runOnUiThread)
    {
        _runOnUiThread = runOnUiThread;
        _channel = channel;
        _channel.FilesOffered += OnFilesOffered;
        _channel.ContentChunk += OnContentChunk;
        _channel.ContentCompleted += OnContentCompleted;
    }

    /// <summary>Panoya konan dosya sayisini bildirir.</summary>
    public event System.Action<int> FilesPublished;

    private void OnFilesOffered(IReadOnlyList<ClipboardFileEntry> files)
    {
        if (files.Count == 0)
        {
            return;
        }
        // An empty offer keeps the previous clipboard content and the sizes used by SizeOf.
        _lastOffer = files;

        var infos = new List<ClipboardFileInfo>(files.Count);
        foreach (ClipboardFileEntry entry in files)
        {
            infos.Add(new ClipboardFileInfo(entry.Name, entry.Size));
        }

        // OLE STA istedigi icin panoya yazim UI is parcacigina alinir.
        _runOnUiThread(delegate
        {
            try
            {
                // Builds a new data object for every offer so that lindex values always match the
                // file list placed on the clipboard.
                var data = new RemoteFileDataObject(infos, OpenContent);
                RemoteFileDataObject previous = _published;
                _published = data;
                int hr = OleSetClipboard(data);
                LastError = hr == 0 ? null : $"OleSetClipboard 0x{hr:X8}";
                // The old object is disposed only after the new one is on the clipboard, which
                // closes any of its streams still open.
                previous?.Dispose(); // yeni sunum oncekinin yerini alir
                FilesPublished?.Invoke(infos.Count);
            }
            catch (System.Exception ex)
            {
                LastError = ex.Message;
            }
        });
    }

    /// <summary>Son pano yaziminin hatasi; basarida null.</summary>
    public string LastError { get; private set; }

    /// <summary>
    /// Runs on whatever thread the paste target calls GetData from, so _active is only touched
    /// under _gate.
    /// </summary>
    private RemoteFileBuffer OpenContent(int index)
    {
        RemoteFileBuffer buffer;
        bool inFlight;
        lock (_gate)
        {
            // Ayni dosya yeniden istenirse bekleyen eski arabellek iptal edilir.
            if (inFlight = _active.TryGetValue(index, out RemoteFileBuffer previous))
            {
                previous.Cancel();
                _superseded.Add(index);
            }
            // Starts from the size given in the offer; an index outside the offer gets 0.
            buffer = new RemoteFileBuffer(SizeOf(index));
            _active[index] = buffer;
        }
        // The buffer is registered before the request goes out, so chunks that come back at once
        // already have a buffer to land in. With an earlier transfer still running, the request
        // goes out when that one ends.
        if (!inFlight)
        {
            _channel.RequestContent(index);
        }
        return buffer;
    }

    private long SizeOf(int index)
    {
        // Reads the field once so that a new offer arriving at the same moment cannot change the
        // list between the bounds check and the indexing.
        IReadOnlyList<ClipboardFileEntry> offer = _lastOffer;
        return index >= 0 && index < offer.Count ? offer[index].Size : 0;
    }

    private void OnContentChunk(int index, byte[] data)
    {
        RemoteFileBuffer buffer;
        lock (_gate)
        {
            if (_superseded.Contains(index) || !_active.TryGetValue(index, out buffer))
            {
                buffer = null;
            }
        }
        // Chunks for an index with no active buffer, for example one already completed or
        // cancelled, or for a superseded transfer, are dropped.
        buffer?.Push(data);
    }

    private void OnContentCompleted(int index, string error)
    {
        RemoteFileBuffer buffer = null;
        bool superseded;
        lock (_gate)
        {
            // The end of a superseded transfer leaves the waiting buffer in place.
            if (!(superseded = _superseded.Remove(index)))
            {
                _active.TryGetValue(index, out buffer);
                // Removing the entry ends the transfer, so any later chunk for this index is ignored.
                _active.Remove(index);
            }
        }
        if (superseded)
        {
            _channel.RequestContent(index);
        }
        if (buffer == null)
        {
            return;
        }
        if (error == null)
        {
            buffer.Complete();
        }
        else
        {
            buffer.Cancel();
        }
    }

    /// <summary>
    /// Unsubscribes first so that no channel events reach buffers after they have been cancelled.
    /// </summary>
    public void Dispose()
    {
        _channel.FilesOffered -= OnFilesOffered;
        _channel.ContentChunk -= OnContentChunk;
        _channel.ContentCompleted -= OnContentCompleted;
        lock (_gate)
        {
            foreach (RemoteFileBuffer buffer in _active.Values)
            {
                buffer.Cancel();
            }
            _active.Clear();
        }
        _published?.Dispose();
        _published = null;
    }
}
