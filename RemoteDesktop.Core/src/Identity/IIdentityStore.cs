namespace RemoteDesktop.Core.Identity;

/// <summary>Keeps this device's identity between runs; <see cref="Load"/> gives null when none is stored.</summary>
public interface IIdentityStore
{
    DeviceIdentity? Load();
    void Save(DeviceIdentity identity);
}
