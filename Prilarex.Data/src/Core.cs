using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data;

// ---------- Money / quantity precision ----------

/// <summary>
/// Money columns. Decimal(18,2) is NOT the issue (SQLite stores decimal as
/// TEXT, exact) — the silent-truncation risks were in the raw SQL that writes
/// these columns: SQLite's CAST(&lt;real&gt; AS NUMERIC) stores 2 DECIMAL places.
/// The model carries the attribute so the precision of each column is stated
/// where the column is declared.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class MoneyAttribute : Attribute { }

/// <summary>Unit price-class columns (mrp, cost, rate): CAST &lt;real&gt; → 4dp.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class UnitPriceAttribute : Attribute
{ }

/// <summary>Quantity columns: CAST &lt;real&gt; → 3dp.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class QtyAttribute : Attribute { }

/// <summary>discount_percent etc.: CAST &lt;real&gt; → 6dp.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class RateAttribute : Attribute { }

/// <summary>Loyalty point balances: CAST &lt;real&gt; → integer.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PointsAttribute : Attribute { }

/// <summary>Cost-carrying columns (products.last_purchase_cost, avg_cost,
/// stock_value; documents.cost_total; party balances): CAST(&lt;real&gt; AS NUMERIC)
/// keeps 4 decimal places (SQLite rounds half-to-even), so 0.0405 silently
/// became 0.0404.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CostAttribute : Attribute { }

// ---------- Setup ----------

/// <summary>The store profile — the GSTIN and the tax regime live here.</summary>
public class Store
{
    public Guid Id { get; set; }

    [MaxLength(20)]
    public string Code { get; set; } = "";
    [MaxLength(120)]
    public string Name { get; set; } = "";
    [MaxLength(300)]
    public string Address { get; set; } = "";
    [MaxLength(40)]
    public string Phone { get; set; } = "";
    [MaxLength(15)]
    public string Gstin { get; set; } = "";
    /// <summary>First two GSTIN digits — the intra/inter-state test. Stored for speed.</summary>
    [MaxLength(2)]
    public string StateCode { get; set; } = "";
    [MaxLength(3)]
    public string Currency { get; set; } = "INR";
    [MaxLength(60)]
    public string TimeZone { get; set; } = "Asia/Kolkata";
    public int FyStartMonth { get; set; } = 4;
    /// <summary>Once the first sale is posted this locks permanently.</summary>
    public TaxRegime Regime { get; set; }
    public PriceMode PriceMode { get; set; }
    /// <summary>True for the store created by demo seeding — the
    /// only store genuine setup may ever COLLAPSE. Not a user-visible
    /// flag: the protection is server-side.</summary>
    public bool IsDemo { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>This computer. sync_epoch is bumped by a restore; a stale epoch
/// forces a resync, not a broken sync.</summary>
public class Installation
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    [MaxLength(80)]
    public string DeviceName { get; set; } = "";
    /// <summary>
    /// Starts at 1 for a new installation; a restore raises it, so a lower epoch marks a stale
    /// peer.
    /// </summary>
    public int Epoch { get; set; } = 1;
    public DateTime CreatedAt { get; set; }
}

public class Setting
{
    [Key]
    [MaxLength(80)]
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";   // JSON
}

public class User
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    [MaxLength(80)]
    public string Name { get; set; } = "";
    [MaxLength(40)]
    public string Username { get; set; } = "";
    /// <summary>Password hash. Never put this anywhere near a log.</summary>
    [JsonIgnore]
    [MaxLength(200)]
    public string SecretHash { get; set; } = "";
    public UserRole Role { get; set; }
    public bool Active { get; set; } = true;
    /// <summary>
    /// Counts failed sign-ins; LockedUntil null means the user is not locked.
    /// </summary>
    public int FailedAttempts { get; set; }
    public DateTime? LockedUntil { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class AuditLog
{
    public long Id { get; set; }
    public Guid StoreId { get; set; }
    public DateTime At { get; set; }
    public Guid? UserId { get; set; }
    [MaxLength(60)]
    public string Action { get; set; } = "";
    [MaxLength(40)]
    public string EntityType { get; set; } = "";
    public Guid? EntityId { get; set; }
    /// <summary>JSON. Amounts redacted unless the setting is on.</summary>
    [MaxLength(2000)]
    public string Details { get; set; } = "";
}

// ---------- Catalogue ----------

public class Category
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    [MaxLength(80)]
    public string Name { get; set; } = "";
}

public class Product : IVersioned
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    [MaxLength(40)]
    public string Sku { get; set; } = "";
    [MaxLength(120)]
    public string Name { get; set; } = "";
    /// <summary>
    /// Lowercase copy of Name for searching; must be updated whenever Name changes or searches will
    /// miss the product.
    /// </summary>
    [MaxLength(120)]
    public string NameLower { get; set; } = "";
    public Guid? CategoryId { get; set; }
    public Category? Category { get; set; }

