using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteDesktop.Core.Update;

/// <summary>
/// Checks a fetched manifest: an ECDSA P-256 / SHA-256 signature over the manifest bytes as served
/// (DER, as <c>openssl dgst -sha256 -sign</c> writes it), made by one of the trusted keys, a key
/// that is not revoked, the channel asked for and a version newer than the running one.
/// </summary>
public static class UpdateVerifier
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <param name="trusted">Key id → public key (SubjectPublicKeyInfo, DER).</param>
    /// <param name="revocationObservations">Key ids the verified manifest revokes that
    /// <paramref name="revokedKeys"/> does not hold yet; set even when the verdict is not Ok.</param>
    public static ManifestCheck Verify(byte[] manifest, byte[] signature, string channelTag,
        string currentVersion, IReadOnlySet<int> revokedKeys, IReadOnlyDictionary<int, byte[]> trusted,
        out WindowsUpdateManifest? verified, out int[] revocationObservations)
    {
        verified = null;
        revocationObservations = [];
        var signer = trusted.Where(k => IsSignedBy(k.Value, manifest, signature)).Select(k => (int?)k.Key).FirstOrDefault();
        if (signer is null) return ManifestCheck.BadSignature;
        if (revokedKeys.Contains(signer.Value)) return ManifestCheck.RevokedKey;

        WindowsUpdateManifest? m;
        try { m = JsonSerializer.Deserialize<WindowsUpdateManifest>(manifest, Json); }
        catch (JsonException) { m = null; }
        if (m is null || string.IsNullOrEmpty(m.Version) || string.IsNullOrEmpty(m.Channel)
            || string.IsNullOrEmpty(m.Url) || string.IsNullOrEmpty(m.Sha256) || m.Size <= 0)
            return ManifestCheck.Malformed;

        // Revocations come only from a manifest signed by a key still trusted.
        revocationObservations = (m.RevokedKeys ?? []).Where(id => !revokedKeys.Contains(id)).Distinct().ToArray();
        if (!string.Equals(m.Channel, channelTag, StringComparison.Ordinal)) return ManifestCheck.WrongChannel;
        if (!VersionComparer.IsNewer(m.Version, currentVersion)) return ManifestCheck.NotNewer;
        verified = m;
        return ManifestCheck.Ok;
    }

    private static bool IsSignedBy(byte[] publicKey, byte[] data, byte[] signature)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException) { return false; }
    }
}
