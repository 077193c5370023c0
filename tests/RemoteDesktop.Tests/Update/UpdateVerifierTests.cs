/*
 * Checks UpdateVerifier.Verify against a fresh P-256 key that the tests register as trusted key id
 * 3. Manifest builds the JSON bytes, and the Verify helpers sign those bytes with that key unless
 * a signature is passed in. The helpers also supply channel "stable", current version
 * 1.4.0+sha.abc.def, the set of already-known revoked ids and the trust map. The tests follow the
 * outcome code, the parsed manifest and the newly seen revoked ids that the call reports.
 */
using System.Security.Cryptography;
using System.Text;
using RemoteDesktop.Core.Update;

namespace RemoteDesktop.Tests.Update;

public sealed class UpdateVerifierTests : IDisposable
{
    private const string Current = "1.4.0+sha.abc.def";
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly Dictionary<int, byte[]> _trusted;

    /// <summary>
    /// Trusted id 3 maps to the key's SubjectPublicKeyInfo bytes, and this is the id that revoked:
    /// [3] later hits.
    /// </summary>
    public UpdateVerifierTests() => _trusted = new() { [3] = _key.ExportSubjectPublicKeyInfo() };

    public void Dispose() => _key.Dispose();

    /// <summary>
    /// The $$ raw string makes single braces literal JSON and {{...}} the holes; revoked is
    /// inserted as a raw JSON array, for example "[1, 2]".
    /// </summary>
    private static byte[] Manifest(string version = "1.5.0", string channel = "stable", string revoked = "[]")
        => Encoding.UTF8.GetBytes($$"""
            {"version":"{{version}}","channel":"{{channel}}","url":"files/Rallazo.exe",
             "sha256":"00ff","size":1234,"revokedKeys":{{revoked}}}
            """);

    private ManifestCheck Verify(byte[] manifest, byte[]? signature = null, IReadOnlyDictionary<int, byte[]>? trusted = null,
        int[]? revoked = null) => Verify(manifest, signature, trusted, revoked, out _, out _);

    private ManifestCheck Verify(byte[] manifest, byte[]? signature, IReadOnlyDictionary<int, byte[]>? trusted,
        int[]? revoked, out WindowsUpdateManifest? m, out int[] observed)
        => UpdateVerifier.Verify(manifest, signature ?? _key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence), "stable",
            Current, new HashSet<int>(revoked ?? []), trusted ?? _trusted, out m, out observed);

    [Fact]
    public void Good_signature_yields_the_manifest_and_new_revocations()
    {
        var manifest = Manifest(revoked: "[1, 2]");
        // The manifest lists 1 and 2 and id 1 is already known, so only 2 comes back as observed.
        Assert.Equal(ManifestCheck.Ok, Verify(manifest, null, null, [1], out var m, out var observed));
        Assert.Equal("1.5.0", m!.Version);
        Assert.Equal(1234, m.Size);
        Assert.Equal([2], observed);
    }

    [Fact]
    public void Tampered_manifest_or_unknown_key_is_refused()
    {
        var manifest = Manifest();
        var signature = _key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        var tampered = Manifest(version: "9.9.9");
        // The signature covers the original bytes, so the changed version fails; a key that is not
        // in the trust map also gives BadSignature rather than a code of its own.
        Assert.Equal(ManifestCheck.BadSignature, Verify(tampered, signature));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal(ManifestCheck.BadSignature, Verify(manifest, other.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
    }

    [Fact]
    public void Revoked_key_older_version_and_other_channel_are_refused()
    {
        // Even a valid signature is refused once its key id 3 is in the known revoked set.
        Assert.Equal(ManifestCheck.RevokedKey, Verify(Manifest(), revoked: [3]));
        Assert.Equal(ManifestCheck.NotNewer, Verify(Manifest(version: "1.3.9")));
        // An equal version counts as not newer.
        Assert.Equal(ManifestCheck.NotNewer, Verify(Manifest(version: "1.4.0")));
        Assert.Equal(ManifestCheck.WrongChannel, Verify(Manifest(channel: "beta")));
    }

    [Fact]
    public void Revocations_are_reported_even_when_the_manifest_is_refused()
    {
        // Version 1.0.0 is refused and m stays null, yet id 5 from the manifest is still reported.
        Assert.Equal(ManifestCheck.NotNewer, Verify(Manifest(version: "1.0.0", revoked: "[5]"), null, null, null, out var m, out var observed));
        Assert.Null(m);
        Assert.Equal([5], observed);
    }

    [Fact]
    public void Built_in_trust_holds_no_key_so_nothing_verifies()
    {
        // The built-in trust map is empty, so even a correct signature checks as BadSignature.
        Assert.Empty(UpdateTrust.Keys);
        Assert.Equal(ManifestCheck.BadSignature, Verify(Manifest(), trusted: UpdateTrust.Keys));
    }
}
