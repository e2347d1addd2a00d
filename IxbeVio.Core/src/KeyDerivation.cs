/*
 * Turns a normalized unlock code, or the fixed no-code key material, plus the header salt into the
 * 32-byte AES-GCM key. Writer and reader must pass identical inputs, because any difference in
 * code bytes, salt or iteration count gives a different key and the tag check then fails.
 */
using System.Security.Cryptography;

namespace IxbeVio.Core;

/// <summary>
/// PBKDF2-HMAC-SHA256 key derivation shared by writer and reader.
/// Password based key derivation from an unlock code.
/// </summary>
/// <remarks>
/// PBKDF2-HMAC-SHA256 is used because it is FIPS-approved and native on current Windows
/// (<see cref="Rfc2898DeriveBytes.Pbkdf2(ReadOnlySpan{byte}, ReadOnlySpan{byte}, int, HashAlgorithmName, int)"/>),
/// so the verifier has no runtime dependency beyond the standard .NET framework.
///
/// The iteration count is stored per
/// package and enforced during verification.
/// </remarks>
public static class KeyDerivation
{
    /// <summary>Iteration count used when packaging.</summary>
    public const int DefaultIterations = 600_000;
    /// <summary>Iteration counts found in a package outside this range are rejected (<see cref="IxbeVioError.InvalidFormat"/>).</summary>
    public const int MinIterations = 100_000;
    public const int MaxIterations = 10_000_000;

    /// <summary>
    /// Encode the normalized unlock code as ASCII. The alphabet is ASCII-only, so
    /// normalized input always converts without data loss.
    /// </summary>
    internal static byte[] DeriveKey(string normalizedCode, ReadOnlySpan<byte> salt, int iterations)
    {
        // ASCII is enough because callers pass only alphabet characters or the fixed key material,
        // and the temporary byte copy is zeroed whether PBKDF2 succeeds or throws.
        var codeBytes = System.Text.Encoding.ASCII.GetBytes(normalizedCode);
        try
        {
            return Rfc2898DeriveBytes.Pbkdf2(
                codeBytes, salt, iterations, HashAlgorithmName.SHA256, PackageLayout.KeySize);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(codeBytes);
        }
    }
}
