namespace IxbeVio.Core;

/// <summary>
/// Output of <see cref="IxbeVioPackageWriter.Create"/>. The unlock code is returned exactly
/// once, here; it is not recoverable from the package bytes afterwards.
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

    /// <summary>The <see cref="Core.UnlockCode"/>-formatted code. Shown to the operator once; never stored anywhere by this library and never derivable from <see cref="PackageBytes"/> afterwards.</summary>
    public string UnlockCode { get; }

    /// <summary>Package id and absolute UTC expiry of the package.</summary>
    public IxbeVioPackageInfo Info { get; }
}
