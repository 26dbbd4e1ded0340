namespace Prilarex.Data.Services;

/// A replaced bill is paired with its replacement through the auto-inverse CN
/// (Type = CN, OriginalDocId = the replaced bill) that carries a different number.
public static class ReplacedBills
{
    /// Keeps only the bills that no CN with another number points back to.
    public static IQueryable<Document> NotReplaced(this IQueryable<Document> docs, PrilarexDb db)
        => docs.Where(d => !db.Documents.Any(x => x.Type == DocType.CreditNote && x.OriginalDocId == d.Id && x.DocNo != d.DocNo));
}
