using System.Security.Cryptography;

namespace Prilarex.Data.Services;

// Passwords and PINs are stored as SALTED HASHES, never as recoverable
// encrypted values. A hash cannot be read back, so a stolen database
// can be guessed offline but cannot simply yield every PIN — and no
// key sitting next to the database defeats that. PBKDF2 is used
// because it depends on nothing tied to the machine, so a database
// stays valid if the store moves to new hardware.
public static class Secrets
{
    // OWASP's 2024 figure for PBKDF2-HMAC-SHA256.
    public const int Iterations = 600_000;

    /// <summary>
    /// A fresh 16-byte salt per call means the same secret hashes differently each time. Stored
    /// form: scheme$iterations$salt$hash.
    /// </summary>
    public static string Hash(string secret)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(secret, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2-sha256${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>
    /// The iteration count and hash length come from the stored string, so hashes made with an
    /// older count still verify. Bad Base64 or a non-numeric count throws instead of returning
    /// false.
    /// </summary>
    public static bool Verify(string secret, string stored)
    {
        string[] p = stored.Split('$');
        if (p.Length != 4 || p[0] != "pbkdf2-sha256")
            return false;
        byte[] salt = Convert.FromBase64String(p[2]);
        byte[] expected = Convert.FromBase64String(p[3]);
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(secret, salt, int.Parse(p[1]), HashAlgorithmName.SHA256, expected.Length);

        // Constant-time, so the comparison leaks nothing about how
        // many leading characters were right.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    // True when the hash was produced under an older, weaker cost and should be
    // redone the next time the secret is confirmed.
    public static bool NeedsRehash(string stored)
    {
        // A malformed string never asks for a rehash.
        string[] p = stored.Split('$');
        return p.Length == 4 && int.TryParse(p[1], out int iterations) && iterations < Iterations;
    }
}
