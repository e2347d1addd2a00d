/*
 * Holds the validated join data and owns a private copy of the blob. Both constructors run every
 * field rule, so an instance always meets what serialization needs, whether it comes from a caller
 * or from the deserializer. Dispose zeroes that copy, after which DjoinBlob reads as zeros.
 */
using System.Net;

namespace IxbeVio.Core;

/// <summary>
/// Decrypted payload. Designed to be consumed in IxbeVio.exe memory only —
/// never log it or persist it outside a protected location.
/// The blob is zeroed on <see cref="Dispose"/>.
/// Provisioning data carried inside an encrypted package. A disposable,
/// non-cryptographic value the caller fully owns, including wiping <see cref="DjoinBlob"/> on
/// <see cref="Dispose"/>.
/// </summary>
public sealed class IxbeVioPayload : IDisposable
{
    private readonly byte[] _djoinBlob;

    /// <summary>Builds a payload. An empty <paramref name="djoinBlob"/>
    /// means a QR-package with no join blob yet.</summary>
    public IxbeVioPayload(
        string computerName,
        string domain,
        IEnumerable<IPAddress> dnsServers,
        byte[] djoinBlob)
        : this(computerName, domain, dnsServers, new ReadOnlySpan<byte>(djoinBlob ?? throw new ArgumentNullException(nameof(djoinBlob))))
    {
    }

    /// <summary><paramref name="djoinBlob"/> is copied, so callers stay free to zero their own buffer afterwards.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="dnsServers"/> is null.</exception>
    /// <exception cref="ArgumentException">Any field fails <see cref="PayloadValidation"/>, or the DNS list is duplicated or out of the 1..4 range.</exception>
    public IxbeVioPayload(
        string computerName,
        string domain,
        IEnumerable<IPAddress> dnsServers,
        ReadOnlySpan<byte> djoinBlob)
    {
        ArgumentNullException.ThrowIfNull(dnsServers);

        ThrowIfInvalid(PayloadValidation.CheckComputerName(computerName), nameof(computerName));
        ThrowIfInvalid(PayloadValidation.CheckDomain(domain), nameof(domain));

        var servers = new List<IPAddress>();
        foreach (var server in dnsServers)
        {
            ThrowIfInvalid(PayloadValidation.CheckDnsServer(server), nameof(dnsServers));
            // Each address is rebuilt from its bytes, so the stored list holds its own objects
            // rather than the caller's.
            var copy = new IPAddress(server.GetAddressBytes());
            if (servers.Contains(copy))
            {
                throw new ArgumentException("DNS server list contains a duplicate.", nameof(dnsServers));
            }
            servers.Add(copy);
        }
        // The count is checked after the loop, so a list of five servers has every entry validated
        // before the list is refused.
        if (servers.Count is < 1 or > PayloadValidation.MaxDnsServers)
        {
            throw new ArgumentException("Between 1 and 4 DNS servers are required.", nameof(dnsServers));
        }

        ThrowIfInvalid(PayloadValidation.CheckDjoinBlobLength(djoinBlob.Length), nameof(djoinBlob));

        ComputerName = computerName;
        Domain = domain;
        DnsServers = servers.AsReadOnly();
        // ToArray copies the span, so the caller's buffer and this payload never share memory, and
        // Dispose zeroes only this copy.
        _djoinBlob = djoinBlob.ToArray();
    }

    public string ComputerName { get; }
    public string Domain { get; }
    public IReadOnlyList<IPAddress> DnsServers { get; }

    /// <summary>False for a QR-package that brings no join blob yet.</summary>
    public bool HasDjoinBlob => _djoinBlob.Length > 0;

    /// <summary>Empty when <see cref="HasDjoinBlob"/> is false.</summary>
    public ReadOnlyMemory<byte> DjoinBlob => _djoinBlob;

    /// <summary>Zeroes this payload's in-memory copy of <see cref="DjoinBlob"/>.</summary>
    public void Dispose() => System.Security.Cryptography.CryptographicOperations.ZeroMemory(_djoinBlob);

    private static void ThrowIfInvalid(string? problem, string paramName)
    {
        if (problem is not null)
        {
            throw new ArgumentException(problem, paramName);
        }
    }
}