    [MaxLength(60)]
    public string Brand { get; set; } = "";
    [MaxLength(10)]
    public string Hsn { get; set; } = "";
    [MaxLength(30)]
    public string Rack { get; set; } = "";
    [MaxLength(10)]
    public string BaseUnit { get; set; } = "PCS";

    public bool IsLoose { get; set; }
    [UnitPrice]
    public decimal SalePrice { get; set; }
    [UnitPrice]
    public decimal Mrp { get; set; }
    [UnitPrice]
    [Cost]
    public decimal LastPurchaseCost { get; set; }

    [Rate]
    public decimal TaxRate { get; set; }
    [Rate]
    public decimal CessRate { get; set; }
    [Rate]
    public decimal DiscountPercent { get; set; }

    [Qty]
    public decimal ReorderLevel { get; set; }
    public bool TrackBatches { get; set; }

    public bool Active { get; set; } = true;
    public bool Discontinued { get; set; }
    public bool Hidden { get; set; }

    [MaxLength(10)]
    public string FastCode { get; set; } = "";

    /// <summary>Multi-rate support: GST applicability.</summary>
    public GstSupply GstSupply { get; set; }


    /// <summary>Price levels A/B/C — optional tier prices, 0 =
    /// not set.</summary>
    [UnitPrice]
    public decimal RateA { get; set; }
    [UnitPrice]
    public decimal RateB { get; set; }
    [UnitPrice]
    public decimal RateC { get; set; }
    /// <summary>Buying a single unit when a pack exists asks pack or single.</summary>
    public bool BuyInPack { get; set; }
    /// <summary>Quantity prefilled for quick sale; 0 = 1.</summary>
    [Qty]
    public decimal DefaultSaleQty { get; set; }
    /// <summary>Per-product negative-stock policy. Inherit
    /// follows the system setting.</summary>
    public NegativeStock NegativeStock { get; set; }
    /// <summary>Per-line override caps; 0/— = no cap.</summary>
    [Qty]
    public decimal MaxQty { get; set; }
    [Rate]
    public decimal MaxDiscountPercent { get; set; }
    [Rate]
    [Cost]
    public decimal MinMarginPercent { get; set; }
    /// <summary>Purchase-side margin guard: purchase discount %
    /// subtracted from purchase amounts — the recorded cost reflects it.</summary>
    [Rate]
    public decimal PurchaseDiscountPercent { get; set; }
    [Qty]
    public decimal ReorderQty { get; set; }
    public int ReorderDays { get; set; }

    [Qty]
    public decimal OnHand { get; set; }        // cache over lines; batches hold batch qty
    [Money]
    [Cost]
    public decimal StockValue { get; set; }
    [UnitPrice]
    [Cost]
    public decimal AvgCost { get; set; }

    public long Version { get; set; }
    public DateTime UpdatedAt { get; set; }

    public List<ProductUnit> Units { get; set; } = new();
    public List<Barcode> Barcodes { get; set; } = new();
}

public class ProductUnit
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    [MaxLength(10)]
    public string Unit { get; set; } = "";
    [Qty]
    public decimal Factor { get; set; }   // units of base per one of this unit
    /// <summary>Per-unit selling price (pack/box rate), entered with
    /// MRP enforcement. Null = derived from SalePrice × Factor.</summary>
    [UnitPrice]
    public decimal? SalePrice { get; set; }
}

