using System.Reflection;

namespace RemoteDesktop.App.Services;

public static class AppVersion
{
    public static string Current { get; } = Read();

    public static string Short
    {
        get
        {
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

    public static string Display => "sürüm " + Short;

    private static string Read()
    {
        var assembly = typeof(AppVersion).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Prefers the informational version, then the assembly version, then a fixed text.
        if (!string.IsNullOrWhiteSpace(informational)) return informational;
        return assembly.GetName().Version?.ToString() ?? "bilinmiyor";
    }
}
