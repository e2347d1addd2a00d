/*
 * Fixes the byte offsets and size limits that the writer fills and the reader checks, so both
 * sides must change together. Each offset is the previous offset plus the previous field's width:
 * magic 0..6, version 7, kdf 8, iterations 9..12, salt 13..28, nonce 29..40, package id 41..56,
 * expiry 57..64 and ciphertext length 65..68. That gives a 69-byte header.
 */
namespace IxbeVio.Core;

/// <summary>
/// Byte layout of the .ixbevio container. All multi-byte integers are big-endian.
/// The first <see cref="HeaderSize"/> bytes are bound as AAD into the GCM tag.
///
///   [0..7)    magic "TDOMAIN"
///   [7]       format version                   (1; 2 = without unlock code)
///   [8]       KDF id : 1 = PBKDF2-HMAC-SHA256
///   [9..13)   PBKDF2 iterations (big endian)
///   [13..29)  PBKDF2 salt            16 bytes
///   [29..41)  AES-GCM nonce          12 bytes
///   [41..57)  package id             16 bytes   (= content of System.Guid, big endian)
///   [57..65)  expiry, Unix seconds   int64 big endian
///   [65..69)  ciphertext length      uint32 big endian
///   [69..69+n) ciphertext            n = plaintext length (no padding, stream cipher mode)
///   +16       GCM authentication tag
///   +64       ECDSA P-256 signature over everything before it (header + ciphertext + tag)
/// </summary>
internal static class PackageLayout
{
    // magic[7] version[1] kdf[1] iterations[4] salt[16]
    // nonce[12] packageId[16] expiry[8] ciphertextLength[4]
    // ciphertext[N] gcmTag[16] signature[64]
    public static ReadOnlySpan<byte> Magic => "TDOMAIN"u8;
    public const byte FormatVersion = 1;
    /// <summary>Как FormatVersion, но пакет открывается без кода подключения.</summary>
    public const byte FormatVersionNoCode = 2;
    /// <summary>
    /// Writer and reader use this in place of a user code when the version byte is
    /// FormatVersionNoCode, so changing it makes existing code-less packages unopenable.
    /// </summary>
    internal const string NoCodeKeyMaterial = "IXBEVIO-FARA-COD-V2";
    public const byte KdfPbkdf2Sha256 = 1;

    public const int VersionOffset = 7;
    public const int KdfOffset = 8;
    public const int IterationsOffset = 9;
    public const int SaltOffset = 13;
    public const int SaltSize = 16;
    public const int NonceOffset = 29;
    public const int NonceSize = 12;
    public const int PackageIdOffset = 41;
    public const int PackageIdSize = 16;
    public const int ExpiryOffset = 57;
    public const int CiphertextLengthOffset = 65;
    public const int HeaderSize = 69;

    public const int KeySize = 32;      // AES-256
    public const int TagSize = 16;      // GCM tag
    /// <summary>
    /// A 32-byte key selects AES-256. The 64-byte signature is two 32-byte P-256 values in IEEE
    /// P1363 form, so the smallest package is 69 + 1 + 16 + 64 = 150 bytes.
    /// </summary>
    public const int SignatureSize = 64; // ECDSA P-256, IEEE P1363 (R || S)

    /// <summary>Max size of the domain join blob.</summary>
    /// <remarks>
    /// Largest accepted djoin blob (1 MB). Bounds the memory a package header can make the
    /// verifier allocate.
    /// </remarks>
    public const int MaxDjoinBlobSize = 1024 * 1024;

    /// <summary>
    /// Upper bound for a plaintext payload: the largest blob plus room for the other fields.
    /// </summary>
    /// <remarks>Serialized payload cap: blob plus the small framed fields around it.</remarks>
    public const int MaxPlaintextSize = MaxDjoinBlobSize + 1024;

    /// <summary>Smallest possible package: a one-byte ciphertext.</summary>
    public const int MinPackageSize = HeaderSize + 1 + TagSize + SignatureSize;

    /// <summary>Largest possible package: payload at <see cref="MaxPlaintextSize"/>.</summary>
    public const int MaxPackageSize = HeaderSize + MaxPlaintextSize + TagSize + SignatureSize;
}