public class Barcode
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    public Guid ProductId { get; set; }
    [MaxLength(40)]
    public string Code { get; set; } = "";
    /// <summary>Which pack this barcode sells. Null = the loose/base barcode.</summary>
    [MaxLength(10)]
    public string? Unit { get; set; }
}

public class Batch
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    [MaxLength(30)]
    public string BatchNo { get; set; } = "";
    public DateOnly? Expiry { get; set; }
    public DateOnly? MfgDate { get; set; }
    [UnitPrice]
    public decimal Mrp { get; set; }
    /// <summary>Saleable price batches carry (explicit/price history);
    /// 0 = the catalogue SalePrice.</summary>
    [UnitPrice]
    public decimal SalePrice { get; set; }
    [Qty]
    public decimal OnHand { get; set; }
}

/// <summary>A supplier's own item code for a product.
/// One row per (supplier, product); Upsert replaces the value.</summary>
public class SupplierItemCode
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    public Guid SupplierId { get; set; }
    public Guid ProductId { get; set; }
    [MaxLength(40)]
    public string Code { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

public class Scheme
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    public Guid ProductId { get; set; }
    [Qty]
    public decimal BuyQty { get; set; }
    [Qty]
    public decimal FreeQty { get; set; }
    public DateOnly From { get; set; }
    /// <summary>
    /// From and To are dates, so a scheme covers whole days.
    /// </summary>
    public DateOnly To { get; set; }
    public bool Active { get; set; } = true;
}

// ---------- Parties ----------

public class Party : IVersioned
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    [MaxLength(120)]
    public string Name { get; set; } = "";
    [MaxLength(20)]
    public string Phone { get; set; } = "";
    [MaxLength(300)]
    public string Address { get; set; } = "";
    [MaxLength(15)]
    public string Gstin { get; set; } = "";
    [MaxLength(2)]
    public string StateCode { get; set; } = "";
    [MaxLength(60)]
    public string Area { get; set; } = "";
    [MaxLength(60)]
    public string Route { get; set; } = "";
    [MaxLength(20)]
    public string Phone2 { get; set; } = "";
    [MaxLength(120)]
    public string Email { get; set; } = "";
    public PartyKind Kind { get; set; }
    public GstRegistration RegType { get; set; }

    [Money]
    public decimal CreditLimit { get; set; }   // 0 = none
    /// <summary>Normal trade credit period. 0 = not tracked. An unpaid bill
    /// past this many days shows "Due NN days".</summary>
    public int CreditDays { get; set; }
    /// <summary>Days the oldest unpaid bill has stood — computed, never stored.</summary>
    [NotMapped]
    public int OldestUnpaidDays { get; set; }
    [NotMapped]
    public string BalanceDrCr {
        get {
            // With the balance left out nothing is shown, so a value that will not be saved is not
            // displayed either.
            if(!BalanceLeftOut)
            {
                if (Balance != 0)
                {
                    // Sign meaning is flipped by kind: a customer's positive balance is owed to
                    // the store (Dr), a supplier's positive balance is Cr. A customer at -1500
                    // shows "1,500.00 Cr"; a supplier at -1500 shows "1,500.00 Dr".
                    if((Kind == PartyKind.Customer && Balance < 0) || (Kind != PartyKind.Customer && Balance > 0))
                    {
                        // The "#,##,##0.00" pattern groups in Indian lakh style, e.g. 1234567.5
                        // becomes "12,34,567.50".
                        return (Math.Abs(Balance)).ToString("#,##,##0.00") + " Cr";
                    }
                    else
                    {
return (Math.Abs(Balance)).ToString("#,##,##0.00") + " Dr";

                    }
                }
                else
                {
                    // A zero balance shows "0.00" with no Dr/Cr side.
                    return "0.00";
                }
            }
            else
            {
                return "";
            }
        }
    }
    /// <summary>Why the ledger is over/near its limit — computed, never
    /// stored.</summary>
    [NotMapped]
    public string LimitNote
    {
        get
        {
            if (Kind != PartyKind.Customer) return "";       // limits are sale-side
            // Over the limit only when a limit is set and the balance is strictly above it; a
            // hidden balance never counts as over.
            var owed = !BalanceLeftOut && CreditLimit > 0 && Balance > CreditLimit;
            // Overdue only when credit days are tracked and the oldest unpaid bill is strictly
            // older, so a bill exactly at the limit is not flagged.
            var overdue = CreditDays > 0 && OldestUnpaidDays > CreditDays;
            var over = owed ? "Over by " + Inv.Inr(Balance - CreditLimit) : "";
            var due = overdue ? $"Bill unpaid {OldestUnpaidDays} days (credit {CreditDays} days)" : "";
            // The separator appears only when both notes are present; otherwise whichever is
            // non-empty (or neither) is returned.
            return over == "" || due == "" ? over + due : over + " · " + due;
        }
    }

    /// <summary>The one place the limit reads — card text AND badges.</summary>
    [NotMapped]
    public string LimitText =>
        CreditLimit <= 0 ? LimitNote
        : LimitNote == "" ? Inv.Inr(CreditLimit)
        : Inv.Inr(CreditLimit) + " · " + LimitNote;
    public PriceLevel RateLevel { get; set; }   // which rate tier this customer gets
    [Money]
    public decimal Balance { get; set; }        // receivable (+cust/-supplier) (customers INCLUDED)

    /// <summary>Shallow copy (MemberwiseClone) for a screen to edit
    /// without touching the original.</summary>
    public Party Copy() => (Party)MemberwiseClone();
    /// <summary>When the balance column is left out, the parties screen
    /// stops sending the balance on save — the merge drops it, so a stale
    /// read can never be written back.</summary>
    [NotMapped]
    public bool BalanceLeftOut { get; set; }
    [Points]
    public decimal LoyaltyPoints { get; set; }  // rounded — points are whole units
    public bool Active { get; set; } = true;
    public long Version { get; set; }
    public DateTime UpdatedAt { get; set; }
}

