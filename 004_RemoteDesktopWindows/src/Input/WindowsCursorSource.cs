using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// The host's cursor for the viewer to draw. Each poll reports the current shape only when it changed;
/// a hidden cursor is reported once as a hidden shape. With <c>hideHostCursor</c> the host's own
/// arrow is blanked for as long as the source lives (<see cref="HostCursorSuppressor"/>), while the
/// viewer still gets the real shapes.
/// </summary>
public sealed class WindowsCursorSource : ICursorShapeSource
{
    private readonly ICursorApi _api;
    private readonly HostCursorSuppressor? _suppressor;
    private nint _lastHandle;
    /// <summary>Id of the last shape reported: "" after a hidden one, null before the first.</summary>
    private string? _lastId;
    private int _disposed;

    public WindowsCursorSource(bool hideHostCursor) : this(new Win32CursorApi(), hideHostCursor) { }

    internal WindowsCursorSource(ICursorApi api, bool hideHostCursor)
    {
        _api = api;
        if (hideHostCursor) _suppressor = new HostCursorSuppressor(api);
    }

    public CursorShape? PollChanged()
    {
        if (Volatile.Read(ref _disposed) != 0) return null;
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
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _suppressor?.Dispose();
    }
}
