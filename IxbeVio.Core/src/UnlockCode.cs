/*
 * Creates and reads the 12-character codes that key coded packages. GenerateNormalized draws each
 * character with RandomNumberGenerator, and Format adds dashes for display. TryNormalize strips
 * separators and upper-cases input, so the reader derives the key from exactly the string the
 * writer used.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace IxbeVio.Core;

/// <summary>
/// Unlock codes: 12 characters of an unambiguous alphabet.
/// The alphabet omits I, O, 0, 1 to avoid misreading.
/// A code is <i>displayed</i> in groups of four (<see cref="UnlockCode.GroupSize"/>),
/// but input accepts either that or a bare 12-character string;
/// see <see cref="Format(string)"/> and <see cref="TryNormalize(string?, out string?)"/>.
/// Unlock code generation, parsing and display formatting.
/// </summary>
/// <remarks>
/// The code is the ONLY secret behind a package: anyone holding both the package file and its
/// code can decrypt it. It is never stored in the package or on disk.
/// </remarks>
public static class UnlockCode
{
    /// <summary>Code length in characters, excluding separators.</summary>
    public const int Length = 12;

    /// <summary>Number of characters between dashes in a displayed code.</summary>
    /// <remarks>Characters per display group.</remarks>
    public const int GroupSize = 4;
    /// <summary>
    /// There are 32 characters, so each random character adds 5 bits and a code carries 60 bits.
    /// Normalized code alphabet (ASCII uppercase only).
    /// </summary>
    /// <remarks>
    /// 32 symbols (A-Z without I and O, digits 2-9), so 12 characters give 32^12 = 2^60 combinations
    /// (60 bits of entropy).
    /// </remarks>
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    // Accepted separators: spaces and dashes between any characters.
    // Cap the raw input length.
    /// <remarks>Comfortably above the longest valid input (12 code chars plus separators). Keeps
    /// <see cref="TryNormalize"/>'s stack buffer small and bounds the loop over arbitrarily long input.</remarks>
    private const int MaxInputLength = 64;

    /// <summary>Generates a new random code, formatted like "XXXX-XXXX-XXXX".</summary>
    /// <remarks>Cryptographically random code in the display format (e.g. "K7HF-3DPM-9QXR").</remarks>
    public static string Generate() => Format(GenerateNormalized());

    /// <summary>Generates a random normalized (unformatted) code.</summary>
    internal static string GenerateNormalized()
    {
        Span<char> code = stackalloc char[Length];
        for (int i = 0; i < Length; i++)
        {
            // GetInt32 draws uniformly from 0..31, so every character is equally likely.
            code[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }
        return new string(code);
    }

    /// <summary>
    /// Parses and validates a user-entered code. Accepts the displayed
    /// grouped form ("XXXX-XXXX-XXXX") and a bare 12-character string.
    /// Dashes and spaces are separators.
    /// Returns false for any character outside the unambiguous alphabet.
    /// Normalizes user supplied code text: removes spaces and hyphens, uppercases.
    /// Returns false when the result is not exactly <see cref="Length"/> characters
    /// from <see cref="Alphabet"/>, or the input itself exceeds <see cref="MaxInputLength"/>.
    /// </summary>
    public static bool TryNormalize(string? input, [NotNullWhen(true)] out string? normalized)
    {
        normalized = null;
        // The cap bounds the loop on oversized input while leaving room for separators around 12
        // characters.
        if (input is null || input.Length > MaxInputLength)
        {
            return false;
        }

        Span<char> buffer = stackalloc char[Length];
        int count = 0;
        foreach (char raw in input)
        {
            if (raw is ' ' or '-')
            {
                continue;
            }
            // Lower-case input is accepted. ToUpperInvariant keeps the result independent of
            // culture, so 'i' becomes 'I' and then fails the alphabet test.
            char c = char.ToUpperInvariant(raw);
            // string.Contains(char) compares ordinally.
            if (count == Length || !Alphabet.Contains(c))
            {
                // A 13th character returns false at once, before it could overrun the 12-character
                // buffer.
                return false;
            }
            buffer[count++] = c;
        }

        // For example, "abcd efgh-jkl" has 11 characters and is refused, while "abcdefghjkmn"
        // becomes ABCDEFGHJKMN.
        if (count != Length)
        {
            return false;
        }
        normalized = new string(buffer);
        return true;
    }

    /// <summary>
    /// Formats a normalized code with a dash every <see cref="GroupSize"/>
    /// characters (XXXX-XXXX-XXXX). Used for <i>display</i>.
    /// Inserts hyphens between groups of <see cref="GroupSize"/>; no separator at either end.
    /// </summary>
    internal static string Format(string normalized)
    {
        // 12 / 4 - 1 = 2 dashes, so the output is 14 characters; normalized must hold at least 12
        // characters.
        const int Dashes = Length / GroupSize - 1;
        Span<char> formatted = stackalloc char[Length + Dashes];
        int pos = 0;
        for (int i = 0; i < Length; i++)
        {
            // A dash goes before positions 4 and 8 only, never at the start or the end.
            if (i > 0 && i % GroupSize == 0)
            {
                formatted[pos++] = '-';
            }
            formatted[pos++] = normalized[i];
        }
        return new string(formatted);
    }
}
