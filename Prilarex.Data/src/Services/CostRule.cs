using System.Text.Json.Serialization.Metadata;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// What a worker is allowed to see has to be decided in one place. Buy rates and
/// what was paid are managerial; the till, receipts, sales, stock on hand and the
/// trial balance are not.
///
/// A report declares what it shows and the answer passes through here.
/// </summary>
public static class CostRule
{
    public const string Hidden = "the purchase rate is shown to a manager or the owner";
    public const string PurchasesLeftOut = "Purchases and payments are shown to a manager or the owner.";
    public const string ValuesLeftOut = "Rates and values are shown to a manager or the owner.";
    public const string ReportRefused = "Only the owner or a manager sees purchase costs.";

    /// <summary>The document types a worker does not read.</summary>
    public static readonly IReadOnlyList<DocType> LeftOutTypes =
        [DocType.Purchase, DocType.PurchaseReturn, DocType.Payment, DocType.StockAdjustment, DocType.Journal];

    /// <summary>
    /// A report that says what it shows. The rate applies to a manager and above.
    /// A report not named here is open to a worker unless it is a "report:" one.
    /// </summary>
    static readonly Dictionary<string, Shows> Reports = new()
    {
        // The purchase register and the day book carry the buy rate.
        ["purreg"] = Shows.Cost, ["daybook"] = Shows.Cost,
        // A party's money is restricted only when the party is a supplier.
        ["ledger"] = Shows.Suppliers, ["dues"] = Shows.Suppliers, ["pending"] = Shows.Suppliers,
        // What came in from a sale and what went out on one are the till, open to a
        // worker.
        ["daily"] = Shows.Open, ["salereg"] = Shows.Open, ["returns"] = Shows.Open,
        ["custdues"] = Shows.Open, ["custageing"] = Shows.Open, ["gst"] = Shows.Open,
        ["paymodes"] = Shows.Open, ["cashbook"] = Shows.Open, ["bankbook"] = Shows.Open, ["cashbank"] = Shows.Open,
        ["tb"] = Shows.Open, ["pl"] = Shows.Open, ["account"] = Shows.Open,
        ["audit"] = Shows.Open, ["cutover"] = Shows.Open,
        ["deliveries"] = Shows.Open, ["stock"] = Shows.Open, ["lowstock"] = Shows.Open,
        ["expiry"] = Shows.Open, ["slow"] = Shows.Open, ["rack"] = Shows.Open,
        ["stockledger"] = Shows.Open, ["stockstatus"] = Shows.Open, ["stocksales"] = Shows.Open,
        ["itemdaybook"] = Shows.Open, ["stockbymrp"] = Shows.Open, ["oldmrp"] = Shows.Open,
        // What is owed to suppliers rests on the buy rate.
        ["supdues"] = Shows.Cost, ["supageing"] = Shows.Cost,
        // The day's books: the purchase book, the debit notes and the journal carry the
        // buy rate.
        ["book.day"] = Shows.Open, ["book.sale"] = Shows.Open, ["book.sales"] = Shows.Open,
        ["book.receipt"] = Shows.Open, ["book.payment"] = Shows.Open, ["book.contra"] = Shows.Open,
        ["book.purchase"] = Shows.Cost, ["book.cn"] = Shows.Open,
        ["book.notes"] = Shows.Open, ["book.dn"] = Shows.Cost, ["book.ledgers"] = Shows.Open,
        ["book.journal"] = Shows.Cost, ["sum"] = Shows.Open, ["coll"] = Shows.Open, ["upi"] = Shows.Open,
        // Cash over a limit is the till; a supplier's ledger is the supplier's money.
        ["cash.above"] = Shows.Open, ["cash.supplier"] = Shows.Cost, ["cash.party"] = Shows.Open,
        // GST split report: inward purchase side is the buy rate; outward customer-invoice
        // side is open.
        ["gst-purchases"] = Shows.Cost, ["gst-duties"] = Shows.Cost, ["gst-salepur"] = Shows.Cost,
        ["gst-trading"] = Shows.Cost,
        // The GST hub, its registers and its checks are the outward side.
        ["gst-hub"] = Shows.Open, ["gst-registers"] = Shows.Open, ["gst-checks"] = Shows.Open,
        ["gst-rates"] = Shows.Open, ["gst-misc"] = Shows.Open, ["gst-sales"] = Shows.Open,
        ["gst-rate"] = Shows.Open, ["gst-rate-month"] = Shows.Open, ["gst-hsn"] = Shows.Open,
        ["gst-reconcile"] = Shows.Open, ["gst-cmp08"] = Shows.Open, ["gst-gstr4"] = Shows.Open,
        ["logins"] = Shows.Open, ["unchecked"] = Shows.Open, ["logbook"] = Shows.Open,
        // Valuing the stock at cost and the gross margin both rest on the buy rate.
        ["grossprofit"] = Shows.Cost,
        // Item and category reports show the buy rate.
        ["report:items"] = Shows.Cost, ["report:categories"] = Shows.Cost,
    };

