/*
 * Attaches a IxbeVioError to each reading failure so callers can branch on the kind of fault and
 * show a short code. For example, InvalidSignature (value 103) displays as "TD-103".
 */
namespace IxbeVio.Core;

/// <summary>Errors raised while reading a .ixbevio package.</summary>
public enum IxbeVioError
{
    InvalidFormat = 101,
    UnsupportedVersion = 102,
    InvalidSignature = 103,
    Expired = 104,
    InvalidCodeFormat = 105,
    WrongCode = 106,
    InvalidPayload = 107
}

/// <summary>Failure outcome of package parsing / verification.</summary>
public sealed class IxbeVioPackageException : Exception
{
    public IxbeVioPackageException(IxbeVioError error, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Error = error;
    }

    public IxbeVioError Error { get; }

    /// <summary>Error code as the user sees it, e.g. "TD-103".</summary>
    public string DisplayCode => $"TD-{(int)Error}";
}
