/*
 * The rules the wizard's steps rest on: the preflight verdict, account names, the join log's
 * codes and rollover, the trusted key and the work files.
 */
using System.Security.Cryptography;
using IxbeVio.Package.Logic;

namespace IxbeVio.Tests.Logic;

/// <summary>
/// Checks the single rules under the wizard one at a time, each test on a fresh Rig whose temporary
/// folder is deleted in Dispose because xUnit disposes the class after every test. The preflight
/// table changes one fact per row, so each expected error pins the check that blocks. The log test
/// first proves that codes are filtered, then fills the log just past MaxBytes so that the next
/// write must roll it over. The key test feeds FromBase64 both a good P-256 key and inputs it must
/// refuse, and the work-file test checks fresh paths and their removal.
/// </summary>
public sealed class LogicRuleTests : IDisposable
{
    private readonly Rig _rig = new();

    public void Dispose() => _rig.Dispose();

    /// <summary>
    /// The facts are, in order, edition, domain membership, administrator, network and signature
    /// state. A null edition or a null membership gives SystemCheckFailed rather than a specific
    /// error, and both Core editions are refused even though every other fact passes.
    /// </summary>
    public static TheoryData<SystemFacts, bool, ClientError?> Verdicts => new()
    {
        { new("Professional", false, true, true, SelfSignatureState.Valid), true, null },
        { new("Core", false, true, true, SelfSignatureState.Valid), false, ClientError.UnsupportedEdition },
        { new("CoreSingleLanguage", false, true, true, SelfSignatureState.Valid), false, ClientError.UnsupportedEdition },
        { new(null!, false, true, true, SelfSignatureState.Valid), false, ClientError.SystemCheckFailed },
        { new("Enterprise", true, true, true, SelfSignatureState.Valid), false, ClientError.AlreadyInDomain },
        { new("Enterprise", null, true, true, SelfSignatureState.Valid), false, ClientError.SystemCheckFailed },
        { new("Enterprise", false, false, true, SelfSignatureState.Valid), false, ClientError.NotAdministrator },
        { new("Enterprise", false, true, false, SelfSignatureState.Valid), false, ClientError.NoNetwork },
        { new("Enterprise", false, true, true, SelfSignatureState.Invalid), false, ClientError.ApplicationTampered },
    };

    [Theory]
    [MemberData(nameof(Verdicts))]
    public void PreflightVerdicts(SystemFacts facts, bool canContinue, ClientError? blocking)
    {
        // In every row FirstBlockingError is null exactly when CanContinue is true.
        var result = Preflight.Evaluate(facts);
        Assert.Equal(canContinue, result.CanContinue);
        Assert.Equal(blocking, result.FirstBlockingError);
    }

    [Fact]
    public void UnsignedApp_WarnsWithoutBlocking()
    {
        // Unsigned differs from Invalid: the signature item still fails, but it is not blocking,
        // so the verdict lets the wizard go on.
        var result = Preflight.Evaluate(new("Professional", false, true, true, SelfSignatureState.Unsigned));
        Assert.True(result.CanContinue);
        var item = result.Items.Single(i => i.Check == PreflightCheck.ApplicationSignature);
        Assert.False(item.Passed);
        Assert.False(item.Blocking);
    }

    /// <summary>
    /// A domain before a backslash or after an @ is dropped and spaces are trimmed, even around the
    /// backslash. Null comes back for empty text, a domain alone, a 21-character name, a wildcard
    /// or dots only, while a single inner dot is kept.
    /// </summary>
    [Theory]
    [InlineData(@"CORP\jdoe", "jdoe")]
    [InlineData("jdoe@corp.example.com", "jdoe")]
    [InlineData(@" CORP\ jdoe ", "jdoe")]
    [InlineData("a.b", "a.b")]
    [InlineData("", null)]
    [InlineData(@"CORP\", null)]
    [InlineData("abcdefghijklmnopqrstu", null)]
    [InlineData("j*doe", null)]
    [InlineData("...", null)]
    public void AccountNames(string typed, string? expected) => Assert.Equal(expected, AccountName.Normalize(typed));

    [Fact]
    public void JoinLog_TakesOnlyClientCodes_AndRollsOver()
    {
        // Only the client's own codes are accepted: "TD-200" and free text throw
        // ArgumentException, while "TD-134" is written below.
        Assert.Throws<ArgumentException>(() => _rig.Log.Write(JoinStep.JoinFailed, errorCode: "TD-200"));
        Assert.Throws<ArgumentException>(() => _rig.Log.Write(JoinStep.JoinFailed, errorCode: "secret"));

        Directory.CreateDirectory(_rig.Paths.Root);
        // One byte over MaxBytes, so the next Write must roll the file over before appending.
        File.WriteAllText(_rig.Paths.LogFile, new string('x', (int)FileJoinLog.MaxBytes + 1));
        var id = Guid.NewGuid();
        _rig.Log.Write(JoinStep.JoinFailed, id, "TD-134");

        // The full old file moves unchanged to ".1", and the new log holds only the one line: the
        // fake clock's time in UTC with milliseconds, then the step, the code and the package id.
        Assert.Equal(FileJoinLog.MaxBytes + 1, new FileInfo(_rig.Paths.LogFile + ".1").Length);
        Assert.Equal($"2026-12-18T09:00:00.000Z JoinFailed TD-134 pachet={id}", Assert.Single(_rig.LogLines()));
    }

    [Fact]
    public void TrustedKey_RefusesAnythingButAP256PublicKey()
    {
        var spki = _rig.Key.ExportSubjectPublicKeyInfo();
        // Surrounding spaces and the newline must be trimmed before decoding; the fingerprint is
        // upper-case hex of the SHA-256 of the SubjectPublicKeyInfo bytes.
        using var key = TrustedKey.FromBase64(" " + Convert.ToBase64String(spki) + "\n");
        Assert.Equal(Convert.ToHexString(SHA256.HashData(spki)), TrustedKey.Fingerprint(key));

        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        // Bad base64, three stray bytes and a valid P-384 key all give TrustedKeyMissing, so the
        // curve is checked and not only the parsing.
        foreach (var text in new[] { "not base64!", Convert.ToBase64String([1, 2, 3]), Convert.ToBase64String(p384.ExportSubjectPublicKeyInfo()) })
            Assert.Equal(ClientError.TrustedKeyMissing, Assert.Throws<ClientErrorException>(() => TrustedKey.FromBase64(text)).Error);
    }

    [Fact]
    public void WorkFiles_AreNewEachTime_AndDestroyed()
    {
        var store = new WorkFileStore(_rig.Paths.WorkDirectory);
        // Writing the same bytes twice still gives two distinct paths inside WorkDirectory, and
        // Destroy on both leaves the folder empty.
        var first = store.Write([1, 2, 3]);
        var second = store.Write([1, 2, 3]);

        Assert.NotEqual(first, second);
        Assert.Equal(_rig.Paths.WorkDirectory, Path.GetDirectoryName(first));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(first));
        store.Destroy(first);
        store.Destroy(second);
        Assert.Empty(Directory.GetFiles(_rig.Paths.WorkDirectory));
    }
}
