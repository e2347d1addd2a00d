using IxbeVio.Core;

namespace IxbeVio.Package.Logic;

/// <summary>The outcome of <see cref="JoinWorkflow.Apply"/>.</summary>
/// <param name="Succeeded">True only when djoin.exe exited 0.</param>
/// <param name="Error">The client error when <paramref name="Succeeded"/> is false; otherwise the
/// non-blocking warning from marking the package used, or null on a clean success.</param>
/// <param name="DnsRestored">True when the computer's DNS was put back to its pre-join state.</param>
public sealed record ApplyResult(bool Succeeded, ClientError? Error, bool DnsRestored);

/// <summary>
/// The apply sequence, with every side effect behind a seam:
/// save DNS -> set DNS -> find a DC (5 tries, 2s) -> write work file -> run djoin.exe ->
/// destroy work file -> mark used. On any failure after DNS was changed, DNS is restored from
/// the in-memory snapshot and the persisted one is cleared.
/// </summary>
public sealed class JoinWorkflow
{
    /// <summary>The fixed number of DC probe attempts.</summary>
    public const int DomainControllerAttempts = 5;

    /// <summary>Seconds waited between DC probe attempts.</summary>
    public static readonly TimeSpan DomainControllerRetryDelay = TimeSpan.FromSeconds(2);

    private readonly IDnsConfigurator _dns;
    private readonly IDomainControllerProbe _probe;
    private readonly IWorkFileStore _workFiles;
    private readonly IDjoinRunner _djoin;
    private readonly DnsBackupStore _backup;
    private readonly UsedPackageRegistry _used;
    private readonly IJoinLog _log;
    private readonly Action<TimeSpan> _sleep;

    /// <param name="sleep">Wait between DC probe attempts; defaults to <see cref="Thread.Sleep(TimeSpan)"/>.</param>
    public JoinWorkflow(
        IDnsConfigurator dns,
        IDomainControllerProbe probe,
        IWorkFileStore workFiles,
        IDjoinRunner djoin,
        DnsBackupStore backup,
        UsedPackageRegistry used,
        IJoinLog log,
        Action<TimeSpan>? sleep = null)
    {
        _dns = dns;
        _probe = probe;
        _workFiles = workFiles;
        _djoin = djoin;
        _backup = backup;
        _used = used;
        _log = log;
        _sleep = sleep ?? Thread.Sleep;
    }

    /// <summary>Joins the computer to the domain described by <paramref name="payload"/>.</summary>
    public ApplyResult Apply(IxbeVioPayload payload, Guid packageId, IProgress<ApplyStage>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(payload);

        progress?.Report(ApplyStage.SavingDns);
        DnsSnapshot snapshot;
        try
        {
            snapshot = _dns.Capture();
            if (snapshot.Interfaces.Count == 0)
            {
                throw new ClientErrorException(ClientError.NoNetwork);
            }
            _backup.SavePending(snapshot);
        }
        catch (Exception exception)
        {
            var error = exception is ClientErrorException { Error: ClientError.NoNetwork }
                ? ClientError.NoNetwork
                : ClientError.DnsSetFailed;
            _log.Write(JoinStep.JoinFailed, packageId, ErrorCodes.Display(error));
            return new ApplyResult(false, error, DnsRestored: true);
        }
        _log.Write(JoinStep.DnsSaved, packageId);

        ClientError? current = null;
        try
        {
            progress?.Report(ApplyStage.SettingDns);
            current = ClientError.DnsSetFailed;
            _dns.Apply(payload.DnsServers, snapshot);
            _log.Write(JoinStep.DnsSet, packageId);

            progress?.Report(ApplyStage.FindingDomainController);
            current = ClientError.DomainControllerNotFound;
            if (!FindDomainController(payload.Domain))
            {
                return Fail(ClientError.DomainControllerNotFound, snapshot, packageId, progress);
            }
            _log.Write(JoinStep.DomainControllerFound, packageId);

            progress?.Report(ApplyStage.ApplyingPackage);
            current = ClientError.WorkFileFailed;
            var workPath = _workFiles.Write(payload.DjoinBlob.Span);
            _log.Write(JoinStep.WorkFileWritten, packageId);
            int exitCode;
            try
            {
                current = ClientError.DjoinFailed;
                exitCode = _djoin.RequestOfflineJoin(workPath);
            }
            finally
            {
                // The work file is destroyed on success and failure alike.
                DestroyWorkFile(workPath, packageId);
            }

            if (exitCode != 0)
            {
                return Fail(ClientError.DjoinFailed, snapshot, packageId, progress);
            }
            _log.Write(JoinStep.DjoinSucceeded, packageId);
        }
        catch (Exception)
        {
            // A failure is classified by the step that was running when it happened.
            return Fail(current ?? ClientError.Unexpected, snapshot, packageId, progress);
        }

        progress?.Report(ApplyStage.Finishing);
        _backup.Complete();

        // The join itself succeeded: a failed checkpoint is a warning on the result (and in the
        // log), never a rollback and never a hidden "joined, package not used" state.
        ClientError? warning = null;
        try
        {
            _used.MarkUsed(packageId);
            _log.Write(JoinStep.PackageMarkedUsed, packageId);
        }
        catch (ClientErrorException exception)
        {
            warning = exception.Error;
            _log.Write(JoinStep.PackageMarkedUsed, packageId, exception.DisplayCode);
        }

        _log.Write(JoinStep.JoinSucceeded, packageId);
        return new ApplyResult(true, warning, DnsRestored: false);
    }

