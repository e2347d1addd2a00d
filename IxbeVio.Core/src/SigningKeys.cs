/*
 * Loads and checks the ECDSA keys that sign and verify packages. Reader and writer both call
 * EnsureP256 before using a key, so a key of any other size is refused with an ArgumentException.
 */
using System.Security.Cryptography;

namespace IxbeVio.Core;

/// <summary>
/// Helpers around 256-bit ECDSA signing keys.
/// Key import helpers shared by <see cref="IxbeVioPackageWriter"/> and
/// <see cref="IxbeVioPackageReader"/>. Both reject keys that are not 256-bit ECDSA keys.
/// </summary>
public static class SigningKeys
{
    /// <summary>Imports a DER P-256 public key (SubjectPublicKeyInfo).</summary>
    /// <remarks>
    /// Import a public key (SubjectPublicKeyInfo DER, as held in a PEM "PUBLIC KEY").
    /// </remarks>
    /// <exception cref="ArgumentException">The key is not P-256.</exception>
    /// <exception cref="CryptographicException">The bytes are not a valid public key.</exception>
    public static ECDsa ImportPublicKey(byte[] subjectPublicKeyInfo)
    {
        ArgumentNullException.ThrowIfNull(subjectPublicKeyInfo);
        return ImportPublicKey(new ReadOnlySpan<byte>(subjectPublicKeyInfo));
    }

    /// <summary>Imports a DER P-256 public key (SubjectPublicKeyInfo).</summary>
    public static ECDsa ImportPublicKey(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        var key = ECDsa.Create();
        try
        {
            // bytesRead is compared with the input length so that a valid key followed by extra
            // bytes is refused instead of having its tail ignored.
            key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out int bytesRead);
            if (bytesRead != subjectPublicKeyInfo.Length)
            {
                throw new CryptographicException("Trailing data after public key.");
            }
            EnsureP256(key, nameof(subjectPublicKeyInfo));
            return key;
        }
        catch
        {
            // On any failure the newly created key object is disposed before rethrowing, so a
            // caller only ever receives a key that passed every check.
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
