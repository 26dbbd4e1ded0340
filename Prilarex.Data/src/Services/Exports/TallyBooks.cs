using System.Collections.Frozen;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services.Exports;

/// <summary>
/// The Tally ledger map.
///
/// Every Prilarex money account has one Tally ledger, under a group Tally already has.
/// That lets Tally build its own reports from the imported file.  Accounts are
/// mapped to ledgers by <see cref="KeyForAccount"/>, account groups to Tally's
/// groups by <see cref="GroupFor"/>.
/// </summary>
public static class TallyBooks
{
    /// <summary>
    /// Key is the stable ledger key the accountant's renames are stored under. Name is the default
    /// Tally name and Group must be a group Tally already has. DutyHead and TaxType are set only on
    /// the GST ledgers. CostOfStock marks the one ledger that is a cost of buying the stock.
    /// </summary>
    public sealed record Ledger(
        string Key, string PrilarexName, string Name, string Group,
        string? DutyHead = null, string? TaxType = null,
        bool CostOfStock = false);

    /// <summary>The settings key the accountant's renames are stored under, as JSON: ledger key to new name.</summary>
    public const string SettingKey = "export.tally.ledgers";

    /// <summary>The longest ledger name the export writes.</summary>
    public const int MaxName = 100;

    // Expense heads arrive from the database as free text, one ledger each,
    // under the group Tally reports its indirect expenses in.
    public const string ExpensePrefix = "expense:";
    /// <summary>
    /// This must stay the same text as Tally's own "Indirect Expenses" group, because GroupFor maps
    /// G-EXPIND to it.
    /// </summary>
    public const string ExpenseGroup = "Indirect Expenses";

    /// <summary>
    /// These are shared by Ledgers, TallyGroups and GroupFor, so the dues ledgers and the group
    /// mappings cannot drift apart.
    /// </summary>
    public const string Debtors = "Sundry Debtors";
    public const string Creditors = "Sundry Creditors";

    /// <summary>
    /// This is user-facing instruction text. If the behaviour is left at Combine Opening Balances,
    /// a re-import adds each opening again, so an opening of 500 becomes 1000.
    /// </summary>
    public const string ModifyWithNewData =
        "If the Tally company already has any of these masters (from an earlier import, or made by hand), set Behaviour to \"Modify with New Data\" on Tally's import screen: its default, Combine Opening Balances, adds the openings to those already there, and importing the same file twice doubles every opening balance.";

    /// <summary>
    /// The masters must go in before the vouchers, since vouchers name ledgers that must already
    /// exist in the Tally company.
    /// </summary>
    public const string ImportOrder =
        "In Tally, import Tally 1a masters (a new Tally company) or Tally 1b masters (a company that already has earlier periods from Prilarex), then Tally 2 vouchers.";

    /// <summary>
    /// This is shown where a master's opening differs from the one Tally already holds, because
    /// re-importing masters cannot change it safely.
    /// </summary>
    public const string OpeningChanged = "Opening changed for a master Tally already has";

    /// <summary>
    /// Importing Tally 1a into a new company avoids the existing opening altogether.
    /// </summary>
    public const string OpeningChangedToDo =
        "Enter this change in Tally by hand, or import Tally 1a into a new company.";

    /// <summary>
    /// This states the limit of what the files were checked against, so the text must keep naming
    /// both Tally products.
    /// </summary>
    public const string CheckedWithPrimeOnly =
        "These files were checked by importing them into TallyPrime 7.2 only, not Tally.ERP 9: check the first import with your CA.";

