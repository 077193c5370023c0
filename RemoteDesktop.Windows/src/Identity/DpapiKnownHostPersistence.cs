using System.Security.Cryptography;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.Windows.Identity;

/// <summary>
/// Bu bilgisayardan bağlanılan bilgisayarların sabitlenmiş güvenlik anahtarları — known-hosts.bin,
/// DPAPI (CurrentUser). Okunamayan dosya kenara alınır; sabitler ilk bağlantıda yeniden kaydedilir.
/// </summary>
public sealed class DpapiKnownHostPersistence(string? path = null) : IKnownHostPersistence
{
    private readonly string _path = path ?? AppDataFolder.File("known-hosts.bin");
    private readonly object _lock = new();

    /// <summary>Where the unreadable file was moved; null while nothing was quarantined.</summary>
    public string? QuarantinedPath { get; private set; }

    public IReadOnlyList<KnownHost> Load()
    {
        lock (_lock)
        {
            if (!File.Exists(_path)) return [];
            if (DpapiFile.Read<List<KnownHost>>(_path, DataProtectionScope.CurrentUser) is { } hosts) return hosts;
            // A failed move throws, so an unreadable file is never overwritten by the next Save.
            var aside = $"{_path}.unreadable-{DateTime.UtcNow:yyyyMMddHHmmss}";
            File.Move(_path, aside);
            QuarantinedPath = aside;
            return [];
        }
    }

    public void Save(IReadOnlyList<KnownHost> hosts)
    {
        lock (_lock) DpapiFile.Write(_path, hosts.ToList(), DataProtectionScope.CurrentUser);
    }
}
