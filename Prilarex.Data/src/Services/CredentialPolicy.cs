using Prilarex.Core;

namespace Prilarex.Data.Services;

public static class CredentialPolicy
{
    public const int CashierMin = 4;
    public const int StrongMin = 8;
    public const int Max = 64;

    public const string GuessableWords = "Too easy to guess, like 1111, 1234 or 1212. Choose a PIN only this person would know.";

    private static readonly string[] Common =
        { "password", "passw0rd", "qwerty", "kirana", "admin", "owner", "manager", "prilarex", "abcd", "india" };

    /// <summary>
    /// Depends on enum order: Manager and every role ranked above it need a passphrase.
    /// </summary>
    public static bool NeedsPassphrase(UserRole role) => role >= UserRole.Manager;

    // The wording tells a first‑time owner unfamiliar with the word
    // "credential" what it wants from them. Returns null when the
    // credential is acceptable.
    public static string? Problem(UserRole role, string secret, string username = "")
    {
        // The length cap applies to every role, before any other rule.
        if (secret.Length > Max)
            return $"Use at most {Max} characters.";

        // Cashiers only need a short PIN; its length is all that is checked.
        if (!NeedsPassphrase(role))
            return secret.Length >= CashierMin ? null : $"PIN must have at least {CashierMin} digits.";

        // Lowercased so the user-name and common-word checks ignore case.
        string lettersOnly = secret.ToLowerInvariant();
        bool hasLetter = secret.Any(char.IsLetter);
        bool hasDigit = secret.Any(char.IsDigit);
        if (secret.Length < StrongMin || !hasLetter || !hasDigit)
            return $"Owner and manager need a passphrase of at least {StrongMin} characters with letters and numbers (for example: ganesh kirana 72). A number-only PIN is not enough.";

        // Distinct is case-sensitive, so 'aaaa1111' has only two distinct characters and fails.
        if (secret.Distinct().Count() < 4)
            return "Too simple: use more different letters and numbers.";

        // Judged on the letters alone, so 'password1' and 'passw0rd99' both
        // fail; only six or more digits added to a common word let it pass.
        string letters = new(lettersOnly.Where(char.IsLetter).ToArray());

        string name = username.Trim();
        // Names shorter than 3 characters are ignored so that short names do not block ordinary
        // passphrases.
        if (name.Length >= 3 && lettersOnly.Contains(name.ToLowerInvariant()))
            return "Do not use your user name in the passphrase.";

        // Common words are stripped to their letters too, so 'passw0rd' compares as 'passwrd'.
        if (Common.Select(c => new string(c.Where(char.IsLetter).ToArray())).Contains(letters)
            && secret.Count(char.IsDigit) < 6)
            return "Too common: add a word only you would choose.";

        return null;
    }

    public static bool Meets(UserRole role, string secret, string username = "") => Problem(role, secret, username) == null;

    // Catches a PIN that repeats one character, runs up or down through the
    // digits, or alternates two characters. '111222' still passes.
    public static string? Guessable(UserRole role, string secret)
    {
        // Passphrases and too-short PINs are judged by Problem instead.
        if (NeedsPassphrase(role) || secret.Length < CashierMin)
            return null;

        bool digits = secret.All(char.IsAsciiDigit);
        bool same = Enumerable.Range(1, secret.Length - 1).All(i => secret[i] == secret[0]);
        // Steps wrap from 9 to 0. In '7890', (0 - 9 + 10) % 10 = 1, so it counts as rising.
        bool rising = digits && Enumerable.Range(1, secret.Length - 1).All(i => (secret[i] - secret[i - 1] + 10) % 10 == 1);
        bool falling = digits && Enumerable.Range(1, secret.Length - 1).All(i => (secret[i - 1] - secret[i] + 10) % 10 == 1);
        // Only even lengths qualify: '1212' is caught but '12121' is not.
        bool alternating = secret.Length % 2 == 0 && Enumerable.Range(2, secret.Length - 2).All(i => secret[i] == secret[i - 2]);
        return same || rising || falling || alternating ? GuessableWords : null;
    }
}
