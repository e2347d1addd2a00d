/*
 * The client's logic wired as AppServices wires it, on an AppPaths under a temporary folder, with
 * fakes standing in only for the Windows seams (DNS, domain controller, djoin, account, logon
 * screen, online join). The fakes record what they were asked.
 */
using System.Net;
using System.Security;
using System.Security.Cryptography;
using IxbeVio.Core;
using IxbeVio.Package.Logic;
using Microsoft.Extensions.Time.Testing;

namespace IxbeVio.Tests.Logic;

/// <summary>
/// Wires one set of the client's services on an AppPaths whose root is a GUID-named temporary
/// folder, with a fake clock set to Start and a new P-256 key. The limiter, used-package registry,
/// log and clock are single instances shared by PackageOpener and JoinWorkflow, so a test can act
/// through one and check the effects through another, or through the log file read back with
/// LogLines. FakeDns and FakeDomain record every call and can be told to fail or return set
/// statuses, and FakeDomain fills each of the domain slots in the workflow. Dispose frees the key
/// and deletes the folder if anything created it.
/// </summary>
internal sealed class Rig : IDisposable
{
    /// <summary>
    /// A fixed start makes the log timestamps exactly predictable in assertions.
    /// </summary>
    public static readonly DateTimeOffset Start = new(2026, 12, 18, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The GUID gives each rig its own folder, so tests never share files; the folder is not
    /// created here but only when something writes.
    /// </summary>
    public readonly AppPaths Paths = new(Path.Combine(Path.GetTempPath(), "ixbevio-tests-" + Guid.NewGuid().ToString("N")));
    public readonly FakeTimeProvider Time = new(Start);
    /// <summary>
    /// This key both signs the packages in WritePackage and is the opener's trusted key, so the
    /// rig's packages verify.
    /// </summary>
    public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public readonly FakeDns Dns = new();
    public readonly FakeDomain Domain = new();
    /// <summary>
    /// Sleeps.Add is handed to the workflow as a delegate, so each pause it asks for is recorded
    /// here and never waited.
    /// </summary>
    public readonly List<TimeSpan> Sleeps = [];
    public readonly FileJoinLog Log;
    public readonly AttemptLimiter Limiter;
    public readonly UsedPackageRegistry Used;
    public readonly DnsBackupStore Backup;
    public readonly PackageOpener Opener;
    public readonly JoinWorkflow Workflow;

    public Rig()
    {
        // These are built first because the opener and the workflow take them in their
        // constructors.
        Log = new FileJoinLog(Paths.LogFile, Time);
        Limiter = new AttemptLimiter(Paths.AttemptStateFile, Time);
        Used = new UsedPackageRegistry(Paths.UsedPackagesFile);
        Backup = new DnsBackupStore(Paths.DnsBackupFile, Paths.DnsBeforeJoinFile);
        Opener = new PackageOpener(Key, Limiter, Used, Log, Time);
        // The same FakeDomain goes into every domain slot, so its fields record all the domain
        // calls of a run.
        Workflow = new JoinWorkflow(Dns, Domain, new WorkFileStore(Paths.WorkDirectory), Domain, Backup, Used, Log,
            Sleeps.Add, Domain, Domain, Domain);
    }

    public void Dispose()
    {
        Key.Dispose();
        // The Exists check covers tests that never wrote a file.
        if (Directory.Exists(Paths.Root)) Directory.Delete(Paths.Root, recursive: true);
    }

    public static IxbeVioPayload Payload(byte[] blob) => new(
        "PC-042", "corp.example.com", [IPAddress.Parse("10.0.0.10"), IPAddress.Parse("10.0.0.11")], blob);

    /// <summary>A package made by the library, written to a file as the technician sends it.</summary>
    public (string Path, IxbeVioPackageResult Result) WritePackage(byte[] blob, bool withoutCode = false)
    {
        using var payload = Payload(blob);
        // MinIterations keeps each package fast to make, and the fake clock starts the one-hour
        // validity at the current test time.
        var result = IxbeVioPackageWriter.Create(payload, Key, new IxbeVioPackageOptions
        {
            Pbkdf2Iterations = KeyDerivation.MinIterations,
            Validity = TimeSpan.FromHours(1),
            TimeProvider = Time,
            WithoutUnlockCode = withoutCode,
        });
        Directory.CreateDirectory(Paths.Root);
        // The file is named after the package id, so several packages in one test do not overwrite
        // each other.
        var path = System.IO.Path.Combine(Paths.Root, result.Info.PackageId + ".ixbevio");
        File.WriteAllBytes(path, result.PackageBytes);
        return (path, result);
    }

    /// <summary>The step names logged so far, in order.</summary>
    public List<string> Steps() => LogLines().Select(line => line.Split(' ')[1]).ToList();

    /// <summary>
    /// An empty array comes back before the first write, since the log file does not exist yet.
    /// </summary>
    public string[] LogLines() => File.Exists(Paths.LogFile) ? File.ReadAllLines(Paths.LogFile) : [];

    public static DomainSignIn SignIn(string name = @"CORP\jdoe") => new(name, Secure("old-Passw0rd"));

    /// <summary>
    /// The SecureString is built one character at a time, because its constructor does not take a
    /// string.
    /// </summary>
    public static SecureString Secure(string text)
    {
        var secure = new SecureString();
        foreach (var c in text) secure.AppendChar(c);
        return secure;
    }
}

/// <summary>
/// Capture returns Current as the test set it, and Apply and Restore either throw when their flag
/// is set or record what they were given.
/// </summary>
internal sealed class FakeDns : IDnsConfigurator
{
    /// <summary>
    /// One interface by default: index 7 with a single server.
    /// </summary>
    public DnsSnapshot Current = new([new InterfaceDns("{NIC-1}", 7, ["192.168.1.1"], [])]);
    public IReadOnlyList<IPAddress>? Applied;
    public DnsSnapshot? Restored;
    public bool FailApply;
    public bool FailRestore;

