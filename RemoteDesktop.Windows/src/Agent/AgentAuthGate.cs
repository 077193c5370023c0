using System.Security.Cryptography;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Identity;
using RemoteDesktop.Core.Settings;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.Windows.Agent;

/// <summary>
/// A fresh random 32-byte session key is made for every gate; only salt and persistent key come
/// from the stored credentials.
/// </summary>
public static class AgentAuthGate
{
    private const int SessionKeySize = 32;

    public static AuthGate Create(MachineCredentials credentials) =>
        new(RandomNumberGenerator.GetBytes(SessionKeySize), credentials.AuthSalt)
        {
            PersistentKey = credentials.PersistentPasswordKey,
        };
}

public static class MachineCredentialSeed
{
    /// <summary>
    /// Throws unless a persistent password is set, since unattended access while locked has nothing
    /// to check against. The proxy and the remote-restart permission travel with the credentials;
    /// <paramref name="hostSigningKey"/> is this user's host key (PKCS#8), so the lock screen proves
    /// the same key.
    /// </summary>
    public static MachineCredentials Build(DeviceIdentity identity, AppSettings settings, byte[]? hostSigningKey = null)
    {
        ArgumentNullException.ThrowIfNull(identity);

        if (!settings.HasPersistentPassword)
        {
            throw new InvalidOperationException(
                "Kalıcı (unattended) şifre belirlenmemiş. Kilitliyken erişim için önce ayarlardan kalıcı şifre koy.");
        }

        return new MachineCredentials(identity, settings.AuthSalt, settings.PersistentPasswordKey!,
            hostSigningKey, settings.Proxy, settings.AllowRemoteRestart);
    }

    /// <summary>Without the Ctrl+Alt+Del policy; a null host key is not compared.</summary>
    public static MachineCredentialStatus CheckFingerprint(MachineCredentialFingerprint? stored,
        DeviceIdentity identity, AppSettings settings, byte[]? hostKeyFingerprint)
        => CheckFingerprint(stored, identity, settings, null, hostKeyFingerprint);

    /// <summary>
    /// Compares the machine copy's fingerprint with this user's identity and settings.
    /// <paramref name="hostKeyFingerprint"/> is <see cref="HostKey.Fingerprint"/> of this user's
    /// host key; null (or a null <paramref name="sas"/>) leaves that part unchecked.
    /// </summary>
    public static MachineCredentialStatus CheckFingerprint(MachineCredentialFingerprint? stored,
        DeviceIdentity identity, AppSettings settings, SecureAttentionSetting? sas, byte[]? hostKeyFingerprint = null)
    {
        var status = stored is null ? MachineCredentialStatus.Missing : MachineCredentialStatus.Valid;
        if (stored is not null)
        {
            if (stored.IdentityHash != MachineCredentialFingerprint.HashIdentity(identity))
                status |= MachineCredentialStatus.IdentityChanged;
            if (stored.PasswordHash != MachineCredentialFingerprint.HashPassword(settings.AuthSalt, settings.PersistentPasswordKey))
                status |= MachineCredentialStatus.PasswordChanged;
            if (hostKeyFingerprint is not null && stored.HostKeyHash != Convert.ToHexString(hostKeyFingerprint))
                status |= MachineCredentialStatus.HostKeyChanged;
            if (!MachineCredentialFingerprint.StampEquals(stored.ProxyStamp, settings.Proxy?.Stamp))
                status |= MachineCredentialStatus.ProxyChanged;
            if (stored.AllowRemoteRestart != settings.AllowRemoteRestart)
                status |= MachineCredentialStatus.RemoteRestartChanged;
        }
        if (sas is { } policy && !SecureAttentionPolicy.AllowsServices(policy))
            status |= MachineCredentialStatus.SecureAttentionOff;
        return status;
    }
}
