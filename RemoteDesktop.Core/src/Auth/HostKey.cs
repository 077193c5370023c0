using System.Security.Cryptography;

namespace RemoteDesktop.Core.Auth;

/// <summary>
/// The security code of a host key, as people read and type it: the first 80 bits of the key's
/// SHA-256 in 16 base-32 characters, grouped "XXXX-XXXX-XXXX-XXXX" (no I, L, O, U).
/// </summary>
public static class HostKey
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int CodeLength = 16;

    public static byte[] Fingerprint(byte[] publicKey) => SHA256.HashData(publicKey);

    public static string ShortCode(byte[] publicKey)
    {
        var hash = Fingerprint(publicKey);
        var chars = new char[CodeLength];
        for (int i = 0; i < CodeLength; i++)
        {
            // Five bits at a time, most significant first.
            int bit = i * 5;
            int word = (hash[bit / 8] << 8) | hash[bit / 8 + 1];
            chars[i] = Alphabet[(word >> (11 - bit % 8)) & 31];
        }
        return Group(new string(chars));
    }

    /// <summary>
    /// The typed text as a grouped code (spaces and dashes ignored, any case, O read as 0 and I/L as
    /// 1), or null while it is not a complete code.
    /// </summary>
    public static string? NormalizeCode(string? typed)
    {
        if (typed is null) return null;
        var code = new string(typed.ToUpperInvariant().Where(c => c is not (' ' or '-'))
            .Select(c => c switch { 'O' => '0', 'I' or 'L' => '1', _ => c }).ToArray());
        return code.Length == CodeLength && code.All(Alphabet.Contains) ? Group(code) : null;
    }

    public static bool CodesMatch(string? typed, string expected) =>
        NormalizeCode(typed) is { } code && code == NormalizeCode(expected);

    private static string Group(string code) => string.Join('-', code.Chunk(4).Select(c => new string(c)));
}
