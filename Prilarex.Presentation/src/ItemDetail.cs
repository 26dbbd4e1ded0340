using PrilarexCore = Prilarex.Core;
using PrilarexData = Prilarex.Data;
using Services = Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// What the two-pane billing window's right column says about the item under the pointer.
/// Read-only.
/// </summary>
public static class ItemDetail
{
    /// <summary>
    /// The three sheets: the purchase side, the sale side, and the item's other details.
    /// </summary>
    public sealed record View(
        IReadOnlyList<(string Label, string Value)> Purchase,
        IReadOnlyList<(string Label, string Value)> Sale,
        IReadOnlyList<(string Label, string Value)> More);

    public const string PurchaseTitle = "Purchase";
    public const string SaleTitle = "Sale";
    public const string MoreTitle = "Details";

    /// <summary>
    /// Shown on the purchase sheet when the item's own row could not be read.
    /// </summary>
    public const string NotRead = "The item's purchase rate cannot be read just now.";

    public const string NoBatch = "No batch in stock";

    /// <summary>
    /// Shown on the purchase sheet in place of the rates for a user who may not see cost.
    /// </summary>
    public const string CostHidden = "The purchase rate is shown to a manager or the owner.";

    /// <summary>
    /// What the purchase sheet's figures hold while the item's row is still being read.
    /// </summary>
    public const string Reading = "…";

    /// <summary>
    /// How many batches the details sheet lists before it counts the rest.
    /// </summary>
    public const int BatchesShown = 3;

    /// <summary>
    /// An empty view for when no item is under the pointer.
    /// </summary>
    public static readonly View None = new(
        Array.Empty<(string, string)>(),
        Array.Empty<(string, string)>(),
        Array.Empty<(string, string)>());

    /// <summary>
    /// Invariant culture with up to two decimals, so 12.50 shows as 12.5 and 18.00 shows as 18.
    /// </summary>
    private static string Pct(decimal d) => d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero and negative amounts show as a dash rather than as a figure.
    /// </summary>
    private static string Money(decimal d) => d > 0 ? BillInfo.Money(d) : "—";

