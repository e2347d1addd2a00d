/*
 * Step 2 of the wizard: choosing the package file (PackageOpener.Inspect) and typing the code
 * (PackageOpener.Unlock) with the attempt limit behind it.
 */
using IxbeVio.Core;
using IxbeVio.Package.Logic;

namespace IxbeVio.Tests.Logic;

/// <summary>
/// Drives step 2 through Rig.Opener exactly as the wizard does: Inspect reads and verifies a
/// package file, or raw bytes, and Unlock checks the typed code through the shared AttemptLimiter.
/// Every outcome appends a step to the join log, and the tests read these steps back in order
/// through Rig.Steps. Packages come from the library's writer, signed with the rig's key and valid
/// for one hour on the rig's fake clock, so expiry and the lock can be reached by advancing time. A
/// second class makes sure that the key shipped with the client matches the development signing
/// key.
/// </summary>
public sealed class PackageStepTests : IDisposable
{
    private readonly Rig _rig = new();

    public void Dispose() => _rig.Dispose();

    /// <summary>
    /// The loop is needed because Generate is random and could return the real code; the result
    /// always differs from the code passed in.
    /// </summary>
    private static string OtherCode(string code)
    {
        string other;
        do other = UnlockCode.Generate(); while (other == code);
        return other;
    }

    [Fact]
    public void ChosenFile_IsInspected_AndOpensWithTheCode()
    {
        var (path, made) = _rig.WritePackage([7, 7, 7]);

        var package = _rig.Opener.Inspect(path);
        Assert.Equal(made.Info.PackageId, package.Info.PackageId);
        Assert.Contains("PackageSelected", _rig.Steps());

        // A wrong code throws the library's exception and uses up one attempt.
        Assert.Throws<IxbeVioPackageException>(() => _rig.Opener.Unlock(package, OtherCode(made.UnlockCode)));
        Assert.Equal(AttemptLimiter.MaxFailures - 1, _rig.Limiter.RemainingAttempts);

        using var payload = _rig.Opener.Unlock(package, made.UnlockCode);
        Assert.Equal("PC-042", payload.ComputerName);
        Assert.Equal(new byte[] { 7, 7, 7 }, payload.DjoinBlob.ToArray());
        // Success puts the count back to MaxFailures, so the earlier failure no longer counts.
        Assert.Equal(AttemptLimiter.MaxFailures, _rig.Limiter.RemainingAttempts);
        Assert.Equal(["PackageSelected", "UnlockFailed", "PackageOpened"], _rig.Steps());
    }

    [Fact]
    public void CodeLessPackage_OpensWithoutCode()
    {
        var (path, _) = _rig.WritePackage([], withoutCode: true);
        var package = _rig.Opener.Inspect(path);

        Assert.False(package.Info.RequiresCode);
        // With RequiresCode false an empty code is accepted, and an empty blob gives HasDjoinBlob
        // false.
        using var payload = _rig.Opener.Unlock(package, string.Empty);
        Assert.False(payload.HasDjoinBlob);
    }

    [Fact]
    public void Inspect_RefusesUnreadableUsedExpiredAndTamperedFiles()
    {
        var (path, made) = _rig.WritePackage([1]);

        var missing = Assert.Throws<ClientErrorException>(() => _rig.Opener.Inspect(path + ".missing"));
        Assert.Equal(ClientError.FileUnreadable, missing.Error);

        var big = Path.Combine(_rig.Paths.Root, "big.ixbevio");
        // A file of MaxFileBytes + 1 zero bytes is refused with the same FileUnreadable as a
        // missing file.
        File.WriteAllBytes(big, new byte[PackageOpener.MaxFileBytes + 1]);
        Assert.Equal(ClientError.FileUnreadable, Assert.Throws<ClientErrorException>(() => _rig.Opener.Inspect(big)).Error);

        var tampered = (byte[])made.PackageBytes.Clone();
        // Flipping the last byte breaks the signature; this goes through the byte-array Inspect,
        // so no file is involved.
        tampered[^1] ^= 0xFF;
        Assert.Equal(IxbeVioError.InvalidSignature,
            Assert.Throws<IxbeVioPackageException>(() => _rig.Opener.Inspect(tampered)).Error);

        // The file still verifies, but once its id is marked used Inspect refuses it.
        _rig.Used.MarkUsed(made.Info.PackageId);
        Assert.Equal(ClientError.PackageAlreadyUsed, Assert.Throws<ClientErrorException>(() => _rig.Opener.Inspect(path)).Error);

        var (fresh, _) = _rig.WritePackage([1]);
        // The fresh package was made at the current fake time with one hour of validity, so
        // advancing exactly one hour is already too late.
        _rig.Time.Advance(TimeSpan.FromHours(1));
        Assert.Equal(IxbeVioError.Expired, Assert.Throws<IxbeVioPackageException>(() => _rig.Opener.Inspect(fresh)).Error);

        // By their order the missing, oversized and tampered inputs log FileRejected, while the
        // used and expired packages log PackageRejected with their codes.
        Assert.Equal(["FileRejected", "FileRejected", "FileRejected", "PackageRejected", "PackageRejected"], _rig.Steps());
        Assert.Contains(_rig.LogLines(), line => line.Contains("PackageRejected TD-121"));
        Assert.Contains(_rig.LogLines(), line => line.Contains("PackageRejected TD-104"));
    }

