using System.Text.Json;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// A GSTR-2B file read onto Prilarex's own model: what suppliers reported against this company's GSTIN for
/// one month.
/// </summary>
public sealed class Gstr2bFile
{
    public string Gstin { get; init; } = "";
    /// <summary>MMYYYY.</summary>
    public string Period { get; init; } = "";
    /// <summary>File format version as downloaded.</summary>
    public string Version { get; init; } = "";
    public string GeneratedOn { get; init; } = "";
    public string FileName { get; init; } = "";
    public List<Gstr2bDoc> Documents { get; init; } = new();
    public List<string> OtherEntries { get; init; } = new();

    public (DateOnly From, DateOnly To) Dates()
    {
        // NumberStyles.None refuses signs and spaces, so "-12024" and " 12024" fail instead of
        // parsing. For example "032024" gives month 3 of 2024.
        if (Period.Length != 6 || !int.TryParse(Period[..2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int mm) || mm is < 1 or > 12
            || !int.TryParse(Period[2..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int y) || y < 2017)
            throw new PrilarexException(
                $"The GSTR-2B's return period \"{Period}\" is not a month (MMYYYY). " +
                $"Choose the GSTR-2B file again.", "File");
        // The period is turned into the first and last day of that month.
        return GstCommon.Month(y, mm);
    }
}

public sealed class Gstr2bDoc
{
    public Gstr2bDocKind Kind { get; init; }
    public string Section { get; init; } = "";
    public string SupplierGstin { get; init; } = "";
    public string SupplierName { get; init; } = "";
    /// <summary>MMYYYY: the tax period the supplier filed this document in.</summary>
    public string SupplierPeriod { get; init; } = "";
    public string Number { get; init; } = "";
    public DateOnly Date { get; init; }
    /// <summary>For a credit or debit note: the invoice it amends, as the supplier typed it.</summary>
    public string OriginalNumber { get; init; } = "";
    /// <summary>
    /// Null when the document does not amend an earlier invoice, which is every plain invoice.
    /// </summary>
    public DateOnly? OriginalDate { get; init; }
    public decimal Value { get; init; }
    /// <summary>Two-digit state code (Place of Supply).</summary>
    public string Pos { get; init; } = "";
    public decimal Taxable { get; init; }
    public decimal Igst { get; init; }
    public decimal Cgst { get; init; }
    public decimal Sgst { get; init; }
    public decimal Cess { get; init; }
    public bool ReverseCharge { get; init; }
    /// <summary>False when the ITC is not available.</summary>
    public bool ItcAvailable { get; init; } = true;
    public bool Rejected { get; init; }
    /// <summary>The statement's own words for why ITC is not available, when it gives one.</summary>
    public string Reason { get; init; } = "";

    /// <summary>
    /// The total GST on the document; Taxable and Value are not part of it.
    /// </summary>
    public decimal Tax => Igst + Cgst + Sgst + Cess;
}
