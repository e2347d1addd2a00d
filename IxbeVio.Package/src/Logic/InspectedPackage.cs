/*
 * Holds a package opened and checked once, exposing its parsed info publicly and its raw
 * bytes only inside the assembly.
 */
using IxbeVio.Core;

namespace IxbeVio.Package.Logic;

/// <summary>A verified, non-expired, not-yet-used envelope still awaiting its unlock code.</summary>
/// <remarks>A package that has been opened and checked once.</remarks>
public sealed class InspectedPackage
{
    internal InspectedPackage(byte[] bytes, IxbeVioPackageInfo info)
    {
        Bytes = bytes;
        Info = info;
    }

    internal byte[] Bytes { get; }

    /// <summary>The verified envelope metadata.</summary>
    public IxbeVioPackageInfo Info { get; }
}
