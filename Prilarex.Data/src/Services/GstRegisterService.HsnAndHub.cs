using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// The GST registers and returns a shop's CA files: bill lines summed by HSN, and the GST year's
/// returns at a glance.
/// </summary>
public partial class GstRegisterService : ServiceBase
{
    /// <summary>
    /// Sales or purchases in the period by HSN and GST rate, with quantity, the amounts under each
    /// head and the tax. Lines saved without an HSN are listed last under "(no HSN)".
    /// </summary>
    public async Task<ReportTable> HsnSummaryAsync(GstSide side, DateOnly from, DateOnly to)
    {
        CheckDates(from, to);
        await using var db = Dbs.Create();
        var lines = (await DocsAsync(db, side, from, to))
            .SelectMany(d => d.Lines.OrderBy(l => l.LineNo).Select(l => (Doc: d, Line: l)))
            .ToList();
        var cols = new List<ReportColumn>
        {
            new ReportColumn("HSN", ColKind.Text, false),
            new ReportColumn("Description", ColKind.Text, false),
            new ReportColumn("GST %", ColKind.Percent, false),
            new ReportColumn("Qty", ColKind.Qty, false)
        };
        cols.AddRange(Heads.Select(h => new ReportColumn(h, ColKind.Money, false)));
        cols.Add(new ReportColumn("Tax", ColKind.Money, false));
        var t = new ReportTable
        {
            Title = (side == GstSide.Sales ? "Sales" : "Purchases") + " by HSN, " + Dates(from, to),
            Columns = cols,
            Basis = "The HSN saved on each bill line (a line saved with none is under \"(no HSN)\": GST › Internal Audit lists the items). Quantity in each item's base unit; returns are taken off. For GSTR-1 Table 12 use GST › GSTR-1."
        };
        var groups = lines
            .GroupBy(x => (Hsn: x.Line.Hsn.Trim() == "" ? "(no HSN)" : x.Line.Hsn.Trim(), Rate: x.Line.TaxRate))
            .OrderBy(g => g.Key.Hsn == "(no HSN)")
            .ThenBy(g => g.Key.Hsn, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Rate);
        foreach (var g in groups)
        {
            var amt = Amt.Sum(g.Select(x => Amt.Of(x.Doc, x.Line)));
            // The description is taken from the first line in the group; other lines of the same
            // HSN may carry different product names.
            var cells = new List<object> { g.Key.Hsn, g.First().Line.ProductName, g.Key.Rate };
            cells.Add(g.Sum(x => S(x.Doc, x.Line.BaseQty)));
            cells.AddRange(amt.Cells);
            cells.Add(amt.Tax);
            t.Rows.Add(new ReportRow(cells.ToArray(), null, null, null, null, null));
        }
        var totals = SumCells(t, t.Rows, 0, "Total");
        // The summed quantity column is blanked in the totals row, since base units differ across
        // HSN codes and adding them gives no meaningful figure.
        totals[3] = null;
        t.Totals = totals;
        return t;
    }

    /// <summary>
    /// The GST year's returns at a glance, by whether the shop is on a composition scheme (CMP-08) or a
    /// regular one (GSTR-1 and GSTR-3B): one row per period with the sales, tax, input credit and the
    /// tax paid in cash, the checks open in it and whether it was marked as sent to the CA.
    /// </summary>
    public async Task<GstHub> HubAsync(Session s, DateOnly fyStart)
    {
        RequireRole(s, UserRole.Manager, "GST Register & Returns");
        CheckGstYear(fyStart);
        var fyEnd = fyStart.AddYears(1).AddDays(-1);
        // Only filled for composition shops, which need it for CMP-08; otherwise it stays null.
        Dictionary<Guid, bool> taxable = null;
        Store d;
        GstrSettings r;
        List<GstSentMark> marks;
        await using (var db = Dbs.Create())
        {
            d = await StoreAsync(db, s.StoreId);
            r = await SettingsAsync(db);
            marks = await MarksAsync(db);
            if (d.Regime == TaxRegime.Composition)
                taxable = await TaxableItemsAsync(db);
        }
        var words = FilingWords(d.Regime, r);
        // An unregistered shop files no returns, so the hub has no periods.
        if (d.Regime == TaxRegime.Unregistered)
            return new GstHub(d.Regime, r.Filing, d.Gstin, fyStart, [], words);

        var today = FinancialYear.Today(Clock, d.TimeZone);
        // Composition shops always file quarterly, whatever the filing setting says.
        var realCadence = d.Regime == TaxRegime.Composition || r.Filing == GstFiling.Quarterly;
        var cadence = realCadence ? 3 : 1;
        var ranges = new List<(DateOnly from, DateOnly to)>();
        // Periods start at the year start and step by one or three months; a period is listed once
        // its first day has arrived, so the current period shows even while still open. Example:
        // quarterly with fyStart 1 April and today 10 August gives April–June and July–September.
        for (var f = fyStart; f <= fyEnd && f <= today; f = f.AddMonths(cadence))
            ranges.Add((f, f.AddMonths(cadence).AddDays(-1)));
        // A year that starts after today has no periods yet.
        if (ranges.Count == 0) return new GstHub(d.Regime, r.Filing, d.Gstin, fyStart, [], words);
        var checks = (await ChecksAsync(s, fyStart, today < fyEnd ? today : fyEnd)).Rows
            .Where(r => r.Date != null && r.Check != "Changed after sent to CA").ToList();
        var periods = new List<GstHubPeriod>();
        var svc = new Gstr3bService(Dbs, Clock);
        foreach (var (from, to) in ranges)
        {
            // If a period was marked sent more than once, the latest mark counts.
            var mark = marks.LastOrDefault(x => x.From == from && x.To == to);
            int changedAfter;
            await using (var vd = Dbs.Create())
                changedAfter = mark == null ? 0 : (await ChangedAfterAsync(vd, mark, d.TimeZone)).Count;
            var changed = checks.Count(x => x.Date >= from && x.Date <= to);
            DateOnly? sentOn = mark == null ? null : DateOnly.FromDateTime(ShopTime.Local(mark.At, d.TimeZone));
            if (d.Regime == TaxRegime.Composition)
            {
                Cmp08Return c;
                await using (var cd = Dbs.Create())
                    c = await Cmp08CoreAsync(cd, d, r.CompositionRate, from, to, taxable);
                periods.Add(new GstHubPeriod(from, to, c.Name, "CMP-08", c.Bills, c.Outward, c.Tax, 0m, c.Tax,
                    changed, mark?.At, mark?.By ?? "", changedAfter, sentOn));
            }
            else
            {
                var g = await svc.Gstr3bAsync(s, from, to);
                periods.Add(new GstHubPeriod(from, to, GstCommon.PeriodName(from, to),
                    realCadence ? "GSTR-1, GSTR-3B (QRMP)" : "GSTR-1, GSTR-3B",
                    g.Bills, g.Outward.Taxable + g.NilExempt.Taxable,
                    g.Outward.Tax, g.ItcNet.Tax, g.SetOff.Cash.Tax, changed, mark?.At, mark?.By ?? "",
                    changedAfter, sentOn));
            }
        }
        return new GstHub(d.Regime, r.Filing, d.Gstin, fyStart, periods, words);
    }

};
