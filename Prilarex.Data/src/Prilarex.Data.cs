/*
 * Gathers the data layer's shared definitions: fixed ledger account codes with their standard
 * chart, the per-store settings object kept as JSON, a small count-wording helper, and the context
 * factory that EF tooling calls at design time. Acc's constants feed both the All chart and
 * ForTender, so a code is spelled in one place only. StorePolicy carries no logic beyond defaults
 * and the ShowHindi view over Language.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using global::ExcelDataReader;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Logging;
using Npgsql;
using Prilarex.Core;
using Zxing = global::ZXing;

namespace Prilarex.Data;

// ------------------------------------------------------------------
// Canonical names for system account codes. Posting code uses these
// constants so a typo cannot silently create a new account.
// ------------------------------------------------------------------

public static class Acc
{
    /// <summary>
    /// The leading digit groups codes the same way All types them: 1 assets, 2 liabilities, 3
    /// equity, 4 income, 5 and 6 expenses.
    /// </summary>
    public const string Cash = "1000";
    public const string Bank = "1010";
    public const string UpiClearing = "1020";
    public const string CardClearing = "1030";
    public const string Receivables = "1100";
    public const string Inventory = "1200";
    public const string GoodsOnChallan = "1210";
    public const string InputGst = "1300";
    public const string Payables = "2000";
    public const string OutputCgst = "2100";
    public const string OutputSgst = "2110";
    public const string OutputIgst = "2120";
    public const string OutputCess = "2130";
    public const string LoyaltyLiability = "2200";
    public const string CustomerAdvances = "2300";
    public const string Capital = "3000";
    public const string OpeningBalanceEquity = "3100";
    public const string Sales = "4000";
    public const string SalesReturns = "4010";
    public const string RoundOff = "4900";
    public const string Cogs = "5000";
    public const string CostVariance = "5010";
    public const string StockLoss = "5100";
    /// <summary>
    /// StockGain is an income code (41xx) even though it is declared among the expense codes; All
    /// lists it between SalesReturns and RoundOff to keep numeric order.
    /// </summary>
    public const string StockGain = "4100";
    public const string StockRevaluation = "5110";
    public const string LoyaltyExpense = "5200";
    public const string CashShortExcess = "5300";
    public const string Expenses = "6000";

    /// <summary>
    /// Picks the account a tender is booked against. Bank and Cheque share the Bank account, Credit
    /// goes to Receivables, and Loyalty goes to the liability account. Any TenderMode value not
    /// listed here, including an undefined cast integer, throws ArgumentOutOfRangeException rather
    /// than falling back to Cash.
    /// </summary>
    public static string ForTender(TenderMode m) => m switch
    {
        TenderMode.Cash => Cash,
        TenderMode.Upi => UpiClearing,
        TenderMode.Card => CardClearing,
        TenderMode.Credit => Receivables,
        TenderMode.Loyalty => LoyaltyLiability,
        TenderMode.Bank or TenderMode.Cheque => Bank,
        _ => throw new ArgumentOutOfRangeException(nameof(m)),
    };

    /// The standard chart, in numeric order.
    public static readonly (string Code, string Name, AccountType Type)[] All =
    {
        (Cash, "Cash in hand", AccountType.Asset),
        (Bank, "Bank account", AccountType.Asset),
        (UpiClearing, "UPI receipts pending settlement", AccountType.Asset),
        (CardClearing, "Card receipts pending settlement", AccountType.Asset),
        (Receivables, "Sundry debtors (customers)", AccountType.Asset),
        (Inventory, "Stock in trade", AccountType.Asset),
        (GoodsOnChallan, "Goods sent on challan (not billed)", AccountType.Asset),
        (InputGst, "GST input credit", AccountType.Asset),
        (Payables, "Sundry creditors (suppliers)", AccountType.Liability),
        (OutputCgst, "Output CGST", AccountType.Liability),
        (OutputSgst, "Output SGST", AccountType.Liability),
        (OutputIgst, "Output IGST", AccountType.Liability),
        (OutputCess, "Output cess", AccountType.Liability),
        (LoyaltyLiability, "Loyalty points liability", AccountType.Liability),
        (CustomerAdvances, "Customer advances", AccountType.Liability),
        (Capital, "Capital", AccountType.Equity),
        (OpeningBalanceEquity, "Opening balance difference", AccountType.Equity),
        (Sales, "Sales", AccountType.Income),
        (SalesReturns, "Sales returns", AccountType.Income),
        (StockGain, "Stock count surplus", AccountType.Income),
        (RoundOff, "Round off", AccountType.Income),
        (Cogs, "Cost of goods sold", AccountType.Expense),
        (CostVariance, "Cost variance (negative stock)", AccountType.Expense),
        (StockLoss, "Stock loss / damage / expiry", AccountType.Expense),
        (StockRevaluation, "Stock revaluation", AccountType.Expense),
        (LoyaltyExpense, "Loyalty points expense", AccountType.Expense),
        (CashShortExcess, "Cash short / excess", AccountType.Expense),
        (Expenses, "Shop expenses", AccountType.Expense),
    };
}

// ------------------------------------------------------------------
// Per-store policy: the owner's decisions, read by the cashier at the counter.
// Stored as JSON; every field has a safe default so an old database without
// the key still starts.
// ------------------------------------------------------------------

public sealed class StorePolicy
{
    /// <summary>
    /// These two strings are the only values ShowHindi writes into Language.
    /// </summary>
    public const string EnglishOnly = "en";
    public const string EnglishWithHindi = "en-hi";

    /// <summary>
    /// Has no initializer, so a policy read from JSON without this key gets 0.
    /// </summary>
    public int PolicyVersion { get; set; }
    public bool AllowNegativeStock { get; set; } = true;
    public bool EnableBatches { get; set; }
    public bool EnableExpiry { get; set; }
    public bool PurchaseTwoDiscounts { get; set; } = true;
    public decimal RoundOffStep { get; set; } = 1m;
    public bool EnableSchemes { get; set; } = true;
    public bool EnableLoyalty { get; set; }
    public decimal LoyaltyRupeesPerPoint { get; set; } = 100m;
    public decimal LoyaltyPointValue { get; set; } = 1m;
    public int LoyaltyExpiryMonths { get; set; } = 12;
    public bool EnableDelivery { get; set; }
    public bool AskFreeQty { get; set; }
    /// <summary>
    /// Whole percent. The default 5 means a 5% cap.
    /// </summary>
    public int CashierMaxDiscountPercent { get; set; } = 5;
    public bool CashierCanOverridePrice { get; set; }
    public bool CashierCanReturn { get; set; } = true;
    public int CashierReturnDays { get; set; } = 7;
    public decimal CashierModifyLimit { get; set; } = 100000m;
    /// <summary>
    /// Has no initializer, so a missing key leaves the enum's zero value.
    /// </summary>
    public CashierBalanceView CashierBalances { get; set; }
    /// <summary>
    /// Sales and returns carry separate series strings, "S" and "SR" by default.
    /// </summary>
    public string SaleSeries { get; set; } = "S";
    public string ReturnSeries { get; set; } = "SR";
    public string PrintFormat { get; set; } = "80mm totals";
    // Printer names: empty = the system default printer.
    public string PrinterName { get; set; } = "";
    /// <summary>
    /// A separate printer from PrinterName. Blank here too means the system default.
    /// </summary>
    public string InvoicePrinterName { get; set; } = "";
    public bool PrintAfterSave { get; set; } = true;
    public bool OpenDrawerOnCash { get; set; } = true;
    public bool PrintB2bOnA4 { get; set; }
    public string ReceiptFooter { get; set; } = "Thank you! Visit again.";
    // The printed tax invoice's terms-and-conditions block: four numbered lines a
    // shop can rewrite or blank.
    public string BillTerms1 { get; set; } = "Please check the items and the bill before you leave the counter.";
    public string BillTerms2 { get; set; } = "Keep this bill for any return or exchange.";
    public string BillTerms3 { get; set; } = "";
    public string BillTerms4 { get; set; } = "";
    // Bilingual receipt labels: "en-hi" adds Hindi.
    public string Language { get; set; } = "en-hi";
    public bool PrintRsForRupee { get; set; }
    // Weighing: the scale's COM port (empty = no scale) and its serial speed.
    public string ScalePort { get; set; } = "";
    public int ScaleBaud { get; set; } = 9600;
    // Payments: the shop's UPI ID and bank details.
    public string UpiId { get; set; } = "";
    public string BankName { get; set; } = "";
    public string BankAddress1 { get; set; } = "";
    public string BankAddress2 { get; set; } = "";
    public string BankAccountNo { get; set; } = "";
    public string BankIfsc { get; set; } = "";
    public string BankSwift { get; set; } = "";
    public string ShopEmail { get; set; } = "";
    /// <summary>
    /// Excluded from JSON so only Language is stored. Reading compares Language exactly to "en-hi",
    /// so any other stored string, such as "hi" or "EN-HI", reads as false. Setting false writes
    /// "en" and setting true writes "en-hi", which overwrites whatever value was there.
    /// </summary>
    [JsonIgnore]
    public bool ShowHindi
    {
        get => Language == EnglishWithHindi;
        set => Language = value ? EnglishWithHindi : EnglishOnly;
    }
    /// <summary>
    /// Both licence expiries are nullable and have no default, so an unset date stays null rather
    /// than a placeholder date.
    /// </summary>
    public DateOnly? DrugLicenceExpiry { get; set; }
    public DateOnly? FoodLicenceExpiry { get; set; }
    public string DrugLicenceNo { get; set; } = "";
    public string FoodLicenceNo { get; set; } = "";
    // Court city/district printed on the invoice declaration
    // ("Subject to … Jurisdiction").
    public string Jurisdiction { get; set; } = "";
    // Price-label roll: one label's size in mm, how many cells across, and the
    // gap between them.
    public double LabelWidthMm { get; set; } = 38;
    /// <summary>
    /// At the defaults, two 38 mm cells with one 2 mm gap between them span 78 mm across the roll
    /// (2 × 38 + 2).
    /// </summary>
    public double LabelHeightMm { get; set; } = 25;
    public int LabelColumns { get; set; } = 2;
    public double LabelGapMm { get; set; } = 2;
    /// One price line, left blank for the cashier to write: "Rate" on grocery
    /// shelves, "MRP" on pharmacy ones.
    public string LabelPrice { get; set; } = "Rate";
    /// <summary>
    /// Whether the shop name appears on each label. It defaults to on.
    /// </summary>
    public bool LabelShowShop { get; set; } = true;
    public string LabelPrinterName { get; set; } = "";
    /// <summary>
    /// Blank by default. BackupKeep defaults to 30.
    /// </summary>
    public string BackupFolder { get; set; } = "";
    public int BackupKeep { get; set; } = 30;
}

// ------------------------------------------------------------------
// Helpers
// ------------------------------------------------------------------

public static class Counts
{
    /// <summary>
    /// Appends "s" to the singular unless an explicit plural is given. The singular is used only
    /// when n is exactly 1. Of(1, "item") gives "1 item", Of(0, "item") gives "0 items", Of(-1,
    /// "item") gives "-1 items", and Of(2, "box", "boxes") gives "2 boxes".
    /// </summary>
    public static string Of(long n, string one, string? many = null)
        => $"{n} {(n == 1 ? one : many ?? one + "s")}";
}

/// <summary>EF migrations tooling discovery — a constant path for design-time work.</summary>
public sealed class DesignTimeFactory : IDesignTimeDbContextFactory<PrilarexDb>
{
    /// <summary>
    /// Ignores args and always opens a file named prilarex-design.db in the system temp folder, so
    /// migrations tooling never touches the DataDir that AppPaths resolves.
    /// </summary>
    public PrilarexDb CreateDbContext(string[] args)
        => new(PrilarexDb.Options(Path.Combine(Path.GetTempPath(), "prilarex-design.db")));
}