    /// <summary>
    /// Order here is the order of the list. Adding an entry needs a Key not used before, or the
    /// ByKey build below throws.
    /// </summary>
    public static readonly Ledger[] Ledgers =
    [
        new("cash", "Cash in hand", "Cash", "Cash-in-Hand"),
        new("bank", "Bank account (bank, cheque)",
            "Bank Account", "Bank Accounts"),
        new("upi", "UPI received, not yet in the bank",
            "UPI Collections", "Bank Accounts"),
        new("card", "Card payments, not yet in the bank",
            "Card Collections", "Bank Accounts"),
        new("sales", "Sales", "Sales", "Sales Accounts"),
        new("sales-returns", "Sales returns and credit notes",
            "Sales Returns", "Sales Accounts"),
        new("purchase", "Purchases", "Purchase", "Purchase Accounts"),
        new("purchase-returns", "Purchase returns (debit notes)",
            "Purchase Returns", "Purchase Accounts"),

        new("output-cgst", "GST on sales: CGST", "Output CGST",
            "Duties & Taxes", "Central Tax", "GST"),
        new("output-sgst", "GST on sales: SGST", "Output SGST",
            "Duties & Taxes", "State Tax", "GST"),
        new("output-igst", "GST on sales: IGST", "Output IGST",
            "Duties & Taxes", "Integrated Tax", "GST"),
        new("output-cess", "GST on sales: cess", "Output Cess",
            "Duties & Taxes", "Cess", "GST"),
        new("input-cgst", "GST on purchases: CGST", "Input CGST",
            "Duties & Taxes", "Central Tax", "GST"),
        new("input-sgst", "GST on purchases: SGST", "Input SGST",
            "Duties & Taxes", "State Tax", "GST"),
        new("input-igst", "GST on purchases: IGST", "Input IGST",
            "Duties & Taxes", "Integrated Tax", "GST"),
        new("input-cess", "GST on purchases: cess", "Input Cess",
            "Duties & Taxes", "Cess", "GST"),
        // Input credit from before the period has no duty head of its own:
        // it sits under Duties and Taxes with the Tax Type Others.
        new("input-gst", "GST input credit before the period", "Input GST Credit",
            "Duties & Taxes", TaxType: "Others"),

        new("round-off", "Round off", "Round Off",
            "Indirect Expenses"),
        // Charges on a purchase bill are a cost of buying the stock, under
        // Direct Expenses like any other carriage.
        new("freight", "Freight and other charges on purchase bills",
            "Freight Inward (Prilarex)", "Direct Expenses", CostOfStock: true),
        new("loyalty-liability", "Loyalty points customers hold",
            "Loyalty Points Liability", "Current Liabilities"),
        new("loyalty-expense", "Loyalty points given",
            "Loyalty Points Expense", "Indirect Expenses"),
        new("customer-advances", "Customer advances",
            "Customer Advances", "Current Liabilities"),
        new("cash-short-excess", "Cash short or excess at day closing",
            "Cash Short and Excess", "Indirect Expenses"),
        new("shop-expenses", "Shop expenses with no head",
            "Shop Expenses", "Indirect Expenses"),
        new("stock-loss", "Stock loss, damage, expiry",
            "Stock Loss", "Indirect Expenses"),
        new("stock-surplus", "Stock count surplus", "Stock Surplus",
            "Indirect Incomes"),

        new("capital", "Capital", "Owner's Capital",
            "Capital Account"),
        new("opening-difference", "Opening balance difference",
            "Opening Balance Difference", "Capital Account"),
        new("profit-bf", "Profit or loss before the period",
            "Profit Brought Forward", "Reserves & Surplus"),

        // Dues with no customer or supplier named.
        new("debtors-other", "Customer dues with no customer named",
            "Other Debtors", Debtors),
        new("creditors-other", "Supplier dues with no supplier named",
            "Other Creditors", Creditors),
    ];

    /// <summary>
    /// Built once from Ledgers. ToFrozenDictionary throws on a duplicate key, so every Key in
    /// Ledgers must be unique or the type fails to initialise. Lookups are case-sensitive.
    /// </summary>
    private static readonly FrozenDictionary<string, Ledger> ByKey =
        Ledgers.ToFrozenDictionary(l => l.Key, StringComparer.Ordinal);

    /// <summary>
    /// Gives null for a key not in Ledgers, expense keys included, since those are made at run time
    /// and never listed.
    /// </summary>
    public static Ledger? Find(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>The ledger's default name by its key, before any rename.</summary>
    public static string? DefaultName(string key) => Find(key)?.Name;

    /// <summary>The settings key an expense head's ledger name is stored under.</summary>
    public static string ExpenseKey(string head) => ExpensePrefix + head.Trim();

    /// <summary>
    /// The ledger name an expense head goes out under: the head cleaned for
    /// export, trimmed, and cut to <see cref="MaxName"/> characters.
    /// </summary>
    public static string ExpenseName(string head)
    {
        // ExportText.Clean runs before Trim, so any whitespace left at the ends after cleaning is
        // also removed.
        var cleaned = ExportText.Clean(head).Trim();
        // Cuts to at most MaxName characters after cleaning and trimming, so a 130-character head
        // goes out as its first 100. Two heads that share their first 100 characters come out with
        // the same ledger name.
        return cleaned.Length <= MaxName ? cleaned : cleaned[..MaxName];
    }

    /// <summary>
    /// Tally's own predefined groups.  Case-insensitive, as Tally's names are.
    /// </summary>
    public static readonly HashSet<string> TallyGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        "Capital Account", "Loans (Liability)", "Current Liabilities",
        "Fixed Assets", "Investments", "Current Assets",
        "Branch / Divisions", "Misc. Expenses (ASSET)", "Suspense A/c",
        "Sales Accounts", "Purchase Accounts", "Direct Incomes",
        "Indirect Incomes", "Direct Expenses", "Indirect Expenses",
        "Bank Accounts", "Bank OD A/c", "Cash-in-Hand",
        "Deposits (Asset)", "Duties & Taxes", "Loans & Advances (Asset)",
        "Provisions", "Reserves & Surplus", "Secured Loans",
        "Stock-in-Hand", Creditors, Debtors,
        "Unsecured Loans",
    };

