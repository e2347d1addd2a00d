namespace IxbeVio.Core;

/// <summary>
/// Caller-chosen creation parameters.
/// Packaging tunables. Everything has defaults and bounds, so callers can pass none.
/// </summary>
public sealed class IxbeVioPackageOptions
{
    /// <summary>Default lifetime: 72 hours.</summary>
    public static readonly TimeSpan DefaultValidity = TimeSpan.FromHours(72);

    /// <summary>Shortest lifetime the tool allows.</summary>
    public static readonly TimeSpan MinValidity = TimeSpan.FromMinutes(1);

    /// <summary>Longest lifetime the tool allows.</summary>
    public static readonly TimeSpan MaxValidity = TimeSpan.FromDays(30);

    /// <summary>How long the package stays valid. The header stores only the
    /// whole-second expiry, so sub-second parts are dropped.</summary>
    /// <remarks>Lifetime from packaging; must lie in [<see cref="MinValidity"/>, <see cref="MaxValidity"/>]. Default 72 hours.</remarks>
    public TimeSpan Validity { get; init; } = DefaultValidity;

    /// <summary>PBKDF2-HMAC-SHA256 iterations. Written to the package header,
    /// so reading needs no matching setting.</summary>
    /// <remarks>Must lie in [<see cref="KeyDerivation.MinIterations"/>, <see cref="KeyDerivation.MaxIterations"/>]; the chosen count is embedded in the package and enforced on read. Default <see cref="KeyDerivation.DefaultIterations"/>.</remarks>
    public int Pbkdf2Iterations { get; init; } = KeyDerivation.DefaultIterations;

    /// <summary>
    /// Package without an unlock code. The key is derived from fixed key material,
    /// so reading needs no code; such a package must carry no djoin blob.
    /// </summary>
    public bool WithoutUnlockCode { get; init; }

    /// <summary>
    /// Clock for the expiry timestamp.
    /// </summary>
    /// <remarks>Clock source for the expiry (and only) use of wall-clock time; defaults to the system clock. Inject a fake in tests to exercise expiry without sleeping.</remarks>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;
}
