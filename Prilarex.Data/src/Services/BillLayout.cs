using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>A bill-layout choice: stored value plus the words shown on its button.</summary>
public sealed record BillLayoutChoice(string Value, string Name);

/// <summary>
/// The printed-bill layouts: thermal 58/80 mm as before or with totals and the amount in
/// words, the A5 and A4 GST invoices, and the older plain A4 text.
/// </summary>
public static class BillLayout
{
    /// <summary>
    /// These strings are the values stored in settings. Changing one leaves stored layouts reading
    /// as unknown.
    /// </summary>
    public const string Thermal58 = "58mm";
    public const string Thermal80 = "80mm";
    public const string PlainA4 = "A4";
    public const string A5Gst = "A5 GST";
    public const string A4Gst = "A4 GST";
    /// <summary>Thermal receipt with register rows and spoken total (not GST tax columns).</summary>
    public const string Thermal58Totals = "58mm totals";
    public const string Thermal80Totals = "80mm totals";
    public const string PlainA4Name = "A4 plain text (as before)";
    public const string Eoe = "E.&O.E.";

    /// <summary>The thermal layouts and the two GST invoices.</summary>
    public static readonly IReadOnlyList<BillLayoutChoice> Once =
    [
        new BillLayoutChoice(Thermal58, "Thermal 58 mm"),
        new BillLayoutChoice(Thermal80, "Thermal 80 mm"),
        new BillLayoutChoice(A5Gst, "A5 GST invoice"),
        new BillLayoutChoice(A4Gst, "A4 GST invoice"),
    ];

    /// <summary>The layouts offered for choice; plain A4 text is added by
    /// <see cref="Choices"/> only where the store still carries it.</summary>
    public static readonly IReadOnlyList<BillLayoutChoice> Offered =
    [
        new BillLayoutChoice(Thermal58, "Thermal 58 mm (as before)"),
        new BillLayoutChoice(Thermal58Totals, "Thermal 58 mm with totals and amount in words"),
        new BillLayoutChoice(Thermal80, "Thermal 80 mm (as before)"),
        new BillLayoutChoice(Thermal80Totals, "Thermal 80 mm with totals and amount in words"),
        new BillLayoutChoice(A5Gst, "A5 GST invoice"),
        new BillLayoutChoice(A4Gst, "A4 GST invoice"),
    ];

    /// <summary>Offered choices plus A4 text when the store still carries it.</summary>
    public static IReadOnlyList<BillLayoutChoice> Choices(string? current)
    {
        // Plain A4 is listed only for a store already set to it, so it cannot be newly chosen.
        if (current != PlainA4)
            return Offered;
        // Plain A4 goes at the end, after the offered layouts.
        return [.. Offered, new BillLayoutChoice(PlainA4, PlainA4Name)];
    }

    /// <summary>The button words for a stored layout: plain A4 reads as its own words,
    /// an unknown value reads as the words it carries.</summary>
    public static string Name(string? layout) =>
        Offered.FirstOrDefault(c => c.Value == layout)?.Name
        ?? (layout == PlainA4 ? PlainA4Name : layout ?? "");

    /// <summary>True when the stored layout asks for the GST invoice form.</summary>
    public static bool IsInvoice(string? layout) =>
        layout == A4Gst || layout == A5Gst;

    /// <summary>True for the two bill types and for challans.</summary>
    public static bool Drawn(DocType type) => type is DocType.Sale || ChallanRules.Is(type);

    /// <summary>True when a totals layout is picked: register rows in a fixed table,
    /// the rupees in words, and E.&O.E. at the foot of the receipts.</summary>
    public static bool WithTotals(string? layout) =>
        layout == Thermal58Totals || layout == Thermal80Totals
        || layout == A5Gst || layout == A4Gst;

    /// <summary>The layout a copy prints in beside the shop's <paramref name="shopLayout"/>:
    /// a thermal layout gains its totals form when the shop's layout carries totals.</summary>
    public static string InStyleOf(string? layout, string? shopLayout) => WithTotals(shopLayout)
        ? layout switch
        {
            Thermal58 => Thermal58Totals,
            Thermal80 => Thermal80Totals,
            _ => layout!,
        }
        : layout!;

    /// <summary>The older 58mm/80mm value a totals layout reads as.</summary>
    public static string AsBefore(string? layout) => layout switch
    {
        Thermal58Totals => Thermal58,
        Thermal80Totals => Thermal80,
        _ => layout!,
    };

    /// <summary>The text format of a layout: 58 mm, plain A4 for the A4 and A5 layouts,
    /// and 80 mm for everything else.</summary>
    public static string TextFormat(string? layout) => layout switch
    {
        Thermal58 or Thermal58Totals => Thermal58,
        PlainA4 or A4Gst or A5Gst => PlainA4,
        _ => Thermal80,
    };

    /// <summary>The paper name of a layout.</summary>
    public static string Paper(string? layout) => layout switch
    {
        Thermal58 or Thermal58Totals => "58 mm",
        A5Gst => "A5",
        A4Gst or PlainA4 => PlainA4,
        _ => "80 mm",
    };

