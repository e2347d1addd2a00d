/*
 * Loads the public ECDsa key that verifies package signatures from an embedded resource holding
 * base64 text, and derives a printable fingerprint of it. A missing resource, bad base64 or a key
 * that will not import all surface as ClientError.TrustedKeyMissing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using IxbeVio.Core;

namespace IxbeVio.Package.Logic;

public static class TrustedKey
{
    public const string ResourceName = "IxbeVio.Package.TrustedSigningKey.b64";

    public static ECDsa LoadEmbedded(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        using var input = assembly.GetManifestResourceStream(ResourceName);
        // A null stream means the assembly has no resource with this exact name. This is reported
        // the same way as a corrupt key.
        if (input is null)
        {
            throw new ClientErrorException(ClientError.TrustedKeyMissing);
        }

        using var reader = new StreamReader(input, Encoding.ASCII);
        return FromBase64(reader.ReadToEnd());
    }

    public static ECDsa FromBase64(string base64)
    {
        try
        {
            // Trim drops surrounding whitespace, such as a trailing newline in the resource file,
            // which would otherwise make the base64 decoding fail.
            return SigningKeys.ImportPublicKey(Convert.FromBase64String(base64.Trim()));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            // The original exception is kept as the inner exception, while the user only sees the
            // single TrustedKeyMissing code.
            throw new ClientErrorException(ClientError.TrustedKeyMissing, ex);
        }
    }

    /// <summary>
    /// Shown on the About screen so a technician can read the same
    /// fingerprint off a console that the signing side printed.
    /// </summary>
    public static string Fingerprint(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Hashes the DER-encoded SubjectPublicKeyInfo, giving 64 uppercase hex characters to
        // compare with what the signing side printed.
        return Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
    }
}
