using System;
using System.Globalization;
using System.Linq;

namespace Prilarex.Presentation;

/// Number parsing invariant — the pre-existing screens' rule. A shop's PC
/// runs in a culture that may type a decimal comma, where a culture-bound parse
/// would turn "5.5" into an error.
public static class Num {
    /// <summary>
    /// Commas are dropped as thousands separators, not read as decimals: "₹1,234.50" gives 1234.50,
    /// and "5,5" gives 55. Unparsable text gives 0, so 0 can't tell a typed zero from bad input.
    /// </summary>
    public static decimal D(string s) =>
        decimal.TryParse(s.Replace(",", "").Replace("₹", "").Trim(),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var r)
            ? r : 0m;

    /// <summary>
    /// The same cleaning as D, but it reports failure instead of returning 0.
    /// </summary>
    public static bool TryD(string s, out decimal d) =>
        decimal.TryParse(s.Replace(",", "").Replace("₹", "").Trim(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out d);

    /// <summary>
    /// At most two decimals with no trailing zeros: 1234.50m gives "1234.5", 2m gives "2", and
    /// 1.005m rounds to "1.01".
    /// </summary>
    public static string S(decimal d) => d.ToString("0.##", CultureInfo.InvariantCulture);

    /// What's typed fits a rate: digits, at most one point, two decimals.
    public static bool IsMoney(string text) {
        // at is the first point. The check below needs no second point after it, and at most two
        // characters after it.
        int at = text.IndexOf('.');
        // Empty text and "." both pass, because All is true on an empty string. "12.345" fails
        // with three decimals, and "-5" fails on the sign.
        return text.All(c => (c >= '0' && c <= '9') || c == '.')
            && (at < 0 || (text.IndexOf('.', at + 1) < 0
                && text.Length - at - 1 <= 2));
    }

    /// text with every typed char that keeps it money.
    public static string TypedMoney(string text, string typed) {
        // Each char is tested on its own, so a bad char is dropped and later ones still count.
        // Text "1.2" typed with "34" gives "1.23".
        foreach (var c in typed)
            if (IsMoney(text + c)) text += c;
        return text;
    }
}
