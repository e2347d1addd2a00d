/*
 * Step 4 of the wizard: JoinWorkflow.Apply with the real backup store, work files, used-package
 * registry and log, for an offline package (djoin blob) and an online one (the user's account),
 * and the DNS recovery that the next start runs.
 */
using System.Security;
using IxbeVio.Package.Logic;

namespace IxbeVio.Tests.Logic;

/// <summary>
/// Runs JoinWorkflow.Apply against the Rig and checks the ApplyResult, the DNS state, the pending
/// backup, the used-package registry and the logged step names. A failure after DNS has changed
/// must restore DNS, leave no pending backup and no used mark, and end the log with JoinFailed and
/// the error's number. Online runs are steered by queued AccountCheckResult answers and an optional
/// password prompt, offline runs by the probe and djoin settings. RecoverInterruptedRun is checked
/// for all three of its answers: true, false and null.
/// </summary>
public sealed class ApplyStepTests : IDisposable
{
    private static readonly Guid PackageId = Guid.NewGuid();
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own Rig, disposed in
    /// Dispose.
    /// </summary>
    private readonly Rig _rig = new();

    public void Dispose() => _rig.Dispose();

    /// <summary>
    /// Passes no progress reporter and disposes the payload once Apply returns.
    /// </summary>
    private ApplyResult Apply(byte[] blob, DomainSignIn? account, Func<SecureStringPrompt?>? prompt = null)
    {
        using var payload = Rig.Payload(blob);
        return _rig.Workflow.Apply(payload, PackageId, null, account, prompt);
    }

    /// <summary>
    /// Expects the DNS restore to put back the very snapshot object that was current, and the last
    /// log line to carry JoinFailed with TD- followed by the ClientError value.
    /// </summary>
    private void AssertFailedAndRestored(ApplyResult result, ClientError error)
    {
        Assert.Equal(new ApplyResult(false, error, DnsRestored: true), result);
        Assert.Same(_rig.Dns.Current, _rig.Dns.Restored);
        Assert.False(_rig.Backup.HasPending);
        Assert.False(_rig.Used.Contains(PackageId));
        Assert.Contains($"JoinFailed TD-{(int)error}", _rig.LogLines().Last());
    }

    [Fact]
    public void OfflinePackage_SetsDnsRunsDjoinOnAWorkFile_AndMarksTheJobDone()
    {
        // Two missed probes before the domain controller answers give exactly two waits of
        // DomainControllerRetryDelay.
        _rig.Domain.ProbeMissesBeforeHit = 2;
        var stages = new List<ApplyStage>();
        using var account = Rig.SignIn();
        using var payload = Rig.Payload([4, 5, 6]);

        // The account is passed with an offline package; it is still verified and becomes the
        // default logon user, but the join runs through djoin, so Joined stays null.
        var result = _rig.Workflow.Apply(payload, PackageId, new SyncProgress(stages.Add), account);

        Assert.Equal(new ApplyResult(true, null, DnsRestored: false), result);
        Assert.Equal(payload.DnsServers, _rig.Dns.Applied);
        Assert.Equal([JoinWorkflow.DomainControllerRetryDelay, JoinWorkflow.DomainControllerRetryDelay], _rig.Sleeps);
        Assert.Equal(new byte[] { 4, 5, 6 }, _rig.Domain.DjoinSawContent);
        // The blob reaches djoin through a file under the work directory, and that file is gone
        // once djoin has run.
        Assert.StartsWith(_rig.Paths.WorkDirectory, _rig.Domain.DjoinFile);
        Assert.False(File.Exists(_rig.Domain.DjoinFile));
        Assert.True(_rig.Used.Contains(PackageId));
        Assert.False(_rig.Backup.HasPending);
        // The before-join DNS file stays after success, while the pending backup is cleared.
        Assert.True(File.Exists(_rig.Paths.DnsBeforeJoinFile));
        Assert.Null(_rig.Domain.Joined);
        Assert.Equal(("corp.example.com", "CORP", "jdoe"), _rig.Domain.DefaultUser);
        // The log order is the contract: DNS saved before it is set, the work file destroyed
        // before djoin's success is logged, and the package marked used only after the join.
        Assert.Equal(
            ["DnsSaved", "DnsSet", "DomainControllerFound", "AccountVerified", "WorkFileWritten", "WorkFileDestroyed",
             "DjoinSucceeded", "PackageMarkedUsed", "LogonUserSet", "LocalAccountHidden", "JoinSucceeded"],
            _rig.Steps());
        // Progress is coarser than the log, six stages in this order.
        Assert.Equal(
            [ApplyStage.SavingDns, ApplyStage.SettingDns, ApplyStage.FindingDomainController, ApplyStage.VerifyingAccount,
             ApplyStage.ApplyingPackage, ApplyStage.Finishing],
            stages);
    }

