using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// HostHide hides the host pointer, ClientHide hides it on the client, and Off disables cursor
/// syncing.
/// İmlecin hangi tarafta gizlenip çizileceğini belirler.
/// </summary>
public enum CursorSyncMode
{
    HostHide,
    ClientHide,
    Off
}

internal interface ICursorApi
{
    (bool Visible, nint Handle) GetCurrent();
    CursorShape ReadShape(nint handle);
    nint GetSystemCursor(int id);
    bool HideSystemCursor(int id);
    bool RestoreSystemCursors();
}

/// <summary>
/// Hides the host's own arrow while a session sends cursor shapes (<see cref="CursorSyncMode.HostHide"/>):
/// every standard system cursor is replaced with a blank one, and the originals come back when the
/// last suppressor is disposed. The shapes the system cursors had before are kept, so the viewer still
/// receives the real ones.
/// </summary>
internal sealed class HostCursorSuppressor : IDisposable
{
    /// <summary>OCR_NORMAL … OCR_HELP: arrow, I-beam, wait, cross, up, the four sizing arrows, no, hand, app starting, help.</summary>
    private static readonly int[] SystemCursorIds =
        [32512, 32513, 32514, 32515, 32516, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650, 32651];

    // Several sessions may hide at once; the cursors come back only when the last one ends.
    private static readonly object Gate = new();
    private static int _count;
    private static readonly Dictionary<nint, CursorShape> Originals = new();

    private readonly ICursorApi _api;
    private bool _disposed;

    public HostCursorSuppressor(ICursorApi api)
    {
        _api = api;
        lock (Gate)
        {
            if (_count++ > 0) return;
            Originals.Clear();
            foreach (var id in SystemCursorIds)
            {
                // The shared handle keeps its value when its image is replaced, so the shape is read
                // before hiding and found again by that handle.
                var handle = api.GetSystemCursor(id);
                if (handle == 0) continue;
                Originals[handle] = api.ReadShape(handle);
                api.HideSystemCursor(id);
            }
        }
    }

    /// <summary>The shape a hidden system cursor had before it was blanked.</summary>
    public bool TryGetOriginal(nint handle, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out CursorShape? shape)
    {
        lock (Gate) return Originals.TryGetValue(handle, out shape);
    }

    public void Dispose()
    {
        lock (Gate)
        {
            if (_disposed) return;
            _disposed = true;
            if (--_count > 0) return;
            _api.RestoreSystemCursors();
            Originals.Clear();
        }
    }
}