    /// <summary>
    /// What a report shows, looked up by its name, by its name after the "report:", or by
    /// the report a drill-down belongs to. Returns null when none is named.
    /// </summary>
    private static Shows? ShowsOf(string report)
    {
        if (Reports.TryGetValue(report, out var known)) return known;
        // A name that is not listed is tried again without its "report:" prefix, so "report:stock"
        // answers as "stock" does.
        var bare = report.StartsWith("report:", StringComparison.Ordinal) ? report["report:".Length..] : report;
        if (Reports.TryGetValue(bare, out known)) return known;
        // A drill-down such as "ledger.party" is the report it belongs to.
        var dot = bare.IndexOf('.');
        // Only the part before the first dot is tried, and only when the dot is not at the start;
        // "ledger.party" answers as "ledger", while ".x" gives null.
        return dot > 0 && Reports.TryGetValue(bare[..dot], out known) ? known : null;
    }

    /// <summary>
    /// Whether the report shows the purchase rate, and so which reports a worker is
    /// kept out of. A "report:" report that is not named here is held back in case it
    /// does, since a missing report then withholds a figure rather than showing it.
    /// </summary>
    /// <param name="party">
    /// The kind of party a drill-down is about. The same report answers for a customer
    /// or a supplier; only the supplier's is restricted. Only read for a report that
    /// shows suppliers' money.
    /// </param>
    private static bool AboutCost(string report, PartyKind? party) => ShowsOf(report) switch
    {
        Shows.Open => false,
        Shows.Cost => true,
        Shows.Suppliers => party == PartyKind.Supplier,
        null => report.StartsWith("report:", StringComparison.Ordinal)
    };

    /// <summary>A manager or the owner.</summary>
    public static bool Sees(Session? s) => s is not null && s.IsAtLeast(UserRole.Manager);

    /// <summary>
    /// Whether a report is shown to this viewer: a manager sees every report, anyone
    /// else only those that do not show the purchase rate.
    /// </summary>
    public static bool SeesReport(Session? s, string report, PartyKind? party = null) => Sees(s) || !AboutCost(report, party);

    /// <summary>
    /// A party with what a worker is not to see taken off it: a supplier's balance is
    /// left out; the person and anything written about them are untouched.
    /// </summary>
    public static Party ForViewer(Party p, Session? s)
    {
        // The check goes through the "ledger" entry, so the supplier rule lives in one place; a
        // customer, or a manager viewing, gets the same object back, not a copy.
        if (SeesReport(s, "ledger", p.Kind)) return p;
        // The copy is changed rather than the original, so a party that is held or cached
        // elsewhere keeps its real balance.
        var q = p.Copy();
        // Balance is zeroed as well as flagged, so a reader that ignores the flag still never sees
        // the figure.
        q.Balance = 0;
        q.BalanceLeftOut = true;
        return q;
    }

    /// <summary>
    /// A list row is judged by its ledger group, not by a party kind; only a row in the Supplier
    /// group is blanked.
    /// </summary>
    public static PartyListRow ForViewer(PartyListRow r, Session? s) =>
        r.Group == LedgerGroup.Supplier && !SeesReport(s, "ledger", PartyKind.Supplier) ? r with { Balance = 0, BalanceLeftOut = true } : r;

    /// <summary>
    /// When held back, every figure of the activity is nulled and only the kind and the left-out
    /// flag remain.
    /// </summary>
    public static PartyActivity ForViewer(PartyActivity a, Session? s) =>
        !SeesReport(s, "ledger", a.Kind) ? new PartyActivity(null, null, null, null, null, a.Kind, true) : a;