    public enum Fault { DnsNotSet, NoDomainController, DjoinRefused }

    [Theory]
    [InlineData(Fault.DnsNotSet, ClientError.DnsSetFailed)]
    [InlineData(Fault.NoDomainController, ClientError.DomainControllerNotFound)]
    [InlineData(Fault.DjoinRefused, ClientError.DjoinFailed)]
    public void OfflineFailureAfterDnsChange_RestoresDns(Fault fault, ClientError expected)
    {
        // Each fault strikes at a different point after DNS has changed; int.MaxValue misses means
        // no probe ever succeeds.
        _rig.Dns.FailApply = fault == Fault.DnsNotSet;
        _rig.Domain.ProbeMissesBeforeHit = fault == Fault.NoDomainController ? int.MaxValue : 0;
        _rig.Domain.DjoinExitCode = fault == Fault.DjoinRefused ? 1 : 0;

        AssertFailedAndRestored(Apply([1], account: null), expected);
        // A domain controller that never answers costs one wait fewer than the attempt count, so
        // no wait follows the last attempt.
        if (fault == Fault.NoDomainController)
            Assert.Equal(JoinWorkflow.DomainControllerAttempts - 1, _rig.Sleeps.Count);
        // Even a refused djoin leaves the work directory empty.
        if (fault == Fault.DjoinRefused)
            Assert.Empty(Directory.GetFiles(_rig.Paths.WorkDirectory));
    }

    [Fact]
    public void FailingRestore_LeavesThePendingFile_ForTheNextStart()
    {
        // The restore fails inside a failed run, so the backup stays pending and the result
        // reports DnsRestored false.
        _rig.Domain.ProbeMissesBeforeHit = int.MaxValue;
        _rig.Dns.FailRestore = true;

        var result = Apply([1], account: null);

        Assert.Equal(new ApplyResult(false, ClientError.DomainControllerNotFound, DnsRestored: false), result);
        Assert.True(_rig.Backup.HasPending);
        Assert.Contains("DnsRestored TD-135", _rig.LogLines().Last());

        // While the restore keeps failing, recovery returns false; it returns true once the
        // restore succeeds, and null when nothing is pending.
        Assert.False(_rig.Workflow.RecoverInterruptedRun());
        _rig.Dns.FailRestore = false;
        Assert.True(_rig.Workflow.RecoverInterruptedRun());
        Assert.Equal(_rig.Dns.Current.Interfaces[0].Ipv4Static, _rig.Dns.Restored!.Interfaces[0].Ipv4Static);
        Assert.False(_rig.Backup.HasPending);
        Assert.Null(_rig.Workflow.RecoverInterruptedRun());

        // A backup file that cannot be parsed also makes recovery return false.
        File.WriteAllText(_rig.Paths.DnsBackupFile, "{ not json");
        Assert.False(_rig.Workflow.RecoverInterruptedRun());
    }

    [Fact]
    public void Apply_WithoutNetworkOrBackup_ChangesNothing()
    {
        // With no interfaces the run stops as NoNetwork before anything is set, so DnsRestored is
        // true with nothing to restore.
        _rig.Dns.Current = new DnsSnapshot([]);
        Assert.Equal(new ApplyResult(false, ClientError.NoNetwork, DnsRestored: true), Apply([1], account: null));

        _rig.Dns.Current = new DnsSnapshot([new InterfaceDns("{NIC-1}", 7, [], [])]);
        Directory.CreateDirectory(_rig.Paths.Root);
        // A plain file named blocker sits where the backup needs a directory, so saving the backup
        // fails and Apply must stop with DnsBackupFailed before DNS is applied.
        File.WriteAllText(Path.Combine(_rig.Paths.Root, "blocker"), "");
        var blocked = new JoinWorkflow(_rig.Dns, _rig.Domain, new WorkFileStore(_rig.Paths.WorkDirectory), _rig.Domain,
            new DnsBackupStore(Path.Combine(_rig.Paths.Root, "blocker", "dns.json"), _rig.Paths.DnsBeforeJoinFile), _rig.Used, _rig.Log);
        using var payload = Rig.Payload([1]);
        Assert.Equal(new ApplyResult(false, ClientError.DnsBackupFailed, DnsRestored: true), blocked.Apply(payload, PackageId));
        Assert.Null(_rig.Dns.Applied);
    }

