using System.Buffers.Binary;
using System.Security.Cryptography;

namespace IxbeVio.Core;

/// <summary>
/// Packaging side of the format. Key custody is the caller's job:
/// this class only checks a P-256 signing key and signs, it never persists, generates, or
/// logs one, and the key material it derives is zeroed before returning.
/// </summary>
public static class IxbeVioPackageWriter
{
    /// <summary>Packages <paramref name="payload"/> with a freshly generated <see cref="UnlockCode"/> and package id, signed with <paramref name="signingKey"/> (P-256, else <see cref="ArgumentException"/>); expiry and PBKDF2 cost come from <paramref name="options"/> (see <see cref="IxbeVioPackageOptions"/> for defaults and bounds).</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="options"/> validity/iteration count is out of range.</exception>
    public static IxbeVioPackageResult Create(
        IxbeVioPayload payload, ECDsa signingKey, IxbeVioPackageOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(payload);
        SigningKeys.EnsureP256(signingKey, nameof(signingKey));
        options ??= new IxbeVioPackageOptions();
        if (options.Validity < IxbeVioPackageOptions.MinValidity
         || options.Validity > IxbeVioPackageOptions.MaxValidity)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Validity must be between 1 minute and 30 days.");
        }
        if (options.Pbkdf2Iterations is < KeyDerivation.MinIterations or > KeyDerivation.MaxIterations)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "PBKDF2 iteration count is out of range.");
        }

        var packageId = Guid.NewGuid();
        var expiryUnix = (options.TimeProvider.GetUtcNow() + options.Validity).ToUnixTimeSeconds();
        var normalized = UnlockCode.GenerateNormalized();
        var plaintext = PayloadSerializer.Serialize(payload);
        byte[]? key = null;
        try
        {
            var totalLength = PackageLayout.HeaderSize + plaintext.Length + PackageLayout.TagSize;
            var package = new byte[totalLength + PackageLayout.SignatureSize];
            var span = package.AsSpan();

            PackageLayout.Magic.CopyTo(span);
            span[PackageLayout.VersionOffset] = PackageLayout.FormatVersion;
            span[PackageLayout.KdfOffset] = PackageLayout.KdfPbkdf2Sha256;
            BinaryPrimitives.WriteUInt32BigEndian(span.Slice(PackageLayout.IterationsOffset, 4), (uint)options.Pbkdf2Iterations);

            var salt = span.Slice(PackageLayout.SaltOffset, PackageLayout.SaltSize);
            RandomNumberGenerator.Fill(salt);
            var nonce = span.Slice(PackageLayout.NonceOffset, PackageLayout.NonceSize);
            RandomNumberGenerator.Fill(nonce);

            packageId.TryWriteBytes(span.Slice(PackageLayout.PackageIdOffset, PackageLayout.PackageIdSize), bigEndian: true, out _);
            BinaryPrimitives.WriteInt64BigEndian(span.Slice(PackageLayout.ExpiryOffset, 8), expiryUnix);
            BinaryPrimitives.WriteUInt32BigEndian(span.Slice(PackageLayout.CiphertextLengthOffset, 4), (uint)plaintext.Length);

            key = KeyDerivation.DeriveKey(normalized, salt, options.Pbkdf2Iterations);

            using (var aes = new AesGcm(key, PackageLayout.TagSize)) // AAD = the already-written header (everything up to the ciphertext)
            {
                aes.Encrypt(
                    nonce,
                    plaintext,
                    span.Slice(PackageLayout.HeaderSize, plaintext.Length),
                    span.Slice(PackageLayout.HeaderSize + plaintext.Length, PackageLayout.TagSize),
                    span[..PackageLayout.HeaderSize]);
            }

            var signature = signingKey.SignData(
                package, 0, totalLength, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            if (signature.Length != PackageLayout.SignatureSize)
            {
                throw new CryptographicException("Unexpected signature size.");
            }
            signature.CopyTo(span[totalLength..]);

            var info = new IxbeVioPackageInfo(packageId, DateTimeOffset.FromUnixTimeSeconds(expiryUnix));
            return new IxbeVioPackageResult(package, UnlockCode.Format(normalized), info);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            if (key is not null)
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }
}
