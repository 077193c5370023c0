using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.App.Services;

/// <summary>
/// Shares the host microphone with the connected targets. State is guarded by _lock, while device
/// start/stop and calls into targets run outside it.
/// </summary>
public sealed class HostMicController : IDisposable
{
    readonly IMicrophoneSourceFactory _factory;
    readonly Func<bool> _remoteInputRecent;
    volatile IMicrophoneSource? _source;
    volatile bool _open;
    bool _opening;
    bool _closeRequestedWhileOpening;
    /// <summary>
    /// Incremented on every open attempt. A start result commits and a generation-bound close acts
    /// only while this still matches, so a stale attempt cannot commit or close a newer one.
    /// </summary>
    int _gen;
    bool _muted;
    bool _anyRemoteActive;
    readonly object _lock = new();
    readonly List<IHostMicTarget> _targets = new();
    readonly Dictionary<IHostMicTarget, Action<bool>> _handlers = new();
    readonly HashSet<IHostMicTarget> _recipients = new();

    public HostMicController(IMicrophoneSourceFactory factory, Func<bool> remoteInputRecent)
    {
        _factory = factory;
        _remoteInputRecent = remoteInputRecent;
    }

    public bool IsOpen => _open;
    public bool IsOpening { get { lock (_lock) { return _opening; } } }

    public EchoCancellationState Echo => _source?.EchoCancellation ?? EchoCancellationState.Unknown;

    public bool Supported => _factory is not null;

    public event Action<bool, string>? OpenChanged;
    public event Action<bool>? RemoteMicActiveChanged;
    public event Action<IHostMicTarget>? RemoteMicStarted;
    public event Action<IHostMicTarget>? RecipientJoined;

    public bool AnyRemoteMicActive { get { lock (_lock) return _anyRemoteActive; } }
    public bool RemoteMuted { get { lock (_lock) return _muted; } }

    /// <summary>
    /// Reports zero while closed. Recipients are also cleared on close.
    /// </summary>
    public int RecipientCount { get { lock (_lock) return _open ? _recipients.Count : 0; } }
    public IReadOnlyList<string> RecipientIds { get { lock (_lock) return _open ? _recipients.Select(t => t.PeerId ?? "").ToList() : new(); } }

    public void Add(IHostMicTarget target)
    {
        lock (_lock)
        {
            if (_targets.Contains(target)) return;
            _targets.Add(target);
            Action<bool> h = on => OnTargetRemoteMic(target, on);
            _handlers[target] = h;
            target.RemoteMicChanged += h;
            // A newly added target takes the current mute state at once.
            target.SetRemoteMicMuted(_muted);
        }

        // Recomputed outside the lock because it calls into targets.
        RecomputeRemoteMic();
    }

    public void Remove(IHostMicTarget target)
    {
        lock (_lock)
        {
            if (!_targets.Remove(target)) return;
            if (_handlers.Remove(target, out var h)) target.RemoteMicChanged -= h;
            _recipients.Remove(target);
        }

        RecomputeRemoteMic();
    }

    public bool HasEligibleTarget { get { lock (_lock) return _targets.Any(t => t.CanReceiveHostMic); } }
    public bool OnlyUnattended { get { lock (_lock) return _targets.Count > 0 && _targets.All(t => t.IsPersistent); } }

    /// <summary>
    /// Precheck only. A request arriving with injected or recent remote input is refused. OpenCore
    /// repeats the eligibility check under the lock because targets can change in between.
    /// </summary>
    public bool CanAttemptOpen(bool injectedInput, out string reason)
    {
        reason = "";
        if (injectedInput) { reason = "injected-input"; return false; }
        if (_remoteInputRecent()) { reason = "remote-input"; return false; }
        if (_factory is null) { reason = "unavailable"; return false; }
        lock (_lock)
        {
            // Already open counts as success, without rechecking eligibility.
            if (_open) return true;
            if (!_targets.Any(t => t.CanReceiveHostMic))
            {
                reason = _targets.Count > 0 && _targets.All(t => t.IsPersistent) ? "unattended" : "no-eligible";
                return false;
            }
        }

        return true;
    }

    public bool TryOpen(bool injectedInput, out string reason) => CanAttemptOpen(injectedInput, out reason) && OpenCore(out reason);

