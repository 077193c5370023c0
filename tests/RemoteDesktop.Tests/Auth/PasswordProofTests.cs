/*
 * Exercises AuthGate's challenge and response sign-in. The viewer derives a key from the password
 * and the gate's salt, proves it against a fresh challenge, and the gate answers with the result
 * and the stored credential that matched. Session and persistent keys sit side by side, failures
 * count toward a lockout, and the host can prove itself back with the key that matched. Each
 * outcome goes to the SecurityLog callback, which these tests collect as strings.
 */
using RemoteDesktop.Core.Auth;

namespace RemoteDesktop.Tests.Auth;

public sealed class PasswordProofTests
{
    /// <summary>
    /// One salt serves every gate in this class; the viewer side reads it back through gate.Salt.
    /// </summary>
    private static readonly byte[] Salt = PasswordVerifier.CreateSalt();

    /// <summary>
    /// Builds what a viewer sends: the challenge proven with a key derived from the password and
    /// the gate's own salt.
    /// </summary>
    private static byte[] ViewerProof(string password, AuthGate gate, byte[] challenge) =>
        PasswordVerifier.Proof(PasswordVerifier.DeriveKey(password, gate.Salt), challenge);

    /// <summary>
    /// The persistent key is derived with a third argument of 100000 and the session key without
    /// one. Each test builds its own gate, so failure counts never carry over from one test to
    /// another.
    /// </summary>
    private static AuthGate NewGate(List<string> log) =>
        new(PasswordVerifier.DeriveKey("abc234", Salt), Salt)
        {
            PersistentKey = PasswordVerifier.DeriveKey("Uzun-kalici-sifre-42", Salt, 100000),
            SecurityLog = log.Add,
        };

    [Fact]
    public void Right_password_passes_and_names_its_credential_and_the_host_proves_back()
    {
        var log = new List<string>();
        var gate = NewGate(log);
        var challenge = AuthGate.CreateChallenge();

        // The optional third argument is an id that is logged, and the log line must carry both
        // the outcome and that id.
        Assert.Equal((AuthResult.Ok, AuthCredential.SessionPassword), gate.Verify(challenge, ViewerProof("abc234", gate, challenge), "111222333"));
        Assert.Equal((AuthResult.Ok, AuthCredential.Persistent), gate.Verify(challenge, ViewerProof("Uzun-kalici-sifre-42", gate, challenge)));
        Assert.Contains(log, l => l.Contains("ok") && l.Contains("111222333"));

        // The host proves with the key that matched; a viewer proof is not a host proof.
        var viewerKey = PasswordVerifier.DeriveKey("abc234", gate.Salt);
        var viewerChallenge = AuthGate.CreateChallenge();
        var hostProof = gate.HostProof(AuthCredential.SessionPassword, viewerChallenge);
        // The host proof is made over the viewer's challenge with fromHost: true, so it differs
        // from a viewer proof of the same key and challenge.
        Assert.Equal(PasswordVerifier.Proof(viewerKey, viewerChallenge, fromHost: true), hostProof);
        Assert.NotEqual(PasswordVerifier.Proof(viewerKey, viewerChallenge), hostProof);
    }

    [Fact]
    public void Wrong_password_or_stale_challenge_fails()
    {
        var gate = NewGate([]);
        var challenge = AuthGate.CreateChallenge();
        Assert.Equal((AuthResult.BadPassword, AuthCredential.None), gate.Verify(challenge, ViewerProof("abc235", gate, challenge)));
        // A proof made over a different challenge does not verify against this one and counts as a
        // bad password.
        Assert.Equal(AuthResult.BadPassword, gate.Verify(challenge, ViewerProof("abc234", gate, AuthGate.CreateChallenge())).Result);
        // Once the persistent key is cleared, the persistent password matches nothing.
        gate.PersistentKey = null;
        Assert.Equal(AuthResult.BadPassword, gate.Verify(challenge, ViewerProof("Uzun-kalici-sifre-42", gate, challenge)).Result);
    }

    [Fact]
    public void Repeated_failures_lock_out_even_the_right_password()
    {
        var log = new List<string>();
        var gate = NewGate(log);
        var challenge = AuthGate.CreateChallenge();
        // Exactly FailureLimit wrong proofs are still answered BadPassword; the lockout starts
        // with the next attempt.
        for (int i = 0; i < AuthGate.FailureLimit; i++)
            Assert.Equal(AuthResult.BadPassword, gate.Verify(challenge, ViewerProof("yanlis" + i, gate, challenge)).Result);

        // While locked, even the right proof is refused and no credential is named.
        Assert.Equal((AuthResult.LockedOut, AuthCredential.None), gate.Verify(challenge, ViewerProof("abc234", gate, challenge)));
        Assert.Contains(log, l => l.Contains("locked"));
    }
}
