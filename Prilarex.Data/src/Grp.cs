/*
 * Holds the chart of account groups as data: a code for each seeded group, the seed rows with
 * parents named by code, a map from system ledger codes to groups, and a fallback by Nature.
 * ChartSeed reads All in two passes, roots first and then children. It resolves each Parent
 * through a dictionary keyed by Code and gives each new row a Sort of (index + 1) × 10. A ledger
 * with no group takes its code from SystemLedgers when it is a system ledger listed there, and
 * from DefaultFor otherwise. That code is then looked up in the same dictionary, so every code
 * either can return must be a seeded Code.
 */
namespace Prilarex.Data;

/// <summary>
/// Each constant must equal the literal Code of its row in All, because All names codes by literal
/// but parents by constant; if the two differ, ChartSeed's parent lookup finds no key and throws.
/// </summary>
public static class Grp
{
    // ---------- Balance-sheet hierarchy ----------
    public const string BranchDivisions = "G-BRANCH";
    /// <summary>
    /// DefaultFor sends Equity ledgers here, and ledger codes 3000 and 3100 map here; G-RESERVES is
    /// its only child.
    /// </summary>
    public const string CapitalAccount = "G-CAPITAL";
    /// <summary>
    /// DefaultFor sends Asset ledgers here, and it is the parent of the six groups from G-BANK to
    /// G-DEBTORS; ledger codes 1000 to 1210 land in those children rather than here.
    /// </summary>
    public const string CurrentAssets = "G-CA";
    /// <summary>
    /// DefaultFor sends Liability ledgers here, and codes 2200 and 2300 map here directly; 2000 and
    /// the duty codes go to its children G-CREDITORS and G-DUTIES.
    /// </summary>
    public const string CurrentLiabilities = "G-CL";
    /// <summary>
    /// Parent of G-INTANG, G-INTANGDEV and G-DTA; no code in SystemLedgers maps to this group or to
    /// any of its children.
    /// </summary>
    public const string FixedAssets = "G-FA";
    public const string Investments = "G-INV";
    /// <summary>
    /// Parent of the four groups G-SECURED, G-UNSECURED, G-BANKOD and G-DTL; it is a different
    /// group from G-LOANADV, which sits under current assets.
    /// </summary>
    public const string Loans = "G-LOANS";
    /// <summary>
    /// Neither SystemLedgers nor DefaultFor yields this code, so ChartSeed seeds the group but
    /// never places a ledger in it; the same holds for G-INCDIR.
    /// </summary>
    public const string MiscExpenses = "G-MISCEXP";
    public const string Suspense = "G-SUSPENSE";
    // ---------- P&L and affinities ----------
    public const string SalesAccounts = "G-SALES";
    /// <summary>
    /// Seeded with Direct set, as are G-SALES, G-INCDIR and G-EXPDIR; every other seed row keeps
    /// the default false.
    /// </summary>
    public const string PurchaseAccounts = "G-PURCHASE";
    public const string IncomeDirect = "G-INCDIR";
    public const string ExpensesDirect = "G-EXPDIR";
    /// <summary>
    /// DefaultFor sends Income here, so a non-system income ledger lands in this group, as does a
    /// system one whose code SystemLedgers does not list.
    /// </summary>
    public const string IncomeIndirect = "G-INCIND";
    /// <summary>
    /// DefaultFor's last arm returns this for any type other than Asset, Liability, Equity or
    /// Income, Expense included; it is also the parent of the five groups from G-EMPLOYEE to
    /// G-EXPENDITURE.
    /// </summary>
    public const string ExpensesIndirect = "G-EXPIND";
    public const string BankAccounts = "G-BANK";
    public const string CashInHand = "G-CASH";
    /// <summary>
    /// Its seed row sits at index 28 of All, so ChartSeed gives a newly seeded group Sort 290, just
    /// ahead of G-LOANADV at 300.
    /// </summary>
    public const string Deposits = "G-DEPOSITS";
    public const string LoansAdvances = "G-LOANADV";
    public const string StockInHand = "G-STOCK";
    public const string SundryDebtors = "G-DEBTORS";
    public const string DutiesTaxes = "G-DUTIES";
    public const string Provisions = "G-PROVISIONS";
    public const string SundryCreditors = "G-CREDITORS";
    public const string ReservesSurplus = "G-RESERVES";
    public const string SecuredLoans = "G-SECURED";
    public const string UnsecuredLoans = "G-UNSECURED";
    /// <summary>
    /// Seeded under G-LOANS rather than under G-CL.
    /// </summary>
    public const string BankOd = "G-BANKOD";
    public const string DeferredTaxLiability = "G-DTL";
    public const string IntangibleAssets = "G-INTANG";
    public const string IntangibleUnderDevelopment = "G-INTANGDEV";
    public const string DeferredTaxAsset = "G-DTA";
    public const string EmployeeBenefit = "G-EMPLOYEE";
    public const string FinancialCosts = "G-FINCOST";
    public const string ExceptionalItems = "G-EXCEPTIONAL";
    public const string ExtraordinaryItems = "G-EXTRAORD";
    public const string ExpenditureAccount = "G-EXPENDITURE";

    /// <summary>Where a ledger of this Nature lands when the seed map
    /// cannot say better.</summary>
    public static string DefaultFor(AccountType type) => type switch
    {
        AccountType.Asset => CurrentAssets,
        AccountType.Liability => CurrentLiabilities,
        AccountType.Equity => CapitalAccount,
        AccountType.Income => IncomeIndirect,
        _ => ExpensesIndirect
    };

