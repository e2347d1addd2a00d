namespace IxbeVio.Core;

/// <summary>Packaging tunables. Everything has defaults and bounds, so callers can pass none.</summary>
public sealed class IxbeVioPackageOptions
{
    /// <summary>Default validity. 72 hours.</summary>
    public static readonly TimeSpan DefaultValidity = TimeSpan.FromHours(72);

    /// <summary>1 minute.</summary>
    public static readonly TimeSpan MinValidity = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan MaxValidity = TimeSpan.FromDays(30);

    /// <summary>Lifetime from packaging; must lie in [<see cref="MinValidity"/>, <see cref="MaxValidity"/>]. Default 72 hours.</summary>
    public TimeSpan Validity { get; init; } = DefaultValidity;

    /// <summary>PBKDF2-HMAC-SHA256 iteration count. Must lie in [<see cref="KeyDerivation.MinIterations"/>, <see cref="KeyDerivation.MaxIterations"/>]; the chosen count is embedded in the package and enforced on read. Default <see cref="KeyDerivation.DefaultIterations"/>.</summary>
    public int Pbkdf2Iterations { get; init; } = KeyDerivation.DefaultIterations;

    /// <summary>Clock source for the expiry (and only) use of wall-clock time; defaults to the system clock. Inject a fake in tests to exercise expiry without sleeping.</summary>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;
}
