using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Prilarex.Core;

/// <summary>What a licence says.</summary>
public sealed record LicenceBody(
    int Version, string KeyId, Guid StoreId, string StoreCode, Guid InstallationId,
    string MachineId, DateTime IssuedAt, DateTime ValidUntil);

public static class Licence
{
    public const int Version = 1;

    /// <summary>Every public key a finished application will accept a licence from.</summary>
    public static readonly IReadOnlyList<string> ProductionKeys =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2bbvrncJWld6T1EDXbBTLxx4zfc4wurS2E9c0OzI6OH4r4SGYhyg3DESyWfQCI/O+OhvFGDmx1HUiM4tb/FyQw=="];

    /// <summary>The band a test build carries.</summary>
    public const string TestBuildBand = "TEST BUILD: not for shops";

    /// <summary>The test key baked into the assembly metadata, or null.</summary>
    public static string? TestKey { get; } =
        typeof(Licence).Assembly
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "PrilarexTestLicenceKey")?.Value?.Trim()
        is { Length: > 0 } k ? k : null;

    /// <summary>The keys this build accepts.</summary>
    public static readonly IReadOnlyList<string> TrustedKeys = TrustedFor(TestKey);

    /// <summary>
    /// The keys a given build will accept: the finished ones and, in a test build, the one the build
    /// carries itself.
    /// </summary>
    public static IReadOnlyList<string> TrustedFor(string? testKey) =>
        testKey is null ? ProductionKeys : [.. ProductionKeys, testKey];

    /// <summary>A printable fingerprint for any key.</summary>
    public static string KeyId(ECDsa key) =>
        Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()))[..16];

    public static string Sign(LicenceBody body, ECDsa key)
    {
        // The version and key fingerprint are always stamped from this build and the signing key,
        // overriding whatever the caller put in the body.
        var stamped = body with { Version = Version, KeyId = KeyId(key) };
        var b = JsonSerializer.SerializeToUtf8Bytes(stamped, Json.Options);
        // The signature covers the exact serialised bytes, and those same bytes travel in the
        // first part, so verification never depends on re-serialising.
        return B64(b) + "." + B64(key.SignData(b, HashAlgorithmName.SHA256));
    }

    /// <summary>Reads a licence; returns null unless the signature verifies and the body is intelligible.</summary>
    public static LicenceBody? Read(string licence, IReadOnlyList<string>? keys = null)
    {
        // A licence is exactly two base64url parts joined by one dot; anything else is null.
        var parts = licence?.Split('.');
        if (parts is null || parts.Length != 2) return null;
        try
        {
            var body = FromB64(parts[0]);
            var sig = FromB64(parts[1]);
            var l = JsonSerializer.Deserialize<LicenceBody>(body, Json.Options);
            // A body of any other version is refused before any key is tried.
            if (l is null || l.Version != Version) return null;

            // verified against the key the body names, not against whether any key in the set will do.
            foreach (var pub in keys ?? TrustedKeys)
            {
                using var k = ECDsa.Create();
                k.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pub), out _);
                // Keys whose fingerprint differs from the KeyId in the body are skipped; the first
                // match decides, and a failing signature there returns null without trying further
                // keys.
                if (KeyId(k) != l.KeyId) continue;
                return k.VerifyData(body, sig, HashAlgorithmName.SHA256) ? l : null;
            }
            return null;
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] FromB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding stripped by B64; a length of 6 gets two '=' characters, a multiple
        // of four gets none.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}

/// <summary>
/// A printable licence key. Deliberately an unambiguous uppercase set: 1, l, i, 0 and o are omitted,
/// so a key is not lost to the glyph it resembles. The last character is a check character.
/// </summary>
public static class LicenceKey
{
    public const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// A key is 19 random characters plus one check character over an alphabet of 31; 14 is the
    /// inverse of the last weight 20 modulo 31, since 20 × 14 = 280 = 9 × 31 + 1.
    /// </summary>
    private const int Random = 19, Length = 20, Modulus = 31, InverseOfLastWeight = 14;

