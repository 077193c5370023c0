/*
 * Reads the unpackaged command line for a legacy host id given after the flag, and compares later
 * connection targets against it. Parse has three outcomes: no id, a valid nine-digit id, or
 * Malformed when the flag is present but its value is bad.
 */
using System;
using System.Linq;

namespace RemoteDesktop.App.Services;

public static class LegacyHostArgs
{
    public const string Flag = "--eski-host";

    static readonly string[] NonNormalModes = { "--agent", "--service", "--install-lockscreen", "--uninstall-lockscreen", "--kur", "--kaldir" };

    public readonly record struct Result(string? Id, bool Malformed);

    public static Result Parse(string[] args, bool isPackaged = false)
    {
        // Packaged builds, and runs that include any of the listed mode switches, ignore the flag
        // entirely rather than reporting it as malformed.
        if (isPackaged) return new Result(null, false);
        if (args.Any(a => NonNormalModes.Contains(a, StringComparer.OrdinalIgnoreCase))) return new Result(null, false);
        var i = Array.FindIndex(args, a => string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return new Result(null, false);

        var next = i + 1 < args.Length ? args[i + 1] : null;
        // A missing value, or one with characters other than digits, spaces and hyphens, is
        // malformed; an empty string passes this check and then fails the length test.
        if (next is null || next.Any(c => !char.IsAsciiDigit(c) && c != ' ' && c != '-'))
            return new Result(null, true);

        var digits = new string(next.Where(char.IsAsciiDigit).ToArray());
        // Separators are dropped before counting, so "123 456-789" gives "123456789", while
        // "12-34" leaves four digits and is malformed.
        return digits.Length == 9 ? new Result(digits, false) : new Result(null, true);
    }

    /// <summary>
    /// The target is reduced to its digits the same way, so a formatted target still matches; a
    /// null configured id never matches.
    /// </summary>
    public static bool Matches(string? configuredId, string targetId)
        => configuredId is not null && configuredId == new string(targetId.Where(char.IsAsciiDigit).ToArray());

    public static string WarningText(string displayId)
        => "GÜVENSİZ: " + displayId + " kimliği doğrulanmıyor. Bağlantıya biri araya girebilir. Yalnız güncelleme için kullanın.";
}