// ---------- Ledger ----------

/// <summary>A ledger. "Distinct head" is an ACCOUNT the shop defines, never
/// an enum. System rows cannot be deleted and their CODE can never change —
/// code is the upgrade match key.</summary>
public class Account
{
    public Guid Id { get; set; }
    [MaxLength(20)]
    public string Code { get; set; } = "";
    [MaxLength(80)]
    public string Name { get; set; } = "";
    [MaxLength(80)]
    public string Alias { get; set; } = "";
    public AccountType Type { get; set; }
    public bool IsSystem { get; set; }
    public Guid? GroupId { get; set; }
    // Bank ledgers only.
    [MaxLength(30)]
    public string BankAccountNo { get; set; } = "";
    [MaxLength(11)]
    public string Ifsc { get; set; } = "";
    [MaxLength(80)]
    public string BankBranch { get; set; } = "";
}

/// <summary>The group tree.</summary>
public class AccountGroup
{
    public Guid Id { get; set; }
    [MaxLength(20)]
    public string Code { get; set; } = "";
    [MaxLength(80)]
    public string Name { get; set; } = "";
    /// <summary>
    /// Null parent is a root of the group tree.
    /// </summary>
    public Guid? ParentId { get; set; }
    public AccountType Nature { get; set; }
    public bool Direct { get; set; }
    public bool IsSystem { get; set; }
    public int Sort { get; set; }
}

// ---------- Documents ----------

