namespace IxbeVio.Core;

/// <summary>
/// Output of <see cref="IxbeVioPackageWriter.Create"/>. The unlock code is returned exactly
/// once, here; it is not recoverable from the package bytes afterwards.
/// Returned by Create, and its constructor is internal, so only the writer produces one.
/// </summary>
public sealed class IxbeVioPackageResult
{
    internal IxbeVioPackageResult(byte[] packageBytes, string unlockCode, IxbeVioPackageInfo info)
    {
        PackageBytes = packageBytes;
        UnlockCode = unlockCode;
        Info = info;
    }

    /// <summary>The complete <c>.ixbevio</c> file content, ready to write to disk as-is (already signed; nothing more to add).</summary>
    public byte[] PackageBytes { get; }

    /// <summary>Unlock code to hand to the user, formatted like "XXXX-XXXX-XXXX";
    /// empty for a package without unlock code.</summary>
    /// <remarks>Shown to the operator once; never stored anywhere by this library and never derivable from <see cref="PackageBytes"/> afterwards.</remarks>
    public string UnlockCode { get; }

    /// <summary>
    /// Built from the same values written into the header, so it matches what VerifyAndInspect
    /// returns for PackageBytes.
    /// </summary>
    /// <remarks>Package id and absolute UTC expiry of the package.</remarks>
    public IxbeVioPackageInfo Info { get; }
}
