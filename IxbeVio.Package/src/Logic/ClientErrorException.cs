using System;
using IxbeVio.Core;

namespace IxbeVio.Package.Logic;

/// <summary>A client-facing failure with a stable, logged code.</summary>
public sealed class ClientErrorException(ClientError error, Exception? innerException = null)
    : Exception($"Client error {(int)error}.", innerException)
{
    public ClientError Error { get; } = error;
    public string DisplayCode => ErrorCodes.Display(Error);
}
