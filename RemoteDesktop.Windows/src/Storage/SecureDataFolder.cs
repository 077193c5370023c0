/*
 * Prepares a data folder whose owner must be trusted (Administrators or LocalSystem by default)
 * and whose access rules must exactly equal the protected set built by CreateFolderSecurity. When
 * something already exists at the path and fails that check, it is renamed aside under a random
 * suffix. A new folder is then created with those rules and checked again, and the known files in
 * the renamed folder are deleted. Outcomes, including cleanup failures, are returned as
 * SecureDataFolderResult values instead of being thrown. CreateSecretFileSecurity separately
 * supplies a narrower rule set for single files.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace RemoteDesktop.Windows.Storage;

/// <summary>
/// Korunan veri klasörü. Klasör varsa ve hakları beklenen hâlde değilse kenara taşınır,
/// yerine doğru haklarla yenisi açılır; eski klasördeki bilinen dosyalar silinmeye çalışılır.
/// </summary>
public static class SecureDataFolder
{
    private const FileSystemRights UsersRights = FileSystemRights.ReadAndExecute;
    private const InheritanceFlags Inherit = InheritanceFlags.ContainerInherit
                                           | InheritanceFlags.ObjectInherit;

    /// <param name="owner">Sahip SID'i — varsayılan BUILTIN\Administrators.</param>
    /// <param name="isTrustedOwner">Mevcut sahibin güvenilir sayılıp sayılmayacağı —
    /// varsayılan Administrators ya da LocalSystem.</param>
    public static SecureDataFolderResult Prepare(string path,
        SecurityIdentifier? owner = null,
        Func<SecurityIdentifier, bool>? isTrustedOwner = null)
    {
        owner ??= Well(WellKnownSidType.BuiltinAdministratorsSid);
        isTrustedOwner ??= IsAdminOrSystem;
        try
        {
            string? movedTo = null;
            // Exists reads attributes, so a file or a link at the path counts as well as a
            // directory. Any of these that fails IsSecure is moved aside.
            if (Exists(path))
            {
                if (IsSecure(path, isTrustedOwner))
                {
                    return new SecureDataFolderResult(true, null, false, null, null, null);
                }
                // Trailing separators are cut so that the parent and the name refer to the folder
                // itself. For example, C:\Data\ moves to C:\Data.eski- followed by 12 hex digits
                // from 6 random bytes, in the same parent.
                var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                movedTo = Path.Combine(
                    Path.GetDirectoryName(trimmed)!,
                    Path.GetFileName(trimmed) + ".eski-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)));
                Directory.Move(path, movedTo);
            }
            // The rules are applied as the directory is created, not afterwards.
            CreateFolderSecurity(owner).CreateDirectory(path);
            // The folder is checked again because one already standing at the path, such as one
            // made by another account after the move, may not carry these rules or this owner.
            if (!IsSecure(path, isTrustedOwner))
            {
                return new SecureDataFolderResult(false,
                    path + " oluşturulurken başka bir hesap klasörü önceden açmış ya da güvenli olmayan bir klasör çıktı; " +
                    "kurulum reddedildi. Klasörü yönetici olarak inceleyip silin ve yeniden kurun.",
                    false, movedTo, null, null);
            }
            string? oldCredentialsWarning = null;
            string? cleanupError = null;
            // Cleanup runs only after a rename. Its failures still leave the result successful and
            // are passed back as warning texts.
            if (movedTo is not null)
            {
                var remove = RemoveOldFolder(movedTo);
                if (remove.SecretRemains)
                    oldCredentialsWarning = $"Eski makine deposu silinemedi, elle silin: " +
                        $"{Path.Combine(movedTo, "machine-credentials.bin")}. " +
                        $"Kullanıcılar bu dosyayı okuyabilirdi.";
                if (remove.FolderRemains)
                {
                    cleanupError = $"eski klasör tamamen silinemedi: {movedTo}";
                }
            }
            return new SecureDataFolderResult(true, null, true, movedTo,
                oldCredentialsWarning, cleanupError);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or ArgumentException or NotSupportedException
                                      or InvalidOperationException)
        {
            // Only the listed exception types become a failed result with the message. Any other
            // exception propagates to the caller.
            return new SecureDataFolderResult(false,
                $"{path} korumalı hâle getirilemedi: {ex.GetType().Name}: {ex.Message}", false, null, null, null);
        }
    }

    /// <summary>Korumalı (miras almayan) DACL; verilen sahip, LocalSystem ve Administrators tam
    /// yetki, Users yalnız okuma ve çalıştırma; hepsi alt klasör ve dosyalara miras kalır.</summary>
    internal static DirectorySecurity CreateFolderSecurity(SecurityIdentifier owner)
    {
        var security = new DirectorySecurity();
        security.SetOwner(owner);
        // Protection drops inherited entries, so only the three rules below apply. No rule is
        // added for the owner itself.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(Well(WellKnownSidType.LocalSystemSid), FileSystemRights.FullControl,
            Inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(Well(WellKnownSidType.BuiltinAdministratorsSid),
            FileSystemRights.FullControl, Inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(Well(WellKnownSidType.BuiltinUsersSid), UsersRights,
            Inherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    /// <summary>Gizli dosyalar için: yalnız LocalSystem ve Administrators tam yetki.</summary>
    public static FileSecurity CreateSecretFileSecurity()
    {
        var security = new FileSecurity();
        // Unlike the folder rules, Users get no entry here, and no owner is set.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(Well(WellKnownSidType.LocalSystemSid), FileSystemRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(Well(WellKnownSidType.BuiltinAdministratorsSid),
            FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }

    public static bool IsSecure(string path)
        => IsSecure(path, IsAdminOrSystem);

    /// <summary>Klasör var, bağlantı noktası değil, sahibi güvenilir, kuralları korumalı ve
    /// <see cref="CreateFolderSecurity"/> ile birebir aynıysa true.</summary>
    internal static bool IsSecure(string path, Func<SecurityIdentifier, bool> isTrustedOwner)
    {
        try
        {
            var info = new DirectoryInfo(path);
            // A reparse point is refused, so a junction or symbolic link cannot stand in for the
            // folder.
            if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return false;
            }
            var security = info.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
            // An owner that cannot be mapped to a SID, or that is not trusted, fails the check.
            if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner ||
                !isTrustedOwner(owner)) return false;
            if (!security.AreAccessRulesProtected)
            {
                return false;
            }
            // Rules are compared as sets of text keys. Any extra, missing or changed rule fails
            // the check, while duplicate entries collapse. The expected set does not depend on the
            // owner passed in, because no owner rule is built.
            return RuleKeys(security).SetEquals(RuleKeys(CreateFolderSecurity(owner)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// IsInherited is part of each key. All the expected rules are explicit, so any inherited rule
    /// makes the sets differ.
    /// </summary>
    private static HashSet<string> RuleKeys(DirectorySecurity security) =>
        security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Select(r => $"{r.IdentityReference.Value}|{(int)r.FileSystemRights}|{(int)r.InheritanceFlags}" +
                         $"|{(int)r.PropagationFlags}|{r.AccessControlType}|{r.IsInherited}")
            .ToHashSet(StringComparer.Ordinal);

    private static bool Exists(string path)
    {
        try
        {
            File.GetAttributes(path);
            return true;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>Taşınan eski klasörü temizler; gizli dosyanın ve klasörün kalıp kalmadığını döner.
    /// Bağlantı noktasıysa yalnız bağlantının kendisi silinir.</summary>
    private static (bool SecretRemains, bool FolderRemains) RemoveOldFolder(string movedTo)
    {
        try
        {
            // For a link, Directory.Delete removes only the link entry and leaves its target
            // untouched. A path that is already gone counts as fully removed, and one that cannot
            // be read counts as both remaining.
            if ((File.GetAttributes(movedTo) & FileAttributes.ReparsePoint) != 0)
            {
                Directory.Delete(movedTo);
                return (false, false);
            }
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return (false, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (true, true);
        }
        // Each known name is deleted on its own and is skipped if it is itself a reparse point.
        // Failures are swallowed because the outcome is measured afterwards through Remains.
        foreach (var name in KnownOldFiles)
        {
            var path = Path.Combine(movedTo, name);
            try
            {
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        try
        {
            // The delete is not recursive, so it fails silently if any file not on the list is
            // still inside.
            Directory.Delete(movedTo);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // machine-credentials.bin is the only file whose survival is reported as SecretRemains.
        return (Remains(Path.Combine(movedTo, "machine-credentials.bin")), Remains(movedTo));
    }

    /// <summary>
    /// If existence cannot be checked because of an access error, the path is assumed to remain.
    /// </summary>
    private static bool Remains(string path)
    {
        try
        {
            return Exists(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// This is the default trust rule for Prepare and for the one-argument IsSecure.
    /// </summary>
    private static bool IsAdminOrSystem(SecurityIdentifier sid) =>
        sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
        sid.IsWellKnown(WellKnownSidType.LocalSystemSid);

    private static SecurityIdentifier Well(WellKnownSidType type) =>
        new(type, null);

    /// <summary>
    /// These names are deleted from a folder that was moved aside. Any other file left there keeps
    /// the folder from being deleted.
    /// </summary>
    private static readonly string[] KnownOldFiles =
    [
        "machine-credentials.bin",
        "machine-credentials.bin.tmp",
        "machine-credentials.fingerprint.json",
        "agent.log",
        "service.log",
        "install.log",
        "decode-trace.log",
        "encode-phases.log",
    ];
}
