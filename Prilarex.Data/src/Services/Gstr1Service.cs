using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// Builds the tables of GSTR-1 from one period of bills and credit notes. Every amount comes from a bill Prilarex already saved; the
/// Place of Supply and the other GST rules come from Prilarex.Core.GstCommon. Only bills made on the regular scheme are in it.
/// </summary>
public class Gstr1Service(DbFactory dbs)
{
    /// <summary>Builds GSTR-1 for <paramref name="from"/> to <paramref name="to"/> (both inclusive).</summary>
    public virtual async Task<Gstr1Return> BuildAsync(Session s, DateOnly from, DateOnly to)
    {
        // The role is checked before the period, so an unauthorised user learns nothing about the
        // dates.
        if (!s.IsAtLeast(UserRole.Manager)) throw new PrilarexException("GSTR-1 needs a manager or the owner. Ask them to sign in (Ctrl+U).");
        var problem = GstCommon.PeriodProblem(from, to);
        if (problem is not null) throw new PrilarexException(problem, field: "Date");

        Gstr1Return final;
        await using (var ctx = dbs.Create())
        {
            var store = await ctx.Stores.AsNoTracking().SingleAsync(x => x.Id == s.StoreId);

            var docs = await ctx.Documents.AsNoTracking().Include(d => d.Lines)
                .Where(d => (d.Type == DocType.Sale || d.Type == DocType.SaleReturn) && d.BusinessDate >= from && d.BusinessDate <= to)
                .ToListAsync();

            // The parties behind the period's bills.
            var partyIds = docs.Where(d => d.PartyId is not null).Select(d => d.PartyId!.Value).Distinct().ToList();
            // Only parties named on the period's documents are loaded. A document with no party
            // gets null below.
            var parties = await ctx.Parties.AsNoTracking().Where(p => partyIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

            // A return's invoice number and value live on the bill it returns — even when that bill is outside the period.
            var billIds = docs.Where(d => d.Type == DocType.SaleReturn && d.OriginalDocId is not null).Select(d => d.OriginalDocId!.Value)
                .Distinct().ToList();
            var bills = await ctx.Documents.AsNoTracking().Where(d => billIds.Contains(d.Id)).ToDictionaryAsync(d => d.Id);

            // The day each cancelling document was made, to tell a cancellation after the period.
            var cancelIds = docs.Where(d => d.CancelledByDocId is not null).Select(d => d.CancelledByDocId!.Value).Distinct().ToList();
            // A cancelling document may be dated outside the period, so it is looked up by id with
            // no date filter.
            var cancelledOn = await ctx.Documents.AsNoTracking().Where(d => cancelIds.Contains(d.Id)).Select(d => new { d.Id, d.BusinessDate })
                .ToDictionaryAsync(x => x.Id, x => x.BusinessDate);

            // The HSN in Item Master, for documents saved without one.
            var itemHsn = await ctx.Products.AsNoTracking().Select(p => new { p.Id, p.Hsn }).ToDictionaryAsync(x => x.Id, x => x.Hsn);
            // What GST does to each item — Table 8's split.
            var itemSupply = await ctx.Products.AsNoTracking().Select(p => new { p.Id, p.GstSupply })
                .ToDictionaryAsync(x => x.Id, x => x.GstSupply);

            // Last financial year's taxable turnover decides how many HSN digits are needed.
            var startDate = new DateOnly(from.Month >= store.FyStartMonth ? from.Year : from.Year - 1, store.FyStartMonth, 1);
            var preStart = startDate.AddYears(-1);
            var endDate = startDate.AddDays(-1);
            var turnoverLastYear = (await ctx.Documents.AsNoTracking()
                    .Where(d => (d.Type == DocType.Sale || d.Type == DocType.SaleReturn) && d.Status == DocStatus.Posted
                        && d.BusinessDate >= preStart && d.BusinessDate <= endDate)
                    .Select(d => new { d.Type, d.Taxable })
                    .ToListAsync())
                .Sum(x => x.Type == DocType.Sale ? x.Taxable : -x.Taxable);

            final = Build(store, from, to, docs, parties, bills, cancelledOn, itemHsn, turnoverLastYear, itemSupply);
        }
        // Reconciliation reads the registers through its own services, after this context is
        // closed. It gets the finished return, so its comparisons see exactly the rows that were
        // built.
        return final with { Reconciliation = await ReconcileAsync(final, from, to) };
    }

    /// <summary>
    /// Reads the return's tables back from Prilarex's own registers: the GST summary, the sale register and the sale return register
    /// must agree with the tables, and the HSN summary with the other tables.
    /// </summary>
    private async Task<IReadOnlyList<Gstr1Reconciliation>> ReconcileAsync(Gstr1Return r, DateOnly from, DateOnly to)
    {
        var reports = new ReportService(dbs);
        // Column 0 picks the outward rows. Columns 2 to 6 are read as taxable value, CGST, SGST,
        // IGST and cess, matching the order of Gstr1Amounts' arguments.
        var outward = (await reports.TaxSummaryAsync(from, to)).Rows.Where(x => (string)x.Cells[0]! == "Outward").ToList();
        decimal sum(int i) => outward.Sum(x => (decimal)x.Cells[i]!);
        // Bills made off the regular scheme are in the tax summary but not in the tables, so they
        // are taken out before comparing.
        var summary = new Gstr1Amounts(sum(2), sum(5), sum(3), sum(4), sum(6)) - r.NotInReturn;
        // The sale register lists the bills (Debit) and the sale returns (Credit) at taxable value;
        // its totals leave out CANCELLED lines, which are outside the tables too, and its GST total
        // is net of returns.
        var register = await reports.RegisterBillsAsync(DocType.Sale, from, to);
        decimal total(int i) => register.Totals?[i] as decimal? ?? 0m;
        var tables = r.NetOfTables();
        var hsn = r.HsnTotal();

        return
        [
            new("Taxable value: GST summary (sales less returns) = Tables 4A + 5 + 7 + 8 − 9B", summary.Taxable, tables.Taxable),
            new("IGST: GST summary = Tables 4A + 5 + 7 − 9B", summary.Igst, tables.Igst),
            new("CGST: GST summary = Tables 4A + 7 − 9B", summary.Cgst, tables.Cgst),
            new("SGST: GST summary = Tables 4A + 7 − 9B", summary.Sgst, tables.Sgst),
            new("Cess: GST summary = Tables 4A + 5 + 7 − 9B", summary.Cess, tables.Cess),
            new("Taxable value: Sale register less Sale returns register = the tables", total(3) - total(4) - r.NotInReturn.Taxable, tables.Taxable),
            new("GST: Sale register less Sale returns register = the tables", total(7) - r.NotInReturn.Tax, tables.Tax),
            new("Table 12 HSN summary, taxable value = the other tables", tables.Taxable, hsn.Taxable),
            new("Table 12 HSN summary, tax = the other tables", tables.Tax, hsn.Tax),
        ];
    }

    /// <summary>True when a sale return hands back only free units — nothing was refunded (₹0).</summary>
    private static bool FreeOnly(Document d) => d.Type == DocType.SaleReturn && d.Lines.Count > 0
        && d.Lines.All(l => l.Qty == 0 && l.TypedFreeQty != 0);

    /// <summary>True when the number fits GST: at most 16 letters, digits, - or /.</summary>
    internal static bool NumberFitsGst(string number) => number.Length is > 0 and <= 16
        && number.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '/');

