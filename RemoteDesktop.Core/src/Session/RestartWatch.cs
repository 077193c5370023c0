namespace RemoteDesktop.Core.Session;

/// <summary>What the viewer's restart wait does next.</summary>
public enum RestartWaitStep
{
    /// <summary>The device is not back yet: poll again.</summary>
    Wait,
    /// <summary>It did not come back within five minutes.</summary>
    TimedOut,
    /// <summary>It is online: reconnect now.</summary>
    Reconnect,
}

/// <summary>
/// The viewer's watch over a device that announced a restart: armed for five minutes from the
/// announcement or the last renewal (the lock-screen side arming, secure attention arriving).
/// </summary>
public sealed class RestartWatch
{
    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(5);
    private DateTime _deadline;
    private bool _disarmed;

    public RestartWatch(DateTime startedUtc) => _deadline = startedUtc + Limit;

    public bool IsArmed(DateTime nowUtc) => !_disarmed && nowUtc < _deadline;

    /// <summary>Gives the device another five minutes from <paramref name="nowUtc"/>.</summary>
    public void Renew(DateTime nowUtc) => _deadline = nowUtc + Limit;

    public void Disarm() => _disarmed = true;

    public RestartWaitStep Next(bool deviceOnline, DateTime nowUtc)
        => !IsArmed(nowUtc) ? RestartWaitStep.TimedOut
            : deviceOnline ? RestartWaitStep.Reconnect : RestartWaitStep.Wait;
}
