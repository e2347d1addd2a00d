using System.Buffers.Binary;
using System.Text;

namespace IxbeVio.Core;

/// <summary>
/// Serialization of <see cref="IxbeVioPayload"/> for the (encrypted) package content:
///
///   [0]            computer name length    1..15 (bytes; the name is plain ASCII)
///   [...]          computer name
///   [0]            domain length           1..255
///   [...]          domain                  ASCII
///   [0]            DNS server count        1..4
///   for each DNS:  [0] address length      4 (IPv4) or 16 (IPv6)
///                  [...] raw address bytes
///   [0..4)         djoin blob length       uint32 big endian, 1..MaxDjoinBlobSize
///   [...]          djoin blob
/// </summary>
internal static class PayloadSerializer
{
    public static byte[] Serialize(IxbeVioPayload payload)
    {
        var blob = payload.DjoinBlob.Span; // payload's own constructor rejects empty and oversized blobs
        var total = 1 + payload.ComputerName.Length
                  + 1 + payload.Domain.Length
                  + 1;
        foreach (var dns in payload.DnsServers)
        {
            total += 1 + dns.GetAddressBytes().Length;
        }
        total += 4 + blob.Length;

        var buffer = new byte[total];
        var span = buffer.AsSpan();
        var pos = 0;

        span[pos++] = (byte)payload.ComputerName.Length;
        pos += Encoding.ASCII.GetBytes(payload.ComputerName, span[pos..]);

        span[pos++] = (byte)payload.Domain.Length;
        pos += Encoding.ASCII.GetBytes(payload.Domain, span[pos..]);

        span[pos++] = (byte)payload.DnsServers.Count;
        foreach (var dns in payload.DnsServers)
        {
            var raw = dns.GetAddressBytes();
            span[pos++] = (byte)raw.Length;
            raw.CopyTo(span[pos..]);
            pos += raw.Length;
        }

        BinaryPrimitives.WriteUInt32BigEndian(span.Slice(pos, 4), (uint)blob.Length);
        pos += 4;
        blob.CopyTo(span[pos..]);

        return buffer;
    }

    public static IxbeVioPayload Deserialize(ReadOnlySpan<byte> data)
    {
        var pos = 0;

        var computerName = Encoding.ASCII.GetString(Take(data, ref pos, Take(data, ref pos, 1)[0]));
        var domain = Encoding.ASCII.GetString(Take(data, ref pos, Take(data, ref pos, 1)[0]));

        var dnsCount = Take(data, ref pos, 1)[0];
        if (dnsCount > PayloadValidation.MaxDnsServers)
        {
            throw Invalid();
        }

        var dnsServers = new List<System.Net.IPAddress>(dnsCount);
        for (var i = 0; i < dnsCount; i++)
        {
            var len = Take(data, ref pos, 1)[0];
            if (len != 4 && len != 16)
            {
                throw Invalid();
            }
            dnsServers.Add(new System.Net.IPAddress(Take(data, ref pos, len)));
        }

        var blobLength = BinaryPrimitives.ReadUInt32BigEndian(Take(data, ref pos, 4));
        if (blobLength == 0 || blobLength > PackageLayout.MaxDjoinBlobSize)
        {
            throw Invalid();
        }
        var blob = Take(data, ref pos, (int)blobLength);

        if (pos != data.Length)
        {
            throw Invalid();
        }

        try
        {
            // The constructor revalidates every field (name, domain, DNS, blob length), so a
            // package that passed authentication but carries bad content-level values is still rejected.
            return new IxbeVioPayload(computerName, domain, dnsServers, blob);
        }
        catch (ArgumentException ex)
        {
            throw Invalid(ex);
        }
    }

    private static ReadOnlySpan<byte> Take(ReadOnlySpan<byte> data, ref int pos, int length)
    {
        if (length > data.Length - pos)
        {
            throw Invalid();
        }
        var result = data.Slice(pos, length);
        pos += length;
        return result;
    }

    private static IxbeVioPackageException Invalid(Exception? inner = null) =>
        new(IxbeVioError.InvalidPayload, "Package content is not valid.", inner);
}
