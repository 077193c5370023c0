using System.Security.Cryptography;
using RemoteDesktop.Core.Identity;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.Windows.Identity;

/// <summary>Cihaz kimliği (9 haneli kimlik ve sunucu sırrı) — identity.bin, DPAPI (CurrentUser).</summary>
public sealed class DpapiIdentityStore(string? path = null) : IIdentityStore
{
    private readonly string _path = path ?? AppDataFolder.File("identity.bin");

    /// <summary>Dosya yoksa ya da çözülemiyorsa null; cihaz o zaman yeniden kaydolur.</summary>
    public DeviceIdentity? Load() => DpapiFile.Read<DeviceIdentity>(_path, DataProtectionScope.CurrentUser);

    public void Save(DeviceIdentity identity) => DpapiFile.Write(_path, identity, DataProtectionScope.CurrentUser);
}