    public static string New()
    {
        var first = new char[Random];
        for (int i = 0; i < Random; i++)
            first[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];

        string body = new(first);
        return Format(body + Check(body));
    }

    /// <summary>
    /// The character that completes <paramref name="first"/> into a key whose weighted sum divides by 31.
    /// Unique, because 31 is prime and the last weight is nonzero mod 31, so there is exactly one check
    /// character for every 19 random ones.
    /// </summary>
    private static char Check(ReadOnlySpan<char> first)
    {
        int s = 0;
        for (int i = 0; i < first.Length; i++) s += (i + 1) * Alphabet.IndexOf(first[i]);
        // The first term is the amount the sum needs to reach a multiple of 31; multiplying by 14
        // divides it by the last weight, giving the check character's index.
        return Alphabet[(Modulus - s % Modulus) % Modulus * InverseOfLastWeight % Modulus];
    }

    /// <summary>
    /// Strips separators, upper-cases, drops the leading <c>PRILAREX</c> and decides whether the result is a key.
    /// </summary>
    public static string? Normalise(string? typed)
    {
        if (typed is null) return null;
        var sb = new System.Text.StringBuilder(typed.Length);
        foreach (var c in typed)
        {
            // Hyphens and the common dash variants are dropped, so a key pasted from formatted
            // text still reads.
            if (char.IsWhiteSpace(c) || c is '-' or '–' or '—' or '‐') continue;
            sb.Append(char.ToUpperInvariant(c));
        }
        var k = sb.ToString();
        // The PRILAREX prefix is dropped only when exactly 28 characters remain, so a bare
        // 20-character key is left intact.
        if (k.Length == Length + 8 && k.StartsWith("PRILAREX", StringComparison.Ordinal)) k = k[8..];
        if (k.Length != Length) return null;
        int sum = 0;
        for (int i = 0; i < Length; i++)
        {
            int x = Alphabet.IndexOf(k[i]);
            if (x < 0) return null;
            sum += (i + 1) * x;
        }
        // Each position is weighted by its one-based index, matching Check, so any single mistyped
        // character changes the sum modulo 31.
        if (sum % Modulus != 0) return null;
        return k;
    }

    /// <summary>The printed form of a key body: PRILAREX-XXXXX-XXXXX-XXXXX-XXXXX.</summary>
    public static string Format(string body) =>
        $"PRILAREX-{body[..5]}-{body[5..10]}-{body[10..15]}-{body[15..20]}";

    /// <summary>Distinguishes a key that is already bound from one that is mistyped.</summary>
    public const string InUseCode = "key-in-use";

    /// <summary>What is shown when a key does not pass the check.</summary>
    public const string Mistyped = "This licence key is not right: a letter is missing or mistyped. A licence key looks like PRILAREX-XXXXX-XXXXX-XXXXX-XXXXX.";

    /// <summary>What is shown when the key has already been used somewhere.</summary>
    public const string InUse = "This licence key is in use on another computer, or on this computer before Windows was reinstalled. Ask Melrotro support to move it to this computer.";

    /// <returns>SHA-256 of the body, as upper-case hex.</returns>
    public static string Hash(string body) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
    public static string Hint(string body) => body[^4..];

    /// <summary>The first five letters and digits of what was typed, upper-cased.</summary>
    /// <remarks>
    /// The <c>PRILAREX</c> at the front is dropped when what was typed is longer than a bare key.
    /// </remarks>
    public static string Prefix(string typed)
    {
        var k = new string((typed ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // The prefix is stripped only when the text is longer than a bare key, so a bare key
        // beginning with PRILAREX keeps it.
        if (k.StartsWith("PRILAREX", StringComparison.Ordinal) && k.Length > Length) k = k[8..];
        return k.Length < 5 ? k : k[..5];
    }

    public static readonly TimeSpan WithdrawnGrace = TimeSpan.FromDays(7);
}
