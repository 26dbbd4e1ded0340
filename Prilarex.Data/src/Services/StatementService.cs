using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>The financial statements — Balance Sheet, Profit and Loss, Trial Balance and a group's members —
/// worked out from the entries when they are asked for, nothing stored, so a new voucher shows at once.</summary>
public class StatementService : ServiceBase
{
    public const string NetProfit = "Net Profit";
    public const string NetLoss = "Net Loss";
    public const string OpeningDifference = "Opening Difference";
    public const string GrossProfitCo = "Gross Profit c/o";
    public const string GrossLossCo = "Gross Loss c/o";
    public const string GrossProfitBf = "Gross Profit b/f";
    public const string GrossLossBf = "Gross Loss b/f";
    public const string EarlierProfit = "Profit & Loss A/c (earlier years)";
    public const string EarlierLoss = "Loss (earlier years)";

    public StatementService(DbFactory dbs, IClock clock) : base(dbs, clock) { }

    /// <summary>The chart, read once: the groups, the accounts, and the group each account is filed under,
    /// an account with no group credited to the default for its type.</summary>
    private static async Task<Chart> ChartAsync(PrilarexDb db)
    {
        var groups = await db.AccountGroups.AsNoTracking().ToListAsync();
        var accounts = await db.Accounts.AsNoTracking().ToListAsync();

        var byId = groups.ToDictionary(g => g.Id);
        // ToDictionary throws if two groups share a code.
        var byCode = groups.ToDictionary(g => g.Code);
        var groupOf = new Dictionary<Guid, AccountGroup>();
        foreach (var a in accounts)
        {
            // An account whose group id is missing or no longer exists is filed under the default
            // group for its type, looked up by code.
            groupOf[a.Id] = a.GroupId is { } gid && byId.TryGetValue(gid, out var g)
                ? g
                : byCode.TryGetValue(Grp.DefaultFor(a.Type), out var d) ? d
                : throw new PrilarexException("The account groups are not set up yet. Close Melrotro Prilarex and open it again.");
        }
        return new Chart(groups, accounts, groupOf);
    }

    /// <summary>The start of the financial year holding this date, in the month saved on the store (April
    /// when none is). Activity from it belongs to Net Profit, and from before to the profit of earlier
    /// years.</summary>
    private static async Task<DateOnly> FyStartAsync(PrilarexDb db, DateOnly d)
    {
        var fy = await db.Stores.AsNoTracking().Select(s => s.FyStartMonth).FirstOrDefaultAsync();
        // A month stored outside 1–12, or no store row at all, falls back to April.
        if (fy is < 1 or > 12) fy = 4;
        // For example, with an April start, 15-02-2025 falls in the year from 01-04-2024, and
        // 15-05-2025 in the year from 01-04-2025.
        return new DateOnly(d.Month >= fy ? d.Year : d.Year - 1, fy, 1);
    }

    /// <summary>The foot of one side: its top-level rows, leaving out totals and blanks.</summary>
    private static decimal Top(IEnumerable<StatementRow> rows)
        => rows.Where(r => r.Depth == 0 && r.Line is not (StatementLine.Total or StatementLine.Blank)).Sum(r => r.Amount ?? 0);

    /// <summary>The credit column's foot, counted the same way.</summary>
    private static decimal TopCredit(IEnumerable<StatementRow> rows)
        => rows.Where(r => r.Depth == 0 && r.Line is not (StatementLine.Total or StatementLine.Blank)).Sum(r => r.Credit ?? 0);

    /// <summary>One group's members, its child groups and then its ledgers, one rank deeper.
    /// <paramref name="amount"/> signs one ledger the way its side wants it; under Hide zeroes a
    /// member at zero is left out.</summary>
    private static void Detail(List<StatementRow> side, Chart chart, Guid id, Func<Account, decimal> amount, bool balanceOnly)
    {
        foreach (var g in chart.Children(id))
        {
            // A child group's figure covers every account in its subtree, with the
            // opening-difference account left out.
            var net = chart.Under(g.Id).Sum(amount);
            if (!balanceOnly || net != 0) side.Add(new StatementRow(g.Name, net, StatementLine.Group, g.Id, null, 1));
        }
        foreach (var a in chart.Ledgers(id))
        {
            var net = amount(a);
            if (!balanceOnly || net != 0) side.Add(new StatementRow(a.Name, net, StatementLine.Ledger, null, a.Code, 1));
        }
    }

