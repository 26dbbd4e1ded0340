using System.Globalization;
using System.Text;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// The in-store EAN-13 item barcode: prefix 2, the item's own number in 11 digits and
/// the check digit, plus the bar pattern that prints it.
/// </summary>
public static class Labels
{
    /// <summary>The in-store 13-digit code for <paramref name="sequence"/>: prefix 2,
    /// the number in 11 digits, and the check digit.</summary>
    public static string InStoreEan13(int sequence)
    {
        // A non-negative int has at most 10 digits, so D11 always gives 11 digits and the row is
        // 12 characters. For example, sequence 1 gives "200000000001".
        var row = "2" + sequence.ToString("D11");
        // The check digit is appended last, so the full code is 13 digits. For example,
        // "200000000001" becomes "2000000000015".
        return row + Ean13CheckDigit(row);
    }

    /// <summary>ISO/IEC EAN-13 check digit: weights 1,3,1,3… from the left, check digit to reach the next 10.</summary>
    public static int Ean13CheckDigit(string twelve)
    {
        // Every character is taken as a digit. The first character has weight 1 and the last has
        // weight 3. For "200000000001" the sum is 2×1 + 1×3 = 5.
        int sum = twelve.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
        // The outer % 10 turns a result of 10 into 0 when the sum is already a multiple of ten. A
        // sum of 5 gives 5, and a sum of 30 gives 0.
        return (10 - sum % 10) % 10;
    }

    // EAN-13 encoding tables (ISO/IEC 15420).
    static readonly string[] L =
        [ "0001101", "0011001", "0010011", "0111101", "0100011",
          "0110001", "0101111", "0111011", "0110111", "0001011" ];
    /// <summary>
    /// This is the G set, used only in the left half where Parity asks for it.
    /// </summary>
    static readonly string[] G =
        [ "0100111", "0110011", "0011011", "0100001", "0011101",
          "0111001", "0000101", "0010001", "0001001", "0010111" ];
    /// <summary>
    /// The whole right half uses this set, whatever the leading digit.
    /// </summary>
    static readonly string[] R =
        [ "1110010", "1100110", "1101100", "1000010", "1011100",
          "1001110", "1010000", "1000100", "1001000", "1110100" ];

    // The left-half parity per leading digit; indices 1..6 must use these parities.
    static readonly string[] Parity =
        [ "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG",
          "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" ];

    /// <summary>
    /// Encode a 13-digit string into an EAN-13 bar pattern: symbols of '1' (bar) and
    /// '0' (space), with guards.
    /// </summary>
    public static string Ean13Pattern(string code)
    {
        // This check also keeps every table index below within 0..9.
        if (code.Length != 13 || !code.All(char.IsDigit))
            throw new ArgumentException("EAN-13 needs 13 digits");

        // The full pattern is 3 + 42 + 5 + 42 + 3 = 95 modules.
        var bits = new StringBuilder("101");                 // start guard
        // The leading digit draws no bars of its own. It is carried only by which mix of L and G
        // the next six digits use.
        string parity = Parity[code[0] - '0'];
        for (int i = 1; i <= 6; i++)
            bits.Append(parity[i - 1] == 'L' ? L[code[i] - '0'] : G[code[i] - '0']);
        // The middle guard splits the two halves of six digits each.
        bits.Append("01010");                                // middle guard
        for (int i = 7; i <= 12; i++)
            bits.Append(R[code[i] - '0']);
        bits.Append("101");                                  // end guard
        return bits.ToString();
    }
}

/// <summary>
/// Free quantity at the counter: a few units given free with a line, kept apart from the
/// paid quantity. This class holds the pure rules: refused or not, the quantity the stock
/// moves by, what the free units are worth, under the approval limit or not, and the wording.
/// </summary>
public static class FreeAtCounter
{
    /// <summary>The name of the Free box on the entry grid.</summary>
    public const string Field = "Free";
    /// <summary>
    /// This is the wording of the switch that Off tells the user to turn on. Off quotes it, so both
    /// change together.
    /// </summary>
    public const string OptionLabel = "Ask free quantity after Qty";
    public const string OptionHelp =
        "Enter in Qty goes to Free; Enter in Free goes to the next row.";

