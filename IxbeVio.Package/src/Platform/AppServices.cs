/*
 * Builds the client's services once, at start, on the machine-wide folder of AppPaths: the join
 * log, the trusted key, the system inspector, the package opener with its attempt limit and
 * used-package registry, and the join workflow over the Windows seams. A trusted key that cannot
 * be loaded is kept as an error, which the check screen shows, rather than ending the start.
 */
using System.Security.Cryptography;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Platform;

/// <summary>The services every screen reaches through <c>MainWindow.Services</c>.</summary>
internal sealed class AppServices
{
    private AppServices(IJoinLog log, ISystemInspector inspector, ECDsa? trustedKey, ClientError? trustedKeyError,
        AttemptLimiter limiter, PackageOpener? opener, JoinWorkflow workflow)
    {
        Log = log;
        Inspector = inspector;
        TrustedKeyError = trustedKeyError;
        TrustedKeyFingerprint = trustedKey is null ? null : TrustedKey.Fingerprint(trustedKey);
        Limiter = limiter;
        Opener = opener;
        Workflow = workflow;
    }

    public IJoinLog Log { get; }

    public ISystemInspector Inspector { get; }

    /// <summary>Why the trusted key could not be loaded; null when it was.</summary>
    public ClientError? TrustedKeyError { get; }

    /// <summary>Shown on the About screen; null without a key.</summary>
    public string? TrustedKeyFingerprint { get; }

    /// <summary>The attempt limit behind <see cref="Opener"/>, read for the attempts left and the lock.</summary>
    public AttemptLimiter Limiter { get; }

    /// <summary>Null without a trusted key: no package can be checked then.</summary>
    public PackageOpener? Opener { get; }

    public JoinWorkflow Workflow { get; }

    /// <summary>What <see cref="RecoverInterruptedRun"/> found: see <see cref="JoinWorkflow.RecoverInterruptedRun"/>.</summary>
    public bool? InterruptedRunRecovered { get; private set; }

    public static AppServices Create()
    {
        var paths = AppPaths.ForMachine();
        var log = new FileJoinLog(paths.LogFile);

        ECDsa? key = null;
        ClientError? keyError = null;
        try
        {
            key = TrustedKey.LoadEmbedded(typeof(AppServices).Assembly);
        }
        catch (ClientErrorException error)
        {
            keyError = error.Error;
        }

        var limiter = new AttemptLimiter(paths.AttemptStateFile);
        var used = new UsedPackageRegistry(paths.UsedPackagesFile);
        var opener = key is null ? null : new PackageOpener(key, limiter, used, log);
        var workflow = new JoinWorkflow(
            new WindowsDnsConfigurator(),
            new WindowsDomainControllerProbe(),
            new WorkFileStore(paths.WorkDirectory),
            new WindowsDjoinRunner(),
            new DnsBackupStore(paths.DnsBackupFile, paths.DnsBeforeJoinFile),
            used,
            log,
            accounts: new WindowsDomainAccountVerifier(),
            logonScreen: new WindowsLogonScreen(),
            onlineJoiner: new WindowsOnlineJoiner());

        return new AppServices(log, new WindowsSystemInspector(), key, keyError, limiter, opener, workflow);
    }

    /// <summary>Puts back the DNS of a run that was switched off before it finished.</summary>
    public void RecoverInterruptedRun() => InterruptedRunRecovered = Workflow.RecoverInterruptedRun();
}
