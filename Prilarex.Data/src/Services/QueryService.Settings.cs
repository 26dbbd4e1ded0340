using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class QueryService
{
    /// <summary>Returned free quantity per original sale line.</summary>
    public virtual async Task<Dictionary<Guid, decimal>> ReturnedFreeAsync(Guid saleId) =>
        (await ReturnedAsync(saleId)).ToDictionary(x => x.Key, x => x.Value.Free);

    /// <summary>Outbox events held in quarantine, oldest first, at most 200.</summary>
    public virtual async Task<List<OutboxEvent>> QuarantinedAsync()
    {
        var db = dbs.Create();
        try
        {
            // AsNoTracking because the list is only read; capped at 200 to keep the screen
            // bounded, and ordered by Seq so the oldest come first.
            return await db.Outbox.AsNoTracking().Where(o => o.Status == OutboxStatus.Quarantined)
                .OrderBy(o => o.Seq).Take(200).ToListAsync();
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>The shop's standing rules, read fresh.</summary>
    public virtual async Task<StorePolicy> PolicyAsync()
    {
        var db = dbs.Create();
        try { return await SettingsStore.LoadPolicyAsync(db); }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>The settings the shell reads in one go: policy, billing profile, last backup, sync consent and the backup key.</summary>
    public virtual async Task<ShellSettings> ShellAsync()
    {
        var db = dbs.Create();
        try
        {
            var p = await SettingsStore.LoadPolicyAsync(db);
            var bill = await SettingsStore.GetAsync(db, "billing.profile");
            var last = await SettingsStore.GetAsync(db, "backup.last");
            var consent = await SettingsStore.GetAsync(db, "sync.consent");
            // Consent counts only when the stored value is exactly "yes"; a missing or any other
            // value means no relay.
            var relay = consent == "yes";
            var key = await BackupCrypto.LoadAsync(db);
            return new ShellSettings(p, bill, last, relay, BackupCrypto.Describe(key));
        }
        finally { await db.DisposeAsync(); }
    }

    public virtual async Task SaveBillingProfileAsync(Session s, string profileJson)
    {
        // The permission check comes before parsing and any database access, so a refused caller
        // touches nothing.
        if (!s.IsAtLeast(UserRole.Owner))
            throw new PrilarexException("Changing shop settings needs Owner permission. Ask the owner to sign in.");

        // Validated before it is stored, so a half-typed form cannot be saved and then poison every print afterwards.
        System.Text.Json.JsonDocument.Parse(profileJson).Dispose();

        var db = dbs.Create();
        // Written only after the parse above succeeds; invalid JSON throws before any write.
        try { await SettingsStore.SetAsync(db, "billing.profile", profileJson); }
        finally { await db.DisposeAsync(); }
    }
    public virtual async Task SetSyncConsentAsync(Session s)
    {
        if (!s.IsAtLeast(UserRole.Owner))
            throw new PrilarexException("Only the owner can give consent.");

        var db = dbs.Create();
        // Only "yes" is ever written here; this method sets no other value.
        try { await SettingsStore.SetAsync(db, "sync.consent", "yes"); }
        finally { await db.DisposeAsync(); }
    }
    public virtual async Task RecordBackupResultAsync(string value)
    {
        var db = dbs.Create();
        // Trimmed to 300 characters so a long error text cannot grow the setting without bound.
        try { await SettingsStore.SetAsync(db, "backup.last", value.Length > 300 ? value[..300] : value); }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Records a cash-drawer open with its reason, whether or not it succeeded.</summary>
    public virtual async Task RecordDrawerAsync(Session s, string reason, Guid? documentId, bool succeeded)
    {
        var db = dbs.Create();
        try
        {
            db.DrawerEvents.Add(new DrawerEvent
            { At = clock.UtcNow, UserId = s.UserId, Reason = reason.Length > 60 ? reason[..60] : reason, DocumentId = documentId, Succeeded = succeeded });
            await db.SaveChangesAsync();
        }
        finally { await db.DisposeAsync(); }
    }
    /// <summary>Whether a recovery key is stored.</summary>
    public virtual async Task<bool> HasRecoveryKeyAsync()
    {
        var db = dbs.Create();
        try { return await BackupCrypto.LoadAsync(db) != null; }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Stores the recovery key the caller generated, confirmed by the typed-back copy.</summary>
    public virtual async Task SaveRecoveryKeyAsync(Session s, PendingRecoveryKey pending, string typedBack)
    {
        var db = dbs.Create();
        try { await BackupCrypto.SaveAsync(db, s, pending, typedBack, clock); }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Whether a typed key unlocks the stored backup key.</summary>
    /// <remarks>The first successful match also stores a key verifier, once.</remarks>
    public virtual async Task<bool> RecoveryKeyMatchesAsync(string typed)
    {
        var db = dbs.Create();
        try
        {
            var k = await BackupCrypto.LoadAsync(db);
            // Returns false both when no key is stored and when the typed key does not unlock it.
            if (k == null || !BackupCrypto.Unlocks(k, typed)) return false;
            // The verifier is written only if none exists, so later matches never overwrite it.
            if (await BackupCrypto.LoadVerifierAsync(db) == null)
                await BackupCrypto.KeepVerifierAsync(db, k, typed);
            return true;
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Runs the data integrity check; needs Manager permission.</summary>
    public virtual Task<IntegrityReport> IntegrityAsync(Session s)
    {
        // The check throws synchronously, before any Task is created.
        if (!s.IsAtLeast(UserRole.Manager))
            throw new PrilarexException("Checking the data needs Manager permission.");
        return new IntegrityService(dbs).CheckAsync();
    }

    /// <summary>
    /// The active catalogue, read once, with the scan-code index built from it.
    /// </summary>
    public virtual async Task<CatalogIndex> CatalogIndexAsync()
    {
        var db = dbs.Create();
        try
        {
            // AsSplitQuery deliberately: one combined LEFT JOIN over Units and Barcodes multiplies every row by the size of the other child set.
            var products = await db.Products.AsNoTracking()
                .Include(p => p.Units).Include(p => p.Barcodes).Include(p => p.Category)
                .AsSplitQuery()
                .Where(p => p.Active)
                .OrderBy(p => p.NameLower)
                .ToListAsync();

            // The first store row is taken as the shop's settings; none may exist, which
            // RatesWithGst handles.
            var store = await db.Stores.AsNoTracking().FirstOrDefaultAsync();
            var withGst = RatesWithGst(store);

            // Active schemes grouped once per product.
            var schemes = (await db.Schemes.AsNoTracking().Where(x => x.Active).ToListAsync())
                .GroupBy(x => x.ProductId)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<ProductScheme>)g.Select(x => new ProductScheme(x.BuyQty, x.FreeQty, x.From, x.To)).ToList());

            var indexed = products.Select(p => new IndexedProduct(p.Id, p.Sku, p.Name, p.NameLower,
                p.BaseUnit, p.IsLoose, p.SalePrice, p.Mrp, p.TaxRate, p.OnHand, p.Rack, p.TrackBatches,
                p.Units.Select(u => (u.Unit, u.Factor, u.SalePrice)).ToList(), p.Brand,
                p.Category?.Name ?? "", p.DiscountPercent, p.CessRate, p.Discontinued, p.Hidden, p.FastCode,
                p.RateA, p.RateB, p.RateC, p.BuyInPack, p.DefaultSaleQty, p.NegativeStock, p.MaxDiscountPercent, p.PurchaseDiscountPercent,
                schemes.GetValueOrDefault(p.Id),
                MinSaleRate(p, withGst) > 0)).ToList();

            // Scan codes are built from the loaded entities because the projected products no
            // longer include barcodes.
            return new CatalogIndex(indexed, ScanCodes.Index(products), clock.UtcNow);
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Checks a rate against the item's minimum margin, with the cost read fresh. Null when the rate is
    /// fine; a user who may see costs is told how far under, others only that the rate is not allowed.</summary>
    public virtual async Task<string?> BelowMarginAsync(Session s, Guid productId, decimal factor, decimal netRate)
    {
        var db = dbs.Create();
        try
        {
            var item = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId);
            // An unknown product gives no warning rather than an error.
            if (item == null) return null;

            var store = await db.Stores.AsNoTracking().FirstOrDefaultAsync();
            // The per-base-unit minimum is scaled by the unit factor before rounding, so a pack of
            // 12 is compared against twelve times the single-item minimum.
            var minimum = Rounding.UnitPrice(MinSaleRate(item, RatesWithGst(store)) * factor);
            var rate = Rounding.UnitPrice(netRate);
            // Both sides are rounded the same way so that a rate equal to the minimum after
            // rounding is not flagged.
            if (minimum <= 0 || rate >= minimum) return null;

            // Only users who may see costs get the minimum amount and margin; others get a message
            // with no figure from which cost could be worked out.
            return CostRule.Sees(s)
                ? FormattableString.Invariant($"₹{rate:0.00} is below cost + {item.MinMarginPercent:0.##}% margin (₹{minimum:0.00})")
                : FormattableString.Invariant($"₹{rate:0.00} is below the item's minimum margin");
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Whether minimum rates are compared with tax included.</summary>
    private static bool RatesWithGst(Store? store) =>
        store != null && store.Regime == TaxRegime.Regular && store.PriceMode == PriceMode.TaxInclusive;

    /// <summary>
    /// Minimum sale rate for an item, or 0 when no minimum applies. Returning 0 switches the check
    /// off: callers treat a minimum of 0 or less as "no limit". Example: average cost 80, margin
    /// 10%, tax 5%, with GST gives 80 × 110/100 = 88, then 88 × 105/100 = 92.40.
    /// </summary>
    internal static decimal MinSaleRate(Product p, bool withGst)
    {
        // Average cost takes precedence; the last purchase cost is used only when the average is
        // zero or negative.
        var cost = p.AvgCost > 0 ? p.AvgCost : p.LastPurchaseCost;
        if (p.MinMarginPercent <= 0 || cost <= 0) return 0;
        var minimum = cost * (100 + p.MinMarginPercent) / 100;
        return Rounding.UnitPrice(withGst ? minimum * (100 + p.TaxRate) / 100 : minimum);
    }

    /// <summary>Action codes whose owner sign-off is reviewable.</summary>
    public static readonly string[] ReviewActions = ["modify.review", "expense.review", "refund.review", "credit.review", "challan.review", "adjustment.review"];

    /// <summary>
    /// An empty user name is shown as NoLongerHere.
    /// </summary>
    internal static BillStatusWho Enrich(BillHistoryRow r) => new(r.At, r.User != "" ? r.User : NoLongerHere);
}