    /// <summary>The Balance Sheet as of this date, or the opening balances alone when
    /// <paramref name="openingOnly"/> is set: the primary groups other than income and expense, each
    /// on its side, then the profit of this financial year and of earlier years, and the Opening
    /// Difference if the balances entered do not tally. <paramref name="detailed"/> lists each
    /// group's members beneath it; <paramref name="balanceOnly"/> hides what stands at zero.</summary>
    public virtual async Task<Statement> BalanceSheetAsync(DateOnly upto, bool detailed = false, bool balanceOnly = false, bool openingOnly = false)
    {
        await using var db = Dbs.Create();
        var chart = await ChartAsync(db);
        // The nets are debit-positive for each account. The Balance Sheet signs them per side
        // below, so liabilities and capital come out positive on the left.
        var nets = await Books.NetAsync(db, null, upto, openingOnly);
        decimal net(Account a) => nets.GetValueOrDefault(a.Id);

        var left = new List<StatementRow>();
        var right = new List<StatementRow>();

        // The groups, in the chart's own order: assets on the right, the rest on the left.
        foreach (var g in chart.Primaries.Where(g => g.Nature is not (AccountType.Expense or AccountType.Income)))
        {
            // Assets keep the debit sign. Every other group reads credit-positive, so a liability
            // with a net of -700 shows as 700.
            var sign = g.Nature == AccountType.Asset ? 1 : -1;
            var side = sign == 1 ? right : left;
            var amount = sign * chart.Under(g.Id).Sum(a => net(a));
            if (balanceOnly && amount == 0) continue;
            side.Add(new StatementRow(g.Name, amount, StatementLine.Group, g.Id));
            if (detailed) Detail(side, chart, g.Id, a => sign * net(a), balanceOnly);
        }

        var year = await FyStartAsync(db, upto);

        // — Net Profit
        // this financial year's result, and what the income and expense accounts held before it
        decimal? profit = null;
        // Opening balances carry no profit row, so the profit passed to the Statement stays null.
        if (!openingOnly)
        {
            var results = chart.Accounts.Where(a => chart.RootOf(a).Nature is AccountType.Expense or AccountType.Income).ToList();
            var thisYear = await Books.NetAsync(db, year, upto);
            // Income balances are negative and expense balances positive, so the sign is flipped
            // to make a profit positive. For example, income of -5000 and expense of 3000 sum to
            // -2000, which gives a profit of 2000.
            profit = -results.Sum(a => thisYear.GetValueOrDefault(a.Id));
            // Income and expense accounts hold a net debit as positive, so their total up to the
            // date, less this year's profit, is what they held before the year began. For example,
            // if the total is 1500 and this year's profit is 1000, the earlier profit is 500.
            var earlier = -results.Sum(a => net(a)) - profit.Value;
            if (earlier > 0) left.Add(new StatementRow(EarlierProfit, earlier, StatementLine.Profit));
            else if (earlier < 0) right.Add(new StatementRow(EarlierLoss, -earlier, StatementLine.Profit));
            if (profit >= 0)
            {
                // A loss is always shown, even under Hide zeroes. A profit row at exactly zero is
                // left out only when Hide zeroes is set.
                if (!balanceOnly || profit != 0) left.Add(new StatementRow(NetProfit, profit, StatementLine.Profit));
            }
            else right.Add(new StatementRow(NetLoss, -profit, StatementLine.Profit));
        }

        // — Opening difference
        // what the opening balances entered do not tally by, on the side that balances the sheet
        var off = chart.Accounts.FirstOrDefault(a => a.Code == "3100");
        // The opening-difference account is kept out of every group by Under, so it appears here
        // only once, as a figure of its own. A debit net goes on the left so the sheet balances.
        var difference = off is null ? 0 : net(off);
        if (difference < 0) left.Add(new StatementRow(OpeningDifference, -difference, StatementLine.Difference, null, "3100"));
        else if (difference > 0) right.Add(new StatementRow(OpeningDifference, difference, StatementLine.Difference, null, "3100"));

        var foot = openingOnly
            ? "Opening balances only: the opening stock, customers' and suppliers' openings and the ledgers' openings. Opening Difference is what they do not yet tally by."
            : $"Every entry up to {upto:dd-MM-yyyy}, by primary group. Net Profit is this financial year's, from {year:dd-MM-yyyy}. "
            + "Opening Difference is what the opening balances entered do not tally by (Masters › Opening stock & balances, or a ledger's opening).";
        return new Statement(
            openingOnly ? StatementKind.Opening : StatementKind.BalanceSheet,
            $"{(openingOnly ? "Opening balances" : "Balance Sheet")} upto {upto:dd-MM-yyyy}", foot, "Liabilities", "Assets",
            left, right, Top(left), Top(right), null, upto, null, profit);
    }