    /// <summary>The groups whose ledgers hold cash or bank money.</summary>
    public static readonly HashSet<string> CashBankGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cash-in-Hand", "Bank Accounts", "Bank OD A/c",
    };

    /// <summary>Whether a name is one of Tally's own predefined groups.</summary>
    public static bool IsTallyGroup(string name) => TallyGroups.Contains(name.Trim());

    /// <summary>The name the export gives a Tally voucher type of its own.</summary>
    public static string VoucherType(string tallyType) => "Prilarex " + tallyType;

    /// <summary>
    /// The Tally group a group code maps to, or null for a code not in this table.
    /// </summary>
    public static string? GroupFor(string grpCode) => grpCode switch
    {
        "G-CAPITAL" => "Capital Account",
        "G-LOANS" => "Loans (Liability)",
        "G-CL" => "Current Liabilities",
        "G-BRANCH" => "Branch / Divisions",
        "G-SUSPENSE" => "Suspense A/c",
        "G-FA" => "Fixed Assets",
        "G-INV" => "Investments",
        "G-CA" => "Current Assets",
        "G-MISCEXP" => "Misc. Expenses (ASSET)",
        "G-SALES" => "Sales Accounts",
        "G-INCDIR" => "Direct Incomes",
        "G-PURCHASE" => "Purchase Accounts",
        "G-EXPDIR" => "Direct Expenses",
        "G-INCIND" => "Indirect Incomes",
        "G-EXPIND" => ExpenseGroup,
        "G-RESERVES" => "Reserves & Surplus",
        "G-SECURED" => "Secured Loans",
        "G-UNSECURED" => "Unsecured Loans",
        "G-BANKOD" => "Bank OD A/c",
        "G-DUTIES" => "Duties & Taxes",
        "G-PROVISIONS" => "Provisions",
        "G-CREDITORS" => Creditors,
        "G-BANK" => "Bank Accounts",
        "G-CASH" => "Cash-in-Hand",
        "G-DEPOSITS" => "Deposits (Asset)",
        "G-LOANADV" => "Loans & Advances (Asset)",
        "G-STOCK" => "Stock-in-Hand",
        "G-DEBTORS" => Debtors,
        _ => null,
    };

    /// <summary>
    /// The duty head a GST ledger's master carries under a given Tally version:
    /// Tally.ERP 9 takes the short forms, TallyPrime the head as it is.
    /// </summary>
    public static string DutyHead(string head, TallyVersion version) => version == TallyVersion.TallyErp9
        ? head switch
        {
            "Central Tax" => "CGST",
            "State Tax" => "SGST/UTGST",
            "Integrated Tax" => "IGST",
            _ => head,
        }
        : head;

    /// <summary>
    /// The ledger key an account code maps to, or null where the account has
    /// no ledger in this map.
    /// </summary>
    public static string? KeyForAccount(string code) => code switch
    {
        "1000" => "cash",
        "1010" => "bank",
        "1020" => "upi",
        "1030" => "card",
        "1100" => "debtors-other",
        "1300" => "input-gst",
        "2000" => "creditors-other",
        "2100" => "output-cgst",
        "2110" => "output-sgst",
        "2120" => "output-igst",
        "2130" => "output-cess",
        "2200" => "loyalty-liability",
        "2300" => "customer-advances",
        "3000" => "capital",
        "3100" => "opening-difference",
        "4000" => "sales",
        "4010" => "sales-returns",
        "4900" => "round-off",
        "4100" => "stock-surplus",
        "5100" => "stock-loss",
        "5200" => "loyalty-expense",
        "5300" => "cash-short-excess",
        "6000" => "shop-expenses",
        _ => null,
    };

    /// <summary>
    /// The renames the accountant has made, ledger key to new name.  Empty when
    /// none are stored or the stored value cannot be read.
    /// </summary>
    public static async Task<Dictionary<string, string>> LoadRenamesAsync(PrilarexDb db)
    {
        var raw = await SettingsStore.GetAsync(db, SettingKey);
        // A missing or blank setting means no renames. The dictionary is still ordinal, so callers
        // get the same comparer on every path.
        if (string.IsNullOrWhiteSpace(raw)) return new(StringComparer.Ordinal);
        try
        {
            // A stored value that is valid JSON but not a flat object of string to string throws
            // JsonException, which is caught below. A literal JSON null deserialises to null
            // instead.
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
            // Case-sensitive, as ledger keys are compared ordinally.
            return map is null ? new(StringComparer.Ordinal) : new(map, StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            // An unreadable stored value is treated as no renames at all, so every ledger falls
            // back to its default name rather than failing the export.
            return new(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The state name for a GST state code: 28 and 37 both name Andhra Pradesh,
    /// 25 and 26 the merged union territory.  A code not listed takes no name.
    /// </summary>
    public static string StateName(string? code) => (code ?? "").Trim() switch
    {
        "01" => "Jammu \u0026 Kashmir",
        "02" => "Himachal Pradesh",
        "03" => "Punjab",
        "04" => "Chandigarh",
        "05" => "Uttarakhand",
        "06" => "Haryana",
        "07" => "Delhi",
        "08" => "Rajasthan",
        "09" => "Uttar Pradesh",
        "10" => "Bihar",
        "11" => "Sikkim",
        "12" => "Arunachal Pradesh",
        "13" => "Nagaland",
        "14" => "Manipur",
        "15" => "Mizoram",
        "16" => "Tripura",
        "17" => "Meghalaya",
        "18" => "Assam",
        "19" => "West Bengal",
        "20" => "Jharkhand",
        "21" => "Odisha",
        "22" => "Chhattisgarh",
        "23" => "Madhya Pradesh",
        "24" => "Gujarat",
        "25" or "26" => "Dadra \u0026 Nagar Haveli and Daman \u0026 Diu",
        "27" => "Maharashtra",
        "29" => "Karnataka",
        "30" => "Goa",
        "31" => "Lakshadweep",
        "32" => "Kerala",
        "33" => "Tamil Nadu",
        "34" => "Puducherry",
        "35" => "Andaman \u0026 Nicobar Islands",
        "36" => "Telangana",
        "28" or "37" => "Andhra Pradesh",
        "38" => "Ladakh",
        "97" => "Other Territory",
        _ => "",
    };

    /// <summary>A unit's formal name, as written on the unit master.  A unit not
    /// listed keeps its own name.</summary>
    public static string UnitFormalName(string unit) => unit.ToUpperInvariant() switch
    {
        "PCS" => "Pieces",
        "NOS" => "Numbers",
        "KG" => "Kilograms",
        "G" => "Grams",
        "L" => "Litres",
        "ML" => "Millilitres",
        "BOX" => "Box",
        "PKT" => "Packets",
        "DOZ" => "Dozens",
        "BAG" => "Bags",
        "BTL" => "Bottles",
        _ => unit,
    };

    /// <summary>A unit's GST unit quantity code, or null where the unit maps to none.</summary>
    public static string? Uqc(string unit)
    {
        // This accepts more spellings than UnitFormalName, such as KGS and LTR, and uses the
        // upper-case invariant form, so "kg" and "KG" map alike. Any unit not listed gives null
        // rather than a guessed code.
        return unit.ToUpperInvariant() switch
        {
            "PCS" or "PC" or "PIECE" => "PCS-PIECES",
            "NOS" => "NOS-NUMBERS",
            "KGS" or "KG" => "KGS-KILOGRAMS",
            "GMS" or "GM" or "G" => "GMS-GRAMMES",
            "LTR" or "LTRS" or "L" => "LTR-LITRES",
            "ML" => "MLT-MILILITRE",
            "BOX" => "BOX-BOX",
            "PKT" or "PACK" => "PAC-PACKS",
            "DOZ" => "DOZ-DOZENS",
            "BAG" => "BAG-BAGS",
            "BTL" => "BTL-BOTTLES",
            "MTR" => "MTR-METERS",
            "SET" => "SET-SETS",
            "TIN" => "TIN-TINS",
            "ROLL" => "ROL-ROLLS",
            "CAN" => "CAN-CANS",
            "BDL" => "BDL-BUNDLES",
            "PAIR" => "PRS-PAIRS",
            "QTL" => "QTL-QUINTAL",
            _ => null,
        };
    }
}
