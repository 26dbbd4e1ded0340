namespace Prilarex.Data.Services;

/// <summary>One line at one rate.</summary>
public sealed record Gstr1Item(decimal Rate, Gstr1Amounts Amounts);

/// <summary>
/// An invoice or credit note as it goes into the return.
/// </summary>
public sealed record Gstr1Invoice(
    Guid DocId,
    string Number,
    DateOnly Date,
    string PartyName,
    string Gstin,
    string Pos,
    decimal Value,
    IReadOnlyList<Gstr1Item> Items,
    string Against = "")
{
    /// <summary>The sum of the items' amounts.</summary>
    public Gstr1Amounts Amounts => Gstr1Amounts.Sum(Items.Select(i => i.Amounts));
}
