/*
 * Masks device IDs for display. Only ASCII digits are kept, and anything other than exactly nine
 * digits becomes "***". For example, "123-456-789" shows as "123 *** 789".
 */
using System.Linq;

namespace RemoteDesktop.App.Services;

public static class DeviceIdMask
{
    public static string Format(string id)
    {
        string digits = new string((id ?? "").Where(char.IsAsciiDigit).ToArray());
        return digits.Length != 9 ? "***" : $"{digits[..3]} *** {digits[6..]}";
    }

    public static string RecipientSummary(IReadOnlyList<string> ids)
        => ids.Count == 0 ? "Mikrofonunuz açık"
            : $"Mikrofonunuz açık · {ids.Count} oturum ({string.Join(", ", ids.Select(Format))})";
}
