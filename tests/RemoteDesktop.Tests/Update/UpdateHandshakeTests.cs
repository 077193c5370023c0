/*
 * Exercises the update handshake, leftover cleanup and staged-file creation inside a temporary
 * directory that belongs to one test instance. Each test creates files with chosen ages through
 * Touch, calls the Core.Update API and then checks which files still exist. The handshake test
 * runs ParseFinish, Signal and Cleanup in that order, because Cleanup is expected to remove the
 * marker file that Signal created.
 */
using RemoteDesktop.Core.Update;

namespace RemoteDesktop.Tests.Update;

public sealed class UpdateHandshakeTests : IDisposable
{
    private const string Exe = "Rallazo.exe";
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own directory, and Dispose
    /// deletes that directory recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("rd-update-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes a one-character file and sets its last-write time back by age, so TimeSpan.Zero means
    /// just written and FromDays(9) means nine days old; the leftover test tells stale files from
    /// recent ones by these times.
    /// </summary>
    private string Touch(string name, TimeSpan age)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, "x");
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
        return path;
    }

    [Fact]
    public void New_build_signals_the_waiting_one_and_then_removes_the_old_build()
    {
        var token = UpdateHandshake.NewToken();
        var old = Touch(Exe + ".old", TimeSpan.Zero);
        // The token is upper-cased and placed after an unrelated argument, so ParseFinish has to
        // find the finish argument anywhere in args and accept the token in either case; the
        // marker is still looked up with the token exactly as NewToken returned it.
        var args = ("--x " + UpdateHandshake.FinishArguments(token.ToUpperInvariant())).Split(' ');

        var request = UpdateHandshake.ParseFinish(args, _dir, Exe);
        Assert.NotNull(request);
        request.Signal();
        Assert.True(File.Exists(UpdateHandshake.MarkerPath(_dir, Exe, token)));   // what UpdateSwap waits for

        // With deleteOld set, Cleanup removes both the marker and the .old copy of the exe.
        request.Cleanup(1_000, deleteOld: true);
        Assert.False(File.Exists(UpdateHandshake.MarkerPath(_dir, Exe, token)));
        Assert.False(File.Exists(old));

        // No request, or a token that could name another file, is no handshake.
        Assert.Null(UpdateHandshake.ParseFinish(["--x"], _dir, Exe));
        // A finish argument with no token after it is refused.
        Assert.Null(UpdateHandshake.ParseFinish([UpdateHandshake.FinishArg], _dir, Exe));
        // A token holding path separators is refused, so it can never point the marker outside the
        // directory.
        Assert.Null(UpdateHandshake.ParseFinish([UpdateHandshake.FinishArg, "../../evil"], _dir, Exe));
        // Thirty-two 'g' characters are refused as well, so the check looks at which characters
        // the token uses, not only at its length or at separators.
        Assert.Null(UpdateHandshake.ParseFinish([UpdateHandshake.FinishArg, new string('g', 32)], _dir, Exe));
    }

    [Fact]
    public void Leftovers_go_but_recent_update_files_stay_unless_asked_and_other_files_are_untouched()
    {
        // The exe and its .config are old but are not update files, and Other.exe.old belongs to a
        // different exe, so none of these may go; the .old, .update and .started files are the
        // candidates, aged one hour or one minute.
        var exe = Touch(Exe, TimeSpan.FromDays(9));
        var other = Touch(Exe + ".config", TimeSpan.FromDays(9));
        var stranger = Touch("Other.exe.old", TimeSpan.FromDays(9));
        var old = Touch(Exe + ".old", TimeSpan.Zero);
        var staleStaged = Touch(Exe + ".ab12cd34.update", TimeSpan.FromHours(1));
        var staleMarker = Touch(Exe + ".0123.started", TimeSpan.FromHours(1));
        var recentStaged = Touch(Exe + ".ef56gh78.update", TimeSpan.FromMinutes(1));
        var recentMarker = Touch(Exe + ".4567.started", TimeSpan.FromMinutes(1));

        // The .old file goes even though it was just written, while staged and marker files go
        // only when stale.
        UpdateLeftovers.Delete(_dir, Exe);
        Assert.All([old, staleStaged, staleMarker], p => Assert.False(File.Exists(p)));
        Assert.All([exe, other, stranger, recentStaged, recentMarker], p => Assert.True(File.Exists(p)));

        // includeRecent also removes the one-minute-old staged and marker files, but still leaves
        // the non-update files alone.
        UpdateLeftovers.Delete(_dir, Exe, includeRecent: true);
        Assert.All([recentStaged, recentMarker], p => Assert.False(File.Exists(p)));
        Assert.All([exe, other, stranger], p => Assert.True(File.Exists(p)));
    }

    [Fact]
    public void A_staged_file_is_new_beside_the_exe_and_kept_or_deleted_on_request()
    {
        // The explicit Dispose closes the stream so the byte can be read back, and the using
        // statement disposes again at the end of scope, so a second Dispose has to be harmless.
        using var kept = StagedFile.CreateNew(_dir, Exe);
        kept.Stream.WriteByte(7);
        kept.Dispose();
        Assert.Equal([7], File.ReadAllBytes(kept.Path));
        Assert.StartsWith(Path.Combine(_dir, Exe + "."), kept.Path);

        var dropped = StagedFile.CreateNew(_dir, Exe);
        // Two CreateNew calls in the same directory must get distinct paths.
        Assert.NotEqual(kept.Path, dropped.Path);
        dropped.DisposeAndDelete();
        Assert.False(File.Exists(dropped.Path));
    }
}
