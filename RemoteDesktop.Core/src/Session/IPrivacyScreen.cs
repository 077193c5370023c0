namespace RemoteDesktop.Core.Session;

/// <summary>
/// The host's blackout: it asks the local user, darkens the screen for the local user only and
/// locks local input. Implemented on Windows by Win32PrivacyScreen; <see cref="PrivacyHub"/> drives it.
/// </summary>
public interface IPrivacyScreen : IDisposable
{
    /// <summary>Asks the local user for <paramref name="peerDeviceId"/>, then shows the blackout.
    /// Returns <see cref="PrivacyReason.None"/> when it is up, else why not (RefusedByPolicy, Locked,
    /// Rejected, CurtainOpenFailed, Unsupported). Called while it is up for another peer, it asks
    /// again and leaves the blackout as it was unless it returns None.</summary>
    Task<PrivacyReason> ShowAsync(string peerDeviceId, CancellationToken cancellationToken);

    /// <summary>Takes the blackout down and unlocks local input.</summary>
    void Hide();

    /// <summary>The blackout ended without <see cref="Hide"/>: Cancelled (Ctrl+Alt+Del) or OperationDied.</summary>
    event Action<PrivacyReason>? Ended;
}

/// <summary>Whether a captured frame still shows the check pattern under the blackout (PrivacySelfCheck).</summary>
public enum SelfCheckResult { Inconclusive, Open, Closed }
