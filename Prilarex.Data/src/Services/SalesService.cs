using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Prilarex.Data.Services;

public partial class SalesService : ServiceBase
{
    /// <summary>The audit entry a challan cancel saved unapproved leaves for the owner.</summary>
    public const string ChallanReviewAction = "challan.review";
    public const string ReviewAction = "modify.review";
    public const string RefundReviewAction = "refund.review";
    public const string CreditReviewAction = "credit.review";
    public const string ReturnsAdjustedPrefix = "Returns adjusted: ";
    public const string ReturnsAdjustedLabel = "Returns adjusted";

    private const int MaxExchangeLinks = 1000;
    public const string NoPartyCredit =
        "A challan with no party is billed for cash, UPI or card. For credit, make the challan to a customer.";
    public const string NotPaidInFullCode = "refund.not-paid-in-full";
    public const string PrintedEvent = "document.print";

    /// <summary>
    /// The message that refuses a modify of a bill made from challans.
    /// </summary>
    public static string MadeFromChallans(string billNo) =>
        $"{billNo} was made from challans, so it cannot be modified. " +
        "To change it, cancel the bill: its challans open again, and bill them again.";

    /// <summary>
    /// Whether a modify of this bill must stop: a bill made from challans
    /// cannot be modified.
    /// </summary>
    internal static async Task<string?> ModifyRefusalAsync(PrilarexDb db, Document bill)
    {
        // A non-null result is the message to show; null lets the modify go on.
        return await FromChallansAsync(db, bill.Id) ? MadeFromChallans(bill.DocNo) : null;
    }

    /// <summary>
    /// A challan: the same cart a sale is rung from, kept on paper for an
    /// order that will be billed later.
    /// </summary>
    /// <param name="r">
    /// What the cart, the party and the shopkeeper's note read.
    /// </param>
    /// <returns>
    /// The saved challan and the reference on its paper.
    /// </returns>
    public virtual async Task<PostResult> PostChallanAsync(Session s, ChallanRequest r)
    {
        await using var db = Dbs.Create();
        // This first lookup sits outside the scope, so a repeat returns before any approval is
        // counted or any lock is taken.
        var existing = await ExistingAsync(db, r.IdempotencyKey);
        if (existing is not null) { return existing; }

        await CountApprovalAsync(s, r.Approval, UserRole.Manager);
        await EnsureChallanAccountAsync();
        var scope = await PostingScope.BeginAsync(db, s, Clock);
        try
        {
            // A double click or a retried call saves one challan, not two.
            var raced = await ExistingAsync(db, r.IdempotencyKey);
            if (raced is not null) { return raced; }
            var challan = await PostChallanCoreAsync(db, scope, s, r);
            await scope.CommitAsync();
            // A challan takes no payment here, so the change due is always zero.
            return new(challan.Id, challan.DocNo, challan.Total, 0m, false);
        }
        finally
        {
            // The scope is always disposed, whether or not the commit ran. If an exception is
            // thrown before the commit, nothing is left committed.
            if (scope is not null) { await scope.DisposeAsync(); }
        }
    }