    public Task<(bool Ok, string Reason)> OpenAsync()
        => Task.Run(() => { var ok = OpenCore(out var r); return (ok, r); });

    bool OpenCore(out string reason)
    {
        reason = "";
        int myGen;
        lock (_lock)
        {
            if (_open) return true;
            // Only one open attempt runs at a time. A second caller gets "busy" instead of
            // waiting.
            if (_opening) { reason = "busy"; return false; }
            if (!_targets.Any(t => t.CanReceiveHostMic))
            {
                reason = _targets.Count > 0 && _targets.All(t => t.IsPersistent) ? "unattended" : "no-eligible";
                return false;
            }

            _opening = true;
            _closeRequestedWhileOpening = false;
            myGen = ++_gen;
        }

        // Creating and starting the device happen outside the lock, and any exception is turned
        // into a failure.
        IMicrophoneSource? src = null;
        var result = MicStartResult.Failed;
        try
        {
            try { src = _factory.TryCreate(); }
            catch { src = null; }

            if (src is null) { reason = "no-device"; }
            else
            {
                src.PacketReady += OnPacket;
                src.Faulted += OnFaulted;
                try { result = src.Start(); }
                catch { result = MicStartResult.Failed; }
            }
        }
        catch { reason = "failed"; }

        var eligible = new List<IHostMicTarget>();
        var committed = false;
        lock (_lock)
        {
            _opening = false;
            // Commits only if the start succeeded and no close arrived meanwhile. Otherwise the
            // new source is unhooked and disposed below.
            if (src is not null && result == MicStartResult.Succeeded && !_closeRequestedWhileOpening && myGen == _gen)
            {
                _source = src;
                _open = true;
                committed = true;
                foreach (var t in _targets.Where(t => t.CanReceiveHostMic))
                {
                    eligible.Add(t);
                    _recipients.Add(t);
                }
            }
        }

        if (!committed)
        {
            if (src is not null)
            {
                src.PacketReady -= OnPacket;
                src.Faulted -= OnFaulted;
                try { src.Stop(); } catch { /* already gone */ }
                try { src.Dispose(); } catch { /* already gone */ }
                // A reason already set wins. After that, a close during opening reports
                // "cancelled" before the start result is used.
                if (reason.Length == 0)
                    reason = _closeRequestedWhileOpening
                        ? "cancelled"
                        : result switch
                        {
                            MicStartResult.PermissionDenied => "denied",
                            MicStartResult.NoDevice => "no-device",
                            _ => "failed",
                        };
            }

            if (reason.Length == 0) reason = "failed";
            return false;
        }

        // Sinks are switched on and OpenChanged is raised after the lock is released. A peer that
        // throws does not stop the others.
        foreach (var t in eligible) { try { t.SetHostMicSink(true); } catch { /* peer gone */ } }
        OpenChanged?.Invoke(true, "");
        return true;
    }

    public void Close(string reason = "manual") => CloseCore(null, reason);

    public int Generation { get { lock (_lock) return _gen; } }

    public void CloseIfGeneration(int generation, string reason) => CloseCore(generation, reason);

    /// <summary>
    /// A null onlyIfGen closes unconditionally. Otherwise only the matching generation is closed.
    /// </summary>
    void CloseCore(int? onlyIfGen, string reason)
    {
        IMicrophoneSource? src;
        IHostMicTarget[] toClear;
        lock (_lock)
        {
            if (onlyIfGen is { } g && g != _gen) return;
            // Makes an in-flight open discard its source instead of committing.
            if (_opening) _closeRequestedWhileOpening = true;
            src = _source;
            _source = null;
            if (src is null) { _open = false; return; }
            _open = false;
            _recipients.Clear();
            toClear = _targets.ToArray();
            // Unhooked under the lock so no further packets or faults are handled for this source.
            src.PacketReady -= OnPacket;
            src.Faulted -= OnFaulted;
        }

        try { src.Stop(); } catch { /* already gone */ }
        try { src.Dispose(); } catch { /* already gone */ }
        // Every target gets its sink switched off, not only the recorded recipients.
        foreach (var t in toClear) { try { t.SetHostMicSink(false); } catch { /* peer gone */ } }
        OpenChanged?.Invoke(false, reason);
    }

