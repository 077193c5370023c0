using System.Diagnostics;

namespace RemoteDesktop.Core.Update;

/// <summary>
/// The handshake between the old and the new build after a swap. The old build moves itself to
/// "{exe}.old", starts the new exe with <c>--update-finish {token}</c> and waits for the new build
/// to create "{exe}.{token}.started"; without it in time, the old build is put back.
/// </summary>
public static class UpdateHandshake
{
    public const string FinishArg = "--update-finish";
    internal const string MarkerSuffix = ".started";
    internal const string OldSuffix = ".old";

    /// <summary>A fresh token: 32 hex digits.</summary>
    public static string NewToken() => Guid.NewGuid().ToString("N");

    /// <summary>The arguments the new build is started with.</summary>
    public static string FinishArguments(string token) => $"{FinishArg} {token}";

    public static string MarkerPath(string directory, string exeFileName, string token)
        => Path.Combine(directory, $"{exeFileName}.{token}{MarkerSuffix}");

    /// <summary>Where the previous build waits until the new one has proved itself.</summary>
    public static string OldPath(string directory, string exeFileName)
        => Path.Combine(directory, exeFileName + OldSuffix);

    /// <summary>The finish request in <paramref name="args"/>, or null when there is none or its token is not 32 hex digits.</summary>
    public static FinishRequest? ParseFinish(string[] args, string directory, string exeFileName)
    {
        int at = Array.FindIndex(args, a => string.Equals(a, FinishArg, StringComparison.OrdinalIgnoreCase));
        if (at < 0 || at + 1 >= args.Length) return null;
        var token = args[at + 1];
        // Only a token of the form NewToken makes can name a marker file, so no path can be smuggled in.
        return token.Length == 32 && token.All(Uri.IsHexDigit)
            ? new FinishRequest(directory, exeFileName, token.ToLowerInvariant())
            : null;
    }
}

/// <summary>The new build's side of the handshake, parsed by <see cref="UpdateHandshake.ParseFinish"/>.</summary>
public sealed class FinishRequest
{
    private readonly string _directory;
    private readonly string _exeFileName;

    internal FinishRequest(string directory, string exeFileName, string token)
    {
        _directory = directory;
        _exeFileName = exeFileName;
        Token = token;
    }

    public string Token { get; }

    /// <summary>Tells the waiting old build that this one has started. A failed write is let go:
    /// the old build then times out and puts itself back.</summary>
    public void Signal()
    {
        try { File.WriteAllText(UpdateHandshake.MarkerPath(_directory, _exeFileName, Token), Environment.ProcessId.ToString()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Removes the marker and, with <paramref name="deleteOld"/>, the previous build, retrying for up
    /// to <paramref name="timeoutMs"/> while the old process still holds its exe.
    /// </summary>
    public void Cleanup(int timeoutMs, bool deleteOld)
    {
        var old = UpdateHandshake.OldPath(_directory, _exeFileName);
        var clock = Stopwatch.StartNew();
        while (deleteOld && !UpdateLeftovers.TryDelete(old) && clock.ElapsedMilliseconds < timeoutMs)
            Thread.Sleep(500);
        // The marker goes last: the old build polls for it until it exits and frees its exe.
        UpdateLeftovers.TryDelete(UpdateHandshake.MarkerPath(_directory, _exeFileName, Token));
    }
}
