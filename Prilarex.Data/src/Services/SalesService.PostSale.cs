using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>Sales — the primary voucher path.</summary>
public partial class SalesService : ServiceBase
{
    public SalesService(DbFactory dbs, IClock clock) : base(dbs, clock) { }

    /// <summary>Price without saving.</summary>
    public virtual async Task<SalePreview> PreviewAsync(Session s, SaleRequest r)
    {
        // A fresh context per call; the preview saves nothing, so nothing here is ever committed.
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        var policy = await SettingsStore.LoadPolicyAsync(db);
        // A request without a business date is priced for today in the store's own time zone, not
        // the server's.
        var date = r.BusinessDate ?? FinancialYear.Today(Clock, store.TimeZone);

        var (bill, priced) = await PriceAsync(db, store, policy, r, date);
        // Points value is the requested points times the policy rate, e.g. 200 points at 0.25
        // gives 50; it is shown, not checked against the customer's balance here.
        return new SalePreview(bill, priced.Select(x => (x.Product, x.Line.Qty * x.PriceFactor, x.FreeQty, x.Price)).ToList(), r.RedeemPoints * policy.LoyaltyPointValue);
    }

    /// <summary>Price the request. Overflow is turned from a crash into a message, in the one place all sales paths go through.</summary>
    private async Task<(BillResult Bill, List<(Product Product, ProductUnit? Unit, decimal PriceFactor, decimal Price, decimal FreeQty, SaleLineRequest Line, decimal Tax, decimal Cess)>)> PriceAsync(
        PrilarexDb db, Store store, StorePolicy policy, SaleRequest r, DateOnly date, IReadOnlyDictionary<Guid, DocumentLine>? kept = null)
    {
        // Every pricing path goes through here, so an OverflowException anywhere in pricing
        // reaches the user as the too-large message rather than a crash.
        try { return await PriceCoreAsync(db, store, policy, r, date, kept); }
        catch (OverflowException) { throw PrilarexDb.TooLarge(); }
    }

    /// <summary>A kept line keeps the tax and cess rates it was billed at; any other line takes the product's current rates.</summary>
    private static (decimal TaxRate, decimal CessRate) RatesFor(Product p, SaleLineRequest l, IReadOnlyDictionary<Guid, DocumentLine>? kept) =>
        l.KeptLineId is { } keptId && kept is not null && kept.TryGetValue(keptId, out var was) && was.ProductId == p.Id
            ? (was.TaxRate, was.CessRate)
            : (p.TaxRate, p.CessRate);

    /// <summary>Which GST applies: CGST+SGST within the store's state, IGST across state lines.</summary>
    public static SupplyType SupplyFor(Store store, Party? party) =>
        party is not null && party.StateCode != "" && store.StateCode != "" && party.StateCode != store.StateCode && party.Gstin != "" ? SupplyType.InterState : SupplyType.IntraState;

    /// <summary>Post a sale.</summary>
    public virtual async Task<PostResult> PostSaleAsync(Session s, SaleRequest r)
    {
        await using var db = Dbs.Create();
        // A repeated request with the same key returns its first result before any date check,
        // approval or pricing runs.
        var again = await ExistingAsync(db, r.IdempotencyKey);   // before anything is priced: a repeated request gets its first result back
        if (again is not null) return again;
        // An unset business date is refused here rather than posted under the default date.
        if (r.BusinessDate == default(DateOnly)) throw new PrilarexException(DateNotUnderstood, "Date");
        // Approval is counted before the posting scope opens, so waiting on it never holds the
        // write lock.
        await CountApprovalAsync(s, r.Approval, UserRole.Manager);   // before the lock is taken
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);

