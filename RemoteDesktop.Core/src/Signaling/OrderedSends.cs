namespace RemoteDesktop.Core.Signaling;

/// <summary>Runs sends one after another in the order they were asked for; each returned task
/// reports its own send.</summary>
internal sealed class OrderedSends
{
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;

    public Task Enqueue(Func<Task> send)
    {
        lock (_gate) return _tail = After(_tail, send);
    }

    private static async Task After(Task previous, Func<Task> send)
    {
        try { await previous.ConfigureAwait(false); }
        catch { /* the earlier send reports its own failure */ }
        await send().ConfigureAwait(false);
    }
}