    /// <summary>Profit and Loss for this period: the direct groups make the trading part, down to the
    /// gross profit carried over; the indirect groups take it on to the net profit. Expense groups sit on
    /// the left, income groups on the right.</summary>
    public virtual async Task<Statement> ProfitAndLossAsync(DateOnly from, DateOnly to, bool detailed = false, bool balanceOnly = false)
    {
        await using var db = Dbs.Create();
        var chart = await ChartAsync(db);
        var nets = await Books.NetAsync(db, from, to);
        decimal net(Account a) => nets.GetValueOrDefault(a.Id);

        var tradingDebit = new List<StatementRow>();
        var tradingCredit = new List<StatementRow>();
        var indirectDebit = new List<StatementRow>();
        var indirectCredit = new List<StatementRow>();

        foreach (var g in chart.Primaries.Where(g => g.Nature is AccountType.Expense or AccountType.Income))
        {
            var sign = g.Nature == AccountType.Expense ? 1 : -1;
            var side = g.Direct
                ? (g.Nature == AccountType.Expense ? tradingDebit : tradingCredit)
                : (g.Nature == AccountType.Expense ? indirectDebit : indirectCredit);
            var amount = sign * chart.Under(g.Id).Sum(a => net(a));
            if (balanceOnly && amount == 0) continue;
            side.Add(new StatementRow(g.Name, amount, StatementLine.Group, g.Id));
            if (detailed) Detail(side, chart, g.Id, a => sign * net(a), balanceOnly);
        }

        // — Trading part
        var gross = Top(tradingCredit) - Top(tradingDebit);
        // The gross result goes on the weaker side so that both trading columns foot alike. A
        // gross of zero counts as a profit.
        if (gross >= 0) tradingDebit.Add(new StatementRow(GrossProfitCo, gross, StatementLine.Profit));
        else tradingCredit.Add(new StatementRow(GrossLossCo, -gross, StatementLine.Profit));
        // Level must run before the Total rows are added, so the totals line up across the two
        // sides. Blank rows are not counted in Top.
        Level(tradingDebit, tradingCredit);
        tradingDebit.Add(new StatementRow("Total", Top(tradingDebit), StatementLine.Total));
        tradingCredit.Add(new StatementRow("Total", Top(tradingCredit), StatementLine.Total));

        // — Indirect part, starting from the gross profit brought forward
        if (gross >= 0) indirectCredit.Insert(0, new StatementRow(GrossProfitBf, gross, StatementLine.Profit));
        else indirectDebit.Insert(0, new StatementRow(GrossLossBf, -gross, StatementLine.Profit));
        // Top includes the brought-forward row just inserted, so the net profit equals gross plus
        // indirect income less indirect expenses.
        var netProfit = Top(indirectCredit) - Top(indirectDebit);
        if (netProfit >= 0) indirectDebit.Add(new StatementRow(NetProfit, netProfit, StatementLine.Profit));
        else indirectCredit.Add(new StatementRow(NetLoss, -netProfit, StatementLine.Profit));
        Level(indirectDebit, indirectCredit);
        // Top skips the Total rows, so the totals are read here, before the Total rows are added.
        var debit = Top(indirectDebit);
        var credit = Top(indirectCredit);
        indirectDebit.Add(new StatementRow("Total", debit, StatementLine.Total));
        indirectCredit.Add(new StatementRow("Total", credit, StatementLine.Total));

        return new Statement(StatementKind.ProfitAndLoss, $"Profit & Loss A/c {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            "Trading part (direct groups) to the gross profit, then the indirect groups to the net profit. Purchases go to stock; Purchase Accounts holds the cost of the goods sold, at average cost. Amounts exclude GST.",
            "Expenses", "Income",
            [.. tradingDebit, .. indirectDebit], [.. tradingCredit, .. indirectCredit],
            debit, credit, from, to, gross, netProfit);
    }

