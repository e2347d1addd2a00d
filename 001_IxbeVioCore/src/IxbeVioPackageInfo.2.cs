namespace IxbeVio.Core;

/// <summary>
/// Cleartext metadata of an already parsed and authenticated package. Identifying info only;
/// the payload itself is never exposed without the unlock code.
/// </summary>
public sealed record IxbeVioPackageInfo(Guid PackageId, DateTimeOffset ExpiresAt)
{
    /// <summary>Whether <paramref name="utcNow"/> is at or past expiry (<see cref="IxbeVioError.Expired"/>).</summary>
    public bool IsExpiredAt(DateTimeOffset utcNow) => utcNow >= ExpiresAt;
}
