using System.Net;
using System.Net.Sockets;

namespace IxbeVio.Core;

/// <summary>
/// Content checks for package payload fields. Each method returns <c>null</c> when the
/// value is valid, or a human readable problem description when it is not.
/// Functional tests may use these to validate generated test inputs.
/// </summary>
public static class PayloadValidation
{
    /// <summary>NetBIOS label limit; the name must also pass the DNS LDH label rules below.</summary>
    public const int MaxComputerNameLength = 15;

    public const int MaxDomainLength = 255;

    /// <summary>Largest number of DNS servers a payload may carry.</summary>
    public const int MaxDnsServers = 4;

    public static string? CheckComputerName(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "Computer name is empty.";
        }
        if (name.Length > MaxComputerNameLength)
        {
            return "Computer name is longer than " + MaxComputerNameLength + " characters.";
        }
        if (!IsLabel(name))
        {
            return "Computer name may contain only A-Z, 0-9 and '-', and may not start or end with '-'.";
        }
        var digitsOnly = name.All(char.IsAsciiDigit);
        return digitsOnly ? "Computer name may not consist only of digits." : null;
    }

    public static string? CheckDomain(string? domain)
    {
        if (string.IsNullOrEmpty(domain))
        {
            return "Domain is empty.";
        }
        if (domain.Length > MaxDomainLength)
        {
            return "Domain is longer than " + MaxDomainLength + " characters.";
        }

        var labels = domain.Split('.');
        if (labels.Length < 2)
        {
            return "Domain must be a full DNS name (e.g. corp.example.com).";
        }
        foreach (var label in labels)
        {
            if (label.Length is < 1 or > 63 || !IsLabel(label))
            {
                return "Domain contains an invalid DNS label.";
            }
        }
        return null;
    }

    /// <summary>
    /// Validates a DNS server address: unicast only (no IPv4 "this host" network, loopback,
    /// link-local, multicast or reserved/broadcast; no IPv4-mapped, multicast, link-local,
    /// unspecified or loopback IPv6).
    /// </summary>
    public static string? CheckDnsServer(IPAddress? address)
    {
        if (address is null)
        {
            return "DNS server address is missing.";
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            Span<byte> raw = stackalloc byte[4];
            address.TryWriteBytes(raw, out _);
            var bad = raw[0] == 0 || raw[0] == 127 || raw[0] >= 224
                   || (raw[0] == 169 && raw[1] == 254);
            return bad ? "DNS server is not a usable unicast IPv4 address." : null;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var bad = address.IsIPv4MappedToIPv6 || address.IsIPv6Multicast || address.IsIPv6LinkLocal
                   || address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.IPv6Loopback);
            return bad ? "DNS server is not a usable unicast IPv6 address." : null;
        }

        return "DNS server address family is not supported.";
    }

    public static string? CheckDjoinBlobLength(int length)
    {
        if (length < 1)
        {
            return "Djoin blob is empty.";
        }
        if (length > PackageLayout.MaxDjoinBlobSize)
        {
            return "Djoin blob is too large.";
        }
        return null;
    }

    /// <summary>ASCII letters, digits and '-'; may not start or end with '-'.</summary>
    private static bool IsLabel(string s)
    {
        if (s.Length == 0 || s[0] == '-' || s[^1] == '-')
        {
            return false;
        }
        foreach (var c in s)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '-')
            {
                return false;
            }
        }
        return true;
    }
}
