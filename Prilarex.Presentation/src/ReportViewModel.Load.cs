using System.Globalization;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>The step from a report key (<c>report:daily</c>, <c>report:salereg</c>, a drill such
/// as <c>salereg.days</c>) to the service that reads it.</summary>
public sealed partial class ReportViewModel
{
    /// <summary>How far ahead the near-expiry list looks, and how long an item must go unsold to
    /// count as slow, when the argument names no <c>days=</c>.</summary>
    private const int ExpiryDays = 60, SlowDays = 90;

    /// <summary>
    /// Reads the key's report for the level's dates and argument. On success the table is a new
    /// object and the dates are written back as read; a refused or failed read leaves the table
    /// as it was and says why on the status line.
    /// </summary>
    public async Task LoadAsync(string key)
    {
        Key = key;
        try
        {
            // A report the viewer may not see is refused here, so the level shows the refusal
            // instead of the figures.
            if (Session is { } viewer && !CostRule.SeesReport(viewer, "report:" + key))
            {
                Status = CostRule.ReportRefused;
                return;
            }
            // A blank or unreadable To is the working day; a blank From is the To, so a report of
            // one date reads that date alone.
            var today = Services.WorkingYear?.To ?? FinancialYear.Today(Services.Clock, await Services.TimeZoneAsync());
            var to = ImportService.TryDate(To, out var t) ? t : today;
            var from = ImportService.TryDate(From, out var f) ? f : to;
            var table = IsGst(key) ? await GstTableAsync(key, from, to)
                : OperatorReports.IsLevel(key) ? await OperatorTableAsync(key, from, to)
                : IsStock(key) ? await StockTableAsync(Services, key, Arg, from, to, Session)
                : key.StartsWith("ledger", StringComparison.Ordinal)
                    ? await LedgerAsync() is { } lg ? await LedgerViewAsync(lg, key, from, to) : null
                : await ReportTableAsync(key, from, to, today);
            if (table is null)
            {
                Status = _gstWords ?? _operatorWords ?? (Titles.GetValueOrDefault(key, key) + ": nothing to read for this choice.");
                return;
            }
            From = Day(from);
            To = Day(to);
            Table = table;
            Status = IsGst(key) ? _gstWords ?? "" : OperatorReports.IsLevel(key) ? _operatorWords ?? "" : "";
        }
        catch (Exception ex) when (ex is PrilarexException or IOException)
        {
            Status = ex.Message;
        }
    }

    private static string Day(DateOnly d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>A whole number the argument carries, or the fallback.</summary>
    private int Whole(string name, int fallback) =>
        int.TryParse(ReportArgs.Value(Arg, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>An amount the argument carries (the options box writes <c>amount=</c>), else 0.</summary>
    private decimal Amount(string name) =>
        decimal.TryParse(ReportArgs.Value(Arg, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>The registers' side: the sale register reads sales, the purchase register purchases.</summary>
    private static DocType RegisterKind(string key) => key.StartsWith("purreg", StringComparison.Ordinal) ? DocType.Purchase : DocType.Sale;

    /// <summary>The reports read straight from the report service, by key.</summary>
    private async Task<ReportTable?> ReportTableAsync(string key, DateOnly from, DateOnly to, DateOnly today)
    {
        var reports = Services.Reports;
        switch (key)
        {
            case "daily": return await reports.DailySalesAsync(from, to);
            case "daybook": return await reports.DayBookAsync(from, to);
            // The entry books, narrowed to a party or a user by a drill; F9 and F11 turn on who
            // entered each voucher and its item lines.
            case "book.ledgers": return await reports.LedgerDayBookAsync(from, to);
            case not null when key.StartsWith("book.", StringComparison.Ordinal):
                return await reports.EntryBookAsync(key["book.".Length..], from, to, ReportArgs.Id(Arg, "party"),
                    ReportArgs.Id(Arg, "user"), ReportArgs.Has(Arg, "users"), ReportArgs.Has(Arg, "detail"));
            case "cashbank": return await reports.CashBankAsync(to);
            case "paymodes": return await reports.PaymentModesAsync(from, to);
            case "returns": return await reports.EntryBookAsync("cn", from, to);
            case "gst": return await reports.TaxSummaryAsync(from, to);
            case "audit": return await reports.AuditAsync(from, to);
            case "upi": return await reports.UpiCollectionAsync(from, to);
            // The registers show the months up to one date; their drills open the accounts, the
            // rates, the days and the bills of a month.
            case "salereg" or "purreg": return await reports.RegisterMonthsAsync(RegisterKind(key), to);
            case "salereg.accounts" or "purreg.accounts": return await reports.RegisterAsync(RegisterKind(key), from, to);
            case "salereg.rates" or "purreg.rates":
                return await reports.RegisterRatesAsync(RegisterKind(key),
                    Enum.TryParse(Arg, true, out SupplyType supply) ? supply : SupplyType.IntraState, from, to);
            case "salereg.days" or "purreg.days": return await reports.RegisterDaysAsync(RegisterKind(key), from, to);
            case "salereg.bills" or "purreg.bills": return await reports.RegisterBillsAsync(RegisterKind(key), from, to);
            case "items": return await reports.ItemPerformanceAsync(from, to, false);
            case "categories": return await reports.ItemPerformanceAsync(from, to, true);
            // Stock on hand is as it stands today, whatever dates the level carries.
            case "stock": return await reports.StockAsync(null, false, today);
            case "lowstock": return await reports.StockAsync(null, true, today);
            case "rack": return await reports.StockAsync(ReportArgs.Value(Arg, "rack"), false, today);
            case "expiry": return await reports.ExpiringStockAsync(today, Whole("days", ExpiryDays));
            case "slow": return await reports.SlowMovingAsync(today, Whole("days", SlowDays));
            case "cutover": return await reports.CutoverReconciliationAsync();
            case "deliveries": return await reports.Delivery(null);
            case "stockledger":
                return (ProductId ?? ReportArgs.Id(Arg, "item")) is { } item ? await reports.StockLedgerAsync(item, from, to) : null;
            // Outstandings are as on one date.
            case "custdues": return await reports.DuesAsync(PartyKind.Customer, to);
            case "supdues": return await reports.DuesAsync(PartyKind.Supplier, to);
            case "custdues.party": return await reports.PartyWiseAsync(PartyKind.Customer, to);
            case "supdues.party": return await reports.PartyWiseAsync(PartyKind.Supplier, to);
            case "custageing": return await reports.AgeingAsync(PartyKind.Customer, to);
            case "pending":
            {
                // The suppliers' pending notes rest on the buy rate, so who sees them is asked of
                // the parties chosen, as the options box does.
                var parties = ReportArgs.Value(Arg, "parties") ?? "both";
                if (Session is { } viewer && !CostRule.SeesReport(viewer, "report:pending", ReportService.PendingParties(parties)))
                    throw new PrilarexException(CostRule.ReportRefused);
                return await reports.PendingAsync(to, ReportArgs.Value(Arg, "kind") ?? "all", parties,
                    ReportArgs.Value(Arg, "negative") != "no");
            }
            case "supageing": return await reports.AgeingAsync(PartyKind.Supplier, to);
            // The ledger's F5 drill carries the party's id as its whole argument.
            case "dues.bills":
                return (Guid.TryParse(Arg, out var party) ? party : PartyId) is { } p ? await reports.PartyBillsAsync(p, to) : null;
            case "tb": return await reports.TrialBalanceAsync(to);
            case "pl": return await reports.ProfitAndLossAsync(from, to);
            // The cash and bank books are the ledgers of the cash and the bank account.
            case "cashbook": return await reports.LedgerViewAsync("1000", from, to, null);
            case "bankbook": return await reports.LedgerViewAsync("1010", from, to, null);
            case "account":
                return AccountCode != "" ? await reports.LedgerViewAsync(AccountCode, from, to, PartyId) : null;
            case "sum.party": return await reports.SalesSummaryAsync(from, to, "party");
            case "sum.company": return await reports.SalesSummaryAsync(from, to, "company");
            case "sum.operator": return await reports.SalesSummaryAsync(from, to, "operator");
            // A company's drill narrows the items to its brand.
            case "sum.item": return await reports.SalesSummaryAsync(from, to, "item", ReportArgs.Value(Arg, "brand"));
            case "coll.operator":
                return await reports.ReceiptCollectionEntryAsync(ReportArgs.Value(Arg, "tender") ?? "all", from, to,
                    ReportArgs.Value(Arg, "daytotal") == "yes", ReportArgs.Id(Arg, "user"), "operator");
            case "coll.party":
                return await reports.ReceiptCollectionEntryAsync(ReportArgs.Value(Arg, "tender") ?? "all", from, to,
                    ReportArgs.Value(Arg, "daytotal") == "yes", ReportArgs.Id(Arg, "user"), "party");
            // "net" is a Yes/No option; anything but "no" keeps the money paid back netted off.
            case "cash.above": return await reports.CashDealingsAsync(from, to, Amount("amount"), "entry");
            case "cash.party": return await reports.CashDealingsAsync(from, to, Amount("amount"), "party", ReportArgs.Value(Arg, "net") != "no");
            case "cash.supplier": return await reports.CashDealingsAsync(from, to, Amount("amount"), "supplier", ReportArgs.Value(Arg, "net") != "no");
            default:
                throw new PrilarexException(Titles.GetValueOrDefault(key, key) + ": this report cannot be read here.");
        }
    }
}
