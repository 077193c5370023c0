namespace RemoteDesktop.Core.Session;

/// <summary>How the host met a reconnect attempt.</summary>
public enum HostReply
{
    /// <summary>It answered (sent its challenge): the new session replaces the lost one.</summary>
    Replaced,
    /// <summary>It said busy: the screen is locked and the lock-screen service is to answer.</summary>
    Busy,
    /// <summary>It did not answer in time, or the attempt stopped.</summary>
    NoAnswer,
}

public enum ReconnectStep { Proceed, GiveUp }

/// <summary>
/// One run of automatic reconnect turns to a device. Turns per device are capped in a time window
/// (the count lives with the caller, across runs); a run gives up after several turns in a row the
/// host did not take, pausing a little longer after each.
/// </summary>
public sealed class ReconnectCall
{
    private static readonly TimeSpan AttemptWindow = TimeSpan.FromMinutes(2);
    private const int MaxAttempts = 10;
    private const int MaxMisses = 5;
    private static readonly TimeSpan FirstWait = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LongestWait = TimeSpan.FromSeconds(20);
    private int _misses;

    /// <summary>How long a turn waits for the host's challenge; longer after each turn it stayed silent.</summary>
    public TimeSpan WaitLimit { get; private set; } = FirstWait;

    /// <summary>Counts a turn in <paramref name="turn"/> (restarting the window when it has passed);
    /// GiveUp when the device had its turns in this window.</summary>
    public ReconnectStep BeginTurn(ref (int Attempts, DateTime WindowStartUtc) turn, DateTime nowUtc)
    {
        if (nowUtc - turn.WindowStartUtc >= AttemptWindow) turn = (0, nowUtc);
        if (turn.Attempts >= MaxAttempts) return ReconnectStep.GiveUp;
        turn.Attempts++;
        return ReconnectStep.Proceed;
    }

    /// <summary>The step and pause after the host's reply to a turn.</summary>
    public (ReconnectStep Step, TimeSpan Delay) EndTurn(HostReply reply)
    {
        if (reply == HostReply.Replaced)
        {
            _misses = 0;
            WaitLimit = FirstWait;
            return (ReconnectStep.Proceed, TimeSpan.Zero);
        }
        // A silent host (e.g. the lock-screen service still starting) gets longer next time.
        if (reply == HostReply.NoAnswer)
            WaitLimit = WaitLimit + FirstWait < LongestWait ? WaitLimit + FirstWait : LongestWait;
        return Miss();
    }

    /// <summary>The step and pause after a turn that failed to connect at all.</summary>
    public (ReconnectStep Step, TimeSpan Delay) FailTurn() => Miss();

    private (ReconnectStep, TimeSpan) Miss()
    {
        _misses++;
        return (_misses >= MaxMisses ? ReconnectStep.GiveUp : ReconnectStep.Proceed,
            TimeSpan.FromSeconds(Math.Min(2 * _misses, 10)));
    }
}