    /// <summary>One seed-table row: the group's identity, its parent by
    /// code, its Nature, and whether it sits under the trading section
    /// rather than above/below the gross profit line.</summary>
    public sealed record Seed(string Code, string Name, string? Parent,
                              AccountType Nature, bool Direct = false);

    /// <summary>Every group the database is seeded with. Parents come
    /// before children, and order carries the position within a
    /// level (deposits before loans and advances).</summary>
    public static readonly Seed[] All =
    {
        new("G-CAPITAL", "Capital Account", null, AccountType.Equity),
        new("G-LOANS", "Loans (Liability)", null, AccountType.Liability),
        new("G-CL", "Current Liabilities", null, AccountType.Liability),
        new("G-BRANCH", "Branch/Divisions", null, AccountType.Liability),
        new("G-SUSPENSE", "Suspense Account", null, AccountType.Liability),
        new("G-FA", "Fixed Assets", null, AccountType.Asset),
        new("G-INV", "Investments", null, AccountType.Asset),
        new("G-CA", "Current Assets", null, AccountType.Asset),
        new("G-MISCEXP", "Misc. Expenses (Asset)", null, AccountType.Asset),
        new("G-SALES", "Sales Accounts", null, AccountType.Income, true),
        new("G-INCDIR", "Income (Direct)", null, AccountType.Income, true),
        new("G-PURCHASE", "Purchase Accounts", null, AccountType.Expense, true),
        new("G-EXPDIR", "Expenses (Direct) (Mfg./Trdg. Expenses)", null, AccountType.Expense, true),
        new("G-INCIND", "Income (Indirect)", null, AccountType.Income),
        new("G-EXPIND", "Expenses (Indirect) (Admin. Expenses)", null, AccountType.Expense),
        new("G-RESERVES", "Reserves & Surplus", CapitalAccount, AccountType.Equity),
        new("G-SECURED", "Secured Loans", Loans, AccountType.Liability),
        new("G-UNSECURED", "Unsecured Loans", Loans, AccountType.Liability),
        new("G-BANKOD", "Bank OD Account", Loans, AccountType.Liability),
        new("G-DTL", "Deferred Tax Liability", Loans, AccountType.Liability),
        new("G-DUTIES", "Duties & Taxes", CurrentLiabilities, AccountType.Liability),
        new("G-PROVISIONS", "Provisions", CurrentLiabilities, AccountType.Liability),
        new("G-CREDITORS", "Sundry Creditors", CurrentLiabilities, AccountType.Liability),
        new("G-INTANG", "Intangible Assets", FixedAssets, AccountType.Asset),
        new("G-INTANGDEV", "Intangible Assets under Development", FixedAssets, AccountType.Asset),
        new("G-DTA", "Deferred Tax Asset", FixedAssets, AccountType.Asset),
        new("G-BANK", "Bank Accounts", CurrentAssets, AccountType.Asset),
        new("G-CASH", "Cash-in-hand", CurrentAssets, AccountType.Asset),
        new("G-DEPOSITS", "Deposits (Asset)", CurrentAssets, AccountType.Asset),
        new("G-LOANADV", "Loans & Advances (Asset)", CurrentAssets, AccountType.Asset),
        new("G-STOCK", "Stock-in-hand", CurrentAssets, AccountType.Asset),
        new("G-DEBTORS", "Sundry Debtors", CurrentAssets, AccountType.Asset),
        new("G-EMPLOYEE", "Employee Benefit Expense", ExpensesIndirect, AccountType.Expense),
        new("G-FINCOST", "Financial Costs", ExpensesIndirect, AccountType.Expense),
        new("G-EXCEPTIONAL", "Exceptional Items", ExpensesIndirect, AccountType.Expense),
        new("G-EXTRAORD", "Extraordinary Items", ExpensesIndirect, AccountType.Expense),
        new("G-EXPENDITURE", "Expenditure Account", ExpensesIndirect, AccountType.Expense),
    };

    /// <summary>Which group a seeded system ledger stands in, by ledger
    /// code. Everything else falls back to <see cref="DefaultFor"/>.
    /// G-INCDIR and G-MISCEXP are used by no ledger here.</summary>
    public static readonly IReadOnlyDictionary<string, string> SystemLedgers =
        new Dictionary<string, string>
        {
            ["1000"] = CashInHand,
            ["1010"] = BankAccounts, ["1020"] = BankAccounts, ["1030"] = BankAccounts,
            ["1100"] = SundryDebtors,
            ["1200"] = StockInHand, ["1210"] = StockInHand,
            ["1300"] = DutiesTaxes,
            ["2100"] = DutiesTaxes, ["2110"] = DutiesTaxes,
            ["2120"] = DutiesTaxes, ["2130"] = DutiesTaxes,
            ["2000"] = SundryCreditors,
            ["2200"] = CurrentLiabilities, ["2300"] = CurrentLiabilities,
            ["3000"] = CapitalAccount, ["3100"] = CapitalAccount,
            ["4000"] = SalesAccounts, ["4010"] = SalesAccounts,
            ["4100"] = IncomeIndirect, ["4900"] = IncomeIndirect,
            ["5000"] = PurchaseAccounts,
            ["5010"] = ExpensesDirect,
            ["5100"] = ExpensesIndirect, ["5110"] = ExpensesIndirect,
            ["5200"] = ExpensesIndirect, ["5300"] = ExpensesIndirect,
            ["6000"] = ExpensesIndirect,
        };
}
