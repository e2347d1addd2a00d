/*
 * Builds a package in one array. It fills the header, encrypts the serialized payload with AES-GCM
 * into the space right after it using the header as associated data, then signs header, ciphertext
 * and tag with the P-256 key and appends the 64-byte signature. Options are checked first, so no
 * randomness or key derivation is spent on a request that would be refused. The result carries the
 * bytes, the displayed unlock code and the same metadata the reader later reports.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace IxbeVio.Core;

/// <summary>
/// Creates .ixbevio packages. <paramref name="signingKey"/> must be the P-256
/// private key that matches the reader's trusted public key.
/// Packaging side of the format. Key custody is the caller's job:
/// this class only checks a P-256 signing key and signs, it never persists, generates, or
/// logs one, and the key material it derives is zeroed before returning.
/// </summary>
public static class IxbeVioPackageWriter
{
    /// <summary>Packages <paramref name="payload"/> with a freshly generated <see cref="UnlockCode"/> (none with <see cref="IxbeVioPackageOptions.WithoutUnlockCode"/>) and package id, signed with <paramref name="signingKey"/> (P-256, else <see cref="ArgumentException"/>); expiry and PBKDF2 cost come from <paramref name="options"/> (see <see cref="IxbeVioPackageOptions"/> for defaults and bounds).</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="options"/> validity/iteration count is out of range.</exception>
    /// <exception cref="ArgumentException">A package without unlock code would carry a djoin blob.</exception>
    public static IxbeVioPackageResult Create(
        IxbeVioPayload payload,
        ECDsa signingKey,
        IxbeVioPackageOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(payload);
        SigningKeys.EnsureP256(signingKey, nameof(signingKey));
        options ??= new IxbeVioPackageOptions();
        // Both bounds are inclusive: exactly 1 minute and exactly 30 days are allowed.
        if (options.Validity < IxbeVioPackageOptions.MinValidity
            || options.Validity > IxbeVioPackageOptions.MaxValidity)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options), "Validity must be between 1 minute and 30 days.");
        }
        // This is the same range the reader enforces, so a count outside it would produce a
        // package the reader refuses as InvalidFormat.
        if (options.Pbkdf2Iterations is < KeyDerivation.MinIterations or > KeyDerivation.MaxIterations)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options), "PBKDF2 iteration count is out of range.");
        }
        // The reader rejects a blob in a code-less package after decryption, so such a request is
        // refused here before anything is built.
        if (options.WithoutUnlockCode && payload.HasDjoinBlob)
        {
            throw new ArgumentException(
                "A package without unlock code may not contain a djoin blob.",
                nameof(options));
        }

        bool requiresCode = !options.WithoutUnlockCode;
        // No code means a fixed key: more iterations add nothing.
        int iterations = requiresCode ? options.Pbkdf2Iterations : KeyDerivation.MinIterations;
        var packageId = Guid.NewGuid();
        // Now plus validity is cut to whole Unix seconds. For example, 1000.5 s plus 90.7 s is
        // 1091.2 and is stored as 1091.
        long expiryUnixSeconds = options.TimeProvider.GetUtcNow().Add(options.Validity).ToUnixTimeSeconds();
        string normalizedCode = requiresCode
            ? UnlockCode.GenerateNormalized()
            : PackageLayout.NoCodeKeyMaterial;

        // GCM ciphertext is as long as the plaintext, so this length sizes the ciphertext region
        // and is written as the declared length.
        var plaintext = PayloadSerializer.Serialize(payload);
        byte[]? key = null;
        try
        {
            // signedLength covers header, ciphertext and tag. For example, a 32-byte payload gives
            // 69 + 32 + 16 = 117 signed bytes and a 181-byte file.
            int signedLength = PackageLayout.HeaderSize + plaintext.Length + PackageLayout.TagSize;
            var result = new byte[signedLength + PackageLayout.SignatureSize];
            var span = result.AsSpan();

            // Every header field must be in place before encryption because the header is the
            // associated data. Changing any header byte afterwards would break the tag.
            PackageLayout.Magic.CopyTo(span);
            span[PackageLayout.VersionOffset] = requiresCode
                ? PackageLayout.FormatVersion
                : PackageLayout.FormatVersionNoCode;
            span[PackageLayout.KdfOffset] = PackageLayout.KdfPbkdf2Sha256;
            BinaryPrimitives.WriteUInt32BigEndian(
                span.Slice(PackageLayout.IterationsOffset, 4), (uint)iterations);
            var salt = span.Slice(PackageLayout.SaltOffset, PackageLayout.SaltSize);
            // Each package gets a fresh random salt and nonce, so the same code and payload give a
            // different key and ciphertext every time.
            RandomNumberGenerator.Fill(salt);
            var nonce = span.Slice(PackageLayout.NonceOffset, PackageLayout.NonceSize);
            RandomNumberGenerator.Fill(nonce);

            packageId.TryWriteBytes(span.Slice(PackageLayout.PackageIdOffset, PackageLayout.PackageIdSize), bigEndian: true, out _);
            BinaryPrimitives.WriteInt64BigEndian(span.Slice(PackageLayout.ExpiryOffset, 8), expiryUnixSeconds);
            BinaryPrimitives.WriteUInt32BigEndian(
                span.Slice(PackageLayout.CiphertextLengthOffset, 4), (uint)plaintext.Length);

            // The salt is read back from the result array it was written into, which is the same
            // span of bytes the reader will use.
            key = KeyDerivation.DeriveKey(normalizedCode, salt, iterations);
            using (var aesGcm = new AesGcm(key, PackageLayout.TagSize))
            {
                // Encrypts straight into the result array, with the ciphertext at offset 69 and
                // the tag right after it.
                aesGcm.Encrypt(
                    nonce,
                    plaintext,
                    span.Slice(PackageLayout.HeaderSize, plaintext.Length),
                    span.Slice(PackageLayout.HeaderSize + plaintext.Length, PackageLayout.TagSize),
                    associatedData: span[..PackageLayout.HeaderSize]);
            }

            // Signs the first signedLength bytes of result, which is everything except the
            // still-empty signature slot.
            byte[] signature = signingKey.SignData(
                result,
                0,
                signedLength,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // P-256 in P1363 form is two 32-byte values. This check keeps the fixed layout the
            // reader relies on.
            if (signature.Length != PackageLayout.SignatureSize)
            {
                throw new CryptographicException("Unexpected signature size.");
            }
            signature.CopyTo(result, signedLength);

            var info = new IxbeVioPackageInfo(
                packageId,
                DateTimeOffset.FromUnixTimeSeconds(expiryUnixSeconds),
                RequiresCode: requiresCode);
            // A code-less package gets an empty code. Otherwise the code is shown grouped, e.g.
            // ABCD-EFGH-JKLM.
            return new IxbeVioPackageResult(
                result, requiresCode ? UnlockCode.Format(normalizedCode) : string.Empty, info);
        }
        finally
        {
            // Cleanup runs on success and on failure, and key is null only if derivation was never
            // reached or threw.
            CryptographicOperations.ZeroMemory(plaintext);
            if (key is not null)
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }
}
