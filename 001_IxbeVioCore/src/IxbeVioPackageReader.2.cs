using System.Buffers.Binary;
using System.Security.Cryptography;

namespace IxbeVio.Core;

/// <summary>
/// Reading side of the package format.
/// A signature-valid package still fails to yield a payload until the matching unlock code is
/// supplied; nothing touches the payload before then.
/// </summary>
public static class IxbeVioPackageReader
{
    /// <summary>Parse + validate + verify without decrypting.</summary>
    /// <exception cref="IxbeVioPackageException">Outcome per <see cref="IxbeVioError"/>.</exception>
    public static IxbeVioPackageInfo VerifyAndInspect(byte[] package, ECDsa trustedPublicKey)
    {
        ArgumentNullException.ThrowIfNull(package);
        return VerifyAndInspect((ReadOnlySpan<byte>)package, trustedPublicKey);
    }

    /// <summary>Verify, check expiry, then <see cref="UnlockCode.TryNormalize"/> + <see cref="KeyDerivation"/> + AES-GCM decrypt + deserialize.</summary>
    /// <exception cref="IxbeVioPackageException">Outcome per <see cref="IxbeVioError"/>.</exception>
    public static IxbeVioPayload Open(
        byte[] package, string unlockCode, ECDsa trustedPublicKey, DateTimeOffset utcNow)
    {
        ArgumentNullException.ThrowIfNull(package);
        return Open((ReadOnlySpan<byte>)package, unlockCode, trustedPublicKey, utcNow);
    }

    /// <inheritdoc cref="VerifyAndInspect(byte[], ECDsa)"/>
    public static IxbeVioPackageInfo VerifyAndInspect(ReadOnlySpan<byte> package, ECDsa trustedPublicKey)
    {
        SigningKeys.EnsureP256(trustedPublicKey, nameof(trustedPublicKey));
        return Verify(package, trustedPublicKey, out _, out _);
    }

    /// <inheritdoc cref="Open(byte[], string, ECDsa, DateTimeOffset)"/>
    public static IxbeVioPayload Open(
        ReadOnlySpan<byte> package, string unlockCode, ECDsa trustedPublicKey, DateTimeOffset utcNow)
    {
        SigningKeys.EnsureP256(trustedPublicKey, nameof(trustedPublicKey));
        if (Verify(package, trustedPublicKey, out var iterations, out var ciphertextLength).IsExpiredAt(utcNow))
        {
            throw new IxbeVioPackageException(IxbeVioError.Expired, "Package has expired.");
        }

        if (!UnlockCode.TryNormalize(unlockCode, out var normalized))
        {
            throw new IxbeVioPackageException(IxbeVioError.InvalidCodeFormat, "Unlock code is malformed.");
        }

        // Header (69 bytes) doubles as the GCM additional authenticated data, binding every
        // cleartext field above the ciphertext to the ciphertext itself.
        var header = package[..PackageLayout.HeaderSize];
        var ciphertext = package.Slice(PackageLayout.HeaderSize, ciphertextLength);
        var tag = package.Slice(PackageLayout.HeaderSize + ciphertextLength, PackageLayout.TagSize);

        var nonce = header.Slice(PackageLayout.NonceOffset, PackageLayout.NonceSize);
        var salt = header.Slice(PackageLayout.SaltOffset, PackageLayout.SaltSize);

        var plaintext = new byte[ciphertextLength];
        var key = KeyDerivation.DeriveKey(normalized, salt, iterations);
        try
        {
            try
            {
                using var aes = new AesGcm(key, PackageLayout.TagSize);
                aes.Decrypt(nonce, ciphertext, tag, plaintext, header);
            }
            catch (CryptographicException)
            {
                // Wrong code or tampered ciphertext are intentionally not distinguishable.
                throw new IxbeVioPackageException(
                    IxbeVioError.WrongCode, "Unlock code does not open this package.");
            }
            return PayloadSerializer.Deserialize(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Structural + signature verification shared by both entry points. Output parameters are
    /// only meaningful on success, so callers can read the ciphertext layout directly.
    /// </summary>
    private static IxbeVioPackageInfo Verify(
        ReadOnlySpan<byte> package, ECDsa trustedPublicKey, out int iterations, out int ciphertextLength)
    {
        // Structural checks (size, magic, and length-field consistency below) run before the
        // public key is touched at all, so a malformed package is rejected without ever incurring
        // an ECDSA verify.
        if (package.Length < PackageLayout.MinPackageSize || package.Length > PackageLayout.MaxPackageSize)
        {
            throw InvalidFormat();
        }
        if (!package[..PackageLayout.Magic.Length].SequenceEqual(PackageLayout.Magic))
        {
            throw InvalidFormat();
        }
        if (package[PackageLayout.VersionOffset] != PackageLayout.FormatVersion)
        {
            throw new IxbeVioPackageException(IxbeVioError.UnsupportedVersion, "Package format version is not supported.");
        }

        // Length fields are attacker controlled, so the total is checked before any slicing.
        var claimedLength = BinaryPrimitives.ReadUInt32BigEndian(
            package.Slice(PackageLayout.CiphertextLengthOffset, 4));
        var totalLength = (long)PackageLayout.HeaderSize + claimedLength + PackageLayout.TagSize + PackageLayout.SignatureSize;
        if (claimedLength == 0 || totalLength != package.Length)
        {
            throw InvalidFormat();
        }
        ciphertextLength = (int)claimedLength;

        // Envelope = everything the signature actually covers (header + ciphertext + tag).
        var envelope = package[..^PackageLayout.SignatureSize];
        var signature = package[^PackageLayout.SignatureSize..];
        bool validSignature;
        try
        {
            validSignature = trustedPublicKey.VerifyData(
                envelope, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            validSignature = false; // wrong signature size or malformed signature encoding
        }
        if (!validSignature)
        {
            throw new IxbeVioPackageException(IxbeVioError.InvalidSignature, "Package signature is not valid.");
        }

        if (package[PackageLayout.KdfOffset] != PackageLayout.KdfPbkdf2Sha256)
        {
            throw InvalidFormat();
        }
        var claimedIterations = BinaryPrimitives.ReadUInt32BigEndian(
            package.Slice(PackageLayout.IterationsOffset, 4));
        if (claimedIterations is < KeyDerivation.MinIterations or > KeyDerivation.MaxIterations)
        {
            throw InvalidFormat();
        }
        iterations = (int)claimedIterations;

        var expiry = BinaryPrimitives.ReadInt64BigEndian(package.Slice(PackageLayout.ExpiryOffset, 8));
        DateTimeOffset expiresAt;
        try
        {
            expiresAt = DateTimeOffset.FromUnixTimeSeconds(expiry);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw InvalidFormat();
        }

        return new IxbeVioPackageInfo(new Guid(package.Slice(PackageLayout.PackageIdOffset, PackageLayout.PackageIdSize), bigEndian: true), expiresAt);
    }

    private static IxbeVioPackageException InvalidFormat() =>
        new(IxbeVioError.InvalidFormat, "File is not a valid .ixbevio package.");
}
