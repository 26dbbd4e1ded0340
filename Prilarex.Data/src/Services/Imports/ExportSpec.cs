using System.Text.RegularExpressions;

namespace Prilarex.Data.Services.Imports;

/// <summary>
/// A spreadsheet export the import understands: which columns it can carry, how to read one of its rows,
/// and what loading it means. The shape is the bill file's spec/map/header/apply, with the same rules to
/// read a file and store nothing; a second export is a subclass, not new plumbing. A spec carries no
/// database rows: the writer is the same apply the bill file uses, driven off Content by ExportLoader.
/// </summary>
public abstract class ExportSpec
{
    /// <summary>
    /// Kind is the key a spec is picked by; Name is the label shown for it.
    /// </summary>
    public abstract string Kind { get; }
    public abstract string Name { get; }
    /// <summary>
    /// The order of Columns matters where two columns share an alias, as with "code" or "amount".
    /// </summary>
    public abstract IReadOnlyList<ExportColumn> Columns { get; }

    /// <summary>
    /// One data row's reading of itself: "line" is a record worth loading, "subtotal" an inline "total"
    /// row, "footer" a grand total, "heading" a party-group banner, "blank" nothing to say.
    /// </summary>
    public abstract string Classify(ExportLine line);

    /// <summary>Which table the spec's parsed rows feed: ExportLoader.Fold picks the writer off this.</summary>
    public virtual ExportContent Content => ExportContent.Other;

    /// <summary>
    /// Whether the header row is enough to map the file. Per-spec because the required set is per-report;
    /// by default every column flagged Required must be mapped.
    /// </summary>
    public virtual bool Complete(IReadOnlyDictionary<string, int> mapping)
        => Columns.Where(c => c.Required).All(c => mapping.ContainsKey(c.Field));

    /// <summary>
    /// The fields summed on every total row ("these tick out"): the mapped columns flagged Total.
    /// </summary>
    public virtual IReadOnlyList<string> TotalFields(IReadOnlyDictionary<string, int> mapping)
        => Columns.Where(c => c.Total && mapping.ContainsKey(c.Field)).Select(c => c.Field).ToList();

    /// <summary>
    /// Normalise one parsed row before classification: derive the balance the column describes instead of
    /// carrying it (outstanding's debit/credit pair).
    /// </summary>
    public virtual ExportLine Prepare(ExportLine line) => line;

    /// <summary>Whether any mapped figure is present: a total row when the name is absent, noise when not.</summary>
    public bool HasNumbers(ExportLine line)
        => Columns.Any(c => c.Total && line.TryGetValue(c.Field, out var value) && value is not null);

    /// <summary>
    /// Mapping repairs once the headers are bound: notes that become field aliases ("Dr / Cr" under
    /// "Balance"), which the shared part may not know about.
    /// </summary>
    public virtual void AfterHeader(Dictionary<string, int> mapping, IReadOnlyDictionary<int, string> labels)
    { }

    /// <summary>
    /// The word boundaries keep "Subtotal" or "Totals" from matching, while "Bill Total" and
    /// "Total:" both do.
    /// </summary>
    protected static readonly Regex TotalWord = new(@"\btotal\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// This matches only a cell that is nothing but "Total" or "Grand Total", with an optional
    /// colon, so "Ramesh Total" stays a subtotal.
    /// </summary>
    protected static readonly Regex GrandTotal = new(@"^\s*(grand\s+)?total\s*:?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
