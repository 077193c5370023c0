using System.Security.Cryptography;

namespace RemoteDesktop.Core.Auth;

/// <summary>
/// The session password shown in the main window: 6 to 10 lower-case letters and digits, leaving
/// out look-alikes (0/o, 1/l/i).
/// </summary>
public static class SessionPassword
{
    public const int MinLength = 6;
    public const int MaxLength = 10;
    public const string Alphabet = "abcdefghjkmnpqrstuvwxyz23456789";

    /// <summary>A fresh password; a length outside 6–10 is brought into that range.</summary>
    public static string Generate(int length) =>
        RandomNumberGenerator.GetString(Alphabet, Math.Clamp(length, MinLength, MaxLength));

    /// <summary>Whether <paramref name="password"/> looks like one <see cref="Generate"/> makes.</summary>
    public static bool IsWellFormed(string? password) =>
        password is { Length: >= MinLength and <= MaxLength } && password.All(Alphabet.Contains);
}