    /// <summary>
    /// The head of a challan bill's tax invoice, before anything is committed:
    /// what the challans come to, so the shopkeeper can see the totals before
    /// he saves.
    /// </summary>
    /// <returns>
    /// The totals of the invoice that would be raised.
    /// </returns>
    /// <exception cref="PrilarexException">
    /// Itemised when the selection holds no challan, a challan is not found or
    /// not open, is already billed elsewhere, or disagrees on party or rate
    /// mode with the others.
    /// </exception>
    public virtual async Task<ChallanBillPreview> PreviewChallanBillAsync(
        Session s, IReadOnlyList<Guid> challanIds)
    {
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        var policy = await SettingsStore.LoadPolicyAsync(db);
        var challans = await OpenChallansAsync(db, s, challanIds);

        // The party is read from the first challan. OpenChallansAsync makes sure that, when
        // several challans are billed, they all carry the same PartyId.
        var party = challans[0].PartyId is { } pid ? await db.Parties.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == pid) : null;
        var (bill, lines) = await PriceChallansAsync(db, store, policy, challans, party);
        return new(party?.Id,
            party?.Name ?? challans[0].PartyName,
            challans.Count, lines.Count, bill.Taxable, bill.Cgst, bill.Sgst,
            bill.Igst, bill.Cess, bill.RoundOff, bill.Total);
    }

    /// <summary>
    /// Lays one or more open challans of one customer over one tax invoice.
    /// </summary>
    /// <returns>
    /// The new bill and the change due on it.
    /// </returns>
    /// <exception cref="PrilarexException">
    /// Itemised when the selection holds no challan, a challan is not found or
    /// not open, is already billed elsewhere, or disagrees with the others on
    /// customer or rate mode.
    /// </exception>
    public virtual async Task<PostResult> BillChallansAsync(Session s, ChallanBillRequest r)
    {
        await using var db = Dbs.Create();
        var existing = await ExistingAsync(db, r.IdempotencyKey);
        if (existing is not null) { return existing; }
        await CountApprovalAsync(s, r.Approval, UserRole.Manager);
        await EnsureChallanAccountAsync();
        var scope = await PostingScope.BeginAsync(db, s, Clock);
        try
        {
            // A double click or a retried call raises one bill, not two.
            var raced = await ExistingAsync(db, r.IdempotencyKey);
            if (raced is not null) { return raced; }
            var (bill, change) = await BillChallansCoreAsync(db, scope, s, r);
            await scope.CommitAsync();
            return new(bill.Id, bill.DocNo, bill.Total, change, false);
        }
        finally
        {
            if (scope is not null) { await scope.DisposeAsync(); }
        }
    }

    /// <summary>
    /// Cancels a challan; a second click or a retried call cancels it once.
    /// </summary>
    /// <returns>The cancelled document.</returns>
    /// <exception cref="PrilarexException">Itemised when the challan is not found in
    /// this store, or when the reason is left blank.</exception>
    public virtual async Task<PostResult> CancelChallanAsync(
        Session s, Guid challanId, string reason, Approval? approval, string idempotencyKey)
    {
        await using var db = Dbs.Create();
        var existing = await ExistingAsync(db, idempotencyKey);
        if (existing is not null) { return existing; }
        // The reason is checked only after the idempotency lookup, so a retry of a cancel that
        // already succeeded returns its result without needing the reason again.
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new PrilarexException("Enter the reason for cancelling.", "Reason", null);
        }
        await CountApprovalAsync(s, approval, UserRole.Manager);
        var scope = await PostingScope.BeginAsync(db, s, Clock);
        try
        {
            var another = await ExistingAsync(db, idempotencyKey);
            if (another is not null) { return another; }
            var challan = await db.Documents.AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == challanId && d.StoreId == s.StoreId);
            if (challan is null || !ChallanRules.Is(challan.Type))
            {
                throw new PrilarexException("Challan not found. Open the list of challans again.");
            }
            var approver = await ApproverAsync(db, s, approval, UserRole.Manager);
            var doc = await CancelCoreAsync(db, scope, s, challanId, reason, approver, idempotencyKey);
            // No approver for this move: the note says who, how much and why,
            // so the owner does not have to open the challan to know it is worth a look.
            if (!s.IsAtLeast(UserRole.Manager) && approver is null)
            {
                scope.Audit(ChallanReviewAction, "Document", challan.Id,
                    $"{s.UserName} cancelled challan {challan.DocNo} (₹{Prilarex.Core.Inv.Inr(challan.Total)}), reason: {reason}. " +
                    "Saved, for the owner to review.");
            }
            await scope.CommitAsync();
            return new(doc.Id, doc.DocNo, doc.Total, 0m, false);
        }
        finally
        {
            if (scope is not null) { await scope.DisposeAsync(); }
        }
    }

    /// <summary>
    /// Whether challans were billed into the bill with this id.
    /// </summary>
    internal static async Task<bool> FromChallansAsync(PrilarexDb db, Guid billId) =>
        (await ChallanNosAsync(db, billId)).Count > 0;

    /// <summary>Adds the system chart's accounts when the challan account is
    /// missing from the books.</summary>
    private async Task EnsureChallanAccountAsync()
    {
        await using var db = Dbs.Create();
        // A quick read without a lock comes first. The write lock and transaction are paid for
        // only when account 1210 is missing.
        if (!await db.Accounts.AsNoTracking().AnyAsync(a => a.Code == "1210"))
        {
            await using var tx = await db.Database.BeginTransactionAsync();
            // Taking the posting write lock before adding the chart keeps concurrent callers from
            // adding the accounts at the same time.
            await PostingScope.WriteLockAsync(db);
            await SystemChart.EnsureAccountsAsync(db);
            await tx.CommitAsync();
        }
    }

    /// <summary>
    /// Prices the challans' lines into one bill's worth, each line kept with
    /// its challan and its product.
    /// </summary>
    private static async Task<(Prilarex.Core.BillResult Bill,
        List<(Document Challan, DocumentLine Line, Product Product)> Lines)>
        PriceChallansAsync(
        PrilarexDb db, Store store, StorePolicy policy, List<Document> challans,
        Party? party)
    {
        // Lines are flattened challan by challan, each in its own LineNo order. The challans
        // arrive already sorted, so the bill's line order is the same on every run.
        var challanLines = challans.SelectMany(
            c => c.Lines.OrderBy(l => l.LineNo).Select(l => (Challan: c, Line: l))).ToList();
        var productIds = challanLines.Select(x => x.Line.ProductId).Distinct().ToList();
        // Every line's product must come back from this query. The indexers below throw
        // KeyNotFoundException for a product that is not found.
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        var inputs = challanLines.Select(x => new Prilarex.Core.BillLineInput
        {
            Qty = x.Line.Qty, UnitPrice = x.Line.UnitPrice,
            // Back to the two numbers a line prices from: the percentage, and
            // the flat amount the line's discount holds beyond it.
            ItemDiscountPercent = x.Line.DiscountPercent,
            ItemDiscountAmount = x.Line.ItemDiscount
                - Prilarex.Core.Rounding.Money(x.Line.Gross * x.Line.DiscountPercent / 100m),
            TaxRatePercent = products[x.Line.ProductId].TaxRate,
            CessRatePercent = products[x.Line.ProductId].CessRate,
            Scheme = x.Line.FreeQty > 0m && x.Line.FreeQty < x.Line.Qty
                ? new Prilarex.Core.BuyXGetY(x.Line.Qty - x.Line.FreeQty, x.Line.FreeQty) : null,
        }).ToList();

        Prilarex.Core.BillResult bill;
        try
        {
            bill = Prilarex.Core.BillCalculator.Compute(new Prilarex.Core.BillInput
            {
                Lines = inputs, Regime = store.Regime,
                PriceMode = challans[0].PriceMode,
                Supply = SupplyFor(store, party), RoundOffStep = policy.RoundOffStep,
            });
        }
        catch (Prilarex.Core.BillingException x) { throw new PrilarexException(x.Message); }
        catch (OverflowException) { throw PrilarexDb.TooLarge(); }
        return (bill, challanLines
            .Select(x => (x.Challan, x.Line, products[x.Line.ProductId])).ToList());
    }

    /// <summary>
    /// The challans a bill would take: every one must be one, of this store,
    /// and still open; they must name one customer between them and share one
    /// rate mode, and none of them may already be billed into a live invoice.
    /// </summary>
    /// <returns>The challans, oldest first.</returns>
    /// <exception cref="PrilarexException">Itemised when any of those does not hold.</exception>
    private static async Task<List<Document>> OpenChallansAsync(
        PrilarexDb db, Session s, IReadOnlyList<Guid> challanIds)
    {
        // Duplicate ids are removed first, so that the count compared after the query matches the
        // number of distinct challans.
        var ids = challanIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            throw new PrilarexException("Mark the challans to bill (Space), then press Enter.");
        }
        var challans = await db.Documents.Include(d => d.Lines).AsNoTracking()
            .Where(d => ids.Contains(d.Id) && d.StoreId == s.StoreId).ToListAsync();
        // A missing id, an id from another store, or a document that is not a challan all give the
        // same message.
        if (challans.Count != ids.Count || challans.Any(c => !ChallanRules.Is(c.Type)))
        {
            throw new PrilarexException("Challan not found. Open the list of challans again.");
        }
        // And in a fixed order, so the number on the paper, the lines and the
        // audit entry are the same wherever the bill is raised.
        challans = [.. challans.OrderBy(c => c.BusinessDate)
            .ThenBy(c => c.PostedAt).ThenBy(c => c.DocNo)];

        // The checks run in the sorted order, so when several challans fail, the oldest one is
        // named in the message.
        if (challans.FirstOrDefault(c => c.Status != DocStatus.Posted) is { } cancelled)
        {
            throw new PrilarexException($"{cancelled.DocNo} is cancelled. Leave it out.");
        }
        var billed = await BilledInAsync(db, ids);
        if (challans.FirstOrDefault(c => billed.ContainsKey(c.Id)) is { } taken)
        {
            throw new PrilarexException(
                $"{taken.DocNo} is already billed in {billed[taken.Id]}. A challan is billed once.");
        }
        if (challans.Count > 1)
        {
            // With more than one challan, every challan must name a party and all must name the
            // same one; a single challan may have no party and is billed alone.
            if (challans.Any(c => c.PartyId is null)
                || challans.Select(c => c.PartyId).Distinct().Count() > 1)
            {
                throw new PrilarexException(
                    "One bill takes the challans of one party. " +
                    "Mark one party's challans only; a challan with no party is billed alone.");
            }
        }
        if (challans.Select(c => c.PriceMode).Distinct().Count() > 1)
        {
            throw new PrilarexException(
                "These challans were made with different rate settings (with and without GST). " +
                "Bill them one at a time.");
        }
        return challans;
    }
}
