/*
 * Turns a normalized unlock code, or the fixed no-code key material, plus the header salt into the
 * 32-byte AES-GCM key. Writer and reader must pass identical inputs, because any difference in
 * code bytes, salt or iteration count gives a different key and the tag check then fails.
 */
using System.Security.Cryptography;

namespace IxbeVio.Core;

/// <summary>
/// PBKDF2-HMAC-SHA256 key derivation shared by writer and reader.
/// </summary>
public static class KeyDerivation
{
    public const int DefaultIterations = 600_000;
    public const int MinIterations = 100_000;
    public const int MaxIterations = 10_000_000;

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
