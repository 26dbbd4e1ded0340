namespace Prilarex.Data;

using System.ComponentModel.DataAnnotations;

// The records that make the ledger authoritative: immutable, reversal-only.

/// <summary>One row of stock history. The balance table is a cache of these; reconciliation rebuilds
/// it from here. Always carry a WHERE.</summary>
public class StockMovement
{
    /// <summary>
    /// Insertion order of stock history; Id is the row's identity, Seq only orders it.
    /// </summary>
    public long Seq { get; set; }
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? BatchId { get; set; }
    public Guid DocumentId { get; set; }
    public Guid? DocumentLineId { get; set; }
    public StockLocation Location { get; set; }
    /// <summary>
    /// Signed quantity; a reversal carries the opposite sign of the row it undoes.
    /// </summary>
    [Qty]
    public decimal Qty { get; set; }
    /// <summary>Per unit. Carried even on a sale, for the gross-profit report.</summary>
    [UnitPrice][Cost]
    public decimal UnitCost { get; set; }
    /// <summary>
    /// The movement's total cost, kept beside the per-unit cost so reports need not recompute it.
    /// </summary>
    [Money][Cost]
    public decimal Value { get; set; }
    /// <summary>
    /// The shop's trading date, which can differ from the PostedAt timestamp.
    /// </summary>
    public DateOnly BusinessDate { get; set; }
    public DateTime PostedAt { get; set; }
    /// <summary>
    /// Set only on a reversing row; the pair nets to zero instead of the original being edited.
    /// </summary>
    public Guid? ReversalOfId { get; set; }
    [MaxLength(40)]
    public string Reason { get; set; } = "";
}

/// <summary>A posted journal entry. Balanced by construction;
/// reversed by an opposite entry, never edited.</summary>
public class JournalEntry
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    public Guid DocumentId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public DateTime PostedAt { get; set; }
    /// <summary>
    /// Points at the entry this one cancels; the original stays as posted.
    /// </summary>
    public Guid? ReversalOfId { get; set; }
    [MaxLength(300)]
    public string Narration { get; set; } = "";
    /// <summary>
    /// A balanced entry has total Debit equal to total Credit across these lines.
    /// </summary>
    public List<JournalLine> Lines { get; set; } = [];
}

public class JournalLine
{
    public Guid Id { get; set; }
    public Guid EntryId { get; set; }
    public Guid AccountId { get; set; }
    /// <summary>The customer or supplier whose sub-account this line hits (null for P&amp;L accounts).</summary>
    public Guid? PartyId { get; set; }
    /// <summary>
    /// A line normally fills one of Debit or Credit and leaves the other at zero.
    /// </summary>
    [Money]
    public decimal Debit { get; set; }
    [Money]
    public decimal Credit { get; set; }
}

/// <summary>One loyalty ledger row: Earn adds, Redeem subtracts, Expire (a recorded
/// posting, never a client clock reader) zeroes the earn's remainder. Loyalty is privacy-sensitive:
/// it leaves the machine ONLY inside a CONSENTED document/party event — Relayer enforces this.</summary>
public class LoyaltyEntry
{
    public Guid Id { get; set; }
    public Guid PartyId { get; set; }
    public Guid DocumentId { get; set; }
    /// <summary>
    /// Earn, Redeem and Expire rows share this table; Points alone does not say which way the
    /// balance moves.
    /// </summary>
    public LoyaltyKind Kind { get; set; }
    [Points]
    public decimal Points { get; set; }
    /// <summary>Rupee value: the earn's value on Earn rows, the discount value on Redeem/Reverse.</summary>
    [Money]
    public decimal Value { get; set; }
    public DateOnly BusinessDate { get; set; }
    /// <summary>Set on Earn rows from the program's validity window; null = never expires.</summary>
    public DateOnly? ExpiresOn { get; set; }
    /// <summary>Earn-points not yet redeemed or expired (Earn rows only; 0 on the rest).</summary>
    [Points]
    public decimal Remaining { get; set; }
    /// <summary>Points lapsed so far (Earn rows only). Earned = Remaining + Redeemed + Expired.</summary>
    [Points]
    public decimal Expired { get; set; }
}

