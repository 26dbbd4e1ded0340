namespace Prilarex.Data.Services;

public sealed record InvoiceRow(int SrNo, string Description, string Hsn, string Batch,
    string Expiry, decimal Qty, string Unit, decimal Mrp, decimal Rate, decimal DiscountPercent,
    decimal Discount, decimal Taxable, decimal GstRate, decimal Cgst, decimal Sgst, decimal Igst,
    decimal CessRate, decimal Cess, decimal Amount);

public sealed record HsnRow(string Hsn, decimal GstRate, decimal CessRate, decimal Taxable,
    decimal Cgst, decimal Sgst, decimal Igst, decimal Cess)
{
    /// <summary>
    /// Total tax across all heads; an intra-state row carries CGST and SGST while an inter-state
    /// row carries IGST, so summing all four is correct either way.
    /// </summary>
    public decimal Tax => Cgst + Sgst + Igst + Cess;
}

// The GST-summary rule: a band is only worth showing when something in it
// moved - otherwise it is a row of zeroes.
public static class GstSummary
{
    /// <summary>
    /// Negative amounts also print, so credit or return bands still appear.
    /// </summary>
    public static bool Prints(decimal taxable, decimal tax) => taxable != 0 || tax != 0;
}

public sealed record InvoiceTotal(string Label, string Amount, bool Bold = false);
