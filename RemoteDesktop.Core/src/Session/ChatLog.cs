namespace RemoteDesktop.Core.Session;

/// <summary>One chat line: sent by this side (<see cref="Mine"/>) or received.</summary>
public sealed record ChatLine(bool Mine, string Text, DateTime Time);

/// <summary>
/// The chat history of one session, shown by the chat panel or window. Lines received while
/// <see cref="IsVisible"/> is false count as unread.
/// </summary>
public sealed class ChatLog
{
    private readonly List<ChatLine> _lines = [];
    private readonly object _lock = new();
    private int _unread;

    /// <summary>The chat is on screen: incoming lines are read at once.</summary>
    public bool IsVisible { get; set; }
    public int UnreadCount { get { lock (_lock) return _unread; } }
    public IReadOnlyList<ChatLine> Lines { get { lock (_lock) return _lines.ToArray(); } }

    public event Action<ChatLine>? LineAdded;
    public event Action? Cleared;

    public void MarkRead() { lock (_lock) _unread = 0; }

    public void Clear()
    {
        lock (_lock) { _lines.Clear(); _unread = 0; }
        Cleared?.Invoke();
    }

    internal void Add(bool mine, string text)
    {
        var line = new ChatLine(mine, text, DateTime.Now);
        lock (_lock)
        {
            _lines.Add(line);
            if (!mine && !IsVisible) _unread++;
        }
        LineAdded?.Invoke(line);
    }
}
