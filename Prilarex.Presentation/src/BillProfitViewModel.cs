/*
 * Looks up one sale bill and fills a table with each line's sale value, cost, profit and
 * percentage, plus a total row and a summary sentence. ShowAsync clears the previous result,
 * refuses when CostRule.Sees rejects the session, and queries the bill through
 * _app.Queries.BillProfitAsync. It then builds Lines and Summary and clears Status, which starts
 * out as AskWords.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>One line of the bill profit table.</summary>
public sealed record BillProfitRow(string Item, string Qty, string SaleValue, string Cost, string Profit, string Percent);

/// <summary>
/// Bill Profit: say a bill number and see, per line, the sale value
/// netted of GST and the cost on it, then gross profit and the percentage.
/// </summary>
public sealed partial class BillProfitViewModel : ObservableObject
{
    private readonly AppServices _app;
    private readonly Session _session;

    public const string Title = "BILL PROFIT";

    public const string AskWords = "Type the bill number (its last digits are enough), then press Enter.";
    public const string NotKnown = "not known";
    public const string NumberBoxId = "ProfitBillNumber";

    public BillProfitViewModel(AppServices app, Session session)
    {
        _app = app;
        _session = session;
        Lines = new ObservableCollection<BillProfitRow>();
        _status = AskWords;
    }

    public ObservableCollection<BillProfitRow> Lines { get; }

    [ObservableProperty] private string _number = "";
    [ObservableProperty] private string _status;
    [ObservableProperty] private string _summary = "";

    private static readonly CultureInfo Inv0 = CultureInfo.InvariantCulture;

    public static readonly IReadOnlyList<KeyHint> Hints = new[]
    {
        new KeyHint("Enter", "Show profit"),
        new KeyHint("F12", "Calculator"),
        new KeyHint("Esc", "Back"),
    };

    /// <summary>
    /// The minus sign goes before the rupee sign, and Inv.Inr formats only the absolute value, so
    /// -150 comes out as "-₹" followed by Inv.Inr(150).
    /// </summary>
    private static string Rs(decimal d) => (d < 0 ? "-" : "") + "₹" + Inv.Inr(decimal.Abs(d));

    /// <summary>
    /// An empty string stands in when the sale is zero, so there is no division by zero. For
    /// example, profit 25 on sale 200 gives 25 × 100 / 200 = "12.50%".
    /// </summary>
    private static string Pct(decimal profit, decimal sale) =>
        sale == 0 ? "" : (profit * 100m / sale).ToString("0.00", Inv0) + "%";

    public async Task ShowAsync()
    {
        // Clearing happens before any early return, so a refused or failed lookup never leaves the
        // last bill's figures on screen.
        Lines.Clear();
        Summary = "";
        if (!CostRule.Sees(_session))
        {
            Status = "Bill profit shows what the goods cost, so it opens for a manager or the owner. " +
                     "Ask one of them, or press Ctrl+U to sign in as one.";
            return;
        }
        var typed = Number.Trim();
        if (typed == "") { Status = AskWords; return; }

        BillProfitInfo? info;
        // Only PrilarexException and IOException become the status text; any other exception
        // propagates to the caller.
        try { info = await _app.Queries.BillProfitAsync(_session, typed); }
        catch (Exception ex) when (ex is PrilarexException or IOException) { Status = ex.Message; return; }
        if (info is null) { Status = $"No sale bill has the number {typed}."; return; }

        foreach (var l in info.Lines)
        {
            // The "0.###" format drops trailing zeros, so 2.500 with unit "kg" shows as "2.5 kg".
            // Trim removes the trailing space when the unit is empty.
            var qty = (l.Qty.ToString("0.###", Inv0) + " " + l.Unit).Trim();
            Lines.Add(l.Cost is null
                ? new BillProfitRow(l.Item, qty, Rs(l.SaleValue), NotKnown, NotKnown, "")
                : new BillProfitRow(l.Item, qty, Rs(l.SaleValue), Rs(l.Cost.Value),
                    Rs(l.SaleValue - l.Cost.Value), Pct(l.SaleValue - l.Cost.Value, l.SaleValue)));
        }

        // The sale and cost totals cover only lines with a known cost, so profit compares the sale
        // value and cost of the same lines.
        var priced = info.Lines.Where(l => l.Cost is not null).ToList();
        var sale = priced.Sum(l => l.SaleValue);
        var cost = priced.Sum(l => l.Cost!.Value);
        // Distinct names an item once even when it appears on several lines without a cost.
        var missing = info.Lines.Where(l => l.Cost is null).Select(l => l.Item).Distinct().ToList();

        var head = $"{info.DocNo} dated {info.Date.ToString("dd-MM-yyyy", Inv0)}, " +
                   (info.Party == "" ? "walk-in customer" : info.Party);
        if (missing.Count == 0)
        {
            Lines.Add(new BillProfitRow("Bill total", "", Rs(sale), Rs(cost), Rs(sale - cost), Pct(sale - cost, sale)));
            Summary = $"{head}: sale value {Rs(sale)} before GST, cost {Rs(cost)}, gross profit {Rs(sale - cost)} ({Pct(sale - cost, sale)} of the sale value).";
        }
        else
        {
            // When any cost is missing, the total row's sale value sums every line, while cost and
            // profit read "not known".
            Lines.Add(new BillProfitRow("Bill total", "",
                Rs(info.Lines.Sum(l => l.SaleValue)), NotKnown, NotKnown, ""));
            // Chooses "has" or "have" to agree with the number of items named.
            var names = missing.Count == 1 ? missing[0] + " has" : string.Join(", ", missing) + " have";
            Summary = $"{head}: {names} no purchase cost in Melrotro Prilarex, so this bill's gross profit is not known." +
                (priced.Count == 0 ? ""
                    : $" On the items with a cost: sale value {Rs(sale)}, cost {Rs(cost)}, gross profit {Rs(sale - cost)} ({Pct(sale - cost, sale)}).") +
                " Once an item's purchase or opening stock with its cost is entered, later bills show its profit.";
        }
        // A cancelled bill gets only the cancellation note, even if ChangedInto is also set.
        if (info.Cancelled)
            Summary += " This bill is cancelled: its profit is not in the shop's figures.";
        else if (info.ChangedInto != "")
            Summary += $" This bill was changed into {info.ChangedInto}; that bill's profit is the one in the shop's figures.";
        Status = "";
    }
}