    /// <summary>Whichever side is shorter gets blank rows at the end to keep the two sides lined up.</summary>
    private static void Level(List<StatementRow> a, List<StatementRow> b)
    {
        while (a.Count < b.Count) a.Add(new StatementRow("", null, StatementLine.Blank));
        while (b.Count < a.Count) b.Add(new StatementRow("", null, StatementLine.Blank));
    }

    /// <summary>Trial balance by primary group as on a given date, each group's net balance in the
    /// Debit or Credit column. <paramref name="detailed"/> also lists each group's child groups and
    /// ledgers as indented rows beneath it; <paramref name="balanceOnly"/> — Marg's Hide zeroes —
    /// leaves out a ledger with nothing against it, and a group with no such ledger.</summary>
    public virtual async Task<Statement> TrialBalanceAsync(DateOnly asOf, bool detailed = false, bool balanceOnly = false)
    {
        await using var db = Dbs.Create();
        var chart = await ChartAsync(db);
        var nets = await Books.NetAsync(db, null, asOf);

        var rows = new List<StatementRow>();
        foreach (var p in chart.Primaries)
        {
            var bucket = new List<StatementRow>();
            if (detailed)
                foreach (var c in chart.Children(p.Id))
                {
                    var accounts = chart.Under(c.Id).ToList();
                    var groupNet = accounts.Sum(a => nets.GetValueOrDefault(a.Id));
                    // Under Hide zeroes a child group is dropped only when every ledger under it
                    // is zero. Its net may still be zero while its ledgers offset one another.
                    if (balanceOnly && !accounts.Any(a => nets.GetValueOrDefault(a.Id) != 0)) continue;
                    bucket.Add(Row(c.Name, groupNet, StatementLine.Group, c.Id, depth: 1));
                }
            if (detailed)
                foreach (var a in chart.Ledgers(p.Id))
                {
                    var ledgerNet = nets.GetValueOrDefault(a.Id);
                    if (!balanceOnly || ledgerNet != 0) bucket.Add(Row(a.Name, ledgerNet, StatementLine.Ledger, null, a.Code, depth: 1));
                }
            var accountsOfGroup = chart.Under(p.Id).ToList();
            // The bucket is built first, but it is discarded along with its group when every
            // account under the group is zero.
            if (balanceOnly && accountsOfGroup.All(a => nets.GetValueOrDefault(a.Id) == 0)) continue;
            rows.Add(Row(p.Name, accountsOfGroup.Sum(a => nets.GetValueOrDefault(a.Id)), StatementLine.Group, p.Id));
            rows.AddRange(bucket);
        }

        // The opening difference — what the openings entered do not tally by — stands as a
        // balancing figure at its own account's row, on whichever side it leans.
        var opening = chart.Accounts.FirstOrDefault(a => a.Code == "3100");
        var difference = opening is null ? 0 : nets.GetValueOrDefault(opening.Id);
        // The difference stays signed here. Row splits it into the Debit or Credit column.
        if (difference != 0) rows.Add(Row(OpeningDifference, difference, StatementLine.Difference, null, "3100"));

        var declaration = $"By group, as Marg and Tally show it: each group's net balance, debit or credit. "
                        + "Its totals can be less than the Trial balance by account's (Financial Reports › Trial balance), which lists every ledger on its own; "
                        + "in each, Debit equals Credit.";
        return new Statement(StatementKind.TrialBalance, $"Trial Balance by group as on {asOf:dd-MM-yyyy}",
            declaration, "Debit", "Credit", rows, System.Array.Empty<StatementRow>(),
            Top(rows), TopCredit(rows), null, asOf, null, null);
    }

