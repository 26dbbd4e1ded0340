namespace Prilarex.Data;

using Prilarex.Core;

/// <summary>Item-level switches read on the cart/bill path (Item Master Negative Stock, Status).
/// Lives in the data project so the date probe can pin the rules.</summary>
public static class ItemRules
{
    /// <summary>Item-level negative-stock switch: Allow/Refuse decide for the item; Default
    /// defers to the shop-wide BILL-001-03 setting. Negative line qty is a return — unaffected.</summary>
    public static bool AllowNegative(NegativeStock item, bool shopAllows) => item switch
    {
        NegativeStock.Allow => true,
        NegativeStock.Refuse => false,
        _ => shopAllows,
    };

    /// <summary>The Refuse message: names the item, the shortfall and the two ways forward.</summary>
    public static string RefusedBelowZero(string name, decimal onHand, string unit) =>
        $"{name}: only {onHand:0.###} {unit} in stock, and this item is set not to be billed below zero " +
        $"(Item Master › Negative stock: Refuse). Check the quantity, or enter the purchase first.";

    /// <summary>Item Master Status: a discontinued item carries no live stock, so no new transaction
    /// can name it. The message names the walk back to Continue (an item can be discontinued and
    /// brought back, and a manager often can).</summary>
    public static string Discontinued(string name, bool purchase) =>
        $"{name} is discontinued, so it cannot be {(purchase ? "bought" : "billed")}. " +
        $"To {(purchase ? "buy" : "sell")} it again: Masters › Item Master, open it (F3), " +
        "set Status to Continue, then save.";

    /// <summary>
    /// The index must follow the GstSupply numbering, because SupplyName indexes by the enum value.
    /// </summary>
    public static readonly string[] SupplyNames = ["Taxable", "Nil rated", "Exempt", "Non-GST"];

    /// <summary>
    /// Throws for a value outside the four names.
    /// </summary>
    public static string SupplyName(GstSupply s) => SupplyNames[(int)s];

    /// <summary>Item-master text -> GST supply class; null for an empty or unknown value
    /// (Item Master Gst Status: Taxable / Nil rated / Exempt / Non-GST, nothing else).</summary>
    public static GstSupply? Supply(string text)
    {
        // Only ASCII letters and digits are kept, so "Nil-Rated", "NIL RATED" and "nil rated" all
        // read as "nilrated".
        var key = new string(text.Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();
        return key switch
        {
            "taxable" => GstSupply.Taxable,
            "nilrated" or "nil" => GstSupply.NilRated,
            "exempted" or "exempt" => GstSupply.Exempt,
            "nongst" or "nongstsupply" or "nongoodsandservicestax" => GstSupply.NonGst,
            _ => null,
        };
    }

    /// <summary>The item has no Taxable class, so its GST must be 0 (Item_Master_Help 1.4): no
    /// GST on an exempt or non-GST product, and nil rated carries no tax.</summary>
    public static string NeedsZeroGst(GstSupply s) =>
        $"GST % must be 0 for {(s == GstSupply.Exempt ? "an" : "a")} {SupplyName(s)} item. " +
        $"Set GST % to 0, or GST type to Taxable.";

    /// <summary>Friendly note for the label the GST % box is read with: what the non-taxable
    /// classes mean for this item's billing.</summary>
    public static string ZeroGstNote(GstSupply s) =>
        $"{SupplyName(s)}: no GST on this item, so GST % is 0.";

    /// <summary>Names of the states of the negative-stock switch, in switch order.</summary>
    public static readonly string[] NegativeNames = ["Shop setting", "Allow", "Refuse"];

    /// <summary>
    /// The array order must match the NegativeStock numbering; an out-of-range value throws.
    /// </summary>
    public static string NegativeName(NegativeStock n) => NegativeNames[(int)n];

    /// <summary>Item-Master text -> negative-stock switch (case-insensitive); null for an unknown
    /// value (Allow / Refuse; Shop setting = the shop-wide setting).</summary>
    public static NegativeStock? Negative(string text)
    {
        // The position of the matched name becomes the enum value, so renaming or reordering
        // NegativeNames changes what is parsed.
        var i = Array.FindIndex(NegativeNames, n => string.Equals(n, text.Trim(), StringComparison.OrdinalIgnoreCase));
        return i < 0 ? null : (NegativeStock)i;
    }

    /// <summary>Reason a word cannot serve as a fast search code (Item_Master_Help 6.7 -> 6.10):
    /// letters and digits only, at most ten, and at least one letter: digits alone are read as a
    /// barcode or a quantity, never a code. Null when fine; blank is fine.</summary>
    public static string? FastCodeProblem(string code)
    {
        var word = code.Trim();
        if (word == "") return null;
        // The length limit applies after trimming; an inner space fails the letters-and-digits
        // rule.
        if (word.Length > 10 || !word.All(char.IsAsciiLetterOrDigit))
            return "A fast search code is letters and digits only, at most 10 (e.g. TS for Tata Salt).";
        // Reached only by codes that are at most ten ASCII letters or digits.
        if (word.All(char.IsAsciiDigit))
            return "A fast search code needs at least one letter: digits alone are read as a barcode or a quantity.";
        return null;
    }

    /// <summary>Cashier bill-time discount ceiling (Retail_POS_Print_Help 3.10): the item's own highest
    /// max-discount (Masters 8.16, stored on the product) wins when set; otherwise the shop's Pay/Discount
    /// maximum discount %. Never below the discount the bill entry resolved: the item's allowance already
    /// spoke on what the bill discount may be.</summary>
    public static decimal CashierDiscountLimit(decimal shopLimit, decimal itemDiscount, decimal itemMax) =>
        Math.Max(itemMax > 0 ? itemMax : shopLimit, itemDiscount);

    /// <summary>True when a price is above MRP. Zero MRP is "not printed", never an error.</summary>
    public static bool AboveMrp(decimal value, decimal mrp) => mrp > 0 && value > mrp;

    /// <summary>Checks a price text box: a negative price, one above one crore, or one above MRP gets a
    /// problem line. Null when fine.</summary>
    public static string? PriceProblem(string label, decimal value, decimal mrp)
    {
        // The bounds check comes before the MRP check, so a negative price never gets the MRP
        // message.
        if (value < 0 || value > 10_000_000m)
            return $"{label} ₹{value:0.00} looks wrong: check it.";
        if (AboveMrp(value, mrp))
            return $"{label} is more than MRP. Correct {label} or the MRP.";
        return null;
    }
}
