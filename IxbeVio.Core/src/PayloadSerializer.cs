/*
 * Converts a payload to and from the plaintext that AES-GCM encrypts. The layout is
 * length-prefixed fields in order: computer name, domain, DNS server count and addresses, then a
 * 4-byte big-endian blob length and the blob. Serialize relies on the payload constructor having
 * enforced the limits that keep each length within its prefix. Deserialize rebuilds the payload
 * through that same constructor, so decrypted input passes the same checks.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace IxbeVio.Core;

/// <summary>
/// Plaintext payload serialization (the AES-GCM body). Builds directly into
/// one exactly-sized buffer.
/// Serialization of <see cref="IxbeVioPayload"/> for the (encrypted) package content:
///
///   [0]            computer name length    1..15 (bytes; the name is plain ASCII)
///   [...]          computer name
///   [0]            domain length           1..255
///   [...]          domain                  ASCII
///   [0]            DNS server count        1..4
///   for each DNS:  [0] address length      4 (IPv4) or 16 (IPv6)
///                  [...] raw address bytes
///   [0..4)         djoin blob length       uint32 big endian, 0..MaxDjoinBlobSize
///   [...]          djoin blob
/// </summary>
internal static class PayloadSerializer
{
    public static byte[] Serialize(IxbeVioPayload payload)
    {
        var blob = payload.DjoinBlob.Span;
        // The buffer is sized exactly. For example, name "PC01" (1+4), domain "corp.example.com"
        // (1+16), the count byte (1), one IPv4 server (1+4) and an empty blob (4+0) total 32
        // bytes.
        int size = 1 + payload.ComputerName.Length
                 + 1 + payload.Domain.Length
                 + 1;
        foreach (var address in payload.DnsServers)
        {
            size += 1 + address.GetAddressBytes().Length;
        }
        size += 4 + blob.Length;

        var result = new byte[size];
        var span = result.AsSpan();
        int pos = 0;

        // Each length fits a byte because validation caps names at 15 and domains at 255
        // characters, and ASCII gives one byte per character.
        result[pos++] = (byte)payload.ComputerName.Length;
        pos += Encoding.ASCII.GetBytes(payload.ComputerName.AsSpan(), span[pos..]);
        result[pos++] = (byte)payload.Domain.Length;
        pos += Encoding.ASCII.GetBytes(payload.Domain.AsSpan(), span[pos..]);
        result[pos++] = (byte)payload.DnsServers.Count;
        foreach (var address in payload.DnsServers)
        {
            var bytes = address.GetAddressBytes();
            result[pos++] = (byte)bytes.Length;
            bytes.CopyTo(span[pos..]);
            pos += bytes.Length;
        }
        BinaryPrimitives.WriteUInt32BigEndian(span.Slice(pos, 4), (uint)blob.Length);
        pos += 4;
        blob.CopyTo(span[pos..]);

        return result;
    }

    /// <summary>
    /// Parses the plaintext. Faults map to <see cref="IxbeVioError.InvalidPayload"/>.
    /// </summary>
    public static IxbeVioPayload Deserialize(ReadOnlySpan<byte> data)
    {
        int pos = 0;
        // The inner Take reads the one-byte length and the outer Take reads that many bytes. Any
        // read past the end throws InvalidPayload rather than an index exception.
        string computerName = Encoding.ASCII.GetString(Take(data, ref pos, Take(data, ref pos, 1)[0]));
        string domain = Encoding.ASCII.GetString(Take(data, ref pos, Take(data, ref pos, 1)[0]));

        int dnsCount = Take(data, ref pos, 1)[0];
        if (dnsCount is < 1 or > PayloadValidation.MaxDnsServers)
        {
            throw Invalid();
        }
        var dnsServers = new List<IPAddress>(dnsCount);
        for (int i = 0; i < dnsCount; i++)
        {
            // The length byte doubles as the address family: 4 bytes is IPv4, 16 is IPv6.
            int family = Take(data, ref pos, 1)[0];
            if (family is not (4 or 16))
            {
                throw Invalid();
            }
            dnsServers.Add(new IPAddress(Take(data, ref pos, family)));
        }

        uint blobLength = BinaryPrimitives.ReadUInt32BigEndian(Take(data, ref pos, 4));
        if (blobLength > PackageLayout.MaxDjoinBlobSize)
        {
            throw Invalid();
        }
        // The cast cannot overflow because blobLength was capped at 1 MiB just above.
        var blob = Take(data, ref pos, (int)blobLength);
        // Trailing bytes after the blob mean the plaintext does not match this layout.
        if (pos != data.Length)
        {
            throw Invalid();
        }

        // The constructor re-runs field validation and copies the blob out of the span. An
        // ArgumentException from a bad name, server or duplicate becomes InvalidPayload, with the
        // original kept as the inner exception.
        // The constructor revalidates every field (name, domain, DNS, blob length), so a
        // package that passed authentication but carries bad content-level values is still rejected.
        try
        {
            return new IxbeVioPayload(computerName, domain, dnsServers, blob);
        }
        catch (ArgumentException ex)
        {
            throw Invalid(ex);
        }
    }

    private static ReadOnlySpan<byte> Take(ReadOnlySpan<byte> data, ref int pos, int length)
    {
        // The test is written as length > remaining so that pos + length is never computed when
        // out of range. A length of 0 yields an empty span.
        if (length > data.Length - pos)
        {
            throw Invalid();
        }
        var span = data.Slice(pos, length);
        pos += length;
        return span;
    }

    private static IxbeVioPackageException Invalid(Exception? inner = null)
        => new(IxbeVioError.InvalidPayload, "Package content is not valid.", inner);
}