public class Document : IVersioned
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    public DocType Type { get; set; }
    [MaxLength(10)]
    public string Series { get; set; } = "";
    /// <summary>Financial year, e.g. "2026-27". Documents take the year of the
    /// date the sale BELONGS TO (BusinessDate), not its recording time.</summary>
    [MaxLength(9)]
    public string Fy { get; set; } = "";
    /// <summary>
    /// Number counts within Series and Fy; DocNo is built from these at commit.
    /// </summary>
    public int Number { get; set; }
    public int Revision { get; set; }
    /// <summary>Composed at COMMIT from the store's prefixes,
    /// never a grid default — see NumberingState.Compose.</summary>
    [MaxLength(30)]
    public string DocNo { get; set; } = "";

    public DateOnly BusinessDate { get; set; }
    /// <summary>When the document was posted.</summary>
    public DateTime PostedAt { get; set; }
    public Guid UserId { get; set; }
    public Guid? PartyId { get; set; }
    [MaxLength(120)]
    public string PartyName { get; set; } = "";       // walk-in name, or the copy taken at posting
    [MaxLength(15)]
    public string PartyGstin { get; set; } = "";

    [MaxLength(40)]
    public string RefNo { get; set; } = "";
    /// <summary>Supplier invoice DATE.</summary>
    public DateOnly? RefDate { get; set; }
    /// <summary>Walk-in name/address/state — address and state
    /// only; the name stays in PartyName.</summary>
    [MaxLength(300)]
    public string WalkInAddress { get; set; } = "";
    [MaxLength(2)]
    public string WalkInStateCode { get; set; } = "";
    /// <summary>Expense head — the P&amp;L category an Expense
    /// books its debit against.</summary>
    [MaxLength(30)]
    public string ExpenseHead { get; set; } = "";
    /// <summary>"Why was this changed" — required when cost rises or a margin
    /// guard is overridden.</summary>
    [MaxLength(300)]
    public string Narration { get; set; } = "";
    public DocStatus Status { get; set; }
    /// <summary>
    /// Set on a return or cancellation to point at the document it acts on.
    /// </summary>
    public Guid? OriginalDocId { get; set; }
    /// <summary>
    /// Set on the original once a cancellation posts against it.
    /// </summary>
    public Guid? CancelledByDocId { get; set; }
    /// <summary>Replacement it was cancelled for: same exchange_link_id.
    /// Null = a plain cancellation.</summary>
    public Guid? ExchangeLinkId { get; set; }

    // Tax and money are FROZEN here at sale time.
    public TaxRegime Regime { get; set; }
    public PriceMode PriceMode { get; set; }
    public SupplyType Supply { get; set; }
    /// <summary>
    /// These amounts are frozen at posting; later catalogue or rate changes must not rewrite them.
    /// </summary>
    [Money]
    public decimal Gross { get; set; }
    [Money]
    public decimal ItemDiscount { get; set; }
    [Money]
    public decimal SchemeDiscount { get; set; }
    [Money]
    public decimal BillDiscount { get; set; }
    [Money]
    public decimal Taxable { get; set; }
    [Money]
    public decimal Cgst { get; set; }
    [Money]
    public decimal Sgst { get; set; }
    [Money]
    public decimal Igst { get; set; }
    [Money]
    public decimal Cess { get; set; }
    [Money]
    public decimal OtherCharges { get; set; }
    [Money]
    public decimal RoundOff { get; set; }
    [Money]
    public decimal Total { get; set; }

    [Money]
    [Cost]
    public decimal CostTotal { get; set; }
    [Points]
    public decimal LoyaltyEarned { get; set; }
    [Points]
    public decimal LoyaltyRedeemed { get; set; }

    /// <summary>Conclusive replay key: a commit carrying a key
    /// already held by ANY document IS the original write committing twice
    /// (lost ack) — whatever the recomputed fields say. Mismatched fields
    /// with no document behind the key are a DIFFERENT write reusing the key.</summary>
    [MaxLength(64)]
    public string IdempotencyKey { get; set; } = "";
    /// <summary>SHA-256 over the AUTHORED intent only — lines,
    /// party, payment, ref, narration, discounts + exchange_link,
    /// original_doc; never server totals/numbers/timestamps. Stamped on the
    /// ORIGINAL at first write; replays compare it → 200 duplicate /
    /// 409 confirm, and a reused key with a different hash is IdempotencyConflict.</summary>
    [MaxLength(64)]
    public string RequestHash { get; set; } = "";
    /// <summary>
    /// Incremented on each print; a count above zero marks a reprint.
    /// </summary>
    public int PrintCount { get; set; }
    public long Version { get; set; }

    public List<DocumentLine> Lines { get; set; } = new();
    public List<Tender> Tenders { get; set; } = new();
}

public class DocumentLine
{
    public Guid Id { get; set; }
    public Guid DocumentId { get; set; }
    public int LineNo { get; set; }
    public Guid ProductId { get; set; }
    [MaxLength(120)]
    public string ProductName { get; set; } = "";     // frozen at sale time
    [MaxLength(10)]
    public string Hsn { get; set; } = "";

    public Guid? BatchId { get; set; }
    [MaxLength(30)]
    public string BatchNo { get; set; } = "";
    public DateOnly? Expiry { get; set; }
    public DateOnly? MfgDate { get; set; }

