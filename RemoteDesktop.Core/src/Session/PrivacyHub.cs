using System.Runtime.CompilerServices;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// Privacy mode shared by all host sessions over the one <see cref="IPrivacyScreen"/>. The session
/// whose request the local user approved owns it; a later approved request takes it over
/// (the earlier owner hears Displaced). It ends when the owner releases it or its session ends,
/// when the screen locks, or when the local user ends the blackout. A session whose request was
/// rejected may not ask again. Requests reach the screen one at a time.
/// </summary>
public sealed class PrivacyHub : IDisposable
{
    private sealed class Ask
    {
        public readonly CancellationTokenSource Cts = new();
        public PrivacyReason CancelReason;
    }

    private readonly IPrivacyScreen _screen;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _turn = new(1, 1);
    private readonly Dictionary<object, Ask> _asking = new(ReferenceEqualityComparer.Instance);
    private readonly ConditionalWeakTable<object, object> _rejected = new();
    private Action<PrivacyState>? _ownerChanged;
    private volatile PrivacyOwnership _ownership = PrivacyOwnership.None;
    // While an ask is at the screen, a Hide waits for its answer: an approved ask keeps the
    // blackout up for its own owner, any other answer takes it down.
    private bool _showing, _hidePending;

    public PrivacyHub(IPrivacyScreen screen)
    {
        _screen = screen;
        _screen.Ended += OnScreenEnded;
    }

    /// <summary>The session that holds privacy mode; <c>Owner</c> is null while it is off.</summary>
    public PrivacyOwnership Ownership => _ownership;

    /// <summary>
    /// Asks for privacy mode on behalf of <paramref name="owner"/> (a session). Returns On, or Off
    /// with the reason; while on, <paramref name="changed"/> hears how it later ended for this owner
    /// (Displaced, Locked, Cancelled, OperationDied), but not the owner's own <see cref="Release"/>.
    /// </summary>
    public async Task<PrivacyState> RequestAsync(object owner, string? peerDeviceId, Action<PrivacyState> changed)
    {
        var ask = new Ask();
        lock (_gate)
        {
            if (_rejected.TryGetValue(owner, out _)) return new(false, PrivacyReason.RefusedByPolicy);
            if (ReferenceEquals(_ownership.Owner, owner)) return new(true, PrivacyReason.None);
            if (!_asking.TryAdd(owner, ask)) return new(false, PrivacyReason.RequestedByYou);
        }
        try
        {
            await _turn.WaitAsync(ask.Cts.Token).ConfigureAwait(false);
            PrivacyReason result;
            Action<PrivacyState>? displaced = null;
            try
            {
                lock (_gate) _showing = true;
                try { result = await _screen.ShowAsync(peerDeviceId ?? "", ask.Cts.Token).ConfigureAwait(false); }
                catch (Exception) { result = PrivacyReason.CurtainOpenFailed; }
                // A cancelled ask that did not come up reports why it was cancelled.
                if (result != PrivacyReason.None && ask.Cts.IsCancellationRequested) result = ask.CancelReason;
                lock (_gate)
                {
                    _showing = false;
                    var hidePending = _hidePending;
                    _hidePending = false;
                    if (result == PrivacyReason.None)
                    {
                        // The blackout is up for this owner: it takes privacy mode over.
                        displaced = _ownerChanged;
                        _ownerChanged = changed;
                        _ownership = new PrivacyOwnership(owner);
                    }
                    else
                    {
                        if (result == PrivacyReason.Rejected) _rejected.AddOrUpdate(owner, owner);
                        if (hidePending) _screen.Hide();
                    }
                }
            }
            finally { _turn.Release(); }

            if (result != PrivacyReason.None) return new(false, result);
            displaced?.Invoke(new(false, PrivacyReason.Displaced));
            if (!ask.Cts.IsCancellationRequested) return new(true, PrivacyReason.None);
            // Cancelled while the screen came up: it goes down again at once.
            End(owner, null);
            return new(false, ask.CancelReason);
        }
        catch (OperationCanceledException) { return new(false, ask.CancelReason); }
        finally
        {
            lock (_gate) _asking.Remove(owner);
            ask.Cts.Dispose();
        }
    }

    /// <summary>The owner turns privacy mode off, or its session ends; a pending ask of it is dropped.</summary>
    public void Release(object owner)
    {
        Ask? ask;
        lock (_gate) _asking.TryGetValue(owner, out ask);
        if (ask != null) Cancel(ask, PrivacyReason.EndedByYou);
        End(owner, null);
    }

    /// <summary>The screen locked: pending asks are dropped and privacy mode ends (Locked).</summary>
    public void OnScreenLocked() => EndAll(PrivacyReason.Locked);

    public void Dispose()
    {
        _screen.Ended -= OnScreenEnded;
        EndAll(PrivacyReason.OperationDied);
    }

    // The screen ended the blackout itself, so it is not hidden again.
    private void OnScreenEnded(PrivacyReason reason) => End(null, reason, hide: false);

    private void EndAll(PrivacyReason reason)
    {
        Ask[] asks;
        lock (_gate) asks = _asking.Values.ToArray();
        foreach (var ask in asks) Cancel(ask, reason);
        End(null, reason);
    }

    /// <summary>Ends privacy mode if <paramref name="owner"/> (any owner when null) holds it; the owner
    /// hears <paramref name="tell"/> when that is not null. Hide runs under the lock, so it never
    /// overtakes a newer owner's blackout.</summary>
    private void End(object? owner, PrivacyReason? tell, bool hide = true)
    {
        Action<PrivacyState>? changed;
        lock (_gate)
        {
            var current = _ownership.Owner;
            if (current == null || (owner != null && !ReferenceEquals(current, owner))) return;
            changed = _ownerChanged;
            _ownerChanged = null;
            _ownership = PrivacyOwnership.None;
            if (hide && _showing) _hidePending = true;
            else if (hide) _screen.Hide();
        }
        if (tell is { } reason) changed?.Invoke(new(false, reason));
    }

    // The ask may have finished meanwhile; its source is then disposed.
    private static void Cancel(Ask ask, PrivacyReason reason)
    {
        ask.CancelReason = reason;
        try { ask.Cts.Cancel(); } catch (ObjectDisposedException) { }
    }
}
