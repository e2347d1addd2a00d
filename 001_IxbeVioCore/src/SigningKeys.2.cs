using System.Security.Cryptography;

namespace IxbeVio.Core;

/// <summary>
/// Key import helpers shared by <see cref="IxbeVioPackageWriter"/> and
/// <see cref="IxbeVioPackageReader"/>. Both reject keys that are not 256-bit ECDSA keys.
/// </summary>
public static class SigningKeys
{
    /// <summary>
    /// Import a public key (SubjectPublicKeyInfo DER, as held in a PEM "PUBLIC KEY").
    /// </summary>
    /// <exception cref="ArgumentException">The key is not P-256.</exception>
    /// <exception cref="CryptographicException">The bytes are not a valid public key.</exception>
    public static ECDsa ImportPublicKey(byte[] subjectPublicKeyInfo)
    {
        ArgumentNullException.ThrowIfNull(subjectPublicKeyInfo);
        return ImportPublicKey((ReadOnlySpan<byte>)subjectPublicKeyInfo);
    }

    /// <inheritdoc cref="ImportPublicKey(byte[])"/>
    public static ECDsa ImportPublicKey(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var bytesRead);
            if (bytesRead != subjectPublicKeyInfo.Length)
            {
                throw new CryptographicException("Trailing data after public key.");
            }
            EnsureP256(key, nameof(subjectPublicKeyInfo));
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <exception cref="ArgumentException">The key is not P-256.</exception>
    internal static void EnsureP256(ECDsa key, string paramName)
    {
        ArgumentNullException.ThrowIfNull(key, paramName);
        if (key.KeySize != 256)
        {
            throw new ArgumentException("An ECDSA P-256 key is required.", paramName);
        }
    }
}
