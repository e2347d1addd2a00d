namespace IxbeVio.Core;

/// <summary>
/// Binary layout of a .ixbevio package:
///
///   [0..7)    magic "TDOMAIN"
///   [7]       format version                   (1)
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
    public static ReadOnlySpan<byte> Magic => "TDOMAIN"u8;

    public const byte FormatVersion = 1;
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
    public const int SignatureSize = 64; // ECDSA P-256, IEEE P1363 (R || S)

    /// <summary>
    /// Largest accepted djoin blob (1 MB). Bounds the memory a package header can make the
    /// verifier allocate.
    /// </summary>
    public const int MaxDjoinBlobSize = 1 << 20;

    /// <summary>Serialized payload cap: blob plus the small framed fields around it.</summary>
    public const int MaxPlaintextSize = MaxDjoinBlobSize + 1024;

    /// <summary>Smallest byte count that can possibly parse: header + tag + one plaintext byte + signature.</summary>
    public const int MinPackageSize = HeaderSize + TagSize + 1 + SignatureSize;

    public const int MaxPackageSize = HeaderSize + MaxPlaintextSize + TagSize + SignatureSize;
}
