using RemoteDesktop.Core.Identity;
using System.Security.Cryptography;

namespace RemoteDesktop.Windows.Storage;

/// <summary>
/// Servisin makine kimliğini ProgramData altında, makine kapsamlı DPAPI ile şifreli tutar.
/// </summary>
public sealed class MachineCredentialStore
{
    private readonly string _path;

    public MachineCredentialStore(string? path = null)
    {
        _path = path ?? DefaultPath();
    }

    /// <summary>
    /// Kept under ProgramData, so the file sits outside any one user's profile.
    /// </summary>
    public static string DefaultPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Uzaera", "machine-credentials.bin");

    /// <summary>
    /// LocalMachine scope lets any account on this machine decrypt it. A file copied from another
    /// machine reads as null.
    /// </summary>
    public MachineCredentials? Load()
        => DpapiFile.Read<MachineCredentials>(_path, DataProtectionScope.LocalMachine);

    public void Save(MachineCredentials credentials)
        => DpapiFile.Write(_path, credentials, DataProtectionScope.LocalMachine);

    /// <summary>
    /// A missing file is a no-op.
    /// </summary>
    public void Clear()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}

/// <summary>Servisin kimliğini ve anahtarlarını süreç yeniden başlatmaları arasında korur.</summary>
public sealed record MachineCredentials(
    DeviceIdentity Identity,
    byte[] AuthSalt,
    byte[] PersistentPasswordKey);