        // Checked again under the lock: two requests with one key can both miss the first check,
        // and only the first to commit may post.
        var hit = await ExistingAsync(db, r.IdempotencyKey);   // after the write lock: a rival that finished first is replayed, not posted a second time
        if (hit is not null) return hit;
        // Nothing is saved until the scope commits; an exception before it leaves no document,
        // journal or balance change.
        var (doc, change) = await PostSaleCoreAsync(db, scope, s, r, null, null);
        await scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo, doc.Total, change, false);
    }

    /// <summary>Bill open challans as one sale. Each line carries over from its challan line.</summary>
    private async Task<(Document, decimal)> BillChallansCoreAsync(PrilarexDb db, PostingScope scope, Session s, ChallanBillRequest r)
    {
        var store = await StoreAsync(db, s.StoreId);
        var policy = await SettingsStore.LoadPolicyAsync(db);
        var date = await ResolveBusinessDateAsync(db, store, null);
        var challans = await OpenChallansAsync(db, s, r.ChallanIds);
        // Assumes at least one open challan came back; the party, name, reference and price mode
        // of the bill all come from the first.
        var first = challans[0];

        var party = first.PartyId is { } pid ? await db.Parties.FindAsync(pid) : null;
        var (bill, priced) = await PriceChallansAsync(db, store, policy, challans, party);
        var approver = await ApproverAsync(db, s, r.Approval, UserRole.Manager);

        var approved = new List<string>();
        var creditPast = new List<string>();   // what a credit had to get past to post — recorded after the sale, not in the way of it
        // A challan with no party is billed for cash, UPI or card; one made to a customer defaults to credit.
        var (tenders, pointsValue, change) = await PayTendersAsync(db, s, policy, approver, party, bill.Total, r.Tenders, r.RedeemPoints,
            party is null ? TenderMode.Cash : TenderMode.Credit, NoPartyCredit, date, approved, creditPast);

        var nos = string.Join(", ", challans.Select(c => c.DocNo));
        var narration = "Against challan " + nos;
        // Narration is held to 300 characters: 297 kept plus "..." when many challan numbers are
        // joined.
        if (narration.Length > 300) narration = narration[..297] + "...";

        var fy = FinancialYear.For(date, store.FyStartMonth);
        // The number is taken inside the posting scope, so the series stays in order while the
        // lock is held.
        var (num, docNo, series) = await scope.NextNumberAsync(policy.SaleSeries, fy);
        var doc = new Document
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId,
            Type = DocType.Sale, Series = series, Fy = fy, Number = num, DocNo = docNo,
            BusinessDate = date, PostedAt = scope.Now, UserId = s.UserId,
            PartyId = party?.Id, PartyName = party?.Name ?? first.PartyName,
            PartyGstin = party?.Gstin ?? "",
            RefNo = party is null ? first.RefNo : "",
            Regime = store.Regime, PriceMode = first.PriceMode,
            Supply = bill.Igst != 0 ? SupplyType.InterState : SupplyType.IntraState,
            Gross = bill.Gross, ItemDiscount = bill.ItemDiscount, SchemeDiscount = bill.SchemeDiscount,
            BillDiscount = bill.BillDiscount, Taxable = bill.Taxable,
            Cgst = bill.Cgst, Sgst = bill.Sgst, Igst = bill.Igst, Cess = bill.Cess,
            RoundOff = bill.RoundOff, Total = bill.Total, Narration = narration,
            IdempotencyKey = r.IdempotencyKey,
            Version = 1
        };

        // Tenders get their ids and document link only once the document id exists.
        foreach (var t in tenders) { t.Id = Guid.CreateVersion7(); t.DocumentId = doc.Id; doc.Tenders.Add(t); }

        // Priced entries and bill lines share one index, so both lists must keep the same order
        // and count.
        for (var i = 0; i < priced.Count; i++)
        {
            var (_, line, prod) = priced[i];
            var b = bill.Lines[i];
            doc.Lines.Add(new DocumentLine
            {
                Id = Guid.CreateVersion7(), DocumentId = doc.Id, LineNo = i + 1,
                ProductId = line.ProductId, ProductName = line.ProductName, Hsn = prod.Hsn,
                BatchId = line.BatchId, BatchNo = line.BatchNo, Expiry = line.Expiry, MfgDate = line.MfgDate,
                Unit = line.Unit, UnitFactor = line.UnitFactor,
                Qty = line.Qty, FreeQty = b.FreeQty, BaseQty = line.BaseQty,
                UnitPrice = line.UnitPrice, Mrp = line.Mrp, DiscountPercent = line.DiscountPercent,
                ItemDiscount = b.ItemDiscount, SchemeDiscount = b.SchemeDiscount, BillDiscount = b.BillDiscount,
                Gross = b.Gross, Taxable = b.Taxable,
                TaxRate = store.Regime == TaxRegime.Regular ? prod.TaxRate : 0m,
                CessRate = store.Regime == TaxRegime.Regular ? prod.CessRate : 0m,
                Cgst = b.Cgst, Sgst = b.Sgst, Igst = b.Igst, Cess = b.Cess, LineTotal = b.LineTotal,
                UnitCost = line.UnitCost, CostAmount = line.CostAmount,
                PriceOverridden = line.PriceOverridden,
                OriginalLineId = line.Id
            });
        }

        doc.CostTotal = doc.Lines.Sum(l => l.CostAmount);

        await LoyaltyAsync(db, policy, party, doc, r.RedeemPoints, pointsValue, date);

        var rows = new List<(string Account, Guid? Party, decimal Dr, decimal Cr)>();
        foreach (var t in doc.Tenders)
            rows.Add((Acc.ForTender(t.Mode), t.Mode == TenderMode.Credit ? party?.Id : null, t.Amount, 0));
        // Credits are taxable value, each tax head and round off; debits are the tenders. The two
        // sides match when the tenders sum to the bill total.
        rows.Add(("4000", null, 0, doc.Taxable));
        rows.Add(("2100", null, 0, doc.Cgst));
        rows.Add(("2110", null, 0, doc.Sgst));
        rows.Add(("2120", null, 0, doc.Igst));
        rows.Add(("2130", null, 0, doc.Cess));
        rows.Add(("4900", null, 0, doc.RoundOff));
        // Cost of goods sold against the stock it leaves.
        rows.Add(("5000", null, doc.CostTotal, 0));
        rows.Add(("1210", null, 0, doc.CostTotal));
        if (doc.LoyaltyEarned > 0)
        {
            // Earned points are booked as an expense against a liability at the policy point
            // value, rounded as money.
            var cost = Rounding.Money(doc.LoyaltyEarned * policy.LoyaltyPointValue);
            rows.Add(("5200", null, cost, 0));
            rows.Add(("2200", null, 0, cost));
        }

        scope.Journal(doc, "Sale " + doc.DocNo + " against challan " + nos, rows, null);

        // What went on credit is added to the customer's balance.
        var credit = doc.Tenders.Where(t => t.Mode == TenderMode.Credit).Sum(t => t.Amount);
        if (party is not null && credit != 0)
        {
            // Only credit is added; a bill paid wholly in cash, UPI or card leaves the balance
            // alone.
            party.Balance += credit;
            party.UpdatedAt = scope.Now;
        }

        db.Documents.Add(doc);
        // Audits are written inside the same scope, so they commit or roll back with the sale.
        if (approver is not null)
            scope.Audit("approval", "Document", doc.Id, ApprovalWords(doc, s, approver, approved));
        // A credit posted past a limit by anyone below the owner is saved for the owner to review.
        if (creditPast.Count > 0 && !s.IsAtLeast(UserRole.Owner))
            scope.Audit(CreditReviewAction, "Document", doc.Id,
                $"{s.UserName} billed ₹{Inv.Inr(credit)} on credit to {party!.Name} ({doc.DocNo}). {string.Join(" ", creditPast)}"
                + (approver is not null ? " Approved by " + approver.Username + "." : "")
                + " Saved, for the owner to review.");
        scope.Audit("challan.bill", "Document", doc.Id, $"{doc.DocNo} from {nos} total={Inv.S(doc.Total)} by {s.UserName}");
        // The sync event carries version 1 and a snapshot read from this context before commit.
        scope.Emit("Document", doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        return (doc, change);
    }

    /// <summary>Whether changing a bill makes it a new bill: always, unless both the shop and the bill are outside tax.</summary>
    public static bool ChangesAsNewBill(TaxRegime shopRegime, TaxRegime billRegime) =>
        shopRegime != TaxRegime.Unregistered || billRegime != TaxRegime.Unregistered;

    public static string NotPaidInFull(string docNo, TenderMode mode) =>
        docNo + " was not paid in full. Adjust the return in the customer's account, or ask a manager to approve a " + TenderNames.Name(mode) + " refund.";

    /// <summary>The narration naming the returns adjusted on a bill, kept within 300 characters.</summary>
    public static string ReturnsAdjustedNarration(IEnumerable<string> returnDocNos)
    {
        var narration = "";
        foreach (var no in returnDocNos)
        {
            // The prefix is written once, before the first number; later numbers follow after ",
            // ".
            var next = (narration == "" ? ReturnsAdjustedPrefix : narration + ", ") + no;
            // A number that would push past 300 characters is dropped along with every number
            // after it, so the narration names a leading run of returns only.
            if (next.Length > 300) break;
            narration = next;
        }
        return narration;
    }

    /// <summary>The return numbers a narration names, or none if it is not a returns-adjusted narration.</summary>
    public static List<string> ReturnsAdjusted(string narration)
    {
        // Ordinal match: any other narration gives an empty list, not an error.
        if (!narration.StartsWith(ReturnsAdjustedPrefix, StringComparison.Ordinal)) return new List<string>();
        // Splits on ", " as written by ReturnsAdjustedNarration; blank pieces and stray spaces are
        // dropped.
        return narration[ReturnsAdjustedPrefix.Length..].Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>What a credit note paid out in cash.</summary>
    internal static decimal CashRefund(Document creditNote) =>
        creditNote.Tenders.Where(t => t.Mode == TenderMode.Cash).Sum(t => t.Amount);

    public virtual async Task<ExchangeCredit> ExchangeCreditAsync(Session s, Guid creditNoteId)
    {
        await using var db = Dbs.Create();
        // Limited to this store's sales returns, so an id from another store or document type is
        // reported as not found.
        var note = await db.Documents.AsNoTracking().Include(d => d.Tenders)
                       .FirstOrDefaultAsync(d => d.Id == creditNoteId && d.StoreId == s.StoreId && d.Type == DocType.SaleReturn)
                   ?? throw new PrilarexException("Return not found.");
        return await CreditOfAsync(db, note);
    }

    /// <summary>The returns adjusted on a bill, each with what it refunded and the items that came back.</summary>
    public virtual async Task<IReadOnlyList<ReturnTaken>> ReturnsAdjustedOnAsync(Session s, Guid billId)
    {
        await using var db = Dbs.Create();
        var bill = await db.Documents.AsNoTracking()
                       .FirstOrDefaultAsync(d => d.Id == billId && d.StoreId == s.StoreId && d.Type == DocType.Sale)
                   ?? throw new PrilarexException("Bill not found.");
        var notes = await ReturnsTakenAsync(db, bill);
        var ids = notes.Select(n => n.Id).ToList();
        // One query for every note's lines, ordered by line number, then split per note below.
        var lines = await db.DocumentLines.AsNoTracking().Where(l => ids.Contains(l.DocumentId)).OrderBy(l => l.LineNo).ToListAsync();
        var taken = new List<ReturnTaken>();
        foreach (var note in notes)
            taken.Add(new ReturnTaken(await CreditOfAsync(db, note),
                [.. lines.Where(l => l.DocumentId == note.Id && l.Qty > 0).Select(l => new ReturnedItem(l.ProductName, l.Qty, l.Unit, l.UnitPrice, l.LineTotal))]));
        return taken;
    }

    private static async Task<ExchangeCredit> CreditOfAsync(PrilarexDb db, Document note)
    {
        // Only reversals of redeemed points count toward what the note gave back.
        var points = await db.LoyaltyEntries.AsNoTracking()
            .Where(e => e.DocumentId == note.Id && e.Kind == LoyaltyKind.RedeemReversal)
            .Select(e => e.Points).ToListAsync();
        return new ExchangeCredit(note.DocNo, CashRefund(note), points.Sum());
    }

    internal static async Task<List<Document>> ReturnsTakenAsync(PrilarexDb db, Document bill) =>
        (await TakenAsync(db, [bill])).GetValueOrDefault(bill.Id) ?? new List<Document>();
}
