using System;
using System.Security;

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
    AccountRequired = 137,
    AccountRejected = 138,
    DomainControllerUnreachable = 139,
    AccountMustChangePassword = 140,
    PasswordChangeFailed = 141,
    OnlineJoinFailed = 142,
    MachineAccountQuotaExceeded = 143,
    LogonUserNotSet = 144,
    LocalAccountNotHidden = 145,

    Unexpected = 199,
}

public enum ApplyStage
{
    SavingDns,
    SettingDns,
    FindingDomainController,
    VerifyingAccount,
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
    UnlockLockedAfterAttempts,
    FileRejected,
    PackageOpened,
    UserConfirmed,
    UserCancelled,
    DnsSaved,
    DnsSet,
    DomainControllerFound,
    AccountVerified,
    AccountRejected,
    PasswordChanged,
    WorkFileWritten,
    DjoinSucceeded,
    WorkFileDestroyed,
    PackageMarkedUsed,
    LogonUserSet,
    LocalAccountHidden,
    OnlineJoinSucceeded,
    DnsRestored,
    JoinSucceeded,
    JoinFailed,
    Failed,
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
    void Write(JoinStep step, Guid? packageId = null, string? errorCode = null);
}

/// <summary>Checks a domain account from this not-yet-joined computer.</summary>
public interface IDomainAccountVerifier
{
    AccountCheckResult Verify(string domain, DomainSignIn account);

    /// <returns>0 when the password was changed, else the status the domain gave.</returns>
    int ChangePassword(string domain, DomainSignIn account, SecureString newPassword);
}

/// <summary>What the logon screen offers after the join.</summary>
public interface ILogonScreen
{
    void SetDefaultUser(string domain, string? netbiosDomain, string userName);

    /// <returns>The hidden local account's name, or null when no account was hidden.</returns>
    string? HideCurrentLocalAccount();
}

/// <summary>Joins the computer to the domain with the user's account (no djoin blob).</summary>
public interface IOnlineJoiner
{
    /// <returns>0, or a Win32/NetSetup status such as 8557.</returns>
    int Join(string domain, string? netbiosDomain, string computerName, DomainSignIn account);
}
