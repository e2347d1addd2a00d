/*
 * Checks and opens packages in a fixed order. Size, magic and version come first, then the
 * declared length against the real size, then the ECDSA signature over everything before it. Only
 * after that are the fields that steer decryption read: KDF id, iterations and expiry. Open then
 * tests expiry, picks the code or the fixed key material by the signed version byte, derives the
 * key, and lets AES-GCM authenticate ciphertext and header together before the plaintext is
 * parsed. Every failure surfaces as a IxbeVioPackageException with its IxbeVioError.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace IxbeVio.Core;

/// <summary>
/// Reads .ixbevio packages. The signature is verified against a caller-supplied
/// trusted public key. Package metadata is exposed only after signature verification.
/// A signature-valid package still fails to yield a payload until the matching unlock code is
/// supplied; nothing touches the payload before then.
/// </summary>
public static class IxbeVioPackageReader
{
    /// <summary>
    /// Verifies the package signature and readability and returns its metadata.
    /// Does not check expiry.
    /// </summary>
    /// <exception cref="IxbeVioPackageException">Outcome per <see cref="IxbeVioError"/>.</exception>
    public static IxbeVioPackageInfo VerifyAndInspect(byte[] package, ECDsa trustedPublicKey)
    {
        ArgumentNullException.ThrowIfNull(package);
        return VerifyAndInspect(new ReadOnlySpan<byte>(package), trustedPublicKey);
    }

    /// <summary>Verifies, checks expiry and decrypts the payload.</summary>
    /// <remarks>Verify, check expiry, then <see cref="UnlockCode.TryNormalize"/> + <see cref="KeyDerivation"/> + AES-GCM decrypt + deserialize.</remarks>
    /// <exception cref="IxbeVioPackageException">Outcome per <see cref="IxbeVioError"/>.</exception>
    public static IxbeVioPayload Open(byte[] package, string unlockCode, ECDsa trustedPublicKey, DateTimeOffset utcNow)
    {
        ArgumentNullException.ThrowIfNull(package);
        return Open(new ReadOnlySpan<byte>(package), unlockCode, trustedPublicKey, utcNow);
    }

    /// <summary>
    /// Verifies the package signature and readability and returns its metadata.
    /// </summary>
    public static IxbeVioPackageInfo VerifyAndInspect(
        ReadOnlySpan<byte> package,
        ECDsa trustedPublicKey)
    {
        // The key size is checked on every entry point because the span overloads can be called
        // directly.
        SigningKeys.EnsureP256(trustedPublicKey, nameof(trustedPublicKey));
        return Verify(package, trustedPublicKey, out _, out _);
    }

    /// <summary>Verifies, checks expiry and decrypts the payload.</summary>
    public static IxbeVioPayload Open(
        ReadOnlySpan<byte> package,
        string unlockCode,
        ECDsa trustedPublicKey,
        DateTimeOffset utcNow)
    {
        SigningKeys.EnsureP256(trustedPublicKey, nameof(trustedPublicKey));

        // Verify hands back the iteration count and ciphertext length it already checked, so the
        // slices below stay inside the package.
        var info = Verify(package, trustedPublicKey, out var iterations, out var ciphertextLength);
        if (info.IsExpiredAt(utcNow))
        {
            throw new IxbeVioPackageException(IxbeVioError.Expired, "Package has expired.");
        }

        string normalizedCode;
        // The signed version byte decides this, so a code-less package ignores unlockCode. Editing
        // the version byte would break the signature.
        if (!info.RequiresCode)
        {
            normalizedCode = PackageLayout.NoCodeKeyMaterial;
        }
        else if (!UnlockCode.TryNormalize(unlockCode, out normalizedCode))
        {
            throw new IxbeVioPackageException(IxbeVioError.InvalidCodeFormat, "Unlock code is malformed.");
        }

        // Header (69 bytes) doubles as the GCM additional authenticated data, binding every
        // cleartext field above the ciphertext to the ciphertext itself.
        // The whole 69-byte header is the associated data, as in the writer, so the tag also
        // covers salt, nonce, id and expiry.
        var header = package[..PackageLayout.HeaderSize];
        var ciphertext = package.Slice(PackageLayout.HeaderSize, ciphertextLength);
        var tag = package.Slice(PackageLayout.HeaderSize + ciphertextLength, PackageLayout.TagSize);
        // plaintext is its own array so it can be zeroed in finally. The payload constructor
        // copies the blob out of it before that happens.
        var plaintext = new byte[ciphertextLength];
        // PBKDF2 runs with the header's iteration count, which can be up to 10,000,000, so this is
        // the costly step of opening.
        var key = KeyDerivation.DeriveKey(normalizedCode, header.Slice(PackageLayout.SaltOffset, PackageLayout.SaltSize), iterations);
        try
        {
            try
            {
                using var aesGcm = new AesGcm(key, PackageLayout.TagSize);
                aesGcm.Decrypt(
                    header.Slice(PackageLayout.NonceOffset, PackageLayout.NonceSize),
                    ciphertext,
                    tag,
                    plaintext,
                    header);
            }
            catch (CryptographicException)
            {
                // Authentication failed: wrong code or tampered ciphertext.
                // Wrong code or tampered ciphertext are intentionally not distinguishable.
                throw new IxbeVioPackageException(
                    IxbeVioError.WrongCode,
                    "Unlock code does not open this package.");
            }

            // A parsing error surfaces as InvalidPayload, and the finally block still zeroes key
            // and plaintext.
            var payload = PayloadSerializer.Deserialize(plaintext);
            // Code-less packages carry no blob: reject one hidden
            // under the fixed key material.
            if (!info.RequiresCode && payload.HasDjoinBlob)
            {
                // Dispose zeroes the copied blob before the exception leaves, since the caller
                // never receives this payload.
                payload.Dispose();
                throw new IxbeVioPackageException(IxbeVioError.InvalidPayload, "Package content is not valid.");
            }
            return payload;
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
        ReadOnlySpan<byte> package,
        ECDsa trustedPublicKey,
        out int iterations,
        out int ciphertextLength)
    {
        // Structural checks (size, magic, and length-field consistency below) run before the
        // public key is touched at all, so a malformed package is rejected without ever incurring
        // an ECDSA verify.
        // The size bounds run from 150 to 1,049,749 bytes, so an oversized file is rejected before
        // any hashing.
        if (package.Length < PackageLayout.MinPackageSize || package.Length > PackageLayout.MaxPackageSize)
        {
            throw InvalidFormat();
        }
        if (!package[..PackageLayout.Magic.Length].SequenceEqual(PackageLayout.Magic))
        {
            throw InvalidFormat();
        }
        byte version = package[PackageLayout.VersionOffset];
        if (version != PackageLayout.FormatVersion && version != PackageLayout.FormatVersionNoCode)
        {
            throw new IxbeVioPackageException(IxbeVioError.UnsupportedVersion, "Package format version is not supported.");
        }

        // Length fields are attacker controlled, so the total is checked before any slicing.
        // declaredLength is widened to long before adding, so a value near uint.MaxValue cannot
        // wrap around and match the real size. For example, a 160-byte file must declare 160 - 69
        // - 16 - 64 = 11.
        uint declaredLength = BinaryPrimitives.ReadUInt32BigEndian(package.Slice(PackageLayout.CiphertextLengthOffset, 4));
        long expectedSize = PackageLayout.HeaderSize + (long)declaredLength + PackageLayout.TagSize + PackageLayout.SignatureSize;
        if (declaredLength < 1 || expectedSize != package.Length)
        {
            throw InvalidFormat();
        }
        ciphertextLength = (int)declaredLength;

        // The signature covers header, ciphertext and tag, and the last 64 bytes are the signature
        // itself.
        int signedLength = package.Length - PackageLayout.SignatureSize;
        bool signatureOk;
        try
        {
            // ECDsa.VerifyData rejects wrong-size signatures without throwing.
            signatureOk = trustedPublicKey.VerifyData(
                package[..signedLength],
                package[signedLength..],
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // A throw from the platform counts the same as a mismatch and becomes
            // InvalidSignature.
            signatureOk = false;
        }
        if (!signatureOk)
        {
            throw new IxbeVioPackageException(IxbeVioError.InvalidSignature, "Package signature is not valid.");
        }

        // These fields are checked after the signature, so only a signed header ever selects
        // PBKDF2 or its iteration count.
        if (package[PackageLayout.KdfOffset] != PackageLayout.KdfPbkdf2Sha256)
        {
            throw InvalidFormat();
        }
        uint declaredIterations = BinaryPrimitives.ReadUInt32BigEndian(
            package.Slice(PackageLayout.IterationsOffset, 4));
        // The bounds keep the PBKDF2 cost between 100,000 and 10,000,000 rounds and make the int
        // cast below exact.
        if (declaredIterations < KeyDerivation.MinIterations
            || declaredIterations > KeyDerivation.MaxIterations)
        {
            throw InvalidFormat();
        }
        iterations = (int)declaredIterations;

        long expiryUnixSeconds = BinaryPrimitives.ReadInt64BigEndian(package.Slice(PackageLayout.ExpiryOffset, 8));
        DateTimeOffset expiresAt;
        try
        {
            // A second count outside the range DateTimeOffset can represent throws and becomes
            // InvalidFormat.
            expiresAt = DateTimeOffset.FromUnixTimeSeconds(expiryUnixSeconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw InvalidFormat();
        }

        // Big-endian matches the writer's TryWriteBytes call, so the Guid round-trips byte for
        // byte.
        var packageId = new Guid(package.Slice(PackageLayout.PackageIdOffset, PackageLayout.PackageIdSize), bigEndian: true);
        // Any version other than FormatVersion is FormatVersionNoCode here, because the version
        // check above lets only those two through.
        return new IxbeVioPackageInfo(packageId, expiresAt, RequiresCode: version == PackageLayout.FormatVersion);
    }

    private static IxbeVioPackageException InvalidFormat()
        => new(IxbeVioError.InvalidFormat, "File is not a valid .ixbevio package.");
}