    /// <summary>The layout a bill prints in: with B2B on A4, a bill for a party carrying
    /// a GSTIN swaps to the A4 GST invoice, unless a GST invoice is what prints already.</summary>
    public static string For(string? layout, bool b2bOnA4, DocType type, string? partyGstin)
    {
        // The swap applies only to cash and credit bills, never to challans. A layout that is
        // already an A5 or A4 GST invoice stays as it is.
        bool gstInvoice = b2bOnA4 && !IsInvoice(layout) && type is DocType.Sale;
        // A GSTIN that is null, empty or only spaces counts as no party GSTIN.
        if (!gstInvoice || (partyGstin ?? "").Trim() == "")
            return layout!;
        // Only reached when B2B on A4 is on, a bill would otherwise print in a non-invoice layout,
        // and the party has a GSTIN.
        return A4Gst;
    }

    /// <summary>The printed rules of a bill's foot: the four numbered lines in Sales
    /// Memo Settings, blank ones dropped.</summary>
    public static IReadOnlyList<string> Terms(StorePolicy p)
    {
        // Blank lines are dropped before numbering.
        var set = new[] { p.BillTerms1, p.BillTerms2, p.BillTerms3, p.BillTerms4 }
            .Select(t => (t ?? "").Trim()).Where(t => t != "").ToList();
        // Numbers follow the kept lines. If only lines 1 and 3 are filled, they print as "1." and
        // "2.".
        return set.Select((t, i) => $"{i + 1}. {t}").ToList();
    }
}

/// <summary>
/// The rupees in words of an invoice's foot, in Indian reckoning: 123456 is One Lakh
/// Twenty Three Thousand Four Hundred Fifty Six. Paise are carried as "Paise".
/// </summary>
public static class AmountInWords
{
    /// <summary>
    /// Index 0 is empty so that a zero digit adds no word.
    /// </summary>
    static readonly string[] Ones =
    [
        "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen",
    ];
    /// <summary>
    /// Tens 0 and 1 are empty because numbers below 20 come from Ones.
    /// </summary>
    static readonly string[] Tens =
    ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    /// <summary>The sentence a bill prints: "Rupees ... only", with the paise when there
    /// are any.</summary>
    public static string Rupees(decimal amount, string prefix = "Rupees")
    {
        // Rounding first keeps paise between 0 and 99. Abs makes a negative amount read the same
        // as the positive one.
        decimal r = Math.Abs(Rounding.Money(amount));
        long whole = (long)decimal.Truncate(r);
        // For example, 12.5 gives whole 12 and paise 50.
        int paise = (int)((r - whole) * 100);
        // With no whole rupees, only the paise are spoken and the prefix is left out.
        if (whole == 0 && paise > 0) return Number(paise) + " Paise only";
        return paise > 0 ? $"{prefix} {Number(whole)} and {Number(paise)} Paise only" : $"{prefix} {Number(whole)} only";
    }

    public static string Number(long n)
    {
        // Zero, and any negative input, reads "Zero".
        if (n <= 0) return "Zero";
        var parts = new List<string>();
        // Crores recurse, so 1,000,000,000 reads "One Hundred Crore".
        long crore = n / 10_000_000L;
        n %= 10_000_000L;
        if (crore > 0) parts.Add(Number(crore) + " Crore");
        foreach (var (unit, name) in new[] { (100_000L, "Lakh"), (1_000L, "Thousand") })
        {
            long q = n / unit;
            n %= unit;
            // Once crores are removed, lakhs are below 100. Once lakhs are removed, thousands are
            // too, so Below100 covers both.
            if (q > 0) parts.Add(Below100((int)q) + " " + name);
        }
        // After the thousands, what is left is below 1000. For 123456 that is 456, following "One
        // Lakh" and "Twenty Three Thousand".
        if (n > 0) parts.Add(Below1000((int)n));
        return string.Join(" ", parts);
    }

    /// <summary>One- and two-digit names: a lakh's part is 1 to 99, so this is the atom
    /// the rest of the wording stands on.</summary>
    static string Below100(int n) => n < 20 ? Ones[n] : Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : "");
    /// <summary>
    /// Hundreds with nothing after them, such as 300, read "Three Hundred" with no trailing word.
    /// </summary>
    static string Below1000(int n) => n < 100 ? Below100(n)
        : Ones[n / 100] + " Hundred" + (n % 100 > 0 ? " " + Below100(n % 100) : "");
}

/// <summary>One boxed card on the invoice sheet: a heading over her own words.</summary>
public sealed record InvoiceBox(string Title, IReadOnlyList<string> Lines);

/// <summary>A label-and-value row, the shape the invoice's summary table shares.</summary>
public sealed record InvoiceFact(string Label, string Value);

/// <summary>One register column of the invoice's item table: its heading, its share of
/// the row, and whether the number sits hard right.</summary>
public sealed record InvoiceColumn(string Key, string Header, double Width, bool Right);
