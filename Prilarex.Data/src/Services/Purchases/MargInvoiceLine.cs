using System.Diagnostics.CodeAnalysis;
using Prilarex.Core;

namespace Prilarex.Data.Services.Purchases;

/// <summary>One line of a Marg sales invoice.</summary>
/// <remarks>
/// The line as the supplier billed it, tax inclusive, is <see cref="Amount"/>,
/// the Taxable plus its <see cref="Gst"/>. The line also carries its unit cost
/// before tax, <see cref="CostBeforeGst"/>.
/// </remarks>
public sealed record MargInvoiceLine
{
    /// <summary>The line of the file this row came from.</summary>
    public required int FileLine { get; init; }

    /// <summary>
    /// Text fields default to empty rather than null, so callers need no null checks.
    /// </summary>
    public string CompanyCode { get; init; } = "";
    public string Company { get; init; } = "";
    public string ItemCode { get; init; } = "";
    public string Barcode { get; init; } = "";
    public required string Name { get; init; }
    public decimal Mrp { get; init; }
    public decimal GstRate { get; init; }

    /// <summary>The supplier's billed rate without tax.</summary>
    public decimal Rate { get; init; }

    /// <summary>
    /// Qty may be zero, which CostBeforeGst guards before dividing.
    /// </summary>
    public decimal Qty { get; init; }

    /// <summary>The goods without tax.</summary>
    public decimal Taxable { get; init; }

    /// <summary>The tax the supplier charged on the goods.</summary>
    public decimal Gst { get; init; }

    /// <summary>The line as the supplier billed it, tax inclusive: Taxable + Gst.</summary>
    public decimal Amount => Taxable + Gst;

    /// <summary>
    /// MrpValue is the quantity at printed MRP, e.g. 3 × 45.00 = 135.00, unrelated to what the
    /// supplier billed.
    /// </summary>
    public decimal MrpValue => Qty * Mrp;

    /// <summary>
    /// Kind defaults to 'G' when the file gives none.
    /// </summary>
    public char Kind { get; init; } = 'G';
    public string Hsn { get; init; } = "";
    public DateOnly? Expiry { get; init; }
    public string Batch { get; init; } = "";

    /// <summary>The supplier's unit cost before tax: Taxable over Qty, rounded as a unit price; zero when Qty is zero.</summary>
    public decimal CostBeforeGst => Qty == 0 ? 0 : Rounding.UnitPrice(Taxable / Qty);
}
