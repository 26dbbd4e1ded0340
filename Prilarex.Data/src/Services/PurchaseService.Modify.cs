using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

public partial class PurchaseService : ServiceBase
{
    /// <summary>
    /// Correct a bill whose lines were entered wrong. A running bill is never edited: its stock has
    /// moved on, and the corrected figures are whatever comes out of posting AGAIN. So changing a
    /// bill is two things done together and undone together: the old bill is cancelled, and the
    /// corrected bill is posted in its place on the original's date.
    /// </summary>
    public virtual async Task<PostResult> ModifyPurchaseAsync(
        Session s, Guid originalId, PurchaseRequest r, string reason, CancellationToken ct = default)
    {
        RequireRole(s, UserRole.Manager, "Changing a purchase bill");
        await using var db = Dbs.Create();
        // A key already posted returns its earlier result before any role-free checks run, so a
        // resubmitted form never fails validation.
        if (await SalesService.ExistingAsync(db, r.IdempotencyKey) is { } done) return done;
        if (r.Lines.Count == 0) throw new PrilarexException("Add at least one item.");
        if (string.IsNullOrWhiteSpace(r.SupplierInvoiceNo))
            throw new PrilarexException("Enter the supplier's bill number.", field: "BillNo");

        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        // Checked again once the posting lock is held: a second submission with the same key that
        // passed the first check while another was posting now gets that earlier result instead of
        // posting twice.
        if (await SalesService.ExistingAsync(db, r.IdempotencyKey) is { } again) return again;

        // Read the original under the lock. NoTracking, and the original's date is taken from it
        // rather than from the corrected form: a date typed there must not stand in for a bill that
        // was dated the day it was first keyed in.
        var d = await db.Documents.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == originalId && d.StoreId == s.StoreId)
            ?? throw new PrilarexException("Purchase bill not found.");
        if (d.Type != DocType.Purchase) throw new PrilarexException("Only purchase bills can be changed here.");
        // Only a Posted bill can be corrected, so a bill cancelled or replaced by an earlier
        // correction cannot be corrected twice.
        if (d.Status != DocStatus.Posted)
            throw new PrilarexException($"{d.DocNo} is cancelled or already changed. Open the latest version.");

        // The prices each line of the OLD bill was taken at, handed on to the corrected bill.
        var kept = await KeptPricesAsync(db, d.Id);

        // Cancel the original first, so the corrected bill is posted with the original no longer on record.
        await new SalesService(Dbs, Clock).CancelInScopeAsync(db, scope, s, d.Id, reason, d.BusinessDate);

        var replacement = await PostPurchaseCoreAsync(db, scope, s,
            r with { BusinessDate = d.BusinessDate }, d, kept);

        scope.Audit("document.modify", "Document", d.Id,
            $"{d.DocNo} rev {d.Revision} -> {replacement.Revision} " +
            $"total {Inv.S(d.Total)} -> {Inv.S(replacement.Total)} by {s.UserName}");
        // Nothing is kept until this commit: the cancel, the corrected bill and the audit row all
        // stand or all fall together.
        await scope.CommitAsync();
        // The zero and false are fixed for every correction.
        return new PostResult(replacement.Id, replacement.DocNo, replacement.Total, 0m, false);
    }
}
