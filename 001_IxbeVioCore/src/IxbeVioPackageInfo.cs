/*
 * Holds a package's id, expiry and code requirement, as returned by the writer and by the reader
 * after its checks.
 */
namespace IxbeVio.Core;

/// <summary>
/// Package metadata that is readable without the unlock code.
/// <see cref="RequiresCode"/> is taken from the signed format-version byte,
/// so it can be trusted for selecting the opening step.
/// </summary>
public sealed record IxbeVioPackageInfo(Guid PackageId, DateTimeOffset ExpiresAt, bool RequiresCode = true)
{
    /// <summary>
    /// Expiry is inclusive: at exactly ExpiresAt the package already counts as expired.
    /// </summary>
    public bool IsExpiredAt(DateTimeOffset utcNow) => utcNow >= ExpiresAt;
}
