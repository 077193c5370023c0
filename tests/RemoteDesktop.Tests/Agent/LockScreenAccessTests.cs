/*
 * Exercises the decision helpers behind lock-screen access with fixed inputs: command-line parsing
 * and SID checks, service image paths, the installed executable and its SDDL, the repair choice,
 * the machine-credential fingerprint and an interval gate. The helpers take plain values, so each
 * case feeds them directly. Only the fingerprint test touches disk, in a temporary directory
 * deleted in finally. The gate test moves time by hand through a TimeProvider.
 */
using System.Security.Cryptography;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Identity;
using RemoteDesktop.Core.Net;
using RemoteDesktop.Core.Settings;
using RemoteDesktop.Windows.Agent;
using RemoteDesktop.Windows.Storage;
using Status = RemoteDesktop.Windows.Agent.MachineCredentialStatus;

namespace RemoteDesktop.Tests.Agent;

public class LockScreenAccessTests
{
    private const string Sid = "S-1-5-21-1004336348-1177238915-682003330-1001";
    private const string Expected = @"C:\Program Files\Rallazo\Rallazo.exe";

    [Fact]
    public void Command_line_gives_install_with_its_sid_or_uninstall_and_only_well_formed_sids_pass()
    {
        Assert.Equal(new CliInstallMode(CliInstallAction.Install, Sid),
            CliInstallArgs.Parse(["--install-lockscreen", "--sid", Sid]));
        Assert.Equal(new CliInstallMode(CliInstallAction.Install), CliInstallArgs.Parse(["--KUR"]));
        // A trailing --sid with no value still gives Install, only without a SID.
        Assert.Equal(new CliInstallMode(CliInstallAction.Install), CliInstallArgs.Parse(["--install-lockscreen", "--sid"]));
        Assert.Equal(CliInstallAction.Uninstall, CliInstallArgs.Parse(["--uninstall-lockscreen"]).Action);
        // With an uninstall flag ahead of an install flag, Uninstall is the result.
        Assert.Equal(CliInstallAction.Uninstall, CliInstallArgs.Parse(["--kaldir", "--kur"]).Action);
        Assert.Equal(CliInstallMode.None, CliInstallArgs.Parse([]));
        // A --sid without an install flag selects nothing.
        Assert.Equal(CliInstallMode.None, CliInstallArgs.Parse(["--service", "--sid", Sid]));

        Assert.True(CliInstallArgs.IsSid(Sid));
        Assert.True(CliInstallArgs.IsSid("S-1-5-18"));
        Assert.False(CliInstallArgs.IsSid(null));
        // S-1-5, with nothing after the authority, is refused, as are trailing SDDL entry text and
        // a lower-case s.
        Assert.False(CliInstallArgs.IsSid("S-1-5"));
        Assert.False(CliInstallArgs.IsSid("S-1-5-18)(A;;GA;;;WD"));
        Assert.False(CliInstallArgs.IsSid("s-1-5-18"));
    }

    [Fact]
    public void Image_path_gives_the_executable_quoted_or_not()
    {
        // Quotes and arguments are stripped, and an unquoted path keeps its inner spaces, so the
        // Program Files path comes back whole without its leading blanks or --service.
        Assert.Equal(Expected, ServiceInstallInspector.ParseImagePath($"\"{Expected}\" --service"));
        Assert.Equal(Expected, ServiceInstallInspector.ParseImagePath($"  {Expected} --service"));
        Assert.Equal(@"C:\Tools\svc", ServiceInstallInspector.ParseImagePath(@"C:\Tools\svc --service"));
        // An unclosed quote, empty quotes and a blank string give null.
        Assert.Null(ServiceInstallInspector.ParseImagePath("\"C:\\Program Files\\Rallazo.exe --service"));
        Assert.Null(ServiceInstallInspector.ParseImagePath("\"\" --service"));
        Assert.Null(ServiceInstallInspector.ParseImagePath("   "));
    }

    [Fact]
    public void Service_exe_is_missing_elsewhere_older_or_ok()
    {
        // Arguments are service path, expected path, a flag, service version and app version; with
        // the flag false the result is Missing even when the paths match.
        Assert.Equal(ServiceExeStatus.Missing, ServiceInstallInspector.EvaluateExe(null, Expected, false, null, "1.0.0"));
        Assert.Equal(ServiceExeStatus.Missing, ServiceInstallInspector.EvaluateExe(Expected, Expected, false, "1.0.0", "1.0.0"));
        // A path elsewhere gives NotInProgramFiles before versions are compared, so the newer
        // 2.0.0 does not help.
        Assert.Equal(ServiceExeStatus.NotInProgramFiles,
            ServiceInstallInspector.EvaluateExe(@"C:\Users\a\Rallazo.exe", Expected, true, "2.0.0", "1.0.0"));
        // Paths match without regard to case, and text after + is ignored, so 1.2.0+abc is older
        // than 1.3.0+def while 1.3.0+abc counts as equal.
        Assert.Equal(ServiceExeStatus.OlderThanApp,
            ServiceInstallInspector.EvaluateExe(Expected.ToUpperInvariant(), Expected, true, "1.2.0+abc", "1.3.0+def"));
        Assert.Equal(ServiceExeStatus.Ok, ServiceInstallInspector.EvaluateExe(Expected, Expected, true, "1.3.0+abc", "1.3.0+def"));
        Assert.Equal(ServiceExeStatus.Ok, ServiceInstallInspector.EvaluateExe(Expected, Expected, true, "1.4.0", "1.3.0"));
        // An unknown (null) service version is accepted.
        Assert.Equal(ServiceExeStatus.Ok, ServiceInstallInspector.EvaluateExe(Expected, Expected, true, null, "1.3.0"));
    }