    private static string Rs(decimal d) => "₹" + Inv.Inr(d);
    private static string Pct(decimal rate) => rate.ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>The builder behind <see cref="BuildAsync"/>, testable without a database.</summary>
    /// <param name="itemHsn">The HSN in Item Master, for bill lines saved without a usable one.</param>
    /// <param name="bills">The bills the period's credit notes hand goods back from, by id.</param>
    /// <param name="cancelledOn">The day each cancelling document was made, by id.</param>
    /// <param name="turnoverLastYear">Last financial year's taxable turnover; it decides the HSN digits needed.</param>
    /// <param name="itemSupply">Each item's GST type in Item Master, for lines charged no GST.</param>
    internal static Gstr1Return Build(Store store, DateOnly from, DateOnly to, IReadOnlyList<Document> docs,
        IReadOnlyDictionary<Guid, Party> parties, IReadOnlyDictionary<Guid, Document> bills,
        IReadOnlyDictionary<Guid, DateOnly> cancelledOn, IReadOnlyDictionary<Guid, string> itemHsn, decimal turnoverLastYear,
        IReadOnlyDictionary<Guid, GstSupply>? itemSupply = null)
    {
        var shop = store.StateCode;
        var minDigits = GstCommon.HsnMinDigits(turnoverLastYear);
        var integrity = new List<Gstr1Check>();
        var b2b = new List<Gstr1Invoice>();
        var b2cl = new List<Gstr1Invoice>();
        var crnb2b = new List<Gstr1Invoice>();
        var crnb2cl = new List<Gstr1Invoice>();
        var b2cs = new Dictionary<(string Pos, decimal Rate), Gstr1Amounts>();
        var nil = new Dictionary<string, (decimal NilRated, decimal Exempted, decimal NonGst)>();
        var notProvided = new SortedSet<string>(StringComparer.Ordinal); // items whose 0% lines count as nil rated, since their GST type in Item Master is Taxable
        var hsn = new Dictionary<(bool Registered, string Hsn, string Uqc, decimal Rate), (decimal Qty, Gstr1Amounts Amounts, string Name)>();
        // HSN-less lines, grouped by product and problem: how many lines, and their taxable value.
        var noHsn = new Dictionary<(Guid Product, string Problem), (string Name, int Lines, decimal Taxable)>();
        var namedNoHsn = new SortedSet<string>(StringComparer.Ordinal); // items whose bills had no usable HSN — Table 12 gets Item Master's HSN instead
        // Bill lines with a unit no UQC maps to — grouped by unit text.
        var unitsWithoutUqc = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var offScheme = default(Gstr1Amounts); var notRegistered = 0;
        var notesOutsideReturn = new List<string>(); // free-only credit notes refund nothing

        if (store.Regime != TaxRegime.Regular)
            integrity.Add(new("Shop", $"The shop is {store.Regime} now. GSTR-1 is the regular scheme's return: only bills made on the regular scheme are in it."));
        if (!GstCommon.GstinValid(store.Gstin))
            integrity.Add(new("Shop", store.Gstin == "" ? "The shop has no GSTIN. Type it in Masters › Shop details & GST." : "The shop's GSTIN " + store.Gstin + " is not valid. Correct it in Masters › Shop details & GST."));

        // Only posted documents make up the tables; cancelled ones are used only for Table 13 and
        // the warning above. Sorting by date, type and number keeps the order of warnings stable.
        foreach (var d in docs.Where(x => x.Status == DocStatus.Posted).OrderBy(x => x.BusinessDate).ThenBy(x => x.Type).ThenBy(x => x.Number))
        {
            var sgn = d.Type == DocType.Sale ? 1 : -1;
            // Off-scheme bills go into neither the tables, Table 12 nor Table 8. Only their net
            // amount and their count are kept, for the warning at the end.
            if (d.Regime != TaxRegime.Regular) { offScheme += sgn == 1 ? Gstr1Amounts.Of(d) : -Gstr1Amounts.Of(d); notRegistered++; continue; }
            var party = d.PartyId is { } pid ? parties.GetValueOrDefault(pid) : null;
            var registered = GstCommon.IsRegistered(d);
            var interState = GstCommon.IsInterState(shop, d);
            var pos = GstCommon.PlaceOfSupply(shop, d, party);
            if (d.Igst != 0 && (d.Cgst != 0 || d.Sgst != 0))
                integrity.Add(new("Place of supply", $"{d.DocNo} ({d.PartyName}) has both IGST and CGST/SGST saved on it. Ask your CA how to report it.", d.Id));

            if (!GstCommon.IsKnown(pos)) integrity.Add(new("Place of supply", GstCommon.UnknownStateProblem(shop, d, party), d.Id));
            else if (!GstCommon.IsStateCode(pos)) integrity.Add(new("Place of supply", $"{d.DocNo} ({d.PartyName}): place of supply \"{pos}\" is not a GST state code. Check the shop's and the customer's state code.", d.Id));
            if (registered && !GstCommon.GstinValid(d.PartyGstin)) integrity.Add(new("GSTIN", $"{d.DocNo}: the customer's GSTIN {d.PartyGstin} ({d.PartyName}) is not valid. The GST portal will refuse it.", d.Id));
            if (!NumberFitsGst(d.DocNo)) integrity.Add(new("Number", $"{d.DocNo}: a GST invoice or note number has at most 16 letters, digits, - or /.", d.Id));

            // The checks above run even when pos is null, so the problem is reported. The document
            // then goes into no table at all: no B2B, B2C, Table 8 or HSN row.
            if (pos is null) continue; // no way to place it — reported above

            var items = d.Lines.Where(GstCommon.Charged).GroupBy(l => l.TaxRate).OrderBy(g => g.Key)
                .Select(g => new Gstr1Item(g.Key, Gstr1Amounts.Sum(g.Select(Gstr1Amounts.Of)))).ToList();

            void add(int sign)
            {
                foreach (var item in items)
                    b2cs[(pos, item.Rate)] = b2cs.GetValueOrDefault((pos, item.Rate)) + (sign == 1 ? item.Amounts : -item.Amounts);
            }

            if (d.Type == DocType.Sale)
            {
                // A bill with no charged lines goes into no invoice table. Its 0% lines still
                // reach Table 8 below.
                if (registered) { if (items.Count > 0) b2b.Add(new(d.Id, d.DocNo, d.BusinessDate, d.PartyName, d.PartyGstin, pos, d.Total, items, "")); }
                else if (interState && d.Total > GstCommon.B2clLimit(d.BusinessDate)) { if (items.Count > 0) b2cl.Add(new(d.Id, d.DocNo, d.BusinessDate, d.PartyName, "", pos, d.Total, items, "")); }
                else add(1);
            }
            else
            {
                // The bill the return hands goods back from; when it is not known, the number the operator wrote on the note.
                var bill = d.OriginalDocId is { } bid ? bills.GetValueOrDefault(bid) : null;
                var refNo = bill?.DocNo ?? d.RefNo;
                // A free-only note is tested before registered and unregistered, so it never
                // reaches Table 9B or Table 7, whoever the party is. Its lines still reach Table 8
                // and Table 12 below.
                if (FreeOnly(d)) notesOutsideReturn.Add(d.DocNo); // free units come back, no rupee does — nothing was refunded
                else if (registered) { if (items.Count > 0) crnb2b.Add(new(d.Id, d.DocNo, d.BusinessDate, d.PartyName, d.PartyGstin, pos, d.Total, items, refNo)); }
                else if (bill is not null && interState && bill.Total > GstCommon.B2clLimit(bill.BusinessDate)) { if (items.Count > 0) crnb2cl.Add(new(d.Id, d.DocNo, d.BusinessDate, d.PartyName, "", pos, d.Total, items, refNo)); }
                else add(-1);
            }
            // These are Table 8's row keys, and they must match the keys listed for nilRows.
            var kind = (interState ? "INTR" : "INTRA") + (registered ? "B2B" : "B2C");
            // Lines charged no GST go to Table 8, by the item's GST type.
            foreach (var l in d.Lines.Where(x => !GstCommon.Charged(x)))
            {
                // With no itemSupply map, or no entry for the item, a 0% line counts as nil rated,
                // and the item is named in the Table 8 warning.
                var support = itemSupply?.GetValueOrDefault(l.ProductId) ?? GstSupply.Taxable;
                if (support == GstSupply.Taxable) notProvided.Add(l.ProductName);
                var v = sgn * l.Taxable;
                var row = nil.GetValueOrDefault(kind);
                nil[kind] = support switch
                {
                    GstSupply.Exempt => row with { Exempted = row.Exempted + v },
                    GstSupply.NonGst => row with { NonGst = row.NonGst + v },
                    _ => row with { NilRated = row.NilRated + v },
                };
            }
            foreach (var l in d.Lines)
            {
                var saved = l.Hsn.Trim();
                var problem = GstCommon.HsnProblem(saved, minDigits);
                // The saved HSN wins when it is usable. Item Master's HSN is used only as a
                // fallback, and a line with neither is left out of Table 12, not given a made-up
                // code.
                if (problem is not null) // the bill has no usable HSN — the one in Item Master is used, and the report says so
                {
                    var fromItem = itemHsn.GetValueOrDefault(l.ProductId, "").Trim();
                    if (GstCommon.HsnProblem(fromItem, minDigits) is null) { saved = fromItem; namedNoHsn.Add(l.ProductName); }
                    else { var g = (l.ProductId, GstCommon.HsnProblem(fromItem, minDigits) ?? problem); noHsn[g] = noHsn.TryGetValue(g, out var x) ? x with { Lines = x.Lines + 1, Taxable = x.Taxable + sgn * l.Taxable } : (l.ProductName, 1, sgn * l.Taxable); continue; }
                }
                string? uqc; decimal qty;
                // Service codes are reported with UQC NA and quantity 0, whatever unit was typed.
                if (GstCommon.IsService(saved)) { uqc = "NA"; qty = 0; }
                else
                {
                    uqc = GstCommon.Uqc(l.Unit);
                    if (uqc is null) unitsWithoutUqc[l.Unit] = unitsWithoutUqc.GetValueOrDefault(l.Unit) + 1;
                    uqc ??= "OTH";
                    // The quantity includes free units, so a line can add quantity with no value.
                    qty = sgn * FreeAtCounter.Units(l.Qty, l.TypedFreeQty);
                }
                var k = (registered, saved, uqc, l.TaxRate);
                (decimal Qty, Gstr1Amounts Amounts, string Name) row = hsn.TryGetValue(k, out var found) ? found : (0m, default(Gstr1Amounts), l.ProductName);
                hsn[k] = (row.Qty + qty, row.Amounts + (sgn == 1 ? Gstr1Amounts.Of(l) : -Gstr1Amounts.Of(l)), row.Name);
            }
        }

        // Keys that net to zero are dropped. Negative ones are kept and flagged below.
        var b2csRows = b2cs.Where(x => !x.Value.IsZero)
            .OrderBy(x => x.Key.Pos, StringComparer.Ordinal).ThenBy(x => x.Key.Rate)
            .Select(x => new Gstr1B2cs(x.Key.Pos, x.Key.Rate, GstCommon.IsInterStatePlace(shop, x.Key.Pos), x.Value)).ToList();
        foreach (var x in b2csRows.Where(x => x.Amounts.Taxable < 0))
            integrity.Add(new("Table 7", $"{GstCommon.StateLabel(x.Pos)} at {Pct(x.Rate)}: credit notes are more than sales this period (taxable {Rs(x.Amounts.Taxable)}). Ask your CA how to report it."));

        // The order of this array fixes the order of Table 8's rows.
        var nilRows = new[] { "INTRB2B", "INTRAB2B", "INTRB2C", "INTRAB2C" }.Where(k => nil.TryGetValue(k, out var v) && (v.NilRated != 0 || v.Exempted != 0 || v.NonGst != 0))
            .Select(k => new Gstr1Nil(k, nil[k].NilRated, nil[k].Exempted, nil[k].NonGst)).ToList();
        foreach (var x in nilRows) foreach (var (name, v) in new[] { ("nil rated", x.NilRated), ("exempted", x.Exempted), ("non-GST", x.NonGst) }.Where(x => x.Item2 < 0))
            integrity.Add(new("Table 8", $"{x.Description}: credit notes are more than sales this period ({name} {Rs(v)}). Ask your CA how to report it."));
        // At most 10 item names are listed, and the rest are counted.
        if (nilRows.Count > 0 && notProvided.Count > 0) integrity.Add(new("Table 8", "Prilarex reports these items' 0% GST lines as nil rated, since their GST type in Item Master is Taxable: " + string.Join(", ", notProvided.Take(10)) + (notProvided.Count > 10 ? $" and {notProvided.Count - 10} more" : "") + ". Ask your CA if any of them is exempted or non-GST, and set its GST type in Item Master."));

        // A row is kept if either its quantity or its amounts are non-zero, so free-only returns
        // still show in Table 12.
        var hsnRows = hsn.Where(x => x.Value.Qty != 0 || !x.Value.Amounts.IsZero)
            .OrderBy(x => x.Key.Registered ? 0 : 1).ThenBy(x => x.Key.Hsn, StringComparer.Ordinal).ThenBy(x => x.Key.Uqc, StringComparer.Ordinal).ThenBy(x => x.Key.Rate)
            .Select(x => new Gstr1Hsn(x.Key.Registered, x.Key.Hsn, x.Value.Name, x.Key.Uqc, x.Value.Qty, x.Key.Rate, x.Value.Amounts)).ToList();
        foreach (var ((_, problem), (name, lines, taxable)) in noHsn.OrderBy(x => x.Value.Name, StringComparer.Ordinal))
            integrity.Add(new("Table 12", $"{name} {problem}. {lines} bill line{(lines == 1 ? "" : "s")} (taxable {Rs(taxable)}) {(lines == 1 ? "is" : "are")} left out of the HSN summary. Type the HSN in Masters › Item Master, then open GSTR-1 again."));
        if (namedNoHsn.Count > 0) integrity.Add(new("Table 12", "No usable HSN was saved on the bills of " + string.Join(", ", namedNoHsn) + ": the HSN now in Item Master is used."));
        foreach (var (unit, n) in unitsWithoutUqc) integrity.Add(new("Table 12", $"Unit \"{unit}\" ({n} bill line{(n == 1 ? "" : "s")}) has no GST unit code (UQC), so it is reported as OTH (others). Use PCS, KG, G, L, ML, PKT, BOX, DOZ or MTR in Item Master, or ask your CA."));

        var docsRows = new List<Gstr1Docs>();
        // Nature is 1 for sales and 5 for credit notes. Cancelled documents of this period are
        // grouped too, since Table 13 counts them. Each group has at least one document, so dup[0]
        // and dup[^1] always exist.
        foreach (var series in docs.Where(x => x.Regime == TaxRegime.Regular).GroupBy(x => (Nature: x.Type == DocType.Sale ? 1 : 5, x.Series, x.Fy)).OrderBy(x => x.Key.Nature).ThenBy(x => x.Key.Fy, StringComparer.Ordinal).ThenBy(x => x.Key.Series, StringComparer.Ordinal))
        {
            var dup = series.GroupBy(x => x.Number).OrderBy(n => n.Key).ToList();
            var cancelled = dup.Count(n => n.All(x => x.Status == DocStatus.Cancelled));
            // Table 13 reports the series from its lowest to its highest number. A number saved
            // more than once is counted once, and it counts as cancelled only when every document
            // with that number is cancelled.
            var fix = new Gstr1Docs(series.Key.Nature, series.Key.Series, dup[0].First().DocNo, dup[^1].First().DocNo, dup.Count, cancelled);
            docsRows.Add(fix);
            // The gap is (highest − lowest + 1) − numbers present. Example: numbers 1 to 10 with 8
            // present leaves 2 that are not among this period's documents.
            if (dup[^1].First().Number - dup[0].First().Number + 1 != dup.Count) integrity.Add(new("Table 13", $"{fix.NatureName} {dup[0].First().DocNo} to {dup[^1].First().DocNo}: {dup[^1].First().Number - dup[0].First().Number + 1 - dup.Count} of these numbers are not among this period's documents (dated in another month, or made off the regular scheme). Table 13 counts the {dup.Count} of this period. Ask your CA."));
        }
        // Issued this period, cancelled after it ended: left out of this return, and the report says so.
        foreach (var d in docs.Where(x => x.Status == DocStatus.Cancelled && x.Regime == TaxRegime.Regular).OrderBy(x => x.BusinessDate).ThenBy(x => x.Number))
            if (d.CancelledByDocId is { } cb && cancelledOn.TryGetValue(cb, out var day) && day > to)
                integrity.Add(new("Table 13", $"{d.DocNo} of {d.BusinessDate:dd-MM-yyyy} was cancelled on {day:dd-MM-yyyy}, after this period: it is left out of this return. If this period's GSTR-1 was already filed with it, ask your CA (amendment).", d.Id));

        if (notesOutsideReturn.Count > 0) integrity.Add(new("Table 9B", $"{string.Join(", ", notesOutsideReturn)}: only free units came back, nothing was refunded (₹0). Not in Table 9B or Table 7; counted in Table 13 as a credit note issued. Ask your CA if it should be reported."));
        if (notRegistered > 0)
            integrity.Add(new("Shop", $"{notRegistered} bill{(notRegistered == 1 ? "" : "s")} or credit note{(notRegistered == 1 ? "" : "s")} of this period were made while the shop was not on the regular GST scheme (taxable {Rs(offScheme.Taxable)}). They are not in GSTR-1."));
        return new Gstr1Return(store.Gstin, store.Name, shop, store.Regime, from, to, minDigits, turnoverLastYear,
            Sorted(b2b), Sorted(b2cl), b2csRows, nilRows, Sorted(crnb2b), Sorted(crnb2cl), hsnRows, docsRows,
            offScheme, notRegistered, integrity, Array.Empty<Gstr1Reconciliation>());
    }

    /// <summary>Orders invoices by GSTIN, place of supply, date and number.</summary>
    private static IReadOnlyList<Gstr1Invoice> Sorted(IEnumerable<Gstr1Invoice> xs)
        => xs.OrderBy(i => i.Gstin, StringComparer.Ordinal).ThenBy(i => i.Pos, StringComparer.Ordinal).ThenBy(i => i.Date).ThenBy(i => i.Number, StringComparer.Ordinal).ToList();

    internal static decimal ColumnTotal(ReportTable t, int col)
        => t.Rows.Where(x => (string)x.Cells[8]! != "CANCELLED").Sum(x => (decimal)x.Cells[col]!);

    internal static IReadOnlyList<Gstr1Invoice> OrderInvoices(IEnumerable<Gstr1Invoice> xs) => xs.OrderBy(i => i.Gstin, StringComparer.Ordinal).ThenBy(i => i.Pos, StringComparer.Ordinal).ThenBy(i => i.Date).ThenBy(i => i.Number, StringComparer.Ordinal).ToList();
}
