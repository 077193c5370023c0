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
        get
        {
            // Sürüm ile derleme kimliği '+' ile ayrılır; kimlik noktalardan bölünüp budanır.
            var parts = Current.Split('+');
            // Strips build metadata to its first two dot-separated parts, e.g. "1.2.3+abc.def.ghi"
            // gives "1.2.3+abc.def". Without '+' the version is returned whole.
            if (parts.Length < 2) return parts[0];
            var metadata = parts[1].Split('.');
            return metadata.Length < 2
                ? $"{parts[0]}+{parts[1]}"
                : $"{parts[0]}+{metadata[0]}.{metadata[1]}";
        }
    }

    /// <summary>Arayüzde gösterilen sürüm satırı.</summary>
    public static string Display => "sürüm " + Short;

    private static string Read()
    {
        // Önce bilgilendirici sürüm özniteliği, yoksa derleme sürümü kullanılır.
        var assembly = typeof(AppVersion).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Whitespace-only informational versions are skipped, falling back to the assembly version
        // and then to a fixed text.
        if (!string.IsNullOrWhiteSpace(informational)) return informational;
        return assembly.GetName().Version?.ToString() ?? "bilinmiyor";
    }
}