    /// <summary>
    /// The margin on cost in percent: the rate (less its tax when the rate includes tax)
    /// over the cost, less one. No figure when there is no cost.
    /// </summary>
    public static decimal? MarginOnCost(decimal rate, decimal cost, decimal taxRate, bool rateHasGst)
    {
        // A zero or negative cost yields no figure, which also keeps the division below from
        // dividing by zero.
        if (cost <= 0) return null;
        // Strips the tax out of a tax-inclusive rate so margin compares like with like: a rate of
        // 118 at 18% tax gives a basic of 100.
        var basic = rateHasGst ? rate * 100 / (100 + taxRate) : rate;
        // With a basic of 100 and a cost of 80 the margin is 25; rounding is to two places, halves
        // away from zero.
        return Math.Round((basic - cost) * 100 / cost, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// <paramref name="full"/> is the item's own row, or <c>null</c> when it could not be read,
    /// in which case the purchase sheet carries <see cref="NotRead"/>.
    /// <paramref name="batches"/> is the item's batches; only those with stock are listed.
    /// </summary>
    public static View Lines(
        Services.IndexedProduct p, PrilarexData.Product? full, IReadOnlyList<PrilarexData.Batch> batches,
        ItemDetailRules rules)
        => Build(p, full, batches, rules, reading: false);

    /// <summary>
    /// The sheets shown at once, before the item's row is read: the purchase figures stand
    /// as <see cref="Reading"/> until <see cref="Lines"/> fills them.
    /// </summary>
    public static View Quick(Services.IndexedProduct p, ItemDetailRules rules) =>
        Build(p, null, Array.Empty<PrilarexData.Batch>(), rules, reading: true);

    private static View Build(
        Services.IndexedProduct p, PrilarexData.Product? full, IReadOnlyList<PrilarexData.Batch> batches,
        ItemDetailRules rules, bool reading)
        => new(Purchase(p, full, rules, reading), Sale(p, rules), More(p, full, batches, rules));

    /// <summary>
    /// Purchase: the last purchase rate, the cost (average cost, else the last purchase rate),
    /// the margin of the sale rate on that cost, and the purchase discount when there is one.
    /// </summary>
    private static List<(string, string)> Purchase(
        Services.IndexedProduct p, PrilarexData.Product? full, ItemDetailRules rules, bool reading)
    {
        // The rights check comes first, so a user without cost rights never sees purchase figures,
        // not even the placeholders.
        if (!rules.SeesCost) return new() { (CostHidden, "") };
        // The placeholders keep the same three labels that the read figures later fill, so the
        // sheet keeps its shape.
        if (reading) return new() { ("Purchase rate", Reading), ("Cost", Reading), ("Margin%", Reading) };
        if (full is null) return new() { (NotRead, "") };
        // Average cost wins when it is positive; otherwise the last purchase rate stands in, and
        // that may itself be zero.
        var cost = full.AvgCost > 0 ? full.AvgCost : full.LastPurchaseCost;
        // The tax is stripped only under the NotBillable regime with tax-inclusive prices; in
        // every other case the sale rate is taken as it stands.
        var margin = MarginOnCost(
            p.SalePrice, cost, p.TaxRate,
            rules is { Regime: PrilarexCore.TaxRegime.Regular, PriceMode: PrilarexCore.PriceMode.TaxInclusive });
        var lines = new List<(string, string)>
        {
            ("Purchase rate", Money(full.LastPurchaseCost)),
            ("Cost", Money(cost)),
            ("Margin%", margin is { } m ? Pct(m) : "—"),
        };
        if (full.PurchaseDiscountPercent > 0) lines.Add(("Purchase disc%", Pct(full.PurchaseDiscountPercent)));
        return lines;
    }

    private static List<(string, string)> Sale(Services.IndexedProduct p, ItemDetailRules rules)
    {
        var lines = new List<(string, string)>
        {
            ("MRP", Money(p.Mrp)),
            ("Rate", BillInfo.Money(p.SalePrice)),
        };
        // Tax lines appear only under the NotBillable regime.
        if (rules.Regime == PrilarexCore.TaxRegime.Regular)
        {
            // The rate is always shown as the sale figure, even when it is zero, while MRP passes
            // through Money and shows a dash for zero.
            lines.Add(("GST%", Pct(p.TaxRate)));
            if (p.CessRate > 0) lines.Add(("Cess%", Pct(p.CessRate)));
        }
        if (p.DiscountPercent > 0) lines.Add(("Disc%", Pct(p.DiscountPercent)));
        // Only the first scheme whose dates cover today is shown, and both ends of the range count
        // as in force.
        var scheme = rules.SchemesOn
            ? p.Schemes?.FirstOrDefault(s => s.From <= rules.Today && s.To >= rules.Today)
            : null;
        if (scheme is not null) lines.Add(("Scheme", $"Buy {BillInfo.Quantity(scheme.BuyQty)} get {BillInfo.Quantity(scheme.FreeQty)} free"));
        lines.Add(("Stock", BillInfo.Quantity(p.OnHand) + " " + p.Unit));
        return lines;
    }

    /// <returns>
    /// The item's other details, one line each, left out where the field is empty: brand,
    /// category, HSN, barcode, packs, rack, and the batches in stock, soonest expiry first.
    /// </returns>
    private static List<(string, string)> More(
        Services.IndexedProduct p, PrilarexData.Product? full, IReadOnlyList<PrilarexData.Batch> batches,
        ItemDetailRules rules)
    {
        var lines = new List<(string, string)>();
        if (p.Brand != "") lines.Add(("Brand", p.Brand));
        if (p.Category != "") lines.Add(("Category", p.Category));
        if (full?.Hsn is { Length: > 0 }) lines.Add(("HSN", full.Hsn));
        // A barcode not tied to a unit comes before one that is.
        var barcode = full is null ? null : full.Barcodes.OrderBy(b => b.Unit is null ? 0 : 1).FirstOrDefault();
        if (barcode is not null) lines.Add(("Barcode", barcode.Code));
        // A unit whose factor is 1 is an alias, not a pack.
        var units = full?.Units.Where(u => u.Factor != 1).ToList();
        if (units is { Count: > 0 }) lines.Add(("Pack", string.Join(", ", units.Select(u => $"{u.Unit} of {BillInfo.Quantity(u.Factor)} {p.Unit}"))));
        if (p.Rack != "") lines.Add(("Rack", p.Rack));
        // Batches are listed only when the item's row was read, so Quick, which passes no row,
        // never shows a batch line.
        if (rules.BatchesOn && p.TrackBatches && full is not null)
        {
            var batchLines = batches.Where(b => b.OnHand > 0)
                .OrderBy(b => b.Expiry ?? DateOnly.MaxValue).ThenBy(b => b.BatchNo, StringComparer.Ordinal).ToList();
            // Shown when no batch has stock, even though the item tracks batches.
            if (batchLines.Count == 0) lines.Add((NoBatch, ""));
            foreach (var b in batchLines.Take(BatchesShown))
                lines.Add((b.BatchNo, $"{BillInfo.Quantity(b.OnHand)} · {(b.Expiry is { } x ? "exp " + x.ToString("MM-yy", System.Globalization.CultureInfo.InvariantCulture) : "no expiry")}"));
            // With five batches in stock, three are listed and the last line reads "2 more".
            if (batchLines.Count > BatchesShown)
                lines.Add(($"{batchLines.Count - BatchesShown} more: Enter on the item lists every batch", ""));
        }
        return lines;
    }
}
