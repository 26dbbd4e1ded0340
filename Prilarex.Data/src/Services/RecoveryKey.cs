using System;
using System.Linq;
using System.Security.Cryptography;

namespace Prilarex.Data.Services;

/// <summary>
/// 24 characters of a 32-character alphabet (no I, L, O or U) is 120 bits of entropy.
/// Shown in six 4-character groups.
/// </summary>
public static class RecoveryKey
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const int Symbols = 24;

    public static string Generate()
    {
        var bytes = RandomNumberGenerator.GetBytes(Symbols);
        // With a 32-symbol alphabet, the low five bits of a byte pick each character, and since
        // 256 is a multiple of 32 every symbol is equally likely. That gives 24 × 5 = 120 bits.
        var chars = bytes.Select(b => Alphabet[b & 31]).ToArray();
        return string.Join("-", Enumerable.Range(0, 6).Select(i => new string(chars, i * 4, 4)));
    }

    /// <summary>
    /// Letters easily confused with digits are mapped to them and everything else is dropped, so
    /// dashes, spaces and U disappear. The result may be shorter than Symbols.
    /// </summary>
    public static string Normalise(string typed) =>
        new(typed.ToUpperInvariant().Replace('O', '0').Replace('I', '1').Replace('L', '1')
            .Where(c => Alphabet.Contains(c)).ToArray());
}