    [Fact]
    public void Acl_is_stale_only_while_interactive_users_hold_more_than_the_default_rights()
    {
        // The installer's own SDDL, with or without a SID, and a null SDDL never count as custom
        // control.
        Assert.False(ServiceInstallInspector.InteractiveUserHasCustomControl(CliInstallHost.ServiceSddl(Sid)));
        Assert.False(ServiceInstallInspector.InteractiveUserHasCustomControl(CliInstallHost.ServiceSddl(null)));
        Assert.False(ServiceInstallInspector.InteractiveUserHasCustomControl(null));
        // Here IU holds CCLCSWRPWPLOCRRC, more than the default rights, so the check reports it.
        Assert.True(ServiceInstallInspector.InteractiveUserHasCustomControl(
            "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCLCSWRPWPLOCRRC;;;IU)S:(AU;FA;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;WD)"));
        // S-1-5-4 is the well-known SID that IU abbreviates, so the numeric form is recognised
        // too.
        Assert.True(ServiceInstallInspector.InteractiveUserHasCustomControl("D:(A;;WP;;;S-1-5-4)"));
        // Deny entries and the audit part grant nothing.
        Assert.False(ServiceInstallInspector.InteractiveUserHasCustomControl("D:(D;;RPWP;;;IU)S:(AU;FA;RPWP;;;IU)"));
    }

    [Fact]
    public void Repair_decision_names_each_reason_and_offers_removal_when_the_password_is_gone()
    {
        // Defaults describe a healthy startup check; each case changes only the argument it tests.
        static RepairDecision Decide(Status status, bool machineValid = true, bool password = true,
            ServiceExeStatus exe = ServiceExeStatus.Ok, bool acl = false, bool startup = true, bool prompted = false)
            => LockScreenRepairDecision.Decide(status, machineValid, password, exe, acl, startup, prompted);

        Assert.Equal(RepairAction.None, Decide(Status.Valid).Action);
        Assert.Equal([RepairReason.IdentityChanged], Decide(Status.IdentityChanged).Reasons);
        // PasswordChanged, HostKeyChanged, Missing and an invalid machine credential all fold into
        // the single IdentityChanged reason.
        Assert.Equal([RepairReason.IdentityChanged], Decide(Status.PasswordChanged | Status.HostKeyChanged).Reasons);
        Assert.Equal([RepairReason.IdentityChanged], Decide(Status.Missing).Reasons);
        Assert.Equal([RepairReason.IdentityChanged], Decide(Status.Valid, machineValid: false).Reasons);
        Assert.Equal([RepairReason.SecureAttentionDisabled], Decide(Status.SecureAttentionOff).Reasons);
        Assert.Equal([RepairReason.ServicePathStale], Decide(Status.Valid, exe: ServiceExeStatus.OlderThanApp).Reasons);
        Assert.Equal([RepairReason.ServiceAclStale], Decide(Status.Valid, acl: true).Reasons);
        // Reasons keep a fixed order, and a Missing executable counts as ServicePathStale just
        // like an older one.
        Assert.Equal(
            [RepairReason.IdentityChanged, RepairReason.SecureAttentionDisabled, RepairReason.ServicePathStale, RepairReason.ServiceAclStale],
            Decide(Status.IdentityChanged | Status.SecureAttentionOff, exe: ServiceExeStatus.Missing, acl: true).Reasons);

        // A changed proxy or restart permission repairs with no reason line of its own.
        var proxy = Decide(Status.ProxyChanged);
        Assert.Equal(RepairAction.Repair, proxy.Action);
        Assert.Empty(proxy.Reasons);

        // After a prompt, a repair is offered again only when startup is false.
        Assert.Equal(RepairAction.Repair, Decide(Status.IdentityChanged, startup: false, prompted: true).Action);
        Assert.Equal(RepairAction.None, Decide(Status.IdentityChanged, prompted: true).Action);
        // Without the password, a changed password leads to RemoveElevate, yet Missing with an
        // invalid machine credential and no password gives None.
        Assert.Equal(RepairAction.RemoveElevate, Decide(Status.PasswordChanged, password: false).Action);
        Assert.Equal(RepairAction.None, Decide(Status.Missing, machineValid: false, password: false).Action);
    }