    public void SetRemoteMuted(bool muted)
    {
        IHostMicTarget[] copy;
        lock (_lock) { _muted = muted; copy = _targets.ToArray(); }
        foreach (var t in copy) t.SetRemoteMicMuted(muted);
    }

    void OnFaulted() => Close("lost");

    /// <summary>
    /// Eligibility is re-evaluated for each packet. Targets that became eligible get their sink on
    /// and raise RecipientJoined once. Targets that lost eligibility get their sink off and are
    /// dropped from recipients.
    /// </summary>
    void OnPacket(byte[] opus)
    {
        if (!_open) return;
        IHostMicTarget[] copy;
        int gen;
        lock (_lock) { copy = _targets.ToArray(); gen = _gen; }

        var eligibleCount = 0;
        List<IHostMicTarget>? newlyEligible = null;

        foreach (var t in copy)
        {
            if (t.CanReceiveHostMic)
            {
                eligibleCount++;
                if (!t.IsHostMicSinkOn) t.SetHostMicSink(true);

                bool isNew;
                // _open is rechecked so a close racing this packet cannot re-add recipients after
                // they were cleared, nor leave this sink on after it switched every sink off.
                lock (_lock) isNew = _open && _recipients.Add(t);
                if (!_open) { t.SetHostMicSink(false); return; }

                if (isNew) (newlyEligible ??= new()).Add(t);
                t.SendHostMicPacket(opus);
            }
            else
            {
                if (t.IsHostMicSinkOn) t.SetHostMicSink(false);
                lock (_lock) _recipients.Remove(t);
            }
        }

        if (newlyEligible is not null)
            foreach (var t in newlyEligible) RecipientJoined?.Invoke(t);

        if (eligibleCount == 0)
        {
            // Closed on the thread pool, so the source is not stopped from inside its own packet
            // callback. The captured generation keeps a newer session from being closed.
            ThreadPool.QueueUserWorkItem(_ => CloseCore(gen, "no-eligible"));
        }
    }

    void OnTargetRemoteMic(IHostMicTarget source, bool on)
    {
        RecomputeRemoteMic();
        if (on) RemoteMicStarted?.Invoke(source);
    }

    /// <summary>
    /// Each target suppresses its speaker while any other target's remote mic is active.
    /// RemoteMicActiveChanged fires only when the overall flag flips.
    /// </summary>
    void RecomputeRemoteMic()
    {
        IHostMicTarget[] copy;
        bool any;
        lock (_lock)
        {
            copy = _targets.ToArray();
            any = copy.Any(t => t.IsRemoteMicActive);
        }

        foreach (var t in copy)
            t.SetSpeakerSuppressedByVoice(copy.Any(o => !ReferenceEquals(o, t) && o.IsRemoteMicActive));

        bool changed;
        lock (_lock)
        {
            changed = any != _anyRemoteActive;
            _anyRemoteActive = any;
        }

        if (changed) RemoteMicActiveChanged?.Invoke(any);
    }

    public void Dispose() => Close("dispose");
}

public sealed class HostSessionMicTarget : IHostMicTarget
{
    readonly RemoteDesktop.Core.Session.HostSession _host;

    public HostSessionMicTarget(RemoteDesktop.Core.Session.HostSession host)
    {
        _host = host;
        _host.RemoteMicChanged += on => RemoteMicChanged?.Invoke(on);
    }

    public bool CanReceiveHostMic => _host.CanReceiveHostMic;
    /// <summary>
    /// A Persistent credential is what makes a target count as unattended for the "unattended"
    /// reason.
    /// </summary>
    public bool IsPersistent => _host.AcceptedCredential == RemoteDesktop.Core.Auth.AuthCredential.Persistent;
    public bool IsHostMicSinkOn => _host.IsHostMicSinkOn;
    public bool IsRemoteMicActive => _host.IsRemoteMicActive;
    public string? PeerId => _host.PeerDeviceId;

    public void SetHostMicSink(bool on) => _host.SetHostMicSink(on);
    public void SendHostMicPacket(byte[] opus) => _host.SendHostMicPacket(opus);
    public void SetSpeakerSuppressedByVoice(bool suppressed) => _host.SetSpeakerSuppressedByVoice(suppressed);
    public void SetRemoteMicMuted(bool muted) => _host.SetRemoteMicMuted(muted);

    public event Action<bool>? RemoteMicChanged;
}
