namespace Prilarex.Presentation;

using System.Globalization;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

/// <summary>
/// The information panels beside a bill — the line being entered, the bill's totals and its GST —
/// as the lines a screen shows. Pure and screen-neutral: the screen computes the figures and keeps
/// where each panel sits.
/// </summary>
public static class BillInfo
{
    /// <summary>
    /// en-IN grouping puts commas after the thousands and then every two digits, so 1234567 reads
    /// 12,34,567.
    /// </summary>
    static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>The space's title while it shows an item.</summary>
    public const string ItemTitle = "Item";

    /// <summary>The space's title while it shows the bill's totals.</summary>
    public const string BillTitle = "Bill";

    /// <summary>The space's title while it shows the GST.</summary>
    public const string TaxTitle = "GST";

    /// <summary>A figure the way the office writes amounts: the rupee sign and Indian grouping.</summary>
    public static string Money(decimal d) => "₹" + Inv.Inr(d);

    /// <summary>A quantity in Indian grouping with at most three decimals: "12" rather than "12.000".</summary>
    public static string Quantity(decimal d) =>
        d.ToString("#,##,##0.###", India);

    /// <summary>
    /// The values an item lookup shows: name, MRP (a dash when there is none), on-hand stock in its
    /// unit, the batch and where it sits; the rest omitted when there is nothing to show.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> ItemLines(BillLine? line, IndexedProduct? p)
    {
        // With no line, the panel shows only the NoItem words, even when a product is given.
        if (line is null) return [(NoItem, "")];

        var lines = new List<(string, string)>
        {
            (line.Name, ""),
            ("MRP", line.Mrp > 0 ? Money(line.Mrp) : "—"),
        };
        // Stock needs the product; without it the row is left out rather than shown as zero.
        if (p is not null)
            lines.Add(("Stock", Quantity(p.OnHand) + " " + p.Unit));
        // An empty batch number means none was chosen, so the Batch row is left out.
        if (line.BatchNo != "")
            lines.Add(("Batch", line.BatchNo));
        // A null or empty rack adds no row.
        if (p?.Rack is { Length: > 0 })
            lines.Add(("Rack", p.Rack));
        return lines;
    }

    /// <summary>
    /// The bill's totals: the MRP value of the lines that have one, the value of goods, the discount,
    /// and the party's balance unless it is left out.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> BillLines(IEnumerable<BillLine> lines, BillResult? totals, Party? party)
    {
        // A line with no MRP adds nothing here; each product of MRP and qty is rounded before
        // summing, so 2 × 10.005 and 1 × 5 give Rounding.Money(20.01) + 5.
        var mrpValue = lines.Where(l => l.Mrp > 0).Sum(l => Rounding.Money(l.Mrp * l.Qty));
        // With no totals yet, goods and discount show ₹0 rather than being left out.
        var rows = new List<(string, string)>
        {
            ("MRP value", Money(mrpValue)),
            ("Value of goods", Money(totals?.Taxable ?? 0)),
            ("Discount", Money(totals?.TotalDiscount ?? 0)),
        };
        // The balance is shown only when there is a party and it is not marked left out.
        if (party is not null && !party.BalanceLeftOut)
            rows.Add(("Balance", "₹" + party.BalanceDrCr));
        return rows;
    }

    /// <summary>
    /// The bill's GST: IGST when the bill has it, else SGST and CGST; cess when there is any; and the
    /// distinct rates on the lines. A regime without GST shows <see cref="NoGst"/> alone.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> TaxLines(IEnumerable<BillLine> lines, BillResult? totals, TaxRegime regime)
    {
        // Every regime but intrastate gets the single NoGst line, whatever the totals hold.
        if (regime is not TaxRegime.Regular) return [(NoGst, "")];

        var rows = new List<(string, string)>();
        // A bill carries either IGST or SGST with CGST; a non-zero IGST decides which pair is
        // shown.
        if (totals is { Igst: not 0 })
            rows.Add(("IGST", Money(totals.Igst)));
        else
        {
            // Without totals, SGST and CGST still show as ₹0 so the panel keeps its shape.
            rows.Add(("SGST", Money(totals?.Sgst ?? 0)));
            rows.Add(("CGST", Money(totals?.Cgst ?? 0)));
        }
        if (totals is { Cess: not 0 })
            rows.Add(("Cess", Money(totals.Cess)));
        // Each distinct rate is shown once in ascending order, invariant so 5 and 12.5 read "5,
        // 12.5" in any culture.
        var rates = lines.Select(l => l.TaxRate).Distinct().Order()
            .Select(t => t.ToString("0.##", CultureInfo.InvariantCulture)).ToList();
        // A bill with no lines shows a dash for its rates.
        rows.Add(("GST%", rates.Count == 0 ? "—" : string.Join(", ", rates)));
        return rows;
    }

    /// <summary>The space's first line while no item is on the bill.</summary>
    public const string NoItem = "No item on the bill yet";

    /// <summary>The GST panel's line when the shop's regime charges no GST.</summary>
    public const string NoGst = "No GST on this shop's bills";
}