    /// <summary>One group's members — its child groups, then its ledgers — each with its balance in
    /// the Debit or Credit column, for the period given (or up to a date), or the opening books alone
    /// when <paramref name="openingOnly"/> is set. <paramref name="balanceOnly"/> leaves out a member
    /// at zero.</summary>
    public virtual async Task<Statement> GroupAsync(Guid groupId, DateOnly? from, DateOnly to, bool openingOnly = false, bool balanceOnly = false)
    {
        await using var db = Dbs.Create();
        var chart = await ChartAsync(db);
        var group = chart.Groups.FirstOrDefault(x => x.Id == groupId)
            ?? throw new PrilarexException("That group is no longer in the list.");
        // With from set to null, the nets run up to the given date. The openingOnly flag restricts
        // them to the opening books.
        var nets = await Books.NetAsync(db, from, to, openingOnly);

        var rows = new List<StatementRow>();
        foreach (var c in chart.Children(group.Id))
        {
            var groupNet = chart.Under(c.Id).Sum(a => nets.GetValueOrDefault(a.Id));
            if (balanceOnly && groupNet == 0) continue;
            rows.Add(Row(c.Name, groupNet, StatementLine.Group, c.Id));
        }
        foreach (var a in chart.Ledgers(group.Id))
        {
            var ledgerNet = nets.GetValueOrDefault(a.Id);
            if (balanceOnly && ledgerNet == 0) continue;
            rows.Add(Row(a.Name, ledgerNet, StatementLine.Ledger, null, a.Code));
        }

        var period = from is { } d ? $"{d:dd-MM-yyyy} to {to:dd-MM-yyyy}" : $"upto {to:dd-MM-yyyy}";
        // Child rows are depth 0 here, so every row counts toward the foot.
        var debit = Top(rows); var credit = TopCredit(rows);
        // Debit and credit are the column sums, so their difference is the net of the group's
        // members.
        var foot = $"Closing balance {LedgerService.DrCr(debit - credit)}. " +
                   "Enter on a ledger opens its book; on a group, what is in it.";
        return new Statement(StatementKind.Group, $"{group.Name} {period}", foot, "Debit", "Credit",
            rows, System.Array.Empty<StatementRow>(), debit, credit, from, to, null, null);
    }

    /// <summary>A row with its net balance split into the Debit column (when positive) and the
    /// Credit column (when negative).</summary>
    internal static StatementRow Row(string text, decimal net, StatementLine line, Guid? groupId = null,
        string? code = null, int depth = 0)
        => new(text, Math.Max(0, net), line, groupId, code, depth, Math.Max(0, -net));

    /// <summary>Everything the statements read about the chart, worked out once: the groups, the
    /// accounts, and the group each account is filed under.</summary>
    private sealed class Chart
    {
        private readonly Dictionary<Guid, AccountGroup> groupOf;

        public Chart(List<AccountGroup> groups, List<Account> accounts, Dictionary<Guid, AccountGroup> groupOf)
        {
            this.groupOf = groupOf;
            Groups = groups;
            Accounts = accounts;
        }

        public List<AccountGroup> Groups { get; }
        public List<Account> Accounts { get; }
        /// <summary>
        /// This throws for an account that was not in the chart read by ChartAsync.
        /// </summary>
        public AccountGroup GroupOf(Account a) => groupOf[a.Id];
        public AccountGroup RootOf(Account a) => LedgerService.Root(Groups, GroupOf(a));

        /// <summary>The primary groups, those with no parent, in chart order.</summary>
        public IEnumerable<AccountGroup> Primaries =>
            Groups.Where(g => g.ParentId is null).OrderBy(g => g.Sort).ThenBy(g => g.Name);

        /// <summary>One group's direct children, in chart order.</summary>
        public IEnumerable<AccountGroup> Children(Guid id) =>
            Groups.Where(g => g.ParentId == id).OrderBy(g => g.Sort).ThenBy(g => g.Name);

        /// <summary>Everything filed anywhere under this group. The opening-difference account is
        /// left out, as everywhere else.</summary>
        public IEnumerable<Account> Under(Guid id)
        {
            var tree = LedgerService.Subtree(Groups, id);
            // The subtree is assumed to include the group itself, since the Balance Sheet and
            // Profit and Loss both sum Under over a primary group.
            return Accounts.Where(a => a.Code != "3100" && tree.Contains(GroupOf(a).Id));
        }

        /// <summary>The accounts filed directly here, in name order.</summary>
        public IEnumerable<Account> Ledgers(Guid id) =>
            Accounts.Where(a => a.Code != "3100" && GroupOf(a).Id == id)
                    .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase);
    }
}
