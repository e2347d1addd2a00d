/*
 * Holds the field rules that both the payload constructor and the deserializer depend on. Each
 * check returns an English problem text, or null when the value passes, and the constructor turns
 * any text into an ArgumentException. Names and domain labels are limited to ASCII letters, digits
 * and inner hyphens, which also keeps every character at one byte in the serializer.
 */
using System.Net;
using System.Net.Sockets;

namespace IxbeVio.Core;

/// <summary>
/// Field validation shared by writer (fail fast) and reader (after decrypt).
/// Strings are ASCII labels only (Cyrillic and other scripts are rejected).
/// Returns a human-readable problem or null when valid.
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
            return "Computer name is longer than 15 characters.";
        }
        if (!IsLabel(name))
        {
            return "Computer name may contain only A-Z, 0-9 and '-', and may not start or end with '-'.";
        }
        // A name such as "1234" passes IsLabel but is rejected here, while "12A4" is accepted.
        bool allDigits = true;
        foreach (var c in name)
        {
            if (!char.IsAsciiDigit(c))
            {
                allDigits = false;
                break;
            }
        }
        return allDigits ? "Computer name may not consist only of digits." : null;
    }

    public static string? CheckDomain(string? domain)
    {
        if (string.IsNullOrEmpty(domain))
        {
            return "Domain is empty.";
        }
        if (domain.Length > MaxDomainLength)
        {
            return "Domain is longer than 255 characters.";
        }
        // Split keeps empty pieces, so "corp..com", ".corp.com" or a trailing dot produce an empty
        // label that fails the 1–63 length test. "corp" alone gives one label and fails the
        // two-label rule.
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
            // TryWriteBytes fills exactly 4 bytes for an IPv4 address, so b holds the octets in
            // network order.
            Span<byte> b = stackalloc byte[4];
            address.TryWriteBytes(b, out _);
            bool bad = b[0] is 0 or 127 or >= 224 || (b[0] == 169 && b[1] == 254);
            return bad ? "DNS server is not a usable unicast IPv4 address." : null;
        }
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // IPv4-mapped forms are refused, so an IPv4 server must be given as a plain IPv4
            // address and then goes through the IPv4 rules above.
            bool bad = address.IsIPv4MappedToIPv6
                       || address.IsIPv6Multicast
                       || address.IsIPv6LinkLocal
                       || address.Equals(IPAddress.IPv6Any)
                       || address.Equals(IPAddress.IPv6Loopback);
            return bad ? "DNS server is not a usable unicast IPv6 address." : null;
        }
        return "DNS server address family is not supported.";
    }

    public static string? CheckDjoinBlobLength(int length)
    {
        // A span length is never negative, so this branch matters only for direct callers.
        if (length < 0)
        {
            return "Djoin blob length is negative.";
        }
        return length > PackageLayout.MaxDjoinBlobSize ? "Djoin blob is too large." : null;
    }

    /// <summary>ASCII letters, digits and '-'; may not start or end with '-'.</summary>
    private static bool IsLabel(string s)
    {
        // First and last characters are tested before the loop, so "-a" and "a-" fail while "a-b"
        // passes.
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
