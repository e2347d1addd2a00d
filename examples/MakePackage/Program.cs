/*
 * Makes a .ixbevio package with the library and reads it back, as a technician's side would:
 *   MakePackage <signing-key.pem> <out.ixbevio> <computer-name> <domain> <dns>[,<dns>...] [<djoin-blob-file> | --no-code]
 * Prints the unlock code, package id and expiry, then the payload that VerifyAndInspect and Open
 * give back with the key's public half. A refused input prints the library's message, exit 1.
 */
using System.Net;
using System.Security.Cryptography;
using IxbeVio.Core;

if (args.Length is < 5 or > 6)
{
    Console.Error.WriteLine(
        "usage: MakePackage <signing-key.pem> <out.ixbevio> <computer-name> <domain> <dns>[,<dns>...] [<djoin-blob-file> | --no-code]");
    return 2;
}

try
{
    using var signingKey = ECDsa.Create();
    signingKey.ImportFromPem(File.ReadAllText(args[0]));

    var noCode = args.Length == 6 && args[5] == "--no-code";
    var blob = args.Length == 6 && !noCode ? File.ReadAllBytes(args[5]) : [];
    var dnsServers = args[4].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(IPAddress.Parse);

    using var payload = new IxbeVioPayload(args[2], args[3], dnsServers, blob);
    var result = IxbeVioPackageWriter.Create(
        payload, signingKey, new IxbeVioPackageOptions { WithoutUnlockCode = noCode });
    File.WriteAllBytes(args[1], result.PackageBytes);
    Console.WriteLine($"unlock code: {(result.Info.RequiresCode ? result.UnlockCode : "(none)")}");
    Console.WriteLine($"package id:  {result.Info.PackageId}");
    Console.WriteLine($"expires at:  {result.Info.ExpiresAt:u}");

    using var publicKey = SigningKeys.ImportPublicKey(signingKey.ExportSubjectPublicKeyInfo());
    var written = File.ReadAllBytes(args[1]);
    var info = IxbeVioPackageReader.VerifyAndInspect(written, publicKey);
    using var opened = IxbeVioPackageReader.Open(written, result.UnlockCode, publicKey, DateTimeOffset.UtcNow);
    Console.WriteLine($"read back:   {info.PackageId}, code required: {info.RequiresCode}");
    Console.WriteLine($"payload:     {opened.ComputerName} in {opened.Domain}, DNS {string.Join(", ", opened.DnsServers)}, djoin blob {opened.DjoinBlob.Length} bytes");
    return 0;
}
catch (Exception error) when (error is ArgumentException or FormatException or IxbeVioPackageException
                                  or CryptographicException or IOException)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}
