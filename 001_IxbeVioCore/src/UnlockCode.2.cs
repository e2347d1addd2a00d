using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace IxbeVio.Core;

/// <summary>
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

    /// <summary>Characters per display group.</summary>
    public const int GroupSize = 4;

    /// <summary>Normalized code alphabet (ASCII uppercase only).</summary>
    /// <remarks>
    /// 32 symbols (A-Z without I and O, digits 2-9), so 12 characters give 32^12 = 2^60 combinations
    /// (60 bits of entropy).
    /// </remarks>
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <remarks>Comfortably above the longest valid input (12 code chars plus separators). Keeps
    /// <see cref="TryNormalize"/>'s stack buffer small and bounds the loop over arbitrarily long input.</remarks>
    private const int MaxInputLength = 64;

    /// <summary>Cryptographically random code in the display format (e.g. "K7HF-3DPM-9QXR").</summary>
    public static string Generate() => Format(GenerateNormalized());

    internal static string GenerateNormalized()
    {
        Span<char> chars = stackalloc char[Length];
        for (var i = 0; i < Length; i++)
        {
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }
        return new string(chars);
    }

    /// <summary>
    /// Normalizes user supplied code text: removes spaces and hyphens, uppercases.
    /// Returns false when the result is not exactly <see cref="Length"/> characters
    /// from <see cref="Alphabet"/>, or the input itself exceeds <see cref="MaxInputLength"/>.
    /// </summary>
    public static bool TryNormalize(string? input, [NotNullWhen(true)] out string? normalized)
    {
        normalized = null;
        if (input is null || input.Length > MaxInputLength)
        {
            return false;
        }

        Span<char> buffer = stackalloc char[Length];
        var count = 0;
        foreach (var c in input)
        {
            if (c is ' ' or '-')
            {
                continue;
            }
            var upper = char.ToUpperInvariant(c);
            if (count == Length || !Alphabet.Contains(upper))
            {
                return false;
            }
            buffer[count++] = upper;
        }

        if (count != Length)
        {
            return false;
        }
        normalized = new string(buffer);
        return true;
    }

    /// <summary>Inserts hyphens between groups of <see cref="GroupSize"/>; no separator at either end.</summary>
    internal static string Format(string normalized)
    {
        const int separators = (Length / GroupSize) - 1;
        Span<char> chars = stackalloc char[Length + separators];
        var w = 0;
        for (var i = 0; i < Length; i++)
        {
            if (i > 0 && i % GroupSize == 0)
            {
                chars[w++] = '-';
            }
            chars[w++] = normalized[i];
        }
        return new string(chars);
    }
}
