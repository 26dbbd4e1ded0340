/*
 * Holds the result of comparing a GSTR-2B against purchase bills and returns, and renders it as
 * report tables. Each row carries the 2B figures and the PrilarexNo-side figures side by side.
 * These are nullable so that a missing side is told apart from zero. The row also has a Result and
 * a check hint. Table shows all rows or only those with one result, MismatchTable shows the three
 * problem results, and both share Build for columns and totals.
 */
namespace Prilarex.Data.Services;

/// <summary>One row of the checking sheet: a supplier bill or credit note in GSTR-2B and/or Prilarex.</summary>
public sealed class Gstr2bMatchRow
{
    public string SupplierGstin { get; init; } = ""; public string Supplier { get; init; } = "";
    public string Kind { get; init; } = "";          public string BillNo { get; init; } = "";
    public DateOnly? BillDate { get; init; }
    public string PrilarexNo { get; init; } = "";        public Guid? PrilarexDocId { get; init; }
    public decimal? TwoBTaxable { get; init; }       public decimal? TwoBIgst { get; init; }
    public decimal? TwoBCgst { get; init; }          public decimal? TwoBSgst { get; init; }
    /// <summary>
    /// Null only when all four heads are null; otherwise missing heads count as 0, so Igst 18 with
    /// the rest null gives 18.
    /// </summary>
    public decimal? TwoBCess { get; init; }          public decimal? TwoBTax => TwoBIgst is null && TwoBCgst is null && TwoBSgst is null && TwoBCess is null
        ? null : (TwoBIgst ?? 0) + (TwoBCgst ?? 0) + (TwoBSgst ?? 0) + (TwoBCess ?? 0);
    public string TwoBPeriod { get; init; } = "";    public string TwoBForm { get; init; } = "";
    public decimal? PrilarexTaxable { get; init; }       public decimal? PrilarexIgst { get; init; }
    public decimal? PrilarexCgst { get; init; }          public decimal? PrilarexSgst { get; init; }
    /// <summary>
    /// Same rule as TwoBTax: null means Prilarex had no figures for this row, which is different from a
    /// tax of zero.
    /// </summary>
    public decimal? PrilarexCess { get; init; }          public decimal? PrilarexTax => PrilarexIgst is null && PrilarexCgst is null && PrilarexSgst is null && PrilarexCess is null
        ? null : (PrilarexIgst ?? 0) + (PrilarexCgst ?? 0) + (PrilarexSgst ?? 0) + (PrilarexCess ?? 0);
    /// <summary>
    /// Shown through Label, and used by Count and the table filters.
    /// </summary>
    public Gstr2bResult Result { get; init; }
    /// <summary>
    /// Shown in the "What to check" column.
    /// </summary>
    public string Check { get; init; } = "";
}

/// <summary>
/// GSTR-2B checking sheet: purchase bills and purchase returns in Prilarex matched against a GSTR-2B.
/// </summary>
public sealed class Gstr2bMatch
{
    public string Gstin { get; init; } = "";
    public string Period { get; init; } = "";
    public string FileName { get; init; } = "";
    public string Version { get; init; } = "";
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public List<Gstr2bMatchRow> Rows { get; init; } = [];
    public List<string> Notes { get; init; } = [];

    /// <summary>
    /// Counts rows with exactly this result, for example to show how many are mismatched.
    /// </summary>
    public int Count(Gstr2bResult r) => Rows.Count(x => x.Result == r);

    /// <summary>
    /// Every value not listed, including any other enum member, is shown as "Not ITC".
    /// </summary>
    public static string Label(Gstr2bResult r) => r switch
    {
        Gstr2bResult.Matched => "Matched",
        Gstr2bResult.InTwoBOnly => "In 2B, not in Prilarex",
        Gstr2bResult.InPrilarexOnly => "In Prilarex, not in 2B",
        Gstr2bResult.Mismatch => "Mismatch",
        _ => "Not ITC",
    };

    /// <summary>
    /// With only null, every row is shown and the title has no result label. Otherwise only that
    /// result's rows appear and its label goes into the title.
    /// </summary>
    public ReportTable Table(Gstr2bResult? only = null) => Build(
        $"GSTR-2B match {GstCommon.PeriodName(From, To)}" + (only is null ? "" : $" · {Label(only.Value)}") +
        $" · GSTIN {Gstin}",
        Rows.Where(x => only is null || x.Result == only.Value));

    /// <summary>
    /// Leaves out Matched rows and every row whose label falls to "Not ITC".
    /// </summary>
    public ReportTable MismatchTable() => Build(
        $"GSTR-2B mismatches {GstCommon.PeriodName(From, To)} · GSTIN {Gstin}",
        Rows.Where(x => x.Result is Gstr2bResult.InTwoBOnly or Gstr2bResult.InPrilarexOnly or Gstr2bResult.Mismatch));

    private ReportTable Build(string title, IEnumerable<Gstr2bMatchRow> rows)
    {
        var t = new ReportTable
        {
            Title = title,
            Columns = [
                new ReportColumn("Result", ColKind.Text, false), new ReportColumn("Type", ColKind.Text, false),
                new ReportColumn("Supplier GSTIN", ColKind.Text, false),
                new ReportColumn("Supplier", ColKind.Text, false), new ReportColumn("Bill / note no", ColKind.Text, false),
                new ReportColumn("Date", ColKind.Date, false),
                new ReportColumn("2B taxable", ColKind.Money, false), new ReportColumn("2B tax", ColKind.Money, false),
                new ReportColumn("Prilarex taxable", ColKind.Money, false), new ReportColumn("Prilarex tax", ColKind.Money, false),
                new ReportColumn("Prilarex no", ColKind.Text, false), new ReportColumn("What to check", ColKind.Text, false)],
            Basis = $"GSTR-2B {FileName} against purchase bills and purchase returns in Prilarex. A bill matches on " +
                "supplier GSTIN and bill number (spaces, dashes, slashes and leading zeros ignored), then date, " +
                "taxable value and each tax must agree within ₹1. A credit note matches a purchase return by " +
                "amount. Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it.",
        };
        // Materialised once, because the rows loop and the four sums each walk the list.
        var list = rows.ToList();
        foreach (var x in list)
            t.Rows.Add(new ReportRow([
                Label(x.Result), x.Kind, x.SupplierGstin, x.Supplier, x.BillNo, x.BillDate,
                x.TwoBTaxable, x.TwoBTax, x.PrilarexTaxable, x.PrilarexTax, x.PrilarexNo, x.Check],
                DrillDocId: x.PrilarexDocId));
        // A missing amount adds 0, so a row found only in 2B adds nothing to the Prilarex columns and
        // the other way round.
        t.Totals = ["Total", "", "", "", "", null,
            list.Sum(x => x.TwoBTaxable ?? 0), list.Sum(x => x.TwoBTax ?? 0),
            list.Sum(x => x.PrilarexTaxable ?? 0), list.Sum(x => x.PrilarexTax ?? 0), "", ""];
        // The totals cover only the rows passed in, so a filtered table totals just its own rows.
        return t;
    }
}
