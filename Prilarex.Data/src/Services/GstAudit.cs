/*
 * Collects the problems found by the GST checks for one date range and turns them into a report
 * table. Each row names its check and can carry the ids of the bill, item or party to open. Clean
 * and Words summarise the same Rows list that Table lists line by line.
 */
namespace Prilarex.Data.Services;

using Prilarex.Core;

// One problem the GST checks found, with the bill, item or party to open to correct it.
public sealed record GstCheckRow(string Check, DateOnly? Date, string Ref, string Name, string Problem,
    Guid? DocId = null, Guid? ProductId = null, Guid? PartyId = null);

public sealed class GstAudit
{
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public int HsnDigits { get; init; }
    // True when no check flagged anything
    public bool Clean => Rows.Count == 0;
    // One-sentence summary of the checks
    public string Words => Clean ? $"Nothing to fix for {GstRegisterService.Day(From)} to {GstRegisterService.Day(To)}."
        : $"{Rows.Count} to fix: " + string.Join(", ", Rows.GroupBy(r => r.Check).Select(g => g.Key + " " + g.Count())) + ". Enter opens each.";
    /// <summary>
    /// Words groups these rows by Check in first-seen order; two rows of check A and one of B give
    /// "3 to fix: A 2, B 1."
    /// </summary>
    public List<GstCheckRow> Rows { get; init; } = [];

    public ReportTable Table()
    {
        var t = new ReportTable { Title = "GST checks " + GstRegisterService.Day(From) + " to " + GstRegisterService.Day(To), Columns =
        [
            new("Check", ColKind.Text), new("Date", ColKind.Date), new("No. / Code", ColKind.Text),
            new("Name", ColKind.Text), new("What to fix", ColKind.Text) ],
            Basis = "A report only: nothing is changed here. Enter opens the bill, item or party to correct. A saved bill is corrected "
                + "with Modify Bill, which makes a credit note and a new bill. Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it."
        };
        // Passing the three ids on lets Enter open the matching bill, item or party.
        foreach (var r in Rows)
            t.Rows.Add(new ReportRow([r.Check, r.Date, r.Ref, r.Name, r.Problem], r.DocId, r.ProductId, r.PartyId));
        // Five cells, one per column; the Date column gets null rather than text.
        t.Totals = [Clean ? "Nothing to fix" : $"{Rows.Count} to fix", null, "", "", ""];
        return t;
    }
}
