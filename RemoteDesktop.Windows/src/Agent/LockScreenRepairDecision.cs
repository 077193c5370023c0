namespace RemoteDesktop.Windows.Agent;

/// <summary>What the main window offers after checking lock-screen access.</summary>
public enum RepairAction
{
    None,
    /// <summary>Reinstall (elevated) so the machine copy matches this user again.</summary>
    Repair,
    /// <summary>The persistent password was removed but the old one still opens the lock screen: uninstall (elevated).</summary>
    RemoveElevate,
}

/// <summary>Why a repair is offered; the main window turns each into a line of text.</summary>
public enum RepairReason { IdentityChanged, SecureAttentionDisabled, ServicePathStale, ServiceAclStale }

public sealed record RepairDecision(RepairAction Action, IReadOnlyList<RepairReason> Reasons);

/// <summary>
/// Turns the checks of <c>MainWindow.CheckLockScreenCredentials</c> into one decision. The service
/// checks (executable, ACL) only count at startup, and startup prompts once.
/// </summary>
public static class LockScreenRepairDecision
{
    private const MachineCredentialStatus CopyStale = MachineCredentialStatus.Missing
        | MachineCredentialStatus.IdentityChanged | MachineCredentialStatus.PasswordChanged
        | MachineCredentialStatus.HostKeyChanged;

    private static readonly RepairDecision Nothing = new(RepairAction.None, []);

    /// <param name="machineValid">The machine credential file exists, i.e. a persistent password opens the lock screen.</param>
    /// <param name="customSidStanding">The service ACL still grants interactive users more than the default.</param>
    public static RepairDecision Decide(MachineCredentialStatus machineStatus, bool machineValid, bool hasPersistentPassword,
        ServiceExeStatus exeStatus, bool customSidStanding, bool startup, bool startupRepairPrompted)
    {
        if (startup && startupRepairPrompted) return Nothing;
        if (!hasPersistentPassword)
            return machineValid ? new RepairDecision(RepairAction.RemoveElevate, []) : Nothing;

        var reasons = new List<RepairReason>();
        if (!machineValid || (machineStatus & CopyStale) != 0) reasons.Add(RepairReason.IdentityChanged);
        if (machineStatus.HasFlag(MachineCredentialStatus.SecureAttentionOff)) reasons.Add(RepairReason.SecureAttentionDisabled);
        if (exeStatus != ServiceExeStatus.Ok) reasons.Add(RepairReason.ServicePathStale);
        if (customSidStanding) reasons.Add(RepairReason.ServiceAclStale);
        // A changed proxy or restart permission gives no reason of its own: the main window adds
        // those lines itself (ExtraRepairLines).
        return reasons.Count > 0 || machineStatus != MachineCredentialStatus.Valid
            ? new RepairDecision(RepairAction.Repair, reasons)
            : Nothing;
    }
}