    /// <summary>
    /// The answer the endpoint hands back, after one pass: a Party, a party list row,
    /// a party's activity, the party pick list, or an array or list of parties or rows.
    /// Everything else is returned untouched.
    /// </summary>
    public static object? ForViewer(object? answer, Session? s) => answer switch
    {
        null => null,
        _ when Sees(s) => answer,
        Party p => ForViewer(p, s),
        PartyListRow r => ForViewer(r, s),
        PartyActivity a => ForViewer(a, s),
        PartyPickList pk => pk with { Parties = [.. pk.Parties.Select(p => ForViewer(p, s))] },
        Party[] parties => parties.Select(p => ForViewer(p, s)).ToArray(),
        PartyListRow[] rows => rows.Select(r => ForViewer(r, s)).ToArray(),
        IEnumerable<Party> parties => parties.Select(p => ForViewer(p, s)).ToList(),
        IEnumerable<PartyListRow> rows => rows.Select(r => ForViewer(r, s)).ToList(),
        _ => answer
    };

    /// <summary>
    /// The document types a worker is not allowed to read, given what was asked for.
    /// Empty when a manager is reading, or when there is no viewer.
    /// </summary>
    public static DocType[] LeftOut(Session? viewer, IEnumerable<DocType> types) =>
        viewer is null || Sees(viewer) ? [] : [.. types.Where(LeftOutTypes.Contains)];

    /// <summary>
    /// The line a reply carries when the rule held something back, such as
    /// "Purchases and payments are shown to a manager or the owner." Empty when none
    /// of the types is held back.
    /// </summary>
    public static string LeftOutWords(IReadOnlyCollection<DocType> types)
    {
        // The order of the words follows LeftOutTypes, not the order of the types passed in; any
        // type outside that list is dropped by the Where, so the "journals" arm is reached only by
        // Journal.
        var parts = LeftOutTypes.Where(types.Contains).Select(t => t switch
        {
            DocType.Purchase => "purchases",
            DocType.PurchaseReturn => "purchase returns",
            DocType.Payment => "payments",
            DocType.StockAdjustment => "stock adjustments",
            _ => "journals"
        }).ToList();
        // An empty string means nothing was held back, and the caller adds no line.
        if (parts.Count == 0) return "";
        // Three parts read "purchases, payments and journals"; two read "purchases and payments",
        // with no comma.
        var joined = parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1];
        // joined is never empty here, so indexing its first character is in range.
        return char.ToUpperInvariant(joined[0]) + joined[1..] + " are shown to a manager or the owner.";
    }

    /// <summary>The report a document type is listed in when that report is about cost.</summary>
    public static string? ReportOf(DocType type) =>
        type is DocType.Purchase or DocType.PurchaseReturn ? "purreg" : null;

    /// <summary>
    /// The same report rows with the cost columns and the totals that rest on them taken
    /// out, for a viewer who is not allowed to read the rate the store prints beside
    /// them. A report says where its columns come from (<see cref="ReportColumn.Cost"/>);
    /// a column a report does not say so about is never touched, and every manager
    /// reading gets the rows back unchanged.
    /// </summary>
    public static ReportTable LeaveOutCost(ReportTable t, Session? s)
    {
        // The table is returned as it is when nothing needs removing, so the common path allocates
        // nothing.
        if (Sees(s) || !t.Columns.Any(c => c.Cost)) return t;
        // keep holds the indexes of the columns that stay, in their original order; for columns
        // [name, cost, qty] it is [0, 2].
        var keep = Enumerable.Range(0, t.Columns.Count).Where(i => !t.Columns[i].Cost).ToArray();
        return new ReportTable
        {
            Title = t.Title,
            Basis = t.Basis,
            Columns = keep.Select(i => t.Columns[i]).ToList(),
            Rows = t.Rows.Select(r => r with { Cells = Drop(r.Cells) }).ToList(),
            Totals = t.Totals is null ? null : Drop(t.Totals)
        };

        // A row or a totals line is parallel to the columns, and one shorter is still
        // readable: a missing cell stays empty.
        object?[] Drop(object?[] cells) => keep.Select(i => i < cells.Length ? cells[i] : null).ToArray();
    }

    /// <summary>Leaves the properties marked as cost out of a type's JSON.</summary>
    public static void LeaveOutCost(JsonTypeInfo type)
    {
        // The ShouldSerialize hook is meant to be set while the type info is being built, before
        // the contract is used; the attribute is also looked for on inherited members.
        foreach (var property in type.Properties)
            if (property.AttributeProvider?.IsDefined(typeof(CostAttribute), true) ?? false)
                property.ShouldSerialize = (_, _) => false;
    }

    /// <summary>
    /// Open: shown to anyone. Cost: shown to a manager only. Suppliers: shown to a manager only
    /// when the party is a supplier.
    /// </summary>
    private enum Shows
    {
        Open,
        Cost,
        Suppliers
    }
}
