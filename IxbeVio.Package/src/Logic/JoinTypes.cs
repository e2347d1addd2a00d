/*
 * Runs a join from a verified package. Apply first checks that an online join has an account. It
 * then captures the DNS and saves it through DnsBackupStore, points the DNS at the domain and
 * probes for a domain controller with retries. Next it verifies the account, offering a password
 * change when one is due, and joins offline through djoin or online. Once the DNS is saved, every
 * failure path returns through Fail, which restores it and clears the pending file. Success calls
 * Complete instead, then marks the package used and adjusts the logon screen.
 * RecoverInterruptedRun uses the pending file left by a run that was switched off.
 */
using IxbeVio.Core;

namespace IxbeVio.Package.Logic;

/// <summary>What checking an account against the domain returned.</summary>
/// <param name="Status">How the check went — a rejected password is a result
/// rather than a thrown exception, because "the password did not match" is what
/// this check EXISTS to report and throwing for it would force every caller to
/// catch a normal answer.</param>
/// <param name="NetbiosDomain">The domain's NetBIOS name, as it signed in — so
/// the join that follows uses exactly that.</param>
public sealed record AccountCheckResult(
    AccountCheckStatus Status, string? NetbiosDomain = null);

/// <summary>
/// Asked for when the domain refuses the logon ONLY because the password must
/// be changed — <c>AccountCheckStatus.MustChangePassword</c>.
/// </summary>
/// <param name="Value">The new password.</param>
public sealed record SecureStringPrompt(System.Security.SecureString Value);

/// <summary>How a join attempt ended, and whether the original DNS is back.</summary>
/// <remarks>The outcome of <see cref="JoinWorkflow.Apply"/>.</remarks>
/// <param name="Succeeded">True only when djoin.exe exited 0 or the online join returned 0.</param>
/// <param name="Error">The client error when <paramref name="Succeeded"/> is false; otherwise the
/// non-blocking warning from marking the package used or setting the logon screen, or null on a clean success.</param>
/// <param name="DnsRestored">True when the computer's DNS was put back to its pre-join state.</param>
public sealed record ApplyResult(bool Succeeded, ClientError? Error, bool DnsRestored);

/// <summary>
/// Applies a verified package: saves the machine's DNS, points it at the
/// domain, checks the account, joins, and puts the original DNS back if any
/// step fails.
/// The apply sequence, with every side effect behind a seam:
/// save DNS -> set DNS -> find a DC (5 tries, 2s) -> verify the account -> write work file -> run djoin.exe ->
/// destroy work file (or join online) -> mark used -> logon screen. On any failure after DNS was changed, DNS is restored from
/// the in-memory snapshot and the persisted one is cleared.
/// </summary>
public sealed class JoinWorkflow
{
    /// <summary>The fixed number of DC probe attempts.</summary>
    /// <remarks>
    /// With the 2-second delay, five attempts wait at most four times, 8 seconds plus probe time.
    /// </remarks>
    public const int DomainControllerAttempts = 5;

    /// <summary>ERROR_DS_MACHINE_ACCOUNT_QUOTA_EXCEEDED — the account has
    /// already joined as many computers as the domain allows it to. Reported
    /// as <c>ClientError.MachineAccountQuotaExceeded</c> rather than the
    /// generic online-join failure.</summary>
    public const int MachineAccountQuotaExceeded = 8557;

    /// <summary>Seconds waited between DC probe attempts.</summary>
    public static readonly TimeSpan DomainControllerRetryDelay = TimeSpan.FromSeconds(2);

    private readonly IDnsConfigurator _dns;
    private readonly IDomainControllerProbe _probe;
    private readonly IWorkFileStore _workFiles;
    private readonly IDjoinRunner _djoin;
    private readonly DnsBackupStore _backup;
    private readonly UsedPackageRegistry _used;
    private readonly IJoinLog _log;
    /// <summary>
    /// Injected so the retry waits can be replaced; the default Thread.Sleep blocks the calling
    /// thread.
    /// </summary>
    private readonly Action<TimeSpan> _sleep;
    /// <summary>
    /// These three are optional. A path that needs a missing one throws InvalidOperationException,
    /// which Apply's catch reports as that step's error; a missing logon screen just skips its
    /// steps.
    /// </summary>
    private readonly IDomainAccountVerifier? _accounts;
    private readonly ILogonScreen? _logonScreen;
    private readonly IOnlineJoiner? _onlineJoiner;

