using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Settings;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.Windows.Settings;

public sealed class DpapiAppSettingsStore : IAppSettingsStore
{
    private readonly string _path;

    public DpapiAppSettingsStore(string? path = null)
    {
        _path = path ?? DefaultPath();
    }

    public static string DefaultPath()
        => AppDataFolder.File("settings.bin");

    public AppSettings LoadOrCreate()
    {
        var stored = DpapiFile.Read<AppSettings>(_path);
        // A record without a salt is replaced with defaults, dropping whatever else it held.
        if (stored is not null && stored.AuthSalt is { Length: > 0 })
        {
            return stored;
        }

        // İlk kurulumda ya da kayıt okunamazsa yeni ayarlar oluşturulur.
        var settings = new AppSettings(
            AuthSalt: PasswordVerifier.CreateSalt(),
            PersistentPasswordKey: null,
            IdleTimeoutMinutes: 8,
            FailureLimit: 5);

        // Saved at once so the same salt is used on the next start.
        Save(settings);
        return settings;
    }

    public void Save(AppSettings settings)
        => DpapiFile.Write(_path, settings);
}
