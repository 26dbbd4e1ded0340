using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// The stock reports — stock status, stock analysis, item day book, gross profit and item ledger,
/// one catalog the Reports index lists. Shared pieces only: the keys, the arg plumbing, the value
/// bases and the wording the reports print.
/// </summary>
public static class StockReports
{
    /// <summary>Catalog keys.</summary>
    public const string Status = "stockstatus";
    public const string Analysis = "stocksales";
    public const string DayBook = "itemdaybook";
    public const string GrossProfit = "grossprofit";
    public const string GrossProfitBill = "grossprofit.bill";
    public const string GrossProfitItem = "grossprofit.item";
    public const string ItemLedger = "stockledger.item";
    public const string ByMrp = "stockbymrp";
    public const string OldMrp = "oldmrp";

    /// <summary>
    /// This list holds the same keys as the constants above; a new report key has to be added here
    /// as well.
    /// </summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        Status, Analysis, DayBook, GrossProfit, GrossProfitBill, GrossProfitItem, ItemLedger, ByMrp, OldMrp,
    ];

    /// <summary>The value basis line a report prints for its rate.</summary>
    internal static string ValueBasis(StockRate r) => r switch
    {
        StockRate.Purchase => "Value at the item's last purchase rate (per unit, without GST) × stock.",
        StockRate.Sale => "Value at sale rate: a batch's own sale rate where it has one above 0, else the item's; stock not in a batch at the item's.",
        StockRate.Mrp => "Value at MRP: a batch's own MRP where it has one above 0, else the item's; stock not in a batch at the item's.",
        _ => "Value at cost: moving weighted-average cost of saleable stock, as the books carry it (Stock position's value).",
    };

    /// <summary>Discontinued items: all shown, or left out (with their count and stock value when there are any).</summary>
    internal static string LeftOutWords(int count, decimal? value, bool all) => all
        ? " All items shown, discontinued ones too."
        : count == 0
            ? " Discontinued items are left out; F7 shows all."
            : $" Left out: {count} discontinued item{(count == 1 ? "" : "s")}{(value is { } v ? " holding stock worth ₹" + Prilarex.Core.Inv.Inr(v) : "")}; F7 shows all.";

    /// <summary>The value basis line where values are shown, else the note on who sees rates and values.</summary>
    internal static string ValueWords(StockRate r, bool cost) => cost
        ? ValueBasis(r)
        : "Rates and values are shown to a manager or the owner.";

    /// <summary>One batch's name alone: the MRP word where the batch is an MRP lot.</summary>
    public static string BatchWord(Batch b) => MrpLots.IsLot(b) ? $"MRP {MrpLots.Money(b.Mrp)}" : b.BatchNo;

    public static string RateWord(StockRate r) => r switch
    {
        StockRate.Purchase => "purchase rate",
        StockRate.Sale => "sale rate",
        StockRate.Mrp => "MRP",
        _ => "cost",
    };

    public static string ByWord(StockBy b) => b switch
    {
        StockBy.Group => "group",
        StockBy.Company => "company",
        _ => "item",
    };

    /// <summary>The voucher type's name; blank for no type.</summary>
    public static string TypeWord(DocType? t) => t switch
    {
        DocType.Opening => "Opening stock",
        { } x => DocTypes.Name(x),
        _ => "",
    };

    /// <summary>How a stock line names its document: the voucher type's name and its number.</summary>
    public static string DocRef(Document d) => (TypeWord(d.Type) + " " + d.DocNo).Trim();

    /// <summary>Reports that take no dates.</summary>
    public static bool NoDates(string key) => key is ByMrp or OldMrp;

    /// <summary>
    /// These are printed in place of an empty group or company filter, which means items with none
    /// set.
    /// </summary>
    public const string NoGroup = "(no group)";
    public const string NoCompany = "(no company)";

    /// <summary>The scope line echoed into a report title (blank parts skipped): group and company
    /// filters and the grouping.</summary>
    internal static string Scope(StockArgs a) =>
        (a.Group is null ? "" : " · Group: " + (a.Group == "" ? NoGroup : a.Group)) +
        (a.Company is null ? "" : " · Company: " + (a.Company == "" ? NoCompany : a.Company)) +
        (a.By != StockBy.Item ? " · by " + ByWord(a.By) : "");
}

/// <summary>
/// The slim arg string the drill-throughs pass: <c>"rate=purchase;by=item"</c>. Built with the
/// query-string escape; a bare Guid still parses as the item. Rate/By are the report's view,
/// Item/Bill the pick, All/ByItem the view switches.
/// </summary>
public sealed record StockArgs
{
    public StockRate Rate { get; init; }
    public StockBy By { get; init; }

    public string? Group { get; init; }
    public string? Company { get; init; }
    public bool All { get; init; }
    public Guid? Item { get; init; }
    public Guid? Bill { get; init; }
    public bool ByItem { get; init; }