    /// <param name="sleep">Wait between DC probe attempts; defaults to <see cref="Thread.Sleep(TimeSpan)"/>.</param>
    public JoinWorkflow(
        IDnsConfigurator dns,
        IDomainControllerProbe probe,
        IWorkFileStore workFiles,
        IDjoinRunner djoin,
        DnsBackupStore backup,
        UsedPackageRegistry used,
        IJoinLog log,
        Action<TimeSpan>? sleep = null,
        IDomainAccountVerifier? accounts = null,
        ILogonScreen? logonScreen = null,
        IOnlineJoiner? onlineJoiner = null)
    {
        _dns = dns;
        _probe = probe;
        _workFiles = workFiles;
        _djoin = djoin;
        _backup = backup;
        _used = used;
        _log = log;
        _sleep = sleep ?? Thread.Sleep;
        _accounts = accounts;
        _logonScreen = logonScreen;
        _onlineJoiner = onlineJoiner;
    }

    /// <summary>Applies a verified package. Every failure after the DNS has
    /// been saved restores it before returning.</summary>
    /// <remarks>Joins the computer to the domain described by <paramref name="payload"/>.</remarks>
    public ApplyResult Apply(
        IxbeVioPayload payload, Guid packageId,
        IProgress<ApplyStage>? progress = null,
        DomainSignIn? account = null,
        Func<SecureStringPrompt?>? newPasswordPrompt = null)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // An online join needs the user's account; only a package carrying a
        // djoin blob can do without one.
        if (!payload.HasDjoinBlob && account == null)
        {
            _log.Write(JoinStep.JoinFailed, packageId, ErrorCodes.Display(ClientError.AccountRequired));
            // DnsRestored is true because nothing has been changed yet.
            return new ApplyResult(false, ClientError.AccountRequired, DnsRestored: true);
        }

        progress?.Report(ApplyStage.SavingDns);

        DnsSnapshot original;
        try
        {
            original = _dns.Capture();
            // Thrown inside the try so the catch below can keep NoNetwork as its own code.
            if (original.Interfaces.Count == 0)
                throw new ClientErrorException(ClientError.NoNetwork);

            _backup.SavePending(original);
        }
        catch (Exception ex)
        {
            // Every other exception, including one from Capture itself, is reported as
            // DnsBackupFailed.
            ClientError code = ex is ClientErrorException c && c.Error == ClientError.NoNetwork
                ? ClientError.NoNetwork
                : ClientError.DnsBackupFailed;
            _log.Write(JoinStep.JoinFailed, packageId, ErrorCodes.Display(code));
            return new ApplyResult(false, code, DnsRestored: true);
        }
        // From here on the pending file exists, so each exit must go through Fail or Complete.
        _log.Write(JoinStep.DnsSaved, packageId, null);

