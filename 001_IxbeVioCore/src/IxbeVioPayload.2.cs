using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace IxbeVio.Core;

/// <summary>
/// Provisioning data carried inside an encrypted package. A disposable,
/// non-cryptographic value the caller fully owns, including wiping <see cref="DjoinBlob"/> on
/// <see cref="Dispose"/>.
/// </summary>
public sealed class IxbeVioPayload : IDisposable
{
    private readonly byte[] _djoinBlob;

    public IxbeVioPayload(string computerName, string domain, IEnumerable<IPAddress> dnsServers, byte[] djoinBlob)
        : this(computerName, domain, dnsServers, (ReadOnlySpan<byte>)(djoinBlob ?? throw new ArgumentNullException(nameof(djoinBlob)))) { }

    /// <summary><paramref name="djoinBlob"/> is copied, so callers stay free to zero their own buffer afterwards.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="dnsServers"/> is null.</exception>
    /// <exception cref="ArgumentException">Any field fails <see cref="PayloadValidation"/>, or the DNS list is duplicated or out of the 1..4 range.</exception>
    public IxbeVioPayload(string computerName, string domain, IEnumerable<IPAddress> dnsServers, ReadOnlySpan<byte> djoinBlob)
    {
        ArgumentNullException.ThrowIfNull(dnsServers);

        ThrowIfInvalid(PayloadValidation.CheckComputerName(computerName), nameof(computerName));
        ThrowIfInvalid(PayloadValidation.CheckDomain(domain), nameof(domain));

        var normalizedDns = new List<IPAddress>();
        foreach (var dns in dnsServers)
        {
            ThrowIfInvalid(PayloadValidation.CheckDnsServer(dns), nameof(dnsServers));
            var copy = new IPAddress(dns.GetAddressBytes());
            if (normalizedDns.Contains(copy))
            {
                throw new ArgumentException("DNS server list contains a duplicate.", nameof(dnsServers));
            }
            normalizedDns.Add(copy);
        }
        if (normalizedDns.Count is < 1 or > PayloadValidation.MaxDnsServers)
        {
            throw new ArgumentException("Between 1 and " + PayloadValidation.MaxDnsServers + " DNS servers are required.", nameof(dnsServers));
        }

        ThrowIfInvalid(PayloadValidation.CheckDjoinBlobLength(djoinBlob.Length), nameof(djoinBlob));

        ComputerName = computerName;
        Domain = domain;
        DnsServers = normalizedDns.AsReadOnly();
        _djoinBlob = djoinBlob.ToArray();
    }

    public string ComputerName { get; }
    public string Domain { get; }
    public IReadOnlyList<IPAddress> DnsServers { get; }
    public ReadOnlyMemory<byte> DjoinBlob => _djoinBlob;

    /// <summary>Zeroes this payload's in-memory copy of <see cref="DjoinBlob"/>.</summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(_djoinBlob);

    private static void ThrowIfInvalid(string? problem, string paramName)
    {
        if (problem is not null)
        {
            throw new ArgumentException(problem, paramName);
        }
    }
}