    /// <summary>Refused words for a line that still carries a Free box with the switch off.</summary>
    public static string Off(string name) => name
        + ": free quantity at the counter is off. Clear the Free box, or ask the owner to "
        + "turn on \"" + OptionLabel + "\" (Control Room › D).";

    /// <summary>Why a free quantity cannot be given (negative, absurdly large, more than
    /// three decimals, or a part of a counted unit), or null.</summary>
    public static string? Refusal(string name, string baseUnit, bool isLoose, decimal factor, decimal free)
    {
        // Zero passes every check, so a line with no free units is not refused.
        if (free < 0)
            return "Free quantity cannot be negative.";

        // Refuse the absurd before it reaches the bill.
        if (free > 1_000_000m)
            return "Free quantity " + free.ToString("0.###", CultureInfo.InvariantCulture)
                + " looks wrong: check it and type it again.";

        // The checks run on base units, not on the unit typed. A counted item with factor 12 may
        // be given 0.5 free, since that is 6 whole base units.
        var baseOne = free * factor;
        // If rounding as quantity changes the value, it has more places than a quantity keeps.
        if (Rounding.Quantity(baseOne) != baseOne)
            return "Free quantity: use at most 3 decimals.";

        // Counted stock is never broken open: only a loose line may be given a part of a unit.
        if (!isLoose && baseOne != decimal.Truncate(baseOne))
            return name + " is given free in whole " + baseUnit + ".";

        // Null means the free quantity is accepted.
        return null;
    }

    /// <summary>Paid plus free, in base units: what the stock moves by.</summary>
    public static decimal BaseQty(decimal qty, decimal free, decimal factor) => Units(qty, free) * factor;
    /// <summary>
    /// This is the count before the unit factor; BaseQty multiplies it.
    /// </summary>
    public static decimal Units(decimal qty, decimal free) => qty + free;

    /// <summary>
    /// True when the free portion puts the bill over the limit: discount plus the free
    /// worth this line would add, against the bill's gross plus that worth, at the same
    /// limit as ordinary discount.
    /// </summary>
    public static bool OverLimit(decimal gross, decimal discount, decimal free, decimal rate, decimal limit)
    {
        // Without free units this is never over, even when the discount alone already is.
        if (free <= 0) return false;
        // The free worth is counted twice: it is added to the discount and to the gross the limit
        // is taken from.
        var worth = Worth(free, rate);
        // For example, gross 1000, discount 50, worth 20 and limit 10: 70 against Money(1020 × 10
        // / 100) = 102, so it is not over.
        return discount + worth > Rounding.Money((gross + worth) * limit / 100m);
    }

    /// <summary>What the free units cost if bought: rate times qty, rounded as money.</summary>
    public static decimal Worth(decimal free, decimal rate) => Rounding.Money(free * rate);

    /// <summary>The wording of the free units and their worth.</summary>
    public static string Approved(decimal free, decimal rate)
        => free.ToString("0.###", CultureInfo.InvariantCulture) + " free (₹" + Inv.Inr(Worth(free, rate)) + ")";

    /// <summary>Refusal when a retail return names more free than the sale gave out, or
    /// none at all.</summary>
    public static string FreeLeft(string name, decimal given, decimal left, string unit)
        => given <= 0 ? name + ": no free units were given on this bill."
         : left <= 0 ? name + ": every free unit given is already returned."
         : $"{name}: only {left.ToString("0.###", CultureInfo.InvariantCulture)} {unit} free can still be returned.";

    /// <summary>The extra line a printed bill carries under a free line.</summary>
    public static string PrintLine(decimal free) => "  Free " + free.ToString("0.###", CultureInfo.InvariantCulture);
}
