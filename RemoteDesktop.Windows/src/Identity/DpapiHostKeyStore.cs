using System.Security.Cryptography;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.Windows.Identity;

/// <summary>
/// Bu bilgisayarın imza anahtarı (ECDSA P-256) — host-key.bin, DPAPI (CurrentUser). Bağlananlara
/// aynı bilgisayara ulaştıklarını kanıtlar. Dosya yoksa yeni anahtar üretilir; okunamıyorsa dosya
/// kenara alınır, <see cref="KeyUnreadable"/> bildirilir ve yeni anahtar bir sonraki başlangıçta üretilir.
/// </summary>
public sealed class DpapiHostKeyStore(string? path = null) : IHostKeyStore
{
    private readonly string _path = path ?? AppDataFolder.File("host-key.bin");
    private readonly object _lock = new();
    private bool _loaded;
    private ECDsa? _key;
    private bool _unreadable;

    /// <summary>Raised once, when the key file turns out unreadable and is moved aside.</summary>
    public event Action? KeyUnreadable;

    /// <summary>The key file could not be read this run; no host proof is given until the next start.</summary>
    public bool Unreadable
    {
        get { EnsureLoaded(); return _unreadable; }
    }

    /// <summary>SubjectPublicKeyInfo (DER); null when the key is unreadable.</summary>
    public byte[]? PublicKey() => EnsureLoaded()?.ExportSubjectPublicKeyInfo();

    /// <summary>SHA-256 signature in IEEE P1363 form, for the host-key proof; null when the key is unreadable.</summary>
    public byte[]? Sign(byte[] data) => EnsureLoaded()?.SignData(data, HashAlgorithmName.SHA256);

    /// <summary>The security code people compare (see <see cref="HostKey.ShortCode"/>); null when the key is unreadable.</summary>
    public string? ShortCode() => PublicKey() is { } key ? HostKey.ShortCode(key) : null;

    private ECDsa? EnsureLoaded()
    {
        bool raise;
        lock (_lock)
        {
            if (_loaded) return _key;
            _loaded = true;
            raise = !TryLoad();
        }
        if (raise) KeyUnreadable?.Invoke();
        return _key;
    }

    /// <summary>False when the file exists but cannot be read; it is then moved aside.</summary>
    private bool TryLoad()
    {
        if (!File.Exists(_path))
        {
            _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Unsaved, the key still serves this run; the next start then makes another.
            try { DpapiFile.Write(_path, _key.ExportPkcs8PrivateKey(), DataProtectionScope.CurrentUser); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { }
            return true;
        }
        if (DpapiFile.Read<byte[]>(_path, DataProtectionScope.CurrentUser) is { Length: > 0 } pkcs8)
        {
            try
            {
                var key = ECDsa.Create();
                key.ImportPkcs8PrivateKey(pkcs8, out _);
                _key = key;
                return true;
            }
            catch (CryptographicException) { }
        }
        _unreadable = true;
        try { File.Move(_path, $"{_path}.unreadable-{DateTime.UtcNow:yyyyMMddHHmmss}"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return false;
    }
}
