using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class SalesService : ServiceBase
{
    private static async Task<SaleRequest> NameDefaultLotsAsync(PrilarexDb db, SaleRequest r, IReadOnlyDictionary<Guid, Product> products)
    {
        // Only unbatched lines need a lot; lines that already carry a BatchId are passed through
        // unchanged below.
        var ids = r.Lines.Where(l => l.BatchId == null)
                         .Select(l => l.ProductId)
                         .Distinct()
                         .ToList();
        if (ids.Count == 0)
        {
            return r;
        }

        // Only lots with an empty batch number are candidates, so products with numbered lots
        // alone leave their lines unbatched.
        var rows = await db.Batches
                           .AsNoTracking()
                           .Where(b => ids.Contains(b.ProductId)
                                       && b.BatchNo == "")
                           .ToListAsync();
        Dictionary<Guid, List<Batch>> lots = rows.GroupBy(b => b.ProductId)
                                                 .ToDictionary(g => g.Key, g => g.ToList());
        // With no candidate lot for any product the request is returned as is rather than rebuilt.
        if (lots.Count == 0)
        {
            return r;
        }

        return r with
        {
            Lines = [.. r.Lines.Select(line =>
                line.BatchId != null
                    ? line
                    : !products.TryGetValue(line.ProductId,
                        out var product)
                        ? line
                        : TaxCalculator.WithDistributionBatch(Services.ItemSaleRuleResolver.Resolve(product, line).All,
                            lots))]
        };
    }

    /// <summary>
    /// The one way a live sale bill is changed: the original bill is credited and a fresh bill is posted in its place.
    /// <para>
    /// A bill on an earlier day can only be changed by a manager. A bill whose regime differs from the place's current one is
    /// replaced as a new bill instead.
    /// </para>
    /// </summary>
    public virtual async Task<PostResult> ModifyAsync(Session s, Guid originalId, SaleRequest r, string reason)
    {
        await using var db = Dbs.Create();

        // A retried request after a lost response returns the earlier result.
        if (await ExistingAsync(db, r.IdempotencyKey) is { } existing)
        {
            return existing;
        }

        await CountApprovalAsync(s, r.Approval, UserRole.Manager);
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        // The key is checked again inside the posting scope because a concurrent retry may have
        // posted between the first check and the scope opening; the first check only skips the
        // scope for the common replay.
        if (await ExistingAsync(db, r.IdempotencyKey) is { } replayed)
        {
            return replayed;
        }

        var doc = await db.Documents.AsNoTracking().Where(d => d.Id == originalId && d.StoreId == s.StoreId).FirstOrDefaultAsync() ?? throw new PrilarexException("Bill not found.");
        if (doc.Type != DocType.Sale)
        {
            throw new PrilarexException("Only sale bills can be modified here.");
        }
        if (await ModifyRefusalAsync(db, doc) is { } refusal)
        {
            throw new PrilarexException(refusal);
        }
        // The refusal check runs before the status check, so its more specific message wins for a
        // bill it refuses.
        if (doc.Status != DocStatus.Posted)
        {
            throw new PrilarexException($"{doc.DocNo} is cancelled or already modified. Open the latest version.");
        }
        if (await ReplacementAsync(db, doc) is { } replacement)
        {
            var latest = await LatestAsync(db, doc);
            throw new PrilarexException($"{doc.DocNo} was already changed: it is replaced by {latest.DocNo}. Open {latest.DocNo} to change it again.");
        }

        // A bill from an earlier day is a manager's decision: it rewrites a day that has been reported.
        var user = await ApproverAsync(db, s, r.Approval, UserRole.Manager);
        var policy = await SettingsStore.LoadPolicyAsync(db);
        var store = await StoreAsync(db, s.StoreId);
        var today = FinancialYear.Today(Clock, store.TimeZone);
        // An older bill passes if the session itself is at least a manager or a manager's approval
        // was given; a same-day bill needs neither.
        if (doc.BusinessDate != today && !s.IsAtLeast(UserRole.Manager) && user is null)
        {
            throw new PrilarexException($"{doc.DocNo} is from {doc.BusinessDate:dd-MM-yyyy}. Modifying an older bill needs manager approval.", "Approval");
        }

        if (ChangesAsNewBill(store.Regime, doc.Regime))
        {
            var (d, cash) = await ReplaceSaleCoreAsync(db, scope, s, doc, r, reason, user, policy);
            await scope.CommitAsync();
            return new PostResult(d.Id, d.DocNo, d.Total, cash, false);
        }
        // Credit-then-post within the same regime: the original is cancelled and the corrected bill posted on its date.
        await CancelCoreAsync(db, scope, s, doc.Id, reason, user, "", doc.BusinessDate);
        // The new bill keeps the original business date, not today, so the day's totals stay on
        // the day it was sold.
        var (nd, ncash) = await PostSaleCoreAsync(db, scope, s, r with
        {
            BusinessDate = doc.BusinessDate
        }, doc, null);
        scope.Audit("document.modify", "Document", doc.Id, $"{doc.DocNo} rev {doc.Revision} -> {nd.Revision} total {Inv.S(doc.Total)} -> {Inv.S(nd.Total)} by {s.UserName}");
        await scope.CommitAsync();
        return new PostResult(nd.Id, nd.DocNo, nd.Total, ncash, false);
    }
}
