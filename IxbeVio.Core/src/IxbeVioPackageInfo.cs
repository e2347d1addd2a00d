/*
 * Holds a package's id, expiry and code requirement, as returned by the writer and by the reader
 * after its checks.
 */
namespace IxbeVio.Core;

/// <summary>
/// Package metadata that is readable without the unlock code.
/// <see cref="RequiresCode"/> is taken from the signed format-version byte,
/// so it can be trusted for selecting the opening step.
/// Cleartext metadata of an already parsed and authenticated package. Identifying info only;
/// the payload itself is never exposed without the unlock code.
/// </summary>
public sealed record IxbeVioPackageInfo(Guid PackageId, DateTimeOffset ExpiresAt, bool RequiresCode = true)
{
    /// <summary>Whether <paramref name="utcNow"/> is at or past expiry (<see cref="IxbeVioError.Expired"/>).</summary>
    /// <remarks>
    /// Expiry is inclusive: at exactly ExpiresAt the package already counts as expired.
    /// </remarks>
    public bool IsExpiredAt(DateTimeOffset utcNow) => utcNow >= ExpiresAt;
}
