using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Identity;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.Windows.Agent;

/// <summary>
/// How the machine copy of the credentials differs from this user's; <see cref="Valid"/> when it
/// matches. Several changes can show at once.
/// </summary>
[Flags]
public enum MachineCredentialStatus
{
    Valid = 0,
    /// <summary>No (readable) fingerprint: nothing to compare with.</summary>
    Missing = 1,
    IdentityChanged = 2,
    PasswordChanged = 4,
    HostKeyChanged = 8,
    ProxyChanged = 16,
    RemoteRestartChanged = 32,
    /// <summary>The Ctrl+Alt+Del policy does not let services raise it.</summary>
    SecureAttentionOff = 64,
}

/// <summary>
/// A readable summary of the admin-only <c>machine-credentials.bin</c>, written beside it: hashes of
/// the identity and the persistent password key, the host key's <see cref="HostKey.Fingerprint"/>
/// (hex), the proxy stamp and the remote-restart permission. The main window checks staleness with
/// it without decrypting the store.
/// </summary>
public sealed record MachineCredentialFingerprint(
    string IdentityHash,
    string PasswordHash,
    string? HostKeyHash,
    string? ProxyStamp,
    bool AllowRemoteRestart)
{
    public static MachineCredentialFingerprint From(MachineCredentials credentials) => new(
        HashIdentity(credentials.Identity),
        HashPassword(credentials.AuthSalt, credentials.PersistentPasswordKey),
        credentials.HostSigningKey is { } key ? Convert.ToHexString(HostKey.Fingerprint(MachineHostKey.PublicKeyOf(key))) : null,
        credentials.Proxy?.Stamp,
        credentials.AllowRemoteRestart);

    /// <summary>Written through a temporary file in the same folder, so readers never see half of it.</summary>
    public void Write(string path)
    {
        var temp = path + "." + Path.GetRandomFileName() + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(this));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// The fingerprint (null when missing or unreadable) and whether the credential store itself
    /// exists, i.e. whether a persistent password opens the lock screen.
    /// </summary>
    public static (MachineCredentialFingerprint? Fingerprint, bool MachineValid) ReadForCheck(
        string fingerprintPath, string credentialStorePath)
    {
        MachineCredentialFingerprint? fingerprint = null;
        try
        {
            if (File.Exists(fingerprintPath))
                fingerprint = JsonSerializer.Deserialize<MachineCredentialFingerprint>(File.ReadAllBytes(fingerprintPath));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return (fingerprint, File.Exists(credentialStorePath));
    }

    /// <summary>A missing stamp and an empty one are the same choice (the system proxy).</summary>
    public static bool StampEquals(string? a, string? b) => (a ?? "") == (b ?? "");

    internal static string HashIdentity(DeviceIdentity identity) =>
        Hash(Encoding.UTF8.GetBytes(identity.Id + "\n" + identity.Secret));

    internal static string HashPassword(byte[] salt, byte[]? persistentKey) =>
        Hash([.. salt, .. persistentKey ?? []]);

    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
}