        // Each step sets failure before it runs, so an exception is reported as the last step
        // reached; for example, a throwing _dns.Apply gives DnsSetFailed.
        ClientError? failure = null;
        string? netbiosDomain = null;
        try
        {
            progress?.Report(ApplyStage.SettingDns);
            failure = ClientError.DnsSetFailed;
            _dns.Apply(payload.DnsServers, original);
            _log.Write(JoinStep.DnsSet, packageId, null);

            progress?.Report(ApplyStage.FindingDomainController);
            failure = ClientError.DomainControllerNotFound;
            if (!FindDomainController(payload.Domain))
                return Fail(failure.Value, original, packageId, progress);
            _log.Write(JoinStep.DomainControllerFound, packageId, null);

            // netbiosDomain stays null when no account was given, which only an offline package allows.
            if (account != null)
            {
                progress?.Report(ApplyStage.VerifyingAccount);
                failure = ClientError.AccountRejected;
                // With no verifier this throws and is reported as AccountRejected, since failure
                // was already set.
                AccountCheckResult check = _accounts?.Verify(payload.Domain, account)
                    ?? throw new InvalidOperationException("No account verifier.");

                switch (check.Status)
                {
                    // The guard limits the password change to online joins; with a djoin blob,
                    // MustChangePassword falls through to the case below.
                    case AccountCheckStatus.MustChangePassword when !payload.HasDjoinBlob:
                        // Takes the NetBIOS name from the verification repeated after the change.
                        ClientError? changeFailure = ChangePasswordFirst(
                            payload.Domain, account, newPasswordPrompt, packageId, out netbiosDomain);
                        if (changeFailure is { } changeError)
                            return Fail(changeError, original, packageId, progress);
                        break;

                    // An offline join does not sign in as the user, so a password
                    // that is due for a change does not stand in its way.
                    case AccountCheckStatus.Valid:
                    case AccountCheckStatus.MustChangePassword:
                        netbiosDomain = check.NetbiosDomain;
                        _log.Write(JoinStep.AccountVerified, packageId, null);
                        break;

                    case AccountCheckStatus.ServerUnreachable:
                        // Logged under the AccountRejected step but with the unreachable code,
                        // which Fail then returns.
                        _log.Write(JoinStep.AccountRejected, packageId,
                            ErrorCodes.Display(ClientError.DomainControllerUnreachable));
                        return Fail(ClientError.DomainControllerUnreachable, original, packageId, progress);

                    // Covers Rejected and any other status value.
                    default:
                        _log.Write(JoinStep.AccountRejected, packageId, ErrorCodes.Display(ClientError.AccountRejected));
                        return Fail(ClientError.AccountRejected, original, packageId, progress);
                }
            }

            progress?.Report(ApplyStage.ApplyingPackage);
            ClientError? joinFailure = payload.HasDjoinBlob
                ? OfflineJoin(payload, packageId, ref failure)
                : OnlineJoin(payload, netbiosDomain, account!, packageId, ref failure);
            if (joinFailure is { } joinError)
                return Fail(joinError, original, packageId, progress);
        }
        catch (Exception)
        {
            // A failure is classified by the step that was running when it happened.
            // Also catches exceptions from OfflineJoin and OnlineJoin, whose ref argument has
            // already advanced failure to their own step.
            return Fail(failure ?? ClientError.Unexpected, original, packageId, progress);
        }

        if (progress != null) progress.Report(ApplyStage.Finishing);

        // Runs before the post-join steps, so their failures no longer restore DNS; the domain DNS
        // stays set.
        _backup.Complete();

        // The join itself succeeded: a failed checkpoint is a warning on the result (and in the
        // log), never a rollback and never a hidden "joined, package not used" state.
        // Holds the first post-join problem; ??= below keeps the earliest, and the result still
        // reports success.
        ClientError? warning = null;
        try
        {
            _used.MarkUsed(packageId);
            _log.Write(JoinStep.PackageMarkedUsed, packageId, null);
        }
        catch (ClientErrorException mark)
        {
            warning = mark.Error;
            _log.Write(JoinStep.PackageMarkedUsed, packageId, mark.DisplayCode);
        }

        if (account is not null)
        {
            try
            {
                _logonScreen?.SetDefaultUser(payload.Domain, netbiosDomain, account.UserName);
                _log.Write(JoinStep.LogonUserSet, packageId, null);
            }
            catch (Exception)
            {
                warning ??= ClientError.LogonUserNotSet;
                _log.Write(JoinStep.LogonUserSet, packageId, ErrorCodes.Display(ClientError.LogonUserNotSet));
            }

            try
            {
                // Logged only when the call returns a non-null value; with no logon screen the
                // expression is null and nothing is logged.
                if (_logonScreen?.HideCurrentLocalAccount() is not null)
                    _log.Write(JoinStep.LocalAccountHidden, packageId, null);
            }
            catch (Exception)
            {
                warning ??= ClientError.LocalAccountNotHidden;
                _log.Write(JoinStep.LocalAccountHidden, packageId, ErrorCodes.Display(ClientError.LocalAccountNotHidden));
            }
        }

