namespace RemoteDesktop.Windows.Power;

/// <summary>Decides whether this process is a test instance that must stay out of the Windows restart
/// path.</summary>
public static class RestartGuard
{
    /// <summary>The environment variable that blocks the restart when it is set to <c>1</c>.</summary>
    public const string EnvVar = "RALLAZO_YENIDEN_BASLATMA_YOK";

    /// <summary>True only for the value <c>1</c>, ignoring surrounding whitespace. A blank value or
    /// <c>0</c> counts as absent.</summary>
    public static bool IsBlockedByEnvironment(string? value)
        => string.Equals(value?.Trim(), "1", StringComparison.Ordinal);

    /// <summary>True when an assembly whose name starts with "xunit" is loaded into this process.</summary>
    public static bool IsRunningUnderTestHost(IEnumerable<string> loadedAssemblyNames)
        => loadedAssemblyNames.Any(static n =>
            n is not null && n.StartsWith("xunit", StringComparison.OrdinalIgnoreCase));
}
