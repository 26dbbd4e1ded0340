namespace Prilarex.Data.Services;

/// <summary>A report to drill into from a GST summary, and the arguments it carries.</summary>
public sealed record GstLevel(string Report, string Arg, DateOnly From, DateOnly To)
{
    public const string SalesReport = "gst-sales";
    public const string PurchasesReport = "gst-purchases";
    public const string DutiesReport = "gst-duties";
    public const string LedgerReport = "ledger";

    /// <summary>
    /// One side's register, named by its format, the buyers it covers and, optionally, one party.
    /// Format, buyers and party are plain tokens glued into a colon string so <see cref="Arg"/> stays
    /// the single string every report reads.
    /// </summary>
    public static GstLevel Register(GstSide side, TaxRegisterFormat format, GstBuyers buyers,
        DateOnly from, DateOnly to, Guid? party = null)
    {
        var arg = format.ToString();
        // The buyers token is written whenever a party follows, even for All, so the party always
        // lands in the third slot where Party reads it.
        if (buyers != GstBuyers.All || party != null) arg += ":" + buyers.ToString().ToLowerInvariant();
        // Guid "N" format is 32 hex digits with no hyphens, so it cannot add a colon that would
        // shift the slots.
        if (party != null) arg += ":" + party?.ToString("N");
        return new(side == GstSide.Sales ? SalesReport : PurchasesReport, arg, from, to);
    }

    private string Part(int i)
    {
        // Part(0) is format, Part(1) buyers, Part(2) party; a missing slot reads as empty and
        // falls to the property's default.
        var sections = Arg.Split(':');
        return sections.Length > i ? sections[i] : "";
    }

    /// <summary>Purchases for the purchases register; every other report reads as sales.</summary>
    public GstSide Side => Report == PurchasesReport ? GstSide.Purchases : GstSide.Sales;

    /// <summary>A real format always; anything unreadable is treated as <see cref="TaxRegisterFormat.A"/>.</summary>
    public TaxRegisterFormat Format =>
        Enum.TryParse(Part(0), true, out TaxRegisterFormat f) && Enum.IsDefined(f) ? f : TaxRegisterFormat.A;

    /// <summary>All rather than a guess at a buyer nobody chose.</summary>
    public GstBuyers Buyers =>
        Enum.TryParse(Part(1), true, out GstBuyers b) && Enum.IsDefined(b) ? b : GstBuyers.All;

    /// <summary>One party's net; null for everyone.</summary>
    public Guid? Party => Guid.TryParse(Part(2), out Guid g) ? g : null;
}
