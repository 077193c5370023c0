using RemoteDesktop.Core.Auth;

namespace RemoteDesktop.Core.Session;

/// <summary>What <see cref="RestartPolicy"/> weighs for one host session (built by the host's owner).</summary>
/// <param name="IsOwnLocalConnection">The session is hosted by the desktop program itself (not the lock-screen agent).</param>
/// <param name="ElevationRunning">The lock-screen service runs, so the machine is reachable after the restart.</param>
/// <param name="MachinePrimed">The service's machine credentials are valid and allow remote restart.</param>
/// <param name="ServiceUpToDate">The installed service is this program's version.</param>
/// <param name="LockScreenCredentialPresent">The lock-screen agent holds the machine credentials.</param>
public readonly record struct RestartGateInput(
    bool V2, bool Authenticated, bool Stopping, AuthCredential Credential,
    bool IsOwnLocalConnection, bool RemoteRestartEnabled, bool ElevationRunning,
    bool MachinePrimed, bool ServiceUpToDate, bool HasShutdownPrivilege,
    bool PackagedApp, bool LockScreenCredentialPresent);
