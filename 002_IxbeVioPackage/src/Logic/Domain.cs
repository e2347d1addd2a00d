using System;

namespace IxbeVio.Package.Logic;

public enum ClientError
{
    UnsupportedEdition = 110,
    AlreadyInDomain = 111,
    NotAdministrator = 112,
    NoNetwork = 113,
    SystemCheckFailed = 114,
    ApplicationTampered = 115,
    TrustedKeyMissing = 116,
    AlreadyRunning = 117,

    FileUnreadable = 120,
    PackageAlreadyUsed = 121,
    TooManyAttempts = 122,
    AttemptStateUnavailable = 123,

    DnsBackupFailed = 130,
    DnsSetFailed = 131,
    DomainControllerNotFound = 132,
    WorkFileFailed = 133,
    DjoinFailed = 134,
    DnsRestoreFailed = 135,
    MarkUsedFailed = 136,

    Unexpected = 199,
}

public enum ApplyStage
{
    SavingDns,
    SettingDns,
    FindingDomainController,
    ApplyingPackage,
    Finishing,
    RestoringDns,
}

public enum JoinStep
{
    AppStarted,
    AppClosed,
    PreflightPassed,
    PreflightFailed,
    PendingDnsRestored,
    PendingDnsRestoreFailed,
    PackageSelected,
    PackageRejected,
    UnlockFailed,
    UnlockLocked,
    PackageOpened,
    UserConfirmed,
    UserCancelled,
    DnsSaved,
    DnsSet,
    DomainControllerFound,
    WorkFileWritten,
    DjoinSucceeded,
    WorkFileDestroyed,
    PackageMarkedUsed,
    DnsRestored,
    JoinSucceeded,
    JoinFailed,
    RestartRequested,
}

public interface ISystemInspector
{
    SystemFacts Inspect();
}

/// <summary>
/// Writes the djoin blob to a temporary file.
/// </summary>
public interface IWorkFileStore
{
    /// <returns>Full path of the created file.</returns>
    string Write(ReadOnlySpan<byte> content);
    void Destroy(string path);
}

public interface IDomainControllerProbe
{
    bool HasDomainController(string domain);
}

public interface IDjoinRunner
{
    int RequestOfflineJoin(string blobFile);
}

/// <summary>Best-effort operational record: no secrets, no package contents.</summary>
public interface IJoinLog
{
    void Write(JoinStep step, Guid? packageId = null, string errorCode = null);
}
