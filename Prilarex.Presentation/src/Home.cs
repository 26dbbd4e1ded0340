using System.Globalization;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>One of the home screen's numbered jobs.</summary>
public sealed record HomeJob(int Number, string Caption, string Screen, UserRole MinRole)
{
    /// <summary>The caption in Hindi, or empty.</summary>
    public string Hindi => Captions.Hindi(Caption) ?? "";

    /// <summary>What the job's button reads.</summary>
    public string Button => $"[{Number}] {Caption}";
}

/// <summary>The home screen's jobs and the number keys that open them.</summary>
public static class HomeJobs
{
    /// <summary>Keys closer together than this come from a scanner, not a person.</summary>
    public const long ScanGapMs = 300L;

    /// <summary>The job a plain 1 to 6 opens, or null — also null for a key that came too soon after the last.</summary>
    public static HomeJob? ForKey(KeyInput k, long sinceLastKeyMs = long.MaxValue)
    {
        // A digit typed sooner than ScanGapMs after the previous key is treated as part of a scan,
        // not a job key. The default gap counts a first key as typed by hand.
        if (k.Key == K.Char && !k.Ctrl && !k.Alt && k.Ch >= '1' && k.Ch <= '6' && sinceLastKeyMs >= ScanGapMs)
        {
            // The range check above keeps this within All's six entries; '1' maps to index 0, so
            // All must stay in Number order.
            return All[k.Ch - '1'];
        }

        return null;
    }

    /// <summary>Whether the session's role may open the job.</summary>
    public static bool Can(Session? s, HomeJob job) => s?.IsAtLeast(job.MinRole) ?? false;

    /// <summary>
    /// Each entry's Number must equal its position plus one for ForKey to open the right job.
    /// </summary>
    public static readonly IReadOnlyList<HomeJob> All =
    [
        new HomeJob(1, "New Bill", "sale", UserRole.Cashier),
        new HomeJob(2, "Purchase", "purchase", UserRole.Manager),
        new HomeJob(3, "Party", "ledger", UserRole.Cashier),
        new HomeJob(4, "Stock", "stock-report", UserRole.Cashier),
        new HomeJob(5, "Reports", "report:daily", UserRole.Cashier),
        new HomeJob(6, "Close Day", "dayclose", UserRole.Manager),
    ];
}

/// <summary>One line of today's takings.</summary>
public sealed record TodayLine(string Label, string Value);

/// <summary>Today's takings on the home screen: sales, bills and each way of paying.</summary>
public static class TodayTakings
{
    public const string Title = "Today";

    public const string NoBills = "No bills yet today";

    public const string NotShown = "Today's figures cannot be read just now.";

    /// <summary>Whether the session's role sees the takings.</summary>
    public static bool Shows(Session? s) => s?.IsAtLeast(UserRole.Manager) ?? false;

    /// <summary>The lines for a day's summary; the rarer ways of paying only where they took something.</summary>
    public static IReadOnlyList<TodayLine> Lines(DayCloseSummary d)
    {
        // A day with no bills shows one line with an empty value instead of a row of zero amounts.
        if (d.Bills == 0)
        {
            return [new TodayLine(NoBills, "")];
        }

        IReadOnlyDictionary<string, decimal> tenders = d.Tenders;
        // Tender amounts are keyed by the mode's enum name, so renaming a TenderMode member hides
        // its takings; a missing key reads as 0.
        decimal Of(TenderMode mode) => tenders.GetValueOrDefault(mode.ToString());

        List<TodayLine> lines =
        [
            new TodayLine("Sales", "₹" + Inv.Inr(d.Sales)),
            new TodayLine("Bills", d.Bills.ToString(CultureInfo.InvariantCulture)),
            new TodayLine("Cash", "₹" + Inv.Inr(Of(TenderMode.Cash))),
            new TodayLine("UPI", "₹" + Inv.Inr(Of(TenderMode.Upi))),
            new TodayLine("Card", "₹" + Inv.Inr(Of(TenderMode.Card))),
            new TodayLine("Credit", "₹" + Inv.Inr(Of(TenderMode.Credit))),
        ];

        // Points, Bank and Cheque appear only when non-zero; Cash, UPI, Card and Credit always
        // show, even at ₹0.
        foreach ((TenderMode mode, string label) in new[] { (TenderMode.Loyalty, "Points"), (TenderMode.Bank, "Bank"), (TenderMode.Cheque, "Cheque") })
        {
            if (Of(mode) != 0m)
            {
                lines.Add(new TodayLine(label, "₹" + Inv.Inr(Of(mode))));
            }
        }

        // Returns show their count in the label and their total as the value, e.g. "Returns (2)"
        // with ₹450.
        if (d.Returns > 0)
        {
            lines.Add(new TodayLine($"Returns ({d.Returns})", "₹" + Inv.Inr(d.ReturnsTotal)));
        }

        return lines;
    }

    /// <summary>Today's lines for the session, or null where its role does not see them.</summary>
    public static async Task<IReadOnlyList<TodayLine>?> LoadAsync(AppServices app, Session? s)
    {
        // Roles below Manager get null, not an empty list, so the caller can hide the panel
        // instead of showing no lines.
        if (!Shows(s))
        {
            return null;
        }

        IClock clock = app.Clock;
        // Today is taken in the shop's own time zone, so near midnight it can differ from the
        // machine's UTC date.
        DateOnly today = FinancialYear.Today(clock, await app.TimeZoneAsync());
        // Shows has just confirmed s is not null, so the null-forgiving operator holds here.
        return Lines(await app.Accounts.DaySummaryAsync(s!, today));
    }
}
