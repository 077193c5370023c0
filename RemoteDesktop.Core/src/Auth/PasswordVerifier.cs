using System.Security.Cryptography;
using System.Text;

namespace RemoteDesktop.Core.Auth;

/// <summary>
/// Password keys and proofs. A key is PBKDF2-SHA256 of the password with the host's salt; a proof is
/// an HMAC-SHA256 of a challenge under that key, labelled by who proves, so a proof can't be replayed
/// the other way.
/// </summary>
public static class PasswordVerifier
{
    public const int KeySize = 32;

    public static byte[] CreateSalt() => RandomNumberGenerator.GetBytes(16);

    public static byte[] DeriveKey(string password, byte[] salt, int iterations = 100000) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, KeySize);

    /// <summary>The viewer's proof (or, with <paramref name="fromHost"/>, the host's) over a challenge.</summary>
    public static byte[] Proof(byte[] key, byte[] challenge, bool fromHost = false)
    {
        byte[] message = [.. Encoding.ASCII.GetBytes(fromHost ? "host:" : "viewer:"), .. challenge];
        return HMACSHA256.HashData(key, message);
    }
}
