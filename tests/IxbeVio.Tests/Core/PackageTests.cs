/*
 * The library's jobs through its public calls: create a package, inspect it, open it with the
 * printed code (or none for a code-less package), and the ways reading refuses a package.
 */
using System.Net;
using System.Security.Cryptography;
using IxbeVio.Core;
using Microsoft.Extensions.Time.Testing;

namespace IxbeVio.Tests.Core;

/// <summary>
/// Exercises the package library end to end through its public calls, with one P-256 key that both
/// signs and verifies and a fake clock fixed at Now, so expiry instants can be compared exactly.
/// Each test builds a package through Create, which uses the lowest accepted PBKDF2 iteration count
/// and a one-hour validity, then reads it back with VerifyAndInspect or Open. Refusals are checked
/// by the IxbeVioError code carried in IxbeVioPackageException, fetched by ErrorOf, never by
/// message text. The tampering cases edit single bytes at the positions kept in
/// PackageLayoutOffsets.
/// </summary>
public sealed class PackageTests : IDisposable
{
    /// <summary>
    /// Fixed start for the fake clock; a package made by Create expires exactly one hour after it,
    /// as the first test asserts.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 18, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Signs in Create and verifies in every read, so packages here verify unless their bytes or
    /// the key are changed; disposed in Dispose.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly FakeTimeProvider _time = new(Now);

    public void Dispose() => _key.Dispose();

    /// <summary>
    /// Passing an empty array gives a payload without a djoin blob; null falls back to the three
    /// bytes 1, 2, 3.
    /// </summary>
    internal static IxbeVioPayload Payload(byte[]? blob = null) => new(
        "PC-042", "corp.example.com", [IPAddress.Parse("10.0.0.10"), IPAddress.Parse("fd00::53")], blob ?? [1, 2, 3]);

    /// <summary>
    /// The default iteration count is the lowest one accepted, which keeps key derivation fast;
    /// MinIterations - 1 is the out-of-range case tested below.
    /// </summary>
    private IxbeVioPackageResult Create(IxbeVioPayload payload, bool withoutCode = false, int iterations = KeyDerivation.MinIterations) =>
        IxbeVioPackageWriter.Create(payload, _key, new IxbeVioPackageOptions
        {
            Pbkdf2Iterations = iterations,
            Validity = TimeSpan.FromHours(1),
            TimeProvider = _time,
            WithoutUnlockCode = withoutCode,
        });

    /// <summary>
    /// Asserts that the call throws IxbeVioPackageException and hands back its error code for
    /// comparison.
    /// </summary>
    private static IxbeVioError ErrorOf(Action action) => Assert.Throws<IxbeVioPackageException>(action).Error;

    [Fact]
    public void CodedPackage_InspectsAndOpensWithThePrintedCode()
    {
        using var payload = Payload();
        var result = Create(payload);

        var info = IxbeVioPackageReader.VerifyAndInspect(result.PackageBytes, _key);
        Assert.Equal(result.Info.PackageId, info.PackageId);
        Assert.Equal(Now.AddHours(1), info.ExpiresAt);
        Assert.True(info.RequiresCode);
        Assert.Matches("^[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}$", result.UnlockCode);

        // Opening with the lowercased code shows that case does not matter when the code is
        // checked.
        using var opened = IxbeVioPackageReader.Open(result.PackageBytes, result.UnlockCode.ToLowerInvariant(), _key, Now);
        Assert.Equal("PC-042", opened.ComputerName);
        Assert.Equal("corp.example.com", opened.Domain);
        Assert.Equal(payload.DnsServers, opened.DnsServers);
        Assert.Equal(new byte[] { 1, 2, 3 }, opened.DjoinBlob.ToArray());
    }

    [Fact]
    public void CodeLessPackage_OpensWithoutCode()
    {
        // The blob is empty because Create refuses a blob on a code-less package, as
        // Create_RefusesOptionsOutOfRangeAndBlobWithoutCode shows.
        using var payload = Payload([]);
        var result = Create(payload, withoutCode: true);

        Assert.Equal(string.Empty, result.UnlockCode);
        Assert.False(IxbeVioPackageReader.VerifyAndInspect(result.PackageBytes, _key).RequiresCode);
        using var opened = IxbeVioPackageReader.Open(result.PackageBytes, string.Empty, _key, Now);
        Assert.False(opened.HasDjoinBlob);
        Assert.Equal("PC-042", opened.ComputerName);
    }