    [Fact]
    public void OnlinePackage_MustChangePassword_ChangesVerifiesAgainAndJoinsWithTheNetbiosName()
    {
        // The first check asks for a password change; the second, made after the change, is Valid
        // and carries the name that the join then uses.
        _rig.Domain.Checks = new([
            new AccountCheckResult(AccountCheckStatus.MustChangePassword),
            new AccountCheckResult(AccountCheckStatus.Valid, "CORP")]);
        using var account = Rig.SignIn("jdoe@corp.example.com");
        var prompts = 0;

        // The prompt runs once; the old password and then the new one are verified, in that order.
        var result = Apply([], account, () => { prompts++; return new SecureStringPrompt(Rig.Secure("new-Passw0rd")); });

        Assert.Equal(new ApplyResult(true, null, DnsRestored: false), result);
        Assert.Equal(1, prompts);
        Assert.Equal(["old-Passw0rd", "new-Passw0rd"], _rig.Domain.VerifiedPasswords);
        Assert.Equal(("corp.example.com", "CORP", "PC-042", "jdoe"), _rig.Domain.Joined);
        // An online join writes no djoin work file.
        Assert.Null(_rig.Domain.DjoinFile);
        Assert.Equal(
            ["DnsSaved", "DnsSet", "DomainControllerFound", "PasswordChanged", "AccountVerified", "OnlineJoinSucceeded",
             "PackageMarkedUsed", "LogonUserSet", "LocalAccountHidden", "JoinSucceeded"],
            _rig.Steps());
    }

    public enum Answer { Declined, ChangeRefused, Rejected, Unreachable, Quota, JoinRefused }

    [Theory]
    [InlineData(Answer.Declined, ClientError.AccountMustChangePassword)]
    [InlineData(Answer.ChangeRefused, ClientError.PasswordChangeFailed)]
    [InlineData(Answer.Rejected, ClientError.AccountRejected)]
    [InlineData(Answer.Unreachable, ClientError.DomainControllerUnreachable)]
    [InlineData(Answer.Quota, ClientError.MachineAccountQuotaExceeded)]
    [InlineData(Answer.JoinRefused, ClientError.OnlineJoinFailed)]
    public void OnlinePackage_DomainAnswers_FailAndRestoreDns(Answer answer, ClientError expected)
    {
        // Declined and ChangeRefused both start from MustChangePassword; Quota and JoinRefused
        // start Valid and fail only at the join.
        _rig.Domain.Checks = new([new AccountCheckResult(answer switch
        {
            Answer.Declined or Answer.ChangeRefused => AccountCheckStatus.MustChangePassword,
            Answer.Rejected => AccountCheckStatus.Rejected,
            Answer.Unreachable => AccountCheckStatus.ServerUnreachable,
            _ => AccountCheckStatus.Valid,
        }, "CORP")]);
        _rig.Domain.ChangeStatus = 86;
        // The join fails with the quota status for Quota and with a different nonzero status
        // otherwise.
        _rig.Domain.JoinStatus = answer == Answer.Quota ? JoinWorkflow.MachineAccountQuotaExceeded : 1326;
        using var account = Rig.SignIn();

        // A null prompt result means the user declined the password change.
        var result = Apply([], account, () => answer == Answer.Declined ? null : new SecureStringPrompt(Rig.Secure("new")));

        AssertFailedAndRestored(result, expected);
        // No failure here reaches the logon-user step.
        Assert.Null(_rig.Domain.DefaultUser);
    }

    [Fact]
    public void OnlinePackage_WithoutAccount_IsRefusedBeforeAnyChange()
    {
        // An online package without an account is refused before DNS is touched, so nothing is
        // applied and no backup is left pending.
        Assert.Equal(new ApplyResult(false, ClientError.AccountRequired, DnsRestored: true), Apply([], account: null));
        Assert.Null(_rig.Dns.Applied);
        Assert.False(_rig.Backup.HasPending);
    }

    [Fact]
    public void LogonScreenFailures_AreWarningsOnASuccessfulJoin()
    {
        // Both logon-screen steps fail, yet the join succeeds; the result carries LogonUserNotSet,
        // and both failures are logged with their numbers.
        _rig.Domain.FailDefaultUser = true;
        _rig.Domain.FailHide = true;
        using var account = Rig.SignIn();

        var result = Apply([], account);

        Assert.Equal(new ApplyResult(true, ClientError.LogonUserNotSet, DnsRestored: false), result);
        Assert.Contains(_rig.LogLines(), line => line.Contains("LogonUserSet TD-144"));
        Assert.Contains(_rig.LogLines(), line => line.Contains("LocalAccountHidden TD-145"));
        Assert.Equal("JoinSucceeded", _rig.Steps().Last());
    }

    /// <summary>Reports at once on the calling thread, so stages are recorded in order.</summary>
    private sealed class SyncProgress(Action<ApplyStage> report) : IProgress<ApplyStage>
    {
        /// <summary>
        /// Progress&lt;T&gt; would post each report through a synchronization context or the thread
        /// pool; this class calls back directly instead.
        /// </summary>
        public void Report(ApplyStage value) => report(value);
    }
}
