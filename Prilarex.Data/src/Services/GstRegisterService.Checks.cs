/*
 * Builds a GST audit for one store over an inclusive date range by adding GstCheckRow entries to
 * one list in a fixed order. The checks run on active items (HSN, rate, cess), then active
 * parties, then sale, credit note, purchase and debit note documents in the range, then gaps in
 * sale and credit-note numbering, and last the rows from SentToCaRowsAsync. Every check uses one
 * database context created at the start. The party dictionary loaded for the party checks is
 * reused to find a sale's current party. The result carries the range and the HSN digit count the
 * item checks used.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// GST Audit plain-language check: flags the GST mistakes in items, parties and bills of a period,
/// in the proprietor's own words.
/// </summary>
public partial class GstRegisterService : ServiceBase
{
    public async Task<GstAudit> ChecksAsync(Session s, DateOnly from, DateOnly to)
    {
        RequireRole(s, UserRole.Manager, "GST checks");
        // Equal dates are allowed, giving a one-day range; documents are later filtered with >=
        // from and <= to, so both ends are included.
        if (to < from) throw new PrilarexException("The To date is before the From date.", "Date");
        await using var db = Dbs.Create();
        var shop = await StoreAsync(db, s.StoreId);
        var shopState = Gstr3bService.ShopState(shop);
        // The minimum HSN length depends on last year's turnover, worked out relative to the From
        // date.
        var hsnDigits = GstCommon.HsnMinDigits(await TurnoverLastYearAsync(db, shop, from));

        var rows = new List<GstCheckRow>();

        // — Items —
        var products = (await db.Products.AsNoTracking().Where(p => p.Active).ToListAsync())
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Items are sorted in memory with a case-insensitive comparison. The three item checks run
        // as separate loops, so the rows come grouped by check, not by item.
        foreach (var p in products)
        {
            // A null result means the HSN is acceptable; otherwise the returned phrase completes
            // the sentence "This item ...".
            var hsnIssue = GstCommon.HsnProblem(p.Hsn, hsnDigits);
            if (hsnIssue is not null)
                rows.Add(new GstCheckRow("Item HSN", null, p.Sku, p.Name,
                    $"This item {hsnIssue}. Open the item and type its HSN from the GST rate list.", ProductId: p.Id));
        }
        foreach (var p in products.Where(p => !CatalogService.GstRates.Contains(p.TaxRate)))
            rows.Add(new GstCheckRow("Item GST %", null, p.Sku, p.Name,
                $"GST {Pct(p.TaxRate)} is not a GST rate ({RateList}). Open the item and choose its rate.", ProductId: p.Id));
        // Any nonzero cess is flagged because there is no list of cess rates to check it against.
        foreach (var p in products.Where(p => p.CessRate != 0m))
            rows.Add(new GstCheckRow("Item cess", null, p.Sku, p.Name,
                $"Cess {Pct(p.CessRate)}: Melrotro Prilarex has no list of cess rates. Check this item's cess with your CA.", ProductId: p.Id));

        // — Parties —
        var parties = await db.Parties.AsNoTracking().ToDictionaryAsync(p => p.Id);
        // The dictionary also holds inactive parties, so sales made to them still find their
        // party, but only active parties are checked here.
        foreach (var p in parties.Values.Where(p => p.Active).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (PartyProblem(p) is { } problem)
                rows.Add(new GstCheckRow(problem.Field, null, p.Phone, p.Name, problem.Problem, PartyId: p.Id));
        }

        // — Documents —
        var docs = await db.Documents.AsNoTracking().Include(d => d.Lines)
            .Where(d => d.BusinessDate >= from && d.BusinessDate <= to
                     && (d.Type == DocType.Sale || d.Type == DocType.CreditNote
                      || d.Type == DocType.Purchase || d.Type == DocType.DebitNote))
            .OrderBy(d => d.BusinessDate).ThenBy(d => d.PostedAt).ToListAsync();
        // Only posted documents are checked for content, but the full list, whatever its status,
        // still decides which financial years the numbering check covers.
        var posted = docs.Where(d => d.Status == DocStatus.Posted).ToList();

        // Only regular-regime sales get the GSTIN and supply checks; credit and debit notes are
        // checked only for totals and line tax below.
        foreach (var d in posted.Where(d => d.Type == DocType.Sale && d.Regime == TaxRegime.Regular))
        {
            var partyId = d.PartyId;
            var party = partyId is { } pid ? parties.GetValueOrDefault(pid) : null;
            var gstin = d.PartyGstin.Trim().ToUpperInvariant();
            // The two cases exclude each other: either the bill carries an invalid GSTIN, or it
            // carries none while the party's current GSTIN is valid, so the bill is reported as
            // B2C.
            if (gstin != "" && !Gst.Valid(gstin))
                rows.Add(Doc("B2B bill GSTIN", d,
                    $"The GSTIN on the bill, {gstin}, is not valid: the buyer cannot take credit for this bill. " +
                    "Correct the party, then change the bill with Modify Bill."));
            else if (gstin == "" && party is not null && party.Gstin.Trim() is var fq && fq != "" && Gst.Valid(fq.ToUpperInvariant()))
                rows.Add(Doc("B2B bill GSTIN", d,
                    $"No GSTIN on the bill, but {party.Name} has GSTIN {fq.ToUpperInvariant()} now: the bill is reported as a B2C sale. " +
                    "If it was a B2B sale, change it with Modify Bill (Melrotro Prilarex makes a credit note and a new bill)."));

            // This runs whatever the GSTIN outcome; a non-null string from Supply is the mismatch
            // message.
            if (Supply(gstin, shopState, d, party, "customer", "change the bill with Modify Bill") is { } mismatch)
                rows.Add(Doc("Inter/intra-state", d, mismatch));
        }

        foreach (var d in posted.Where(d => d.Type == DocType.Purchase && d.Regime == TaxRegime.Regular))
        {
            var gstin = d.PartyGstin.Trim().ToUpperInvariant();
            // For example, CGST 9 plus SGST 9 gives 18, which is reported as lost input credit
            // when the bill has no supplier GSTIN.
            var gst = d.Cgst + d.Sgst + d.Igst + d.Cess;
            if (gstin == "" && gst != 0)
                rows.Add(Doc("Purchase GSTIN / bill no.", d,
                    $"No supplier GSTIN: ₹{Inv.Inr(gst)} of GST on this bill is not input tax credit. " +
                    "If the supplier is registered, add the GSTIN in Masters › Suppliers and change the purchase bill."));
            // This check is independent of the GSTIN check, so one purchase can get two rows under
            // the same field name.
            if (d.RefNo.Trim() == "")
                rows.Add(Doc("Purchase GSTIN / bill no.", d,
                    "No supplier bill number: GSTR-2B matches purchases by the supplier's bill number. " +
                    "Change the purchase bill and type it."));
            // The supply check runs only for a valid GSTIN, and it passes no party, so it relies
            // on the GSTIN on the bill.
            if (gstin != "" && Gst.Valid(gstin)
                && Supply(gstin, shopState, d, null, "supplier", "change the purchase bill") is { } mismatch)
                rows.Add(Doc("Inter/intra-state", d, mismatch));
        }

        foreach (var d in posted)
        {
            // Each of the five header totals must equal its line sum exactly; any difference, even
            // one paisa, adds a row.
            foreach (var (label, stored, sum) in new[]
            {
                ("taxable value", d.Taxable, d.Lines.Sum(l => l.Taxable)),
                ("CGST", d.Cgst, d.Lines.Sum(l => l.Cgst)), ("SGST", d.Sgst, d.Lines.Sum(l => l.Sgst)),
                ("IGST", d.Igst, d.Lines.Sum(l => l.Igst)), ("cess", d.Cess, d.Lines.Sum(l => l.Cess)),
            })
            {
                if (stored != sum)
                    rows.Add(Doc("Bill totals", d, $"The bill's {label}, ₹{Inv.Inr(stored)}, is not the sum of its lines, ₹{Inv.Inr(sum)}."));
            }
            if (d.Regime == TaxRegime.Regular)
            {
                foreach (var l in d.Lines.OrderBy(l => l.LineNo))
                {
                    var computed = l.Cgst + l.Sgst + l.Igst;
                    // Cess is left out of the computed tax. Example: taxable 100.10 at 12% gives
                    // 12.012, which rounds to 12.01; a stored CGST of 6.01 plus SGST of 6.01 makes
                    // 12.02, which is within the 0.02 tolerance, so no row is added.
                    var expected = Math.Round(l.Taxable * l.TaxRate / 100m, 2, MidpointRounding.AwayFromZero);
                    if (Math.Abs(computed - expected) > 0.02m)
                        rows.Add(Doc("Line tax", d,
                            $"Line {l.LineNo} ({l.ProductName}): GST ₹{Inv.Inr(computed)} is not {Pct(l.TaxRate)} of ₹{Inv.Inr(l.Taxable)} (₹{Inv.Inr(expected)})."));
                    if (!CatalogService.GstRates.Contains(l.TaxRate))
                        rows.Add(Doc("Bill line GST %", d,
                            $"Line {l.LineNo} ({l.ProductName}) is at GST {Pct(l.TaxRate)}, which is not a GST rate ({RateList})."));
                }
            }
        }

        // — Bill numbers: no gaps inside a series and financial year —
        var years = docs.Select(d => d.Fy).Distinct().ToList();
        // Sale bills and credit notes are reloaded for every financial year the range touches,
        // with any status and including dates before From, so a gap just before the first bill in
        // the range can be seen.
        var saleBills = (await db.Documents.AsNoTracking()
            .Where(d => (d.Type == DocType.Sale || d.Type == DocType.CreditNote) && years.Contains(d.Fy) && d.BusinessDate <= to)
            .Select(d => new { d.Id, d.Type, d.Series, d.Fy, d.Number, d.DocNo, d.BusinessDate })
            .ToListAsync())
            .GroupBy(d => (d.Type, d.Series, d.Fy))
            .OrderBy(g => g.Key.Type).ThenBy(g => g.Key.Series, StringComparer.Ordinal).ThenBy(g => g.Key.Fy, StringComparer.Ordinal);
        foreach (var series in saleBills)
        {
            // Duplicate numbers collapse to their first entry and the rest are sorted by number,
            // so each pair compared is adjacent.
            var bills = series.GroupBy(d => d.Number).OrderBy(g => g.Key).Select(g => g.First()).ToList();
            for (var i = 1; i < bills.Count; i++)
            {
                var prev = bills[i - 1];
                var next = bills[i];
                // A gap is reported only when the later bill falls on or after From, so gaps among
                // earlier bills of the year are not reported. Example: 41 followed by 44 reports
                // 42 to 43; 41 followed by 43 reports only 42.
                if (next.Number != prev.Number + 1 && !(next.BusinessDate < from))
                {
                    var expected = prev.Number + 1;
                    var last = next.Number - 1;
                    var up = series.Key.Type == DocType.Sale ? "bill" : "credit note";
                    // The row takes the date and number of the bill after the gap; Replace removes
                    // the double space left by an empty series.
                    rows.Add(new GstCheckRow("Bill numbers", next.BusinessDate, next.DocNo,
                        $"{(series.Key.Type == DocType.Sale ? "Sale bills" : "Credit notes")} {series.Key.Series} {series.Key.Fy}".Replace("  ", " "),
                        expected == last
                            ? $"{Cap(up)} number {expected} is missing (between {prev.DocNo} and {next.DocNo}). The GST return lists bill numbers from first to last: tell your CA."
                            : $"{Cap(up)} numbers {expected} to {last} are missing (between {prev.DocNo} and {next.DocNo}). The GST return lists bill numbers from first to last: tell your CA.",
                        next.Id));
                }
            }
        }

        // — Sent to CA rows —
        rows.AddRange(await SentToCaRowsAsync(db, from, to, shop.TimeZone));

        // The HSN digit count is returned with the rows, so the result shows the length the HSN
        // checks used.
        return new GstAudit { From = from, To = to, HsnDigits = hsnDigits, Rows = rows };
    }
}
