/*
 * Builds read-only report tables from ledger documents: sales summaries grouped by party, company,
 * operator or item; a line-by-line list of UPI payments; and large cash dealings, per entry or per
 * party. Each public method opens its own database context, loads the documents for the date
 * range, shapes one row per group or tender, and then fills Totals. The cash report uses
 * DealingsAboveAsync, which sums the tenders in the chosen modes for each document and, when
 * asked, for each party before it applies the amount threshold. Rows carry drill targets (a
 * document, party, product or another report) so a row can open what lies behind it.
 */
using Prilarex.Core;
using System.Globalization;
using static Prilarex.Core.Inv;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>
/// Reads the ledger and puts it in a table. Nothing here changes the ledger.
/// </summary>
public partial class ReportService
{
    /// <summary>
    /// What sales were, grouped by party, by company, by operator or by item; with brand set,
    /// only that brand's items. Returns count separately from sales.
    /// </summary>
    public virtual async Task<ReportTable> SalesSummaryAsync(DateOnly from, DateOnly to,
        string by, string? brand = null)
    {
        // The grouping is checked before any database work because the title, the noun and the
        // drill switches below only handle these four values.
        if (by is not ("party" or "company" or "operator" or "item"))
            throw new PrilarexException("Choose party, company, operator or item.");
        await using var db = Dbs.Create();
        var docs = await DocsAsync(db, from, to, SalesTypes);
        var products = await db.Products.AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => (p.Name, p.Brand));
        var names = await UserNamesAsync(db);