    [Fact]
    public void FifthWrongCode_Locks_AndTheLockRefusesEvenTheRightCode()
    {
        var (path, made) = _rig.WritePackage([1]);
        var package = _rig.Opener.Inspect(path);
        var wrong = OtherCode(made.UnlockCode);

        // Each wrong code below the limit gives WrongCode, and the remaining count drops to 1.
        for (var left = AttemptLimiter.MaxFailures - 1; left > 0; left--)
        {
            var error = Assert.Throws<IxbeVioPackageException>(() => _rig.Opener.Unlock(package, wrong));
            Assert.Equal(IxbeVioError.WrongCode, error.Error);
            Assert.Equal(left, _rig.Limiter.RemainingAttempts);
        }
        // The failure that reaches MaxFailures throws TooManyAttempts instead of WrongCode and
        // starts the lock; since time has not moved, the whole LockDuration remains.
        var locked = Assert.Throws<ClientErrorException>(() => _rig.Opener.Unlock(package, wrong));
        Assert.Equal(ClientError.TooManyAttempts, locked.Error);
        Assert.True(_rig.Limiter.IsLocked(out var remaining));
        Assert.Equal(AttemptLimiter.LockDuration, remaining);

        // While the lock holds, even the right code is refused, and it is logged as UnlockLocked,
        // unlike UnlockLockedAfterAttempts, which was logged when the lock began.
        Assert.Equal(ClientError.TooManyAttempts,
            Assert.Throws<ClientErrorException>(() => _rig.Opener.Unlock(package, made.UnlockCode)).Error);
        Assert.Equal(["UnlockLockedAfterAttempts", "UnlockLocked"], _rig.Steps().TakeLast(2));

        // Advancing exactly LockDuration ends the lock; the right code then opens the package and
        // the count is full again.
        _rig.Time.Advance(AttemptLimiter.LockDuration);
        using var payload = _rig.Opener.Unlock(package, made.UnlockCode);
        Assert.Equal(AttemptLimiter.MaxFailures, _rig.Limiter.RemainingAttempts);
    }

    [Fact]
    public void CorruptAttemptState_Locks()
    {
        var (path, made) = _rig.WritePackage([1]);
        var package = _rig.Opener.Inspect(path);
        // The limiter treats this content as unreadable and locks, leaving no attempts even for
        // the right code.
        File.WriteAllText(_rig.Paths.AttemptStateFile, "failures=0\n");

        Assert.Equal(ClientError.TooManyAttempts,
            Assert.Throws<ClientErrorException>(() => _rig.Opener.Unlock(package, made.UnlockCode)).Error);
        Assert.Equal(0, _rig.Limiter.RemainingAttempts);
    }
}

/// <summary>
/// Signs a package with the PEM key from the stubs folder and verifies it with
/// TrustedSigningKey.b64, so a mismatch between the two keys fails here.
/// </summary>
public sealed class ShippedKeyTests
{
    [Fact]
    public void ClientTrustsPackagesSignedWithTheStubKey()
    {
        // The loop walks up from the test output folder to the folder that holds the solution
        // file.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "IxbeVio.slnx"))) root = Path.GetDirectoryName(root)!;
        using var signing = System.Security.Cryptography.ECDsa.Create();
        signing.ImportFromPem(File.ReadAllText(Path.Combine(root, "stubs", "dev-signing-key.pem")));
        using var trusted = TrustedKey.FromBase64(File.ReadAllText(Path.Combine(root, "IxbeVio.Package", "TrustedSigningKey.b64")));

        using var payload = Rig.Payload([1]);
        // MinIterations keeps key derivation fast; the reader must return the same Info that the
        // writer reported.
        var made = IxbeVioPackageWriter.Create(payload, signing, new IxbeVioPackageOptions { Pbkdf2Iterations = KeyDerivation.MinIterations });
        Assert.Equal(made.Info, IxbeVioPackageReader.VerifyAndInspect(made.PackageBytes, trusted));
    }
}