    public DnsSnapshot Capture() => Current;

    public void Apply(IReadOnlyList<IPAddress> servers, DnsSnapshot onInterfaces)
    {
        if (FailApply) throw new InvalidOperationException("netsh failed");
        Applied = servers;
    }

    public void Restore(DnsSnapshot snapshot)
    {
        if (FailRestore) throw new AggregateException("DNS restore failed.");
        Restored = snapshot;
    }
}

/// <summary>The domain side: controller probe, djoin, account check, online join and logon screen.</summary>
internal sealed class FakeDomain : IDomainControllerProbe, IDjoinRunner, IDomainAccountVerifier, IOnlineJoiner, ILogonScreen
{
    /// <summary>
    /// HasDomainController answers false for this many calls and true after them: with 2, calls 1
    /// and 2 miss and call 3 hits, and with 0 the first call hits.
    /// </summary>
    public int ProbeMissesBeforeHit;
    public int ProbeCalls;
    public int DjoinExitCode;
    public byte[]? DjoinSawContent;
    public string? DjoinFile;
    /// <summary>
    /// Verify takes results from the queue while more than one is left, then keeps returning the
    /// last one; by default it returns Valid with "CORP".
    /// </summary>
    public Queue<AccountCheckResult> Checks = new([new AccountCheckResult(AccountCheckStatus.Valid, "CORP")]);
    public List<string> VerifiedPasswords = [];
    public int ChangeStatus;
    public int JoinStatus;
    public (string Domain, string? Netbios, string Computer, string User)? Joined;
    public (string Domain, string? Netbios, string User)? DefaultUser;
    public bool FailDefaultUser;
    public bool FailHide;
    public string? HiddenAccount = "Admin";

    public bool HasDomainController(string domain) => ++ProbeCalls > ProbeMissesBeforeHit;

    public int RequestOfflineJoin(string blobFile)
    {
        DjoinFile = blobFile;
        // The content is read at the moment of the call, so a test can check what was on disk even
        // after the work file has been destroyed.
        DjoinSawContent = File.ReadAllBytes(blobFile);
        return DjoinExitCode;
    }

    public AccountCheckResult Verify(string domain, DomainSignIn account)
    {
        // The password is copied out of the SecureString into a plain string, so tests can assert
        // which passwords were checked.
        VerifiedPasswords.Add(new System.Net.NetworkCredential(string.Empty, account.Password).Password);
        return Checks.Count > 1 ? Checks.Dequeue() : Checks.Peek();
    }

    public int ChangePassword(string domain, DomainSignIn account, SecureString newPassword) => ChangeStatus;

    public int Join(string domain, string? netbiosDomain, string computerName, DomainSignIn account)
    {
        Joined = (domain, netbiosDomain, computerName, account.UserName);
        return JoinStatus;
    }

    public void SetDefaultUser(string domain, string? netbiosDomain, string userName)
    {
        if (FailDefaultUser) throw new UnauthorizedAccessException();
        DefaultUser = (domain, netbiosDomain, userName);
    }

    /// <summary>
    /// The hidden account name is returned as set, including null, unless FailHide makes the call
    /// throw.
    /// </summary>
    public string? HideCurrentLocalAccount() => FailHide ? throw new UnauthorizedAccessException() : HiddenAccount;
}
