namespace IxbeVio.Core;

/// <summary>Failure outcome of package parsing / verification.</summary>
public enum IxbeVioError
{
    InvalidFormat = 101,
    UnsupportedVersion = 102,
    InvalidSignature = 103,
    Expired = 104,
    InvalidCodeFormat = 105,
    WrongCode = 106,
    InvalidPayload = 107,
}

public sealed class IxbeVioPackageException : Exception
{
    public IxbeVioPackageException(IxbeVioError error, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Error = error;
    }

    public IxbeVioError Error { get; }

    /// <summary>Display / log code of the outcome, e.g. TD-103.</summary>
    public string DisplayCode => $"TD-{(int)Error}";
}