    public string ToArg()
    {
        var parts = new List<string>();
        // Defaults are left out to keep the arg short. Parse starts from the same defaults, so the
        // round trip holds.
        if (Rate != default)
            parts.Add("rate=" + Rate.ToString().ToLowerInvariant());
        // Item is the grouping a missing "by" means, the same as the default value and the one
        // Scope leaves out of the title.
        if (By != StockBy.Item)
            parts.Add("by=" + By.ToString().ToLowerInvariant());
        // Null means no filter, while an empty string is a filter for items with no group. That is
        // why the check is on null and not on blank, and Scope prints NoGroup for it.
        if (Group is not null)
            parts.Add("group=" + Uri.EscapeDataString(Group));
        if (Company is not null)
            parts.Add("company=" + Uri.EscapeDataString(Company));
        if (All)
            parts.Add("all=1");
        // The "D" format gives the hyphenated form that Guid.TryParse reads back in Parse.
        if (Item is { } item)
            parts.Add("item=" + item.ToString("D"));
        if (Bill is { } bill)
            parts.Add("bill=" + bill.ToString("D"));
        if (ByItem)
            parts.Add("view=items");
        return string.Join(";", parts);
    }

    public static StockArgs Parse(string? arg)
    {
        var a = new StockArgs();
        if (string.IsNullOrWhiteSpace(arg))
            return a;
        // A bare Guid, with no key, is read as the item pick, so older links that passed only a
        // product id still resolve.
        if (Guid.TryParse(arg.Trim(), out var bare))
            return a with { Item = bare };
        foreach (var pair in arg.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // A pair with no '=' gets an empty value. Only the value is unescaped, so
            // "group=a%3Bb" gives "a;b" because ToArg escaped the ';'.
            var (key, value) = eq < 0 ? (pair.Trim(), "") : (pair[..eq].Trim(), Uri.UnescapeDataString(pair[(eq + 1)..]));
            // Unknown keys and unparsable values leave the args as they were. Later pairs win over
            // earlier ones with the same key.
            a = key switch
            {
                "rate" when Enum.TryParse<StockRate>(value, true, out var r) && Enum.IsDefined(r) => a with { Rate = r },
                "by" when Enum.TryParse<StockBy>(value, true, out var b) && Enum.IsDefined(b) => a with { By = b },
                "group" => a with { Group = value },
                "company" => a with { Company = value },
                "all" => a with { All = value is "1" or "true" },
                "item" when Guid.TryParse(value, out var item) => a with { Item = item },
                "bill" when Guid.TryParse(value, out var bill) => a with { Bill = bill },
                "view" => a with { ByItem = value == "items" },
                _ => a,
            };
        }
        return a;
    }
}

/// <summary>The typed drill-throughs the stock reports call.</summary>
public static class StockDrills
{
    public static DrillTo ItemLedger(Guid productId, DateOnly from, DateOnly to) =>
        new(StockReports.ItemLedger, new StockArgs { Item = productId }.ToArg(), from, to);

    /// <summary>
    /// Stock status is as on one day, so that date is passed as both the start and the end of the
    /// range.
    /// </summary>
    public static DrillTo Status(StockArgs a, DateOnly asOn) => new(StockReports.Status, a.ToArg(), asOn, asOn);

    public static DrillTo Analysis(StockArgs a, DateOnly from, DateOnly to) =>
        new(StockReports.Analysis, a.ToArg(), from, to);

    public static DrillTo BillLines(Guid docId, DateOnly from, DateOnly to) =>
        new(StockReports.GrossProfitBill, new StockArgs { Bill = docId }.ToArg(), from, to);

    public static DrillTo ItemBills(Guid productId, DateOnly from, DateOnly to) =>
        new(StockReports.GrossProfitItem, new StockArgs { Item = productId }.ToArg(), from, to);

    /// <summary>One group's (or company's) row of the stock and sales analysis: its items' figures
    /// added up, drilling to the same analysis item by item, narrowed to that group.</summary>
    public static StockSalesRow Rows(IGrouping<string, (Product Product, StockSalesRow Row)> g, StockArgs a, DateOnly from, DateOnly to)
    {
        var rows = g.Select(x => x.Row).ToList();
        var company = a.By == StockBy.Company;
        // The blank key is the items with no group (or no company), named as Scope names them.
        var name = g.Key == "" ? (company ? StockReports.NoCompany : StockReports.NoGroup) : g.Key;
        var items = a with { By = StockBy.Item, Group = company ? a.Group : g.Key, Company = company ? g.Key : a.Company };
        return new StockSalesRow(name, "", rows.Sum(r => r.Opening), rows.Sum(r => r.Purchase), rows.Sum(r => r.PurchaseReturn),
            rows.Sum(r => r.Sale), rows.Sum(r => r.SaleReturn), rows.Sum(r => r.Adjust), rows.Sum(r => r.Closing),
            rows.Sum(r => r.SaleValue), rows.Sum(r => r.ClosingValue), rows.Count, null, Analysis(items, from, to));
    }
}
