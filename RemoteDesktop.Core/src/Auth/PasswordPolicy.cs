using System.Security.Cryptography;

namespace RemoteDesktop.Core.Auth;

/// <summary>Result of <see cref="PasswordPolicy.Check"/>.</summary>
public enum PasswordCheck { Ok, TooShort, Common }

/// <summary>Rules for the persistent (unattended) password: at least 12 characters and not a common password.</summary>
public static class PasswordPolicy
{
    public const int MinLength = 12;

    /// <summary>Well-known passwords long enough to pass the length rule; compared ignoring case.</summary>
    private static readonly HashSet<string> CommonPasswords = new(StringComparer.OrdinalIgnoreCase)
    {
        "123456789012", "1234567890123", "12345678901234", "123456123456", "111111111111",
        "000000000000", "123123123123", "qwertyuiop12", "qwertyuiopas", "1q2w3e4r5t6y",
        "password1234", "password123!", "passwordpassword", "iloveyou1234", "abcdefghijkl",
        "abc123abc123", "qwerty123456", "sifre1234567", "parola123456", "administrator",
    };

    public static PasswordCheck Check(string password) =>
        password.Length < MinLength ? PasswordCheck.TooShort
        : CommonPasswords.Contains(password) ? PasswordCheck.Common
        : PasswordCheck.Ok;

    /// <summary>The error to show, or null when the password is acceptable.</summary>
    public static string? Describe(PasswordCheck result) => result switch
    {
        PasswordCheck.TooShort => $"Kalıcı şifre en az {MinLength} karakter olmalı.",
        PasswordCheck.Common => "Bu şifre çok yaygın; tahmin edilmesi kolay. Başka bir şifre seçin.",
        _ => null,
    };

    /// <summary>A strong random password of 20 letters and digits.</summary>
    public static string Generate() =>
        RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", 20);
}
