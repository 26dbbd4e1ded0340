using System.Globalization;

namespace Prilarex.Core;

/// <summary>
/// Reading and comparing versions, with one set of rules everywhere.
/// </summary>
public static class AppVersions
{
    /// <summary>A version is up to four numbers between dots; anything else is null.</summary>
    public static int[]? Parse(string? text)
    {
        // Null reads as empty, and empty is refused below.
        string t = (text ?? "").Trim();
        int plus = t.IndexOf('+');
        if (plus >= 0) t = t[..plus];   // "1.7.1+f9c6821" keeps only the numbers
        string[] field = t.Split('.');
        // A lone "+build" or an empty string gives no version; five or more fields are refused
        // too.
        if (t == "" || field.Length > 4) return null;
        int[] version = new int[4];     // missing digits are zeroes: 1.7.0 == 1.7
        for (int d = 0; d < field.Length; d++)
        {
            string f = field[d];
            // Digits only, and short enough to fit an int.
            if (f.Length is > 9 or 0 || !f.All(char.IsAsciiDigit)) return null;
            version[d] = int.Parse(f, NumberStyles.None, CultureInfo.InvariantCulture);
        }
        return version;
    }

    /// <summary>Of two readable versions, is the first the later one? Either unreadable says no.</summary>
    public static bool IsNewer(string? published, string? running)
    {
        // Both sides are read with the same rules, so "1.7" and "1.7.0+abc" compare equal.
        int[]? p = Parse(published), r = Parse(running);
        if (p is null || r is null) return false;
        for (int d = 0; d < 4; d++)
            if (p[d] != r[d]) return p[d] > r[d];
        return false;
    }
}
