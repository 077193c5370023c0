using System.Security.Cryptography;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Windows.Agent;

/// <summary>
/// The user's host key as copied into the machine credentials (PKCS#8), so the lock-screen agent
/// proves the same key the viewer has pinned for this device.
/// </summary>
public sealed class MachineHostKey(byte[]? pkcs8) : IHostKeyStore
{
    private readonly ECDsa? _key = Import(pkcs8);

    public byte[]? PublicKey() => _key?.ExportSubjectPublicKeyInfo();

    public byte[]? Sign(byte[] data) => _key?.SignData(data, HashAlgorithmName.SHA256);

    /// <summary>SubjectPublicKeyInfo of a PKCS#8 private key.</summary>
    public static byte[] PublicKeyOf(byte[] pkcs8)
    {
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(pkcs8, out _);
        return key.ExportSubjectPublicKeyInfo();
    }

    private static ECDsa? Import(byte[]? pkcs8)
    {
        if (pkcs8 is not { Length: > 0 }) return null;
        try
        {
            var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(pkcs8, out _);
            return key;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
