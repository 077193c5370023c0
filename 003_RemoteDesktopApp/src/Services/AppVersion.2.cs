using System.Reflection;

namespace RemoteDesktop.App.Services;

/// <summary>
/// Derlemeye gömülü sürüm bilgisi.
/// </summary>
public static class AppVersion
{
    /// <summary>Derlemenin tam sürüm kimliği; süreçte değişmez.</summary>
    public static string Current { get; } = Read();

    /// <summary>
    /// Kısaltılmış sürüm — '+' sonrasındaki kimliğin yalnızca ilk iki bölümü tutulur.
    /// </summary>
    public static string Short
    {
        // Example: "1.4.2+abc123.20.7" becomes "1.4.2+abc123.20"; with no '+', only the part
        // before it is returned.
        get
        {
            // Sürüm ile derleme kimliği '+' ile ayrılır; kimlik noktalardan bölünüp budanır.
            var parts = Current.Split('+');
            if (parts.Length < 2) return parts[0];

            var numbers = parts[1].Split('.');
            return numbers.Length < 2 ? $"{parts[0]}+{parts[1]}" : $"{parts[0]}+{numbers[0]}.{numbers[1]}";
        }
    }

    /// <summary>Arayüzde gösterilen sürüm satırı.</summary>
    public static string Display => "sürüm " + Short;

    private static string Read()
    {
        // Önce bilgilendirici sürüm özniteliği, yoksa derleme sürümü kullanılır.
        var assembly = typeof(AppVersion).Assembly;
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        // Whitespace-only informational versions are skipped, falling back to the assembly version
        // and then to a fixed text.
        if (!string.IsNullOrWhiteSpace(informational)) return informational;
        return assembly.GetName().Version?.ToString() ?? "bilinmiyor";
    }
}