    [Fact]
    public void Open_RefusesWrongMalformedCodesAndExpiry()
    {
        using var payload = Payload();
        var result = Create(payload);
        string other;
        // Draws fresh codes until one differs from the real one, so the wrong-code case cannot
        // pass by chance.
        do other = UnlockCode.Generate(); while (other == result.UnlockCode);

        Assert.Equal(IxbeVioError.WrongCode, ErrorOf(() => IxbeVioPackageReader.Open(result.PackageBytes, other, _key, Now)));
        // Eight characters is malformed input and is refused as InvalidCodeFormat, not WrongCode.
        Assert.Equal(IxbeVioError.InvalidCodeFormat, ErrorOf(() => IxbeVioPackageReader.Open(result.PackageBytes, "ABCD-EFGH", _key, Now)));
        // Expiry is inclusive: the last second before it still opens.
        using (IxbeVioPackageReader.Open(result.PackageBytes, result.UnlockCode, _key, result.Info.ExpiresAt.AddSeconds(-1))) { }
        // ExpiresAt itself is already refused, so the open window ends just before it.
        Assert.Equal(IxbeVioError.Expired, ErrorOf(() => IxbeVioPackageReader.Open(result.PackageBytes, result.UnlockCode, _key, result.Info.ExpiresAt)));
    }

    [Fact]
    public void Reading_RefusesTamperedForeignAndMalformedPackages()
    {
        using var payload = Payload();
        var bytes = Create(payload).PackageBytes;

        var flipped = (byte[])bytes.Clone();
        // VerifyAndInspect takes no code, so this one-bit change in the ciphertext is caught by
        // the signature check alone.
        flipped[PackageLayoutOffsets.Ciphertext] ^= 0x01;
        Assert.Equal(IxbeVioError.InvalidSignature, ErrorOf(() => IxbeVioPackageReader.VerifyAndInspect(flipped, _key)));

        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A valid package checked against a different P-256 key fails the same way.
        Assert.Equal(IxbeVioError.InvalidSignature, ErrorOf(() => IxbeVioPackageReader.VerifyAndInspect(bytes, foreign)));

        // A package one byte short is refused as InvalidFormat rather than as a signature failure;
        // so is a zero-filled 200-byte buffer below.
        Assert.Equal(IxbeVioError.InvalidFormat, ErrorOf(() => IxbeVioPackageReader.VerifyAndInspect(bytes[..^1], _key)));
        Assert.Equal(IxbeVioError.InvalidFormat, ErrorOf(() => IxbeVioPackageReader.VerifyAndInspect(new byte[200], _key)));

        var future = (byte[])bytes.Clone();
        future[PackageLayoutOffsets.Version] = 3;
        // An unknown value in the version byte is refused as UnsupportedVersion.
        Assert.Equal(IxbeVioError.UnsupportedVersion, ErrorOf(() => IxbeVioPackageReader.VerifyAndInspect(future, _key)));

        // A coded package whose version byte is set to "no code" fails the signature, not the code.
        var downgraded = (byte[])bytes.Clone();
        downgraded[PackageLayoutOffsets.Version] = 2;
        Assert.Equal(IxbeVioError.InvalidSignature, ErrorOf(() => IxbeVioPackageReader.Open(downgraded, string.Empty, _key, Now)));
    }

    [Fact]
    public void Create_RefusesOptionsOutOfRangeAndBlobWithoutCode()
    {
        using var payload = Payload();
        Assert.Throws<ArgumentOutOfRangeException>(() => IxbeVioPackageWriter.Create(payload, _key,
            new IxbeVioPackageOptions { Validity = TimeSpan.FromSeconds(59) }));
        Assert.Throws<ArgumentOutOfRangeException>(() => IxbeVioPackageWriter.Create(payload, _key,
            new IxbeVioPackageOptions { Validity = TimeSpan.FromDays(30) + TimeSpan.FromSeconds(1) }));
        // Create refuses one iteration below the minimum with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => Create(payload, iterations: KeyDerivation.MinIterations - 1));
        // A code-less package with the default three-byte blob is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => Create(payload, withoutCode: true));

        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        // A P-384 signing key is refused, even with default options.
        Assert.Throws<ArgumentException>(() => IxbeVioPackageWriter.Create(payload, p384));
    }

    /// <summary>Offsets from the format's byte-layout table.</summary>
    private static class PackageLayoutOffsets
    {
        /// <summary>
        /// If the byte layout changes, these must follow, or the tampering tests edit the wrong
        /// field.
        /// </summary>
        public const int Version = 7;
        public const int Ciphertext = 69;
    }
}