    /// <summary>
    /// Restores DNS left changed by a process that died mid-join.
    /// Returns null when no pending snapshot exists.
    /// </summary>
    public bool? RecoverInterruptedRun()
    {
        var snapshot = _backup.LoadPending();
        if (snapshot is null)
        {
            // A pending file that cannot be read is not evidence that DNS was restored.
            if (_backup.HasPending)
            {
                _log.Write(JoinStep.PendingDnsRestored, errorCode: ErrorCodes.Display(ClientError.DnsRestoreFailed));
                return false;
            }
            return null;
        }

        try
        {
            _dns.Restore(snapshot);
            _backup.ClearPending();
            _log.Write(JoinStep.PendingDnsRestored);
            return true;
        }
        catch (Exception)
        {
            _log.Write(JoinStep.PendingDnsRestored, errorCode: ErrorCodes.Display(ClientError.DnsRestoreFailed));
            return false;
        }
    }

    /// <summary>Probes the DC up to <see cref="DomainControllerAttempts"/> times with a delay between.</summary>
    /// <remarks>Probe exceptions are treated as a failed attempt: a thrown probe must never
    /// skip the configured retries and the DNS restore that follows no-DC.</remarks>
    private bool FindDomainController(string domain)
    {
        for (var attempt = 1; attempt <= DomainControllerAttempts; attempt++)
        {
            try
            {
                if (_probe.HasDomainController(domain))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            if (attempt < DomainControllerAttempts)
            {
                _sleep(DomainControllerRetryDelay);
            }
        }
        return false;
    }

    private void DestroyWorkFile(string path, Guid packageId)
    {
        try
        {
            _workFiles.Destroy(path);
            _log.Write(JoinStep.WorkFileDestroyed, packageId);
        }
        catch (Exception)
        {
            _log.Write(JoinStep.WorkFileDestroyed, packageId, ErrorCodes.Display(ClientError.WorkFileFailed));
        }
    }

    private ApplyResult Fail(ClientError error, DnsSnapshot snapshot, Guid packageId, IProgress<ApplyStage>? progress)
    {
        progress?.Report(ApplyStage.RestoringDns);
        bool restored;
        try
        {
            _dns.Restore(snapshot);
            _backup.ClearPending();
            restored = true;
            _log.Write(JoinStep.DnsRestored, packageId);
        }
        catch (Exception)
        {
            restored = false;
        }
        _log.Write(JoinStep.JoinFailed, packageId, ErrorCodes.Display(error));
        if (!restored)
        {
            _log.Write(JoinStep.JoinFailed, packageId, ErrorCodes.Display(ClientError.DnsRestoreFailed));
        }
        return new ApplyResult(false, error, restored);
    }
}
