namespace RemoteDesktop.Core.Auth;

/// <summary>A pinned host key: the key a device presented when it was first (or last) trusted.</summary>
public sealed record KnownHost(string DeviceId, byte[] PublicKey, DateTime PinnedAtUtc);

/// <summary>Where the pins live (DPAPI file on Windows). Errors propagate; the session then reports the store unavailable.</summary>
public interface IKnownHostPersistence
{
    IReadOnlyList<KnownHost> Load();
    void Save(IReadOnlyList<KnownHost> hosts);
}

/// <summary>Result of <see cref="KnownHostStore.Check"/>.</summary>
public enum PinCheck
{
    Ok,
    /// <summary>The host presented another key than the pinned one.</summary>
    HostKeyMismatch,
    /// <summary>A key is pinned but the host presented none.</summary>
    HostKeyMissing,
}

/// <summary>What the viewer is shown when a host's key does not match its pin.</summary>
public sealed record HostKeyMismatch(string TargetDeviceId, PinCheck Kind, byte[]? PinnedKey, byte[]? PresentedKey);

/// <summary>
/// Trust on first use: the first key a device presents is pinned; later a different or absent key
/// is reported until the user re-pins with <see cref="Trust"/>.
/// </summary>
public sealed class KnownHostStore(IKnownHostPersistence persistence)
{
    private readonly object _lock = new();

    /// <summary>Compares the presented key with the pin; pins it when the device has none yet.</summary>
    public PinCheck Check(string deviceId, byte[]? presentedKey, DateTime nowUtc)
    {
        lock (_lock)
        {
            var pinned = PinnedKey(deviceId);
            if (pinned is null)
            {
                // A host that presents no key leaves nothing to pin.
                if (presentedKey is { Length: > 0 }) Trust(deviceId, presentedKey, nowUtc);
                return PinCheck.Ok;
            }
            return presentedKey is not { Length: > 0 } ? PinCheck.HostKeyMissing
                : pinned.AsSpan().SequenceEqual(presentedKey) ? PinCheck.Ok
                : PinCheck.HostKeyMismatch;
        }
    }

    public byte[]? PinnedKey(string deviceId)
    {
        lock (_lock) return persistence.Load().FirstOrDefault(h => h.DeviceId == deviceId)?.PublicKey;
    }

    /// <summary>Pins <paramref name="presentedKey"/> for the device, replacing any earlier pin.</summary>
    public void Trust(string deviceId, byte[] presentedKey, DateTime nowUtc)
    {
        lock (_lock)
        {
            var hosts = persistence.Load().Where(h => h.DeviceId != deviceId).ToList();
            hosts.Add(new KnownHost(deviceId, presentedKey, nowUtc));
            persistence.Save(hosts);
        }
    }
}
