/*
 * Holds a package opened and checked once, exposing its parsed info publicly and its optional raw
 * bytes only inside the assembly.
 */
using IxbeVio.Core;

namespace IxbeVio.Package.Logic;

/// <summary>
/// A package that has been opened and checked once — whether it is TDG1 or a
/// legacy TD1, and by which is a detail of how it was opened.
/// </summary>
public sealed class InspectedPackage
{
    internal InspectedPackage(byte[]? bytes, IxbeVioPackageInfo info)
    {
        Bytes = bytes;
        Info = info;
    }

    internal byte[]? Bytes { get; }

    public IxbeVioPackageInfo Info { get; }
}
