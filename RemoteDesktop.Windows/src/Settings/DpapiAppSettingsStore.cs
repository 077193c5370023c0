using System.Security.Cryptography;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Settings;
using RemoteDesktop.Core.Update;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.Windows.Settings;

/// <summary>
/// Yapılandırma deposu — settings.bin, DPAPI (CurrentUser) ile şifrelenir.
/// </summary>
public sealed class DpapiAppSettingsStore : IAppSettingsStore
{
    private readonly string _path;

    public DpapiAppSettingsStore(string? path = null)
    {
        _path = path ?? DefaultPath();
    }

    public static string DefaultPath() => AppDataFolder.File("settings.bin");

    public AppSettings LoadOrCreate()
    {
        var stored = DpapiFile.Read<AppSettings>(_path, DataProtectionScope.CurrentUser);
        // A null read or an empty salt is treated as no settings, and a fresh set overwrites the
        // file.
        // A record without a salt is replaced with defaults, dropping whatever else it held.
        if (stored is not null && stored.AuthSalt is { Length: > 0 })
        {
            return stored;
        }

        // İlk kurulumda ya da kayıt okunamazsa yeni ayarlar oluşturulur.
        // The new defaults include a fresh salt. They are saved at once so later loads reuse the
        // same salt.
        var created = new AppSettings(
            AuthSalt: PasswordVerifier.CreateSalt(),
            PersistentPasswordKey: null,
            IdleTimeoutMinutes: 8,
            FailureLimit: 5,
            false,
            false,
            1,
            0,
            0,
            false,
            false,
            default(UpdateChannel),
            default(UpdateApplyMode),
            null,
            null,
            null,
            false);
        Save(created);
        return created;
    }

    public void Save(AppSettings settings)
    {
        // With CurrentUser scope, only the same Windows account can decrypt the file.
        DpapiFile.Write(_path, settings, DataProtectionScope.CurrentUser);
    }

    public bool ClearPersistentPassword()
    {
        var stored = DpapiFile.Read<AppSettings>(_path, DataProtectionScope.CurrentUser);
        // Returns false without writing when nothing is stored or no persistent password is set.
        if (stored is null || !stored.HasPersistentPassword)
        {
            return false;
        }
        // The `with` copy clears only the key and keeps every other setting.
        Save(stored with { PersistentPasswordKey = null });
        return true;
    }
}
