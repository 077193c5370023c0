using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// The host's cursor for the viewer to draw. Each poll reports the current shape only when it changed;
/// a hidden cursor is reported once as a hidden shape. With <c>hideHostCursor</c> the host's own
/// arrow is blanked from the first poll (the session streams) until the source is disposed
/// (<see cref="HostCursorSuppressor"/>), while the viewer still gets the real shapes.
/// </summary>
public sealed class WindowsCursorSource : ICursorShapeSource
{
    private readonly ICursorApi _api;
    private readonly bool _hideHostCursor;
    private readonly object _gate = new();
    private HostCursorSuppressor? _suppressor;
    private nint _lastHandle;
    /// <summary>Id of the last shape reported: "" after a hidden one, null before the first.</summary>
    private string? _lastId;
    private bool _disposed;

    public WindowsCursorSource(bool hideHostCursor) : this(new Win32CursorApi(), hideHostCursor) { }

    internal WindowsCursorSource(ICursorApi api, bool hideHostCursor)
    {
        _api = api;
        _hideHostCursor = hideHostCursor;
    }

    public CursorShape? PollChanged()
    {
        lock (_gate)
        {
            if (_disposed) return null;
            // Not while a request waits for approval or sign-in: the local user needs the pointer.
            if (_hideHostCursor) _suppressor ??= new HostCursorSuppressor(_api);
        }
        var (visible, handle) = _api.GetCurrent();
        if (!visible || handle == 0)
        {
            _lastHandle = 0;
            if (_lastId == "") return null;
            _lastId = "";
            return new CursorShape { IsHidden = true };
        }

        // One handle is one image, so an unchanged handle needs no read.
        if (handle == _lastHandle) return null;
        _lastHandle = handle;
        // A blanked system cursor is reported with the shape it had before.
        if (_suppressor is null || !_suppressor.TryGetOriginal(handle, out var shape))
            shape = _api.ReadShape(handle);
        // Different handles can carry the same image; the id tells.
        if (!shape.IsWellFormed || shape.Id == _lastId) return null;
        _lastId = shape.Id;
        return shape;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _suppressor?.Dispose();
        }
    }
}
