using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>Service for gstregister business logic.</summary>
public partial class GstRegisterService : ServiceBase
{
    /// <summary>The GST rates the catalogue accepts, as a message lists them.</summary>
    private static string RateList { get; } = string.Join(", ", CatalogService.GstRates.Select(Pct));

    /// <summary>A product's rate that is not a GST rate.</summary>
    internal static string Issue(Product p)
    {
        // Returns null when the rate is in the list.
        if (!CatalogService.GstRates.Contains(p.TaxRate))
            return $"GST {Pct(p.TaxRate)} is not a GST rate ({RateList}).";
        return null;
    }

    private static string IssueHsn(Product p, int digits)
    {
        var why = GstCommon.HsnProblem(p.Hsn, digits);
        // A null from HsnProblem means the code is fine, so null is passed on.
        return why == null ? null : $"This item {why}.";
    }

    /// <summary>Sums a party's documents into its inward row.</summary>
    internal static Gstr4Inward Of(string gstin, string name, List<Document> docs)
    {
        var s = Amt.Sum(docs.Select(Amt.Of));
        // Only documents that pass IsBill are counted, but every document is added into the
        // amounts. Igst comes before Cgst here, unlike in Amt, so keep this order in line with
        // Gstr4Inward's parameters.
        return new Gstr4Inward(gstin, name, docs.Count(IsBill), s.Taxable, s.Igst, s.Cgst, s.Sgst, s.Cess);
    }

    /// <summary>Rounded to 1/100th of a per cent.</summary>
    internal static decimal MarginPct(decimal margin, decimal sales)
    {
        // Zero sales gives 0 rather than a divide-by-zero. Halves round away from zero, so a
        // margin of 1 on sales of 800 is 0.125% and shows as 0.13.
        return sales == 0 ? 0 : Math.Round(margin / sales * 100, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>"Dr" above the line, "Cr" below.</summary>
    internal static string DrCr(decimal v)
    {
        // A zero balance gets an empty label, neither Dr nor Cr.
        return v > 0 ? "Dr" : v < 0 ? "Cr" : "";
    }

    /// <summary>The five figures of a GST document or line.</summary>
    private readonly record struct Amt(
        decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess)
    {
        /// <summary>The tax, all heads together.</summary>
        public decimal Tax => Cgst + Sgst + Igst + Cess;

        public static Amt operator +(Amt a, Amt b) => new(
            a.Taxable + b.Taxable, a.Cgst + b.Cgst, a.Sgst + b.Sgst, a.Igst + b.Igst, a.Cess + b.Cess);

        /// <summary>A whole document.</summary>
        public static Amt Of(Document d) => new(
            S(d, d.Taxable), S(d, d.Cgst), S(d, d.Sgst), S(d, d.Igst), S(d, d.Cess));

        /// <summary>One line of one.</summary>
        public static Amt Of(Document d, DocumentLine l) => new(
            S(d, l.Taxable), S(d, l.Cgst), S(d, l.Sgst), S(d, l.Igst), S(d, l.Cess));

        public static Amt Sum(IEnumerable<Amt> all)
        {
            // The seed is default(Amt), so an empty list sums to all zeros.
            return all.Aggregate(default(Amt), (a, b) => a + b);
        }

        /// <summary>The five cells, in the columns' order.</summary>
        public object[] Cells => [Taxable, Cgst, Sgst, Igst, Cess];
    }
}