/// <summary>A rider's view of one phone order: who is taking it, what stage it is at, and where it
/// goes. One per order, and only for delivery mode; Document.FulfilmentNote still says 'Delivery'
/// so every existing report keeps reading true. Mutable, like a draft: the status moves over the
/// order's life, every move leaves an audit row. Pure additive.</summary>
public class DeliveryOrder
{
    public Guid Id { get; set; }
    /// <summary>
    /// One delivery row per order document.
    /// </summary>
    public Guid DocumentId { get; set; }
    [MaxLength(300)]
    public string Address { get; set; } = "";
    [MaxLength(20)]
    public string Phone { get; set; } = "";
    /// <summary>The rider, as the shop names them; "" is unassigned.</summary>
    [MaxLength(60)]
    public string AssignedTo { get; set; } = "";
    /// <summary>
    /// Each change of status is expected to leave an audit row.
    /// </summary>
    public DeliveryStatus Status { get; set; }
    [MaxLength(300)]
    public string Notes { get; set; } = "";
    /// <summary>
    /// Moves with every status or assignment change, unlike the immutable ledger rows.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A recoverable cart (Hold bills, docket resume). Reuses DOC_DRAFTS:
/// one local mutable table, one relay path, promotion clears it. Never leaves the store alone —
/// unreconciled carts on outlets are the third-party-lock failure mode in miniature.</summary>
public class Draft
{
    public Guid Id { get; set; }
    /// <summary>Which cart table holds the JSON: "pos" (the sale screen) or "phone" (the SMS-order
    /// screen). One row holds one cart, so a Hold or a fresh order pointed at the other kind
    /// replaces what was there: the cart's contract, stated where storage forces it.</summary>
    [MaxLength(20)]
    public string Kind { get; set; } = "";
    public Guid UserId { get; set; }
    /// <summary>Hold (bapad sale) keeps the cart but stays off the docket rails.</summary>
    public bool Held { get; set; }
    [MaxLength(80)]
    public string Label { get; set; } = "";
    /// <summary>
    /// The cart itself, serialized; it is kept as text, so its shape is not checked here.
    /// </summary>
    public string PayloadJson { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>One counted closing day per shop-local date (pure ERP rebuild).
/// The three figures freeze at close: re-deriving "expected cash" after a later edit or backdate
/// would quietly rewrite history, so the numbers are written once and read from here afterwards.</summary>
public class DayClose
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    /// <summary>The closed date; unique with StoreId.</summary>
    public DateOnly BusinessDate { get; set; }
    [Money]
    public decimal OpeningCash { get; set; }
    /// <summary>Cash that should be in the drawer: opening + cash tenders − cash change − cash refunds.</summary>
    [Money]
    public decimal ExpectedCash { get; set; }
    [Money]
    public decimal CountedCash { get; set; }
    /// <summary>Counted minus expected (negative = short).</summary>
    [Money]
    public decimal Difference { get; set; }
    /// <summary>Every tender on the day's sales, Mode→Amount — the same split day-end compares bank
    /// statements against, so the bank-summary slip is day-end work already done.</summary>
    public string TenderTotalsJson { get; set; } = "";
    public Guid ClosedBy { get; set; }
    public DateTime ClosedAt { get; set; }
    /// <summary>Closing again after a recount is the same row (upsert), flagged so the audit and the
    /// summary show the count was corrected.</summary>
    public bool Reopened { get; set; }
    [MaxLength(300)]
    public string Notes { get; set; } = "";
}

/// <summary>One drawer open request (cash-drawer discipline, the audit half).
/// Every open attempt leaves a row: the drawer is closed unless a cash tender just
/// succeeded, so who opened it, when, on which receipt, and how often it failed all have to be
/// reconstructable. Report/ is the only reader; the row is written by whatever opened the drawer.</summary>
public class DrawerEvent
{
    /// <summary>
    /// A long key; drawer events are appended, never updated.
    /// </summary>
    public long Id { get; set; }
    public DateTime At { get; set; }
    public Guid UserId { get; set; }
    /// <summary>The posted document whose tender opened the drawer; null for refunds and maintenance.</summary>
    public Guid? DocumentId { get; set; }
    /// <summary>"cash-tender", "refund", "test", "open-shift", "buyback", or a DrawerGate refusal reason.</summary>
    [MaxLength(60)]
    public string Reason { get; set; } = "";
    /// <summary>false: the open request went out but the printer path failed; the hardware-unknown
    /// case is only visible through this row and the shift report, never through the receipt.</summary>
    public bool Succeeded { get; set; }
}

/// <summary>One wizard import run (Notes 26: resumable, idempotent, measured). A run that is
/// interrupted resumes by FileHash; a logical row skipped because its LocalId already existed
/// counts into RowsSkipped, never into a second row. Report/ is the only reader.</summary>
public class ImportBatch
{
    public Guid Id { get; set; }
    /// <summary>"parties-excel", "items-excel", "stock-excel", "batches-excel", "batches-classify", "bank-statement".</summary>
    [MaxLength(30)]
    public string Kind { get; set; } = "";
    [MaxLength(200)]
    public string FileName { get; set; } = "";
    [MaxLength(64)]
    public string FileHash { get; set; } = "";
    public int RowsTotal { get; set; }
    public int RowsImported { get; set; }
    /// <summary>
    /// Rows whose LocalId already existed land here, so RowsImported plus RowsSkipped should
    /// account for RowsTotal.
    /// </summary>
    public int RowsSkipped { get; set; }
    public DateTime At { get; set; }
    public Guid UserId { get; set; }
}

/// <summary>One bank-statement row parked for day-end reconciliation (Notes 3: parked until close,
/// then reconciled as one batch). No live bank feed is assumed. A row is the BANK's word: raw
/// CR→positive, DR→negative, never a tender sign convention.</summary>
public class BankStatementLine
{
    public Guid Id { get; set; }
    public Guid ImportBatchId { get; set; }
    [MaxLength(200)]
    public string Description { get; set; } = "";
    [MaxLength(60)]
    public string Reference { get; set; } = "";
    public DateOnly Date { get; set; }
    /// <summary>Signed amount; a matched row equals the tender's MoneyIn (a charged return is the
    /// negative row on the same date).</summary>
    [Money]
    public decimal Amount { get; set; }
    public Guid? MatchedTenderId { get; set; }
    /// <summary>Convenience join target: the posted document the matched tender belongs to.</summary>
    public Guid? MatchedDocumentId { get; set; }
    /// <summary>
    /// Null while the row is still waiting for the day-end batch.
    /// </summary>
    public DateTime? ReconciledAt { get; set; }
    /// <summary>Dedup key so re-importing the same statement does not double the rows.</summary>
    [MaxLength(64)]
    public string RowHash { get; set; } = "";
}

/// <summary>A single-row counter (e.g. BILL_NO per series per shop per FY).</summary>
public class Counter
{
    [Key][MaxLength(40)]
    public string Key { get; set; } = "";
    /// <summary>
    /// The next number to hand out; read and increment it in the same transaction as the document
    /// that uses it.
    /// </summary>
    public int Next { get; set; }
}

/// <summary>The shop's outbox — the only source Relayer is ever allowed to read.
/// Writes to these rows ride in the same SQLite transaction as the event.</summary>
public class OutboxEvent
{
    /// <summary>
    /// Sequence order is the order in which events are read from the outbox.
    /// </summary>
    public long Seq { get; set; }
    public Guid EventId { get; set; }
    [MaxLength(30)]
    public string EntityType { get; set; } = "";
    public Guid EntityId { get; set; }
    [MaxLength(40)]
    public string EventType { get; set; } = "";
    public string PayloadJson { get; set; } = "";
    /// <summary>
    /// Epoch together with EntityVersion orders changes to one entity.
    /// </summary>
    public int Epoch { get; set; }
    public long EntityVersion { get; set; }
    public Guid StoreId { get; set; }
    public Guid InstallationId { get; set; }
    public DateTime CreatedAt { get; set; }
    public OutboxStatus Status { get; set; }
    public DateTime? AckedAt { get; set; }
    [MaxLength(500)]
    public string LastError { get; set; } = "";
    /// <summary>
    /// Counts delivery tries; LastError keeps only the latest failure text.
    /// </summary>
    public int Attempts { get; set; }
}
