namespace Prilarex.Data.Services;

/// <summary>One B2C (small) line: sales to unregistered buyers grouped by place of supply and rate.</summary>
public sealed record Gstr1B2cs(string Pos, decimal Rate, bool InterState, Gstr1Amounts Amounts);

/// <summary>Nil-rated, exempted and non-GST outward supplies for one supply type.</summary>
public sealed record Gstr1Nil(string SupplyType, decimal NilRated, decimal Exempted, decimal NonGst)
{
    /// <summary>
    /// An unrecognised code is shown as the raw code rather than failing.
    /// </summary>
    public string Description => SupplyType switch
    {
        "INTRB2B" => "Inter-state supplies to registered persons",
        "INTRAB2B" => "Intra-state supplies to registered persons",
        "INTRB2C" => "Inter-state supplies to unregistered persons",
        "INTRAB2C" => "Intra-state supplies to unregistered persons",
        _ => SupplyType,
    };
}

/// <summary>One HSN summary line, split by B2B and B2C.</summary>
public sealed record Gstr1Hsn(bool B2b, string Hsn, string Description, string Uqc, decimal Qty, decimal Rate, Gstr1Amounts Amounts);

/// <summary>One document series issued in the period.</summary>
public sealed record Gstr1Docs(int Nature, string Series, string From, string To, int Total, int Cancelled)
{
    /// <summary>
    /// Cancelled is subtracted, so Total 120 with Cancelled 4 gives 116; checked makes an int
    /// overflow throw instead of wrapping.
    /// </summary>
    public int NetIssued => checked(Total - Cancelled);

    /// <summary>
    /// Only natures 1 and 5 have names; any other number is shown as "Nature n".
    /// </summary>
    public string NatureName => Nature switch
    {
        1 => "Invoices for outward supply",
        5 => "Credit Note",
        _ => $"Nature {Nature}",
    };
}

/// <summary>A finding about the return, optionally tied to the document it concerns.</summary>
public sealed record Gstr1Check(string Table, string Words, Guid? DocId = null);

/// <summary>A figure from the books set against the same figure in the return.</summary>
public sealed record Gstr1Reconciliation(string What, decimal Books, decimal Return)
{
    /// <summary>
    /// The sign follows the return: Books 1000 and Return 1050 give +50, meaning the return shows
    /// more than the books.
    /// </summary>
    public decimal Difference => Return - Books;

    /// <summary>
    /// Exact decimal equality, so a difference of 0.01 counts as a mismatch.
    /// </summary>
    public bool Matches => Books == Return;
}