        // Key is a string so party, operator and product ids and brand names all group the same
        // way. The Guid slot keeps the party, user or product id for drilling, and stays null for
        // company rows.
        var rows = new List<(string Key, string Label, Guid Id, bool Sale, decimal Qty, decimal Amount, Guid? Product)>();
        foreach (var d in docs)
        {
            // Any document that is not a Sale counts as a return: its quantity is negated and its
            // amount goes to Returns, not Sales.
            var sale = d.Type == DocType.Sale;
            // Party and operator give one row per document, with the base quantities of its lines
            // added up and the document total. Company and item give one row per line, using the
            // line total. Every sale with no party shares one key, so together they make a single
            // "Cash sales" row.
            if (by == "party")
                rows.Add(((d.PartyId ?? Guid.Empty).ToString(), d.PartyId == null ? "Cash sales" : d.PartyName, d.Id,
                    sale, d.Lines.Sum(l => l.BaseQty), d.Total, d.PartyId ?? Guid.Empty));
            else if (by == "operator")
                rows.Add((d.UserId.ToString(), names.GetValueOrDefault(d.UserId, "?"), d.Id,
                    sale, d.Lines.Sum(l => l.BaseQty), d.Total, d.UserId));
            else
                foreach (var l in d.Lines)
                {
                    // A product missing from the dictionary takes the line's own name and an empty
                    // brand, so under company it falls into "(no company)".
                    if (!products.TryGetValue(l.ProductId, out var p)) (p.Name, p.Brand) = (l.ProductName, "");
                    // The brand filter is not applied here. It only narrows the item grouping;
                    // company rows are keyed by the brand string itself.
                    if (by == "company")
                        rows.Add((p.Brand, p.Brand == "" ? "(no company)" : p.Brand, d.Id,
                            sale, l.BaseQty, l.LineTotal, null));
                    else if (brand == null || p.Brand == brand)
                        rows.Add((l.ProductId.ToString(), p.Name, d.Id,
                            sale, l.BaseQty, l.LineTotal, l.ProductId));
                }
        }
        var noun = by switch { "party" => "Party", "company" => "Company", "operator" => "Operator", _ => "Item" };
        // A single-day period prints its date once; otherwise it prints both ends.
        var period = from == to ? $"{from:dd-MM-yyyy}" : $"{from:dd-MM-yyyy} to {to:dd-MM-yyyy}";
        var t = new ReportTable
        {
            Title = by == "item" && brand != null
                ? "Items of " + (brand == "" ? "no company" : brand) + " " + period
                : noun + " wise sales " + period,
            Columns =
            [
                new ReportColumn(noun, ColKind.Text), new ReportColumn("Bills", ColKind.Int),
                new ReportColumn("Qty", ColKind.Qty), new ReportColumn("Sales", ColKind.Money),
                new ReportColumn("Returns", ColKind.Money), new ReportColumn("Net sales", ColKind.Money),
            ],
            Basis = "Sales and returns with GST. A bill changed with Modify Bill counts as the old bill, its credit note and the new bill. Enter opens what is behind a row.",
        };
        // Label and id come from the first row of each group. Bills counts distinct sale document
        // ids, so a bill with three lines of one item counts once, and returns never add bills.
        // Example: sales of 1000 and 200 and a return of 150 give Sold 1200, Back 150 and Net
        // 1050. Groups are ordered by net sales, highest first, then by label ignoring case.
        foreach (var g in rows.GroupBy(r => r.Key).Select(g => (
                     g.First().Label, Id: g.First().Product, g.Key,
                     Bills: g.Where(r => r.Sale).Select(r => r.Id).Distinct().Count(),
                     Qty: g.Sum(r => r.Sale ? r.Qty : -r.Qty),
                     Sold: g.Where(r => r.Sale).Sum(r => r.Amount),
                     Back: g.Where(r => !r.Sale).Sum(r => r.Amount))).OrderByDescending(x => x.Sold - x.Back).ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase))
        {
            // Party and operator rows open the sales book filtered to that party or user. Company
            // rows open the item summary for that brand, using the key. Item rows get no Next and
            // drill by product id instead.
            DrillTo? drill = by switch
            {
                "party" => new DrillTo("book.sales", "party=" + g.Id, from, to),
                "operator" => new DrillTo("book.sales", "user=" + g.Id, from, to),
                "company" => new DrillTo("sum.item", "brand=" + g.Key, from, to),
                _ => null,
            };
            // DrillPartyId is left null for the shared cash-sales row, since it has no real party.
            t.Rows.Add(new ReportRow([g.Label, g.Bills, g.Qty, g.Sold, g.Back, g.Sold - g.Back],
                DrillProductId: by == "item" ? g.Id : null, DrillPartyId: by == "party" && g.Id != Guid.Empty ? g.Id : null, Next: drill));
        }
        // The bill total is recounted from every row, not added up from the groups. A bill with
        // items from two companies counts once in each company row but only once in the total.
        t.Totals = ["Total", rows.Where(r => r.Sale).Select(r => r.Id).Distinct().Count(),
            Sum(t, 2), Sum(t, 3), Sum(t, 4), Sum(t, 5)];
        return t;
    }

    /// <summary>The UPI payments in the period, one to a line.</summary>
    public virtual async Task<ReportTable> UpiCollectionAsync(DateOnly from, DateOnly to)
    {
        await using var db = Dbs.Create();
        // The query keeps only posted sales, receipts and sale returns in the range that have at
        // least one UPI tender.
        var docs = await RegisterOrder(db.Documents.AsNoTracking().Include(d => d.Tenders)
            .Where(d => d.BusinessDate >= from && d.BusinessDate <= to && d.Status == DocStatus.Posted
                && (d.Type == DocType.Sale || d.Type == DocType.Receipt || d.Type == DocType.SaleReturn)
                && d.Tenders.Any(x => x.Mode == TenderMode.Upi))).ToListAsync();
        // The shop's time zone turns each document's PostedAt into local time for the Time column.
        var zone = await ShopTime.ZoneNameAsync(db);
        var names = await UserNamesAsync(db);
        var t = new ReportTable
        {
            Title = from == to ? $"UPI collection {from:dd-MM-yyyy}" : $"UPI collection {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns =
            [
                new ReportColumn("Date", ColKind.Date),
                new ReportColumn("Time", ColKind.Text),
                new ReportColumn("Bill / receipt", ColKind.Text),
                new ReportColumn("Party", ColKind.Text),
                new ReportColumn("Amount", ColKind.Money),
                new ReportColumn("Taken by", ColKind.Text),
                new ReportColumn("Check", ColKind.Text),
                new ReportColumn("Reference", ColKind.Text),
            ],
            Basis = "UPI on bills and receipts. Cashier confirmed: the cashier saw the payment on the phone; bank verified: matched with the bank. Cancelled bills are left out. Enter opens the entry.",
        };
        // There is one row per non-zero UPI tender, ordered by tender id, so a bill paid with two
        // UPI transfers shows two rows. Refund amounts are negated so they lower the total.
        foreach (var d in docs)
            foreach (var y in d.Tenders.Where(y => y.Mode == TenderMode.Upi && y.Amount != 0).OrderBy(y => y.Id))
                t.Rows.Add(new ReportRow([d.BusinessDate, ShopTime.Local(d.PostedAt, zone).ToString("HH:mm", CultureInfo.InvariantCulture), d.DocNo, d.PartyName == "" ? WalkIn : d.PartyName,
                    d.Type == DocType.SaleReturn ? -y.Amount : y.Amount, names.GetValueOrDefault(d.UserId, "?"), y.Verification switch
                    { PaymentVerification.CashierConfirmed => "Cashier confirmed", PaymentVerification.ProviderVerified => "Bank verified", _ => "" }, y.Reference],
                    DrillDocId: d.Id));
        // These counts are of documents, not tender rows. Bills and receipts are always named,
        // even at zero; refunds are named only when there are any.
        var parts = new List<string> { Plural(docs.Count(d => d.Type == DocType.Sale), "bill"), Plural(docs.Count(d => d.Type == DocType.Receipt), "receipt") };
        if (docs.Any(d => d.Type == DocType.SaleReturn)) parts.Add(Plural(docs.Count(d => d.Type == DocType.SaleReturn), "refund"));
        // The count text sits under the Bill / receipt column and the money total under Amount.
        t.Totals = ["Total", "", string.Join(", ", parts), null, Sum(t, 4), null, null, null];
        return t;
    }

    /// <summary>Which kind of party a pending list reads: customers for debtors, otherwise suppliers.</summary>
    public static PartyKind PendingParties(string parties) => parties == "debtors" ? PartyKind.Customer : PartyKind.Supplier;

    /// <summary>
    /// Cash entries at or above an amount: one to a line, or totalled per customer or per supplier.
    /// </summary>
    public virtual async Task<ReportTable> CashDealingsAsync(DateOnly from, DateOnly to, decimal amount,
        string by = "entry", bool net = true)
    {
        if (by is not ("entry" or "party" or "supplier"))
            throw new PrilarexException("Choose entry, party or supplier.");
        var period = from == to ? $"{from:dd-MM-yyyy}" : $"{from:dd-MM-yyyy} to {to:dd-MM-yyyy}";
        // The threshold is shown in rupees through Inr, for example "₹50,000 or more" if Inr
        // groups digits that way.
        var floor = "₹" + Inr(amount) + " or more";
        if (by == "entry")
        {
            // The entry view takes every default dealing type and either direction. An entry
            // qualifies when its cash in or its cash out reaches the amount.
            var entries = await DealingsAboveAsync(amount, from, to, [TenderMode.Cash]);
            var list = new ReportTable
            {
                Title = "Cash entries of " + floor + ", " + period,
                Columns =
                [
                    new ReportColumn("Date", ColKind.Date),
                    new ReportColumn("Party", ColKind.Text),
                    new ReportColumn("Entry", ColKind.Text),
                    new ReportColumn("Type", ColKind.Text),
                    new ReportColumn("Cash in", ColKind.Money),
                    new ReportColumn("Cash out", ColKind.Money),
                ],
                Basis = "Each entry whose cash, received or paid, is at or above the amount typed in the box. UPI, card, bank and credit are left out. Enter opens the entry.",
            };
            // A zero in or out is shown blank, not as 0.
            foreach (var e in entries)
                list.Rows.Add(new ReportRow([e.Date, e.Party, e.DocNo, e.Type is { } type ? DocTypes.Name(type) : "",
                    e.In == 0 ? null : e.In, e.Out == 0 ? null : e.Out], DrillDocId: e.DocId, DrillPartyId: e.PartyId));
            list.Totals = ["Total", entries.Count == 1 ? "1 entry" : $"{entries.Count} entries", null, null,
                entries.Sum(e => e.In), entries.Sum(e => e.Out)];
            return list;
        }
        // "party" means customers; "supplier" selects the purchase-side types.
        var customers = by == "party";
        DocType[] types = customers
            ? [DocType.Sale, DocType.SaleReturn, DocType.Receipt]
            : [DocType.Purchase, DocType.PurchaseReturn, DocType.Payment];
        // Customers pass DealingSide.Out, which makes money in their main side. Suppliers pass In,
        // which makes money out their main side.
        var dealings = await DealingsAboveAsync(amount, from, to, [TenderMode.Cash], types,
            customers ? DealingSide.Out : DealingSide.In, byParty: true, net: net);
        var t = new ReportTable
        {
            Title = customers
                ? "Cash received from parties, " + floor + ", " + period
                : "Cash paid to suppliers, " + floor + ", " + period,
            Columns =
            [
                new ReportColumn(customers ? "Party" : "Supplier", ColKind.Text),
                new ReportColumn(customers ? "Cash received" : "Cash paid", ColKind.Money),
                new ReportColumn(customers ? "Cash paid" : "Cash received", ColKind.Money),
                new ReportColumn("Net", ColKind.Money),
                new ReportColumn("Entries", ColKind.Int),
            ],
            Basis = (customers ? "Cash from each customer: cash bills and receipts" : "Cash to each supplier: cash purchases and payments")
                + (net ? customers ? ", less cash paid back" : ", less cash received back" : "")
                + ", at or above the amount typed in the box. Enter opens the party's entries.",
        };
        foreach (var d in dealings)
        {
            // Main and back are mapped to the column headings. Net is always main minus back, even
            // when net is off and the threshold was checked against main alone.
            var main = customers ? d.In : d.Out;
            var back = customers ? d.Out : d.In;
            t.Rows.Add(new ReportRow([d.Party, main, back, main - back, d.Entries],
                DrillPartyId: d.PartyId, Next: new DrillTo("book.day", $"party={d.PartyId}", from, to)));
        }
        // The entry count is added up from the dealings because it is not a money column.
        t.Totals = ["Total", Sum(t, 1), Sum(t, 2), Sum(t, 3), dealings.Sum(p => p.Entries)];
        return t;
    }

    /// <summary>
    /// The posted entries whose tenders in the given modes come to the amount or more, one to a line;
    /// with byParty, the parties whose total does. Types default to every kind that moves money.
    /// Money comes in on a sale, a receipt and a purchase return and goes out on the rest. For a
    /// party the main side is what the side names, money in from customers (Out) or money out to
    /// suppliers (In); with net the money going the other way is taken off before the amount is
    /// compared.
    /// </summary>
    private async Task<List<Dealing>> DealingsAboveAsync(decimal amount, DateOnly from, DateOnly to, TenderMode[] modes,
        DocType[]? types = null, DealingSide side = DealingSide.Any, bool byParty = false, bool net = true)
    {
        // With no types given, DealingTypes is used.
        types ??= DealingTypes;
        await using var db = Dbs.Create();
        // Only posted documents in the range and of the chosen types are read.
        var docs = await RegisterOrder(db.Documents.AsNoTracking().Include(d => d.Tenders)
            .Where(d => d.BusinessDate >= from && d.BusinessDate <= to && d.Status == DocStatus.Posted
                && types.Contains(d.Type))).ToListAsync();
        var entries = new List<Dealing>();
        foreach (var d in docs)
        {
            // Only the tenders in the modes asked for count; an entry with none of them is no dealing.
            var money = d.Tenders.Where(x => modes.Contains(x.Mode)).Sum(x => x.Amount);
            // An entry whose matching tenders add up to zero is dropped as well, even if it has
            // tenders in those modes.
            if (money == 0) continue;
            // Direction depends only on the document type, so each entry puts its money on exactly
            // one side.
            var comesIn = d.Type is DocType.Sale or DocType.Receipt or DocType.PurchaseReturn;
            decimal moneyIn = comesIn ? money : 0, moneyOut = comesIn ? 0 : money;
            // The ninth value is In minus Out for a single entry, and the entry count is 1.
            entries.Add(new Dealing(d.Id, d.DocNo, d.BusinessDate, d.Type, d.PartyId, d.PartyName == "" ? WalkIn : d.PartyName,
                moneyIn, moneyOut, moneyIn - moneyOut, 1));
        }
        // One side is always zero here, so the larger one is simply the entry's money.
        if (!byParty)
            return entries.Where(e => Math.Max(e.In, e.Out) >= amount).ToList();
        // A walk-in entry names no party, so it has no party row.
        var parties = new List<Dealing>();
        foreach (var g in entries.Where(e => e.PartyId != null).GroupBy(e => e.PartyId!.Value))
        {
            decimal moneyIn = g.Sum(e => e.In), moneyOut = g.Sum(e => e.Out);
            // With side In, main is money out; with Out or Any, main is money in. Example: a
            // customer with 60000 received and 15000 paid back, against a threshold of 50000,
            // reaches 45000 with net on and is left out, but reaches 60000 with net off and is
            // kept.
            var main = side == DealingSide.In ? moneyOut : moneyIn;
            var back = side == DealingSide.In ? moneyIn : moneyOut;
            var figure = net ? main - back : main;
            if (figure >= amount)
                parties.Add(new Dealing(null, null, null, null, g.Key, g.First().Party, moneyIn, moneyOut, figure, g.Count()));
        }
        // Party rows are sorted by name ignoring case, while single entries keep the order
        // RegisterOrder gave them.
        return parties.OrderBy(p => p.Party, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