        _log.Write(JoinStep.JoinSucceeded, packageId, null);
        // DnsRestored is false because on success the domain DNS is deliberately left in place.
        return new ApplyResult(true, warning, false);
    }

    /// <summary>Puts back the DNS a previous run saved but never cleared.
    /// Null when there was nothing to recover; false when a pending file
    /// exists but could not be read or restored.</summary>
    /// <remarks>
    /// Restores DNS left changed by a process that died mid-join.
    /// Returns null when no pending snapshot exists.
    /// </remarks>
    public bool? RecoverInterruptedRun()
    {
        // LoadPending returns null both when there is no file and when it is unreadable;
        // HasPending tells these two cases apart.
        DnsSnapshot? snapshot = _backup.LoadPending();
        if (snapshot is null)
        {
            // A pending file that cannot be read is not evidence that DNS was restored.
            if (_backup.HasPending)
            {
                _log.Write(JoinStep.DnsRestored, null, ErrorCodes.Display(ClientError.DnsRestoreFailed));
                return false;
            }
            return null;
        }

        try
        {
            _dns.Restore(snapshot);
            // Cleared only after a successful restore, so a failed restore leaves the file for the
            // next start.
            _backup.ClearPending();
            _log.Write(JoinStep.PendingDnsRestored, null, null);
            return true;
        }
        catch (Exception)
        {
            _log.Write(JoinStep.DnsRestored, null, ErrorCodes.Display(ClientError.DnsRestoreFailed));
            return false;
        }
    }

    /// <summary>Offers the user to change a password the domain will only
    /// accept once it has been changed. On success <c>account</c> carries the
    /// new password on, and the account is verified again with it.</summary>
    /// <param name="netbiosDomain">The domain's NetBIOS name as the repeated
    /// verification reported it.</param>
    private ClientError? ChangePasswordFirst(string domain, DomainSignIn account,
        Func<SecureStringPrompt?>? prompt, Guid packageId, out string? netbiosDomain)
    {
        netbiosDomain = null;

        // A missing prompt, and a prompt returning null, both count as the user declining.
        System.Security.SecureString? newPassword = prompt?.Invoke()?.Value;
        if (newPassword is null)
        {
            _log.Write(JoinStep.AccountRejected, packageId, ErrorCodes.Display(ClientError.AccountMustChangePassword));
            return ClientError.AccountMustChangePassword;
        }

        if (_accounts!.ChangePassword(domain, account, newPassword) != 0)
        {
            // The account still holds the old password, so the rejected new one is disposed here.
            newPassword.Dispose();
            _log.Write(JoinStep.AccountRejected, packageId, ErrorCodes.Display(ClientError.PasswordChangeFailed));
            return ClientError.PasswordChangeFailed;
        }

        // Ownership of newPassword passes to the account, which disposes the old one.
        account.ReplacePassword(newPassword);
        _log.Write(JoinStep.PasswordChanged, packageId, null);

        AccountCheckResult check = _accounts.Verify(domain, account);
        // Anything but Valid, including a second MustChangePassword, is reported as a rejection.
        if (check.Status != AccountCheckStatus.Valid)
        {
            _log.Write(JoinStep.AccountRejected, packageId, ErrorCodes.Display(ClientError.AccountRejected));
            return ClientError.AccountRejected;
        }

        netbiosDomain = check.NetbiosDomain;
        _log.Write(JoinStep.AccountVerified, packageId, null);
        return null;
    }

    /// <summary>
    /// The OFFLINE branch: hands the package's djoin blob to djoin through a
    /// work file that is destroyed whatever happens.
    /// </summary>
    private ClientError? OfflineJoin(IxbeVioPayload payload, Guid packageId, ref ClientError? failure)
    {
        failure = ClientError.WorkFileFailed;
        // Written outside the try, so a failing Write is reported as WorkFileFailed and leaves no
        // file to destroy.
        string workFile = _workFiles.Write(payload.DjoinBlob.Span);
        _log.Write(JoinStep.WorkFileWritten, packageId, null);

        int exitCode;
        try
        {
            // Set before the call, so a throwing runner reports DjoinFailed; the finally still
            // destroys the file before the exception reaches Apply.
            failure = ClientError.DjoinFailed;
            exitCode = _djoin.RequestOfflineJoin(workFile);
        }
        finally
        {
            // The work file is destroyed on success and failure alike.
            DestroyWorkFile(workFile, packageId);
        }

        // Checked only after the work file is gone, so every outcome destroys it first.
        if (exitCode != 0)
            return ClientError.DjoinFailed;

        _log.Write(JoinStep.DjoinSucceeded, packageId, null);
        return null;
    }

    private ClientError? OnlineJoin(
        IxbeVioPayload payload,
        string? netbiosDomain,
        DomainSignIn account,
        Guid packageId,
        ref ClientError? failure)
    {
        failure = ClientError.OnlineJoinFailed;
        IOnlineJoiner joiner = _onlineJoiner ?? throw new InvalidOperationException("No online joiner.");

        int status = joiner.Join(payload.Domain, netbiosDomain, payload.ComputerName, account);
        if (status == 0)
        {
            _log.Write(JoinStep.OnlineJoinSucceeded, packageId, null);
            return null;
        }

        // Only 8557 maps to the quota error; every other nonzero status is the generic online-join
        // failure.
        return status == MachineAccountQuotaExceeded
            ? ClientError.MachineAccountQuotaExceeded
            : ClientError.OnlineJoinFailed;
    }

    /// <summary>Probes the DC up to <see cref="DomainControllerAttempts"/> times with a delay between.</summary>
    /// <remarks>Probe exceptions are treated as a failed attempt: a thrown probe must never
    /// skip the configured retries and the DNS restore that follows no-DC.</remarks>
    private bool FindDomainController(string domain)
    {
        for (int attempt = 1; attempt <= DomainControllerAttempts; attempt++)
        {
            try
            {
                if (_probe.HasDomainController(domain))
                    return true;
            }
            catch (Exception)
            {
                // A probe that throws counts as a miss; the next attempt may succeed.
            }

            // No wait follows the last attempt.
            if (attempt < DomainControllerAttempts)
                _sleep(DomainControllerRetryDelay);
        }

        return false;
    }

    private void DestroyWorkFile(string path, Guid packageId)
    {
        try
        {
            _workFiles.Destroy(path);
            _log.Write(JoinStep.WorkFileDestroyed, packageId, null);
        }
        catch (Exception)
        {
            // Logged but not fatal: a leftover scratch file must not roll back
            // a join that succeeded.
            _log.Write(JoinStep.WorkFileDestroyed, packageId, ErrorCodes.Display(ClientError.WorkFileFailed));
        }
    }

    /// <summary>
    /// Restores DNS and clears the pending file. If the restore throws, the file stays so
    /// RecoverInterruptedRun can try again at the next start. The log gets DnsRestored, then
    /// JoinFailed; when restoring failed, JoinFailed is followed by a DnsRestored line with the
    /// DnsRestoreFailed code.
    /// </summary>
    private ApplyResult Fail(ClientError error, DnsSnapshot snapshot, Guid packageId, IProgress<ApplyStage>? progress)
    {
        if (progress != null) progress.Report(ApplyStage.RestoringDns);

        bool restored;
        try
        {
            _dns.Restore(snapshot);
            _backup.ClearPending();
            restored = true;
            _log.Write(JoinStep.DnsRestored, packageId, null);
        }
        catch (Exception)
        {
            restored = false;
        }

        _log.Write(JoinStep.JoinFailed, packageId, ErrorCodes.Display(error));
        if (!restored) _log.Write(JoinStep.DnsRestored, packageId, ErrorCodes.Display(ClientError.DnsRestoreFailed));

        return new ApplyResult(false, error, restored);
    }
}
