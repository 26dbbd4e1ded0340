using PrilarexData = Prilarex.Data;
using Services = Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// What the two-pane billing window's right column shows for the customer on the bill:
/// balance, credit terms, unpaid bills and the last bill and payment.
/// </summary>
public static class CustomerStatus
{
    public const string Title = "Customer";

    /// <summary>Shown for a cash bill; costs no query.</summary>
    public const string CashNote = "Cash bill. Ctrl+L chooses a customer: their balance and unpaid bills show here.";

    public const string NoUnpaid = "No unpaid bills";

    public const string NotShown = "The customer's ledger cannot be read just now.";

    public const int BillsShown = 5;

    private static string Days(int n) => n == 1 ? "1 day" : $"{n} days";

    private static string Date(DateOnly d) => d.ToString("dd-MM-yy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// One customer's card: balance; credit limit, credit days and, when present,
    /// <see cref="PrilarexData.Party.LimitNote"/>; unpaid bills, oldest first; then the
    /// last bill and last payment from <see cref="Services.PartyActivity"/>.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> Lines(
        PrilarexData.Party? party, Services.PartyActivity? activity,
        IReadOnlyList<Services.OutstandingBill> unpaid)
    {
        // A cash bill gets only the note and reads no ledger.
        if (party is null) return new[] { (CashNote, "") };
        var lines = new List<(string, string)> { (party.Name, "") };
        if (party.Phone != "") lines.Add(("Mobile", party.Phone));
        // When the balance is left out, the per-bill amounts below are hidden as well and only
        // ages are shown.
        if (!party.BalanceLeftOut) lines.Add(("Balance", "₹" + party.BalanceDrCr));
        if (party.CreditLimit > 0) lines.Add(("Credit limit", BillInfo.Money(party.CreditLimit)));
        if (party.CreditDays > 0) lines.Add(("Credit days", Days(party.CreditDays)));
        if (party.LimitNote != "") lines.Add((party.LimitNote, ""));
        if (unpaid.Count == 0) lines.Add((NoUnpaid, ""));
        else
        {
            lines.Add(("Unpaid bills", unpaid.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // The oldest age is taken from every unpaid bill, not only from the ones listed.
            lines.Add(("Oldest unpaid", Days(unpaid.Max(b => b.AgeDays))));
            // Sorting by age, largest first, puts the oldest bills at the top; only the first
            // BillsShown of them are listed.
            foreach (var b in unpaid.OrderByDescending(b => b.AgeDays).Take(BillsShown))
                lines.Add((b.DocNo, party.BalanceLeftOut ? Days(b.AgeDays) : BillInfo.Money(b.Outstanding) + " · " + Days(b.AgeDays)));
            // With eight unpaid bills, five are listed and the last line reads "3 more".
            if (unpaid.Count > BillsShown)
                lines.Add(($"{unpaid.Count - BillsShown} more: F8 in the ledger list (Ctrl+L)", ""));
        }
        // A date with no total shows a zero amount; with no date the line shows a dash.
        lines.Add(("Last bill", activity?.LastBillDate is { } ld ? Date(ld) + " " + BillInfo.Money(activity.LastBillTotal ?? 0) : "—"));
        lines.Add(("Last paid", activity?.LastPaymentDate is { } pd ? Date(pd) + " " + BillInfo.Money(activity.LastPaymentTotal ?? 0) : "—"));
        return lines;
    }

    /// <summary>
    /// Reads the party's last bill and payment, then its unpaid bills, one after the other.
    /// </summary>
    public static async Task<IReadOnlyList<(string Label, string Value)>> LoadAsync(
        Services.QueryService queries, Services.AccountsService accounts, PrilarexData.Party? party)
    {
        // Short-circuits before any query, so a cash bill costs no database work.
        if (party is null) return Lines(null, null, Array.Empty<Services.OutstandingBill>());
        // The two reads run one after the other rather than together, so the two services are
        // never in use at the same time.
        var activity = await queries.PartyActivityAsync(party.Id);
        var unpaid = await accounts.OutstandingBillsAsync(party.Id);
        return Lines(party, activity, unpaid);
    }
}
