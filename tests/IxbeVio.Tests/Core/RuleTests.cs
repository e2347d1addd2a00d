/*
 * The rules the package jobs rest on: the forms an unlock code may be typed in, and the payload
 * field rules that both the writer and the reader apply.
 */
using System.Net;
using IxbeVio.Core;

namespace IxbeVio.Tests.Core;

/// <summary>
/// Checks the input rules on their own: UnlockCode.TryNormalize on typed codes, and
/// PayloadValidation's per-field checks, which return null when a value passes and a problem
/// message otherwise. The payload test shows the IxbeVioPayload constructor enforcing the same
/// rules by throwing ArgumentException.
/// </summary>
public sealed class RuleTests
{
    /// <summary>
    /// Spaces and dashes are dropped and letters are upper-cased, giving twelve characters without
    /// separators; the third row shows the grouping need not match the printed form.
    /// </summary>
    [Theory]
    [InlineData("ABCD-EFGH-JKLM", "ABCDEFGHJKLM")]
    [InlineData("abcd efgh jklm", "ABCDEFGHJKLM")]
    [InlineData(" 2345-6789ABCD ", "23456789ABCD")]
    public void UnlockCode_NormalizesTypedForms(string typed, string expected)
    {
        Assert.True(UnlockCode.TryNormalize(typed, out var normalized));
        Assert.Equal(expected, normalized);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("ABCD-EFGH-JKL")]      // 11 characters
    [InlineData("ABCD-EFGH-JKLMN")]    // 13 characters
    [InlineData("ABCD-EFGH-JKL0")]     // 0 is not in the alphabet
    [InlineData("IBCD-EFGH-JKLM")]     // nor is I
    [InlineData("ABCD_EFGH_JKLM")]     // only spaces and dashes separate
    public void UnlockCode_RefusesMalformedInput(string? typed)
    {
        // The second assert is the same in every row: a run of 60 spaces between valid characters
        // is refused, even though single spaces are ignored.
        Assert.False(UnlockCode.TryNormalize(typed, out _));
        Assert.False(UnlockCode.TryNormalize("ABCD" + new string(' ', 60) + "EFGHJKLM", out _));
    }

    /// <summary>
    /// Null means the name passes; the expected strings are the exact messages, so changing their
    /// wording breaks these rows.
    /// </summary>
    [Theory]
    [InlineData("PC01", null)]
    [InlineData("A-1", null)]
    [InlineData("", "Computer name is empty.")]
    [InlineData("ABCDEFGHIJKLMNOP", "Computer name is longer than 15 characters.")]
    [InlineData("1234", "Computer name may not consist only of digits.")]
    [InlineData("-PC", "Computer name may contain only A-Z, 0-9 and '-', and may not start or end with '-'.")]
    [InlineData("PC_1", "Computer name may contain only A-Z, 0-9 and '-', and may not start or end with '-'.")]
    public void ComputerNameRules(string name, string? problem) =>
        Assert.Equal(problem, PayloadValidation.CheckComputerName(name));

    /// <summary>
    /// A single label, an empty label, a trailing dot and a label ending in a dash are each
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("corp.example.com", null)]
    [InlineData("corp", "Domain must be a full DNS name (e.g. corp.example.com).")]
    [InlineData("corp..com", "Domain contains an invalid DNS label.")]
    [InlineData("corp.com.", "Domain contains an invalid DNS label.")]
    [InlineData("co-.com", "Domain contains an invalid DNS label.")]
    public void DomainRules(string domain, string? problem) =>
        Assert.Equal(problem, PayloadValidation.CheckDomain(domain));

    /// <summary>
    /// Ordinary unicast addresses in both families pass; addresses starting with 0, loopback,
    /// link-local, multicast and an IPv4-mapped IPv6 address are refused.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.10", true)]
    [InlineData("2001:db8::53", true)]
    [InlineData("0.1.2.3", false)]
    [InlineData("127.0.0.1", false)]
    [InlineData("169.254.1.1", false)]
    [InlineData("224.0.0.1", false)]
    [InlineData("::1", false)]
    [InlineData("fe80::1", false)]
    [InlineData("ff02::1", false)]
    [InlineData("::ffff:10.0.0.10", false)]
    public void DnsServerRules(string address, bool usable) =>
        Assert.Equal(usable, PayloadValidation.CheckDnsServer(IPAddress.Parse(address)) is null);

    [Fact]
    public void Payload_RefusesBadServerListsAndOversizedBlob()
    {
        var dns = IPAddress.Parse("10.0.0.10");
        // An empty list, the same server given twice as separate IPAddress objects, five servers
        // and a blob one byte over 1 MiB are each refused; the last two rows show the name and
        // domain rules also run in the constructor.
        Assert.Throws<ArgumentException>(() => new IxbeVioPayload("PC01", "corp.example.com", [], []));
        Assert.Throws<ArgumentException>(() => new IxbeVioPayload("PC01", "corp.example.com", [dns, IPAddress.Parse("10.0.0.10")], []));
        Assert.Throws<ArgumentException>(() => new IxbeVioPayload("PC01", "corp.example.com",
            Enumerable.Range(1, 5).Select(i => IPAddress.Parse($"10.0.0.{i}")), []));
        Assert.Throws<ArgumentException>(() => new IxbeVioPayload("PC01", "corp.example.com", [dns], new byte[(1 << 20) + 1]));
        Assert.Throws<ArgumentException>(() => new IxbeVioPayload("1234", "corp.example.com", [dns], []));
        Assert.Throws<ArgumentException>(() => new IxbeVioPayload("PC01", "corp", [dns], []));
    }
}