    /// <summary>The qty THE CASHIER TYPED, in the line's unit, frozen at entry. The
    /// scheme buy-X-get-Y free line is derived from it and NOTHING else. 0 = a
    /// freebie or a pre-offers line.</summary>
    [Qty]
    public decimal Qty { get; set; }
    [Qty]
    public decimal FreeQty { get; set; }
    /// <summary>
    /// Kept separate from FreeQty, which is derived from the typed qty, so a typed free quantity is
    /// never counted twice.
    /// </summary>
    [Qty]
    public decimal TypedFreeQty { get; set; }         // typed — never duplicates FreeQty
    /// <summary>
    /// Example: Qty 2 of a box with factor 12 gives BaseQty 24; stock moves by BaseQty.
    /// </summary>
    [Qty]
    public decimal BaseQty { get; set; }               // qty × unit factor, in base units
    [UnitPrice]
    public decimal UnitPrice { get; set; }
    [UnitPrice]
    public decimal Mrp { get; set; }

    [Rate]
    public decimal DiscountPercent { get; set; }
    [Rate]
    public decimal Discount2Percent { get; set; }
    [Money]
    public decimal ItemDiscount { get; set; }
    [Money]
    public decimal SchemeDiscount { get; set; }
    [Money]
    public decimal BillDiscount { get; set; }

    [Money]
    public decimal Gross { get; set; }
    [Money]
    public decimal Taxable { get; set; }
    [Rate]
    public decimal TaxRate { get; set; }
    [Rate]
    public decimal CessRate { get; set; }
    [Money]
    public decimal Cgst { get; set; }
    [Money]
    public decimal Sgst { get; set; }
    [Money]
    public decimal Igst { get; set; }
    [Money]
    public decimal Cess { get; set; }
    [Money]
    public decimal LineTotal { get; set; }

    [UnitPrice]
    [Cost]
    public decimal UnitCost { get; set; }
    [Money]
    [Cost]
    public decimal CostAmount { get; set; }

    /// <summary>Exchange link: replacement lines name the ORIGINAL SALE's
    /// line they replace, so only the difference collects.</summary>
    public Guid? OriginalLineId { get; set; }
    /// <summary>Resellable (restock) or Damaged (write-off) — snapshotted on
    /// the line; POSTING is what writes stock or value.</summary>
    public ReturnDisposition Disposition { get; set; }

    /// <summary>A cashier rate change was entered on this line — it reports
    /// under "Price variance". MRP bills cannot change (enforced first) and
    /// an identical value is not a change, so "changed" can never mean "wrong":
    /// billing never blocks on a mandatory reason (the reversed policy).</summary>
    public bool PriceOverridden { get; set; }
    /// <summary>Why qty or cost changed. Empty = not changed.</summary>
    [MaxLength(60)]
    public string Reason { get; set; } = "";

    [Qty]
    public decimal UnitFactor { get; set; } = 1;
    [MaxLength(10)]
    public string Unit { get; set; } = "";
}

/// <summary>One tender. A sale can have several (credit + part cash + part UPI).</summary>
public class Tender
{
    public Guid Id { get; set; }
    public Guid DocumentId { get; set; }
    public TenderMode Mode { get; set; }
    [Money]
    public decimal Amount { get; set; }
    [Money]
    public decimal Tendered { get; set; }
    [Money]
    public decimal Change { get; set; }
    [MaxLength(60)]
    public string Reference { get; set; } = "";
    /// <summary>
    /// ATTESTED by the cashier (none / seen / declared offline).
    /// Distinguishes a card slip seen from one read to her over the phone,
    /// a UPI app checked from a typed reference, a cheque vs cash logged
    /// the same. Never a gate — noting it is optional — and changes no
    /// total or value, so sealed prefixes stay byte-identical.
    /// </summary>
    public PaymentVerification Verification { get; set; }
}

/// <summary>Adjust/Against tracking: how much of a return has been knocked off
/// against which invoice.</summary>
public class Allocation
{
    public Guid Id { get; set; }
    public Guid SourceDocId { get; set; }   // the return
    public Guid TargetDocId { get; set; }   // the invoice it reduces
    [Money]
    public decimal Amount { get; set; }
}