    [Fact]
    public void Fingerprint_check_finds_changed_identity_password_host_key_proxy_and_policy()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var hostKey = HostKey.Fingerprint(key.ExportSubjectPublicKeyInfo());
        var identity = new DeviceIdentity("123456789", "secret");
        var settings = new AppSettings([1, 2, 3], [4, 5, 6], AllowRemoteRestart: true,
            Proxy: new ProxySettings(ProxyMode.None, null, null, null, false, "stamp-1"));
        var fp = MachineCredentialFingerprint.From(
            MachineCredentialSeed.Build(identity, settings, key.ExportPkcs8PrivateKey()));

        Status Check(DeviceIdentity? id = null, AppSettings? s = null, byte[]? hk = null,
            SecureAttentionSetting sas = SecureAttentionSetting.Services)
            => MachineCredentialSeed.CheckFingerprint(fp, id ?? identity, s ?? settings, sas, hk ?? hostKey);

        // Services plus EaseOfAccess still counts as Valid; EaseOfAccess alone or None sets
        // SecureAttentionOff.
        Assert.Equal(Status.Valid, Check());
        Assert.Equal(Status.Valid, Check(sas: SecureAttentionSetting.ServicesAndEaseOfAccess));
        // A null host key skips that comparison instead of reporting HostKeyChanged.
        Assert.Equal(Status.Valid, MachineCredentialSeed.CheckFingerprint(fp, identity, settings, (byte[]?)null));
        Assert.Equal(Status.IdentityChanged, Check(id: identity with { Id = "987654321" }));
        Assert.Equal(Status.IdentityChanged, Check(id: identity with { Secret = "other" }));
        Assert.Equal(Status.PasswordChanged, Check(s: settings with { PersistentPasswordKey = [4, 5, 7] }));
        Assert.Equal(Status.PasswordChanged, Check(s: settings with { AuthSalt = [9] }));
        Assert.Equal(Status.HostKeyChanged, Check(hk: HostKey.Fingerprint(otherKey.ExportSubjectPublicKeyInfo())));
        Assert.Equal(Status.ProxyChanged, Check(s: settings with { Proxy = settings.Proxy! with { Stamp = "stamp-2" } }));
        // Statuses are flags that accumulate: two changes give two bits, and a null fingerprint
        // with SAS None gives Missing plus SecureAttentionOff.
        Assert.Equal(Status.ProxyChanged | Status.RemoteRestartChanged,
            Check(s: settings with { Proxy = null, AllowRemoteRestart = false }));
        Assert.Equal(Status.SecureAttentionOff, Check(sas: SecureAttentionSetting.EaseOfAccess));
        Assert.Equal(Status.Missing | Status.SecureAttentionOff,
            MachineCredentialSeed.CheckFingerprint(null, identity, settings, SecureAttentionSetting.None));
        Assert.Throws<InvalidOperationException>(() =>
            MachineCredentialSeed.Build(identity, settings with { PersistentPasswordKey = null }));

        // Written beside the store and read back; the store's presence is what makes it valid.
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var store = Path.Combine(dir, LockScreenPaths.CredentialsFile);
            var path = MachineCredentialStore.FingerprintPathFor(store);
            Assert.Equal(LockScreenPaths.FingerprintFile, Path.GetFileName(path));
            fp.Write(path);
            // Before the store file exists, the read returns the written fingerprint and false.
            Assert.Equal((fp, false), MachineCredentialFingerprint.ReadForCheck(path, store));
            File.WriteAllText(store, "x");
            File.WriteAllText(path, "{not json");
            // Once the store exists, a fingerprint that is not JSON gives null and true instead of
            // throwing.
            Assert.Equal((null, true), MachineCredentialFingerprint.ReadForCheck(path, store));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Interval_gate_admits_one_call_per_interval()
    {
        var clock = new ManualClock();
        var gate = new IntervalGate(250) { Clock = clock };
        Assert.True(gate.TryEnter());
        Assert.False(gate.TryEnter());
        clock.Advance(TimeSpan.FromMilliseconds(249));
        Assert.False(gate.TryEnter());
        // The interval runs from the last admitted call: at 249 ms the gate stays shut, at exactly
        // 250 it admits, and that admission restarts the wait.
        clock.Advance(TimeSpan.FromMilliseconds(1));
        Assert.True(gate.TryEnter());
        Assert.False(gate.TryEnter());
    }

    private sealed class ManualClock : TimeProvider
    {
        /// <summary>
        /// Only GetUtcNow is overridden; the base TimeProvider's GetTimestamp still reads the real
        /// system clock.
        /// </summary>
        private DateTimeOffset _now = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => _now;
        public void Advance(TimeSpan by) => _now += by;
    }
}
