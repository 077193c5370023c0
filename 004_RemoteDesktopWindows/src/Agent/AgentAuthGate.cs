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
    /// to check against.
    /// </summary>
    public static MachineCredentials Build(DeviceIdentity identity, AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(identity);

        if (!settings.HasPersistentPassword)
        {
            throw new InvalidOperationException(
                "Kalıcı (unattended) şifre belirlenmemiş. Kilitliyken erişim için önce ayarlardan kalıcı şifre koy.");
        }

        return new MachineCredentials(identity, settings.AuthSalt, settings.PersistentPasswordKey);
    }
}
