using System.Security.Cryptography;

namespace RemoteDesktop.Core.Auth;

/// <summary>Outcome of an authentication, on either side.</summary>
public enum AuthResult
{
    Ok, BadPassword, Rejected, LockedOut, VersionTooOld, HostProofFailed,
    HostKeyChanged, HostKeyMissing, IdentityStoreUnavailable,
    /// <summary>The host is this same machine (told by the viewer's side of the peer link).</summary>
    SameMachine,
}

/// <summary>Which key a viewer's proof matched.</summary>
public enum AuthCredential { None, SessionPassword, Persistent }

/// <summary>
/// The host's check of a viewer's proof against the session key and, when set, the persistent key
/// (both from <see cref="PasswordVerifier.DeriveKey"/> with <see cref="Salt"/>). After
/// <see cref="FailureLimit"/> failures in a row every attempt is refused for <see cref="LockoutTime"/>.
/// </summary>
public sealed class AuthGate(byte[] sessionKey, byte[] salt)
{
    public const int FailureLimit = 5;
    public static readonly TimeSpan LockoutTime = TimeSpan.FromMinutes(5);

    private readonly object _lock = new();
    private int _failures;
    private DateTime _lockedUntilUtc;

    /// <summary>Sent to the viewer with the challenge, so it derives the same key.</summary>
    public byte[] Salt => salt;
    /// <summary>The persistent (unattended) password's key; null = none set.</summary>
    public byte[]? PersistentKey { get; set; }
    /// <summary>Receives one line per attempt (the host writes it to auth.log).</summary>
    public Action<string>? SecurityLog { get; set; }

    public static byte[] CreateChallenge() => RandomNumberGenerator.GetBytes(32);

    /// <summary>Checks <paramref name="proof"/> = <see cref="PasswordVerifier.Proof"/>(key, challenge).</summary>
    public (AuthResult Result, AuthCredential Credential) Verify(byte[] challenge, byte[] proof, string? peer = null)
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            if (now < _lockedUntilUtc)
            {
                SecurityLog?.Invoke($"auth locked-out peer={peer}");
                return (AuthResult.LockedOut, AuthCredential.None);
            }
            // Both keys are always checked, so the time taken does not tell which one matched.
            bool session = Matches(sessionKey, challenge, proof);
            bool persistent = PersistentKey is { Length: > 0 } pk && Matches(pk, challenge, proof);
            if (session || persistent)
            {
                _failures = 0;
                var credential = session ? AuthCredential.SessionPassword : AuthCredential.Persistent;
                SecurityLog?.Invoke($"auth ok peer={peer} credential={credential}");
                return (AuthResult.Ok, credential);
            }
            if (++_failures >= FailureLimit)
            {
                _failures = 0;
                _lockedUntilUtc = now + LockoutTime;
                SecurityLog?.Invoke($"auth failed peer={peer}; locked for {LockoutTime.TotalMinutes} min");
            }
            else SecurityLog?.Invoke($"auth failed peer={peer} ({_failures}/{FailureLimit})");
            return (AuthResult.BadPassword, AuthCredential.None);
        }
    }

    /// <summary>The host's proof over the viewer's challenge, with the key the viewer's proof matched.</summary>
    public byte[] HostProof(AuthCredential credential, byte[] challenge) => credential switch
    {
        AuthCredential.SessionPassword => PasswordVerifier.Proof(sessionKey, challenge, fromHost: true),
        AuthCredential.Persistent when PersistentKey is { } pk => PasswordVerifier.Proof(pk, challenge, fromHost: true),
        _ => throw new InvalidOperationException("No accepted credential to prove with."),
    };

    private static bool Matches(byte[] key, byte[] challenge, byte[] proof) =>
        CryptographicOperations.FixedTimeEquals(PasswordVerifier.Proof(key, challenge), proof);
}
