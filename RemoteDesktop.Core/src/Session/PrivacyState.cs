namespace RemoteDesktop.Core.Session;

/// <summary>Privacy mode as the viewer sees it: on, or off and why.</summary>
public sealed record PrivacyState(bool On, PrivacyReason Reason);

/// <summary>Why privacy mode is in its state. The viewer's texts (PrivacyUi.Describe) follow these.</summary>
public enum PrivacyReason
{
    None,
    /// <summary>Asked for; the host's user has not answered yet.</summary>
    RequestedByYou,
    /// <summary>The viewer turned it off.</summary>
    EndedByYou,
    /// <summary>The viewer ended it with a hotkey.</summary>
    PeerEndedByHotkey,
    /// <summary>The host's user pressed Ctrl+Alt+Del.</summary>
    Cancelled,
    /// <summary>The host's user refused; this session may not ask again.</summary>
    Rejected,
    /// <summary>The host's screen was locked.</summary>
    Locked,
    /// <summary>The blackout or the connection behind it died.</summary>
    OperationDied,
    /// <summary>The blackout could not be shown safely.</summary>
    CurtainOpenFailed,
    /// <summary>The host does not allow it, or this session was refused before.</summary>
    RefusedByPolicy,
    Unsupported,
    /// <summary>Another session turned privacy mode on.</summary>
    Displaced,
}

/// <summary>Who holds privacy mode now: <see cref="Owner"/> is the session that turned it on, null when off.</summary>
public sealed record PrivacyOwnership(object? Owner)
{
    public static PrivacyOwnership None { get; } = new((object?)null);
}
