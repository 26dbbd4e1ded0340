using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// GST of a saved item, and GST of many items at once.
/// </summary>
public partial class CatalogService
{
    /// <summary>What a scheduled GST change is kept under, in the settings table.</summary>
    public const string GstSchedulePrefix = "gst.rates.";

    /// <summary>The sentence shown to anyone who tries to change a past bill.</summary>
    public const string GstPastWords = "Saved bills are never changed. A new GST % or HSN starts today or on a later day. To correct a bill already saved, use Modify Bill: Melrotro Prilarex makes a credit note and a new bill.";

    /// <summary>The GST % the law allows on a product, the same list the item form offers.</summary>
    public static readonly decimal[] GstRates = { 0m, 0.25m, 3m, 5m, 12m, 18m, 28m, 40m };

    /// <summary>One item, as it is now, for the edit form.</summary>
    public virtual async Task<Product?> GetProductAsync(Guid id)
    {
        await using var db = Dbs.Create();
        return await db.Products.AsNoTracking().Include(p => p.Units).Include(p => p.Barcodes).Include(p => p.Category)
            .FirstOrDefaultAsync(p => p.Id == id);
    }

    /// <summary>All batches of one item, FEFO order (earliest expiry first, no expiry last), for the Batches view.</summary>
    public virtual async Task<IReadOnlyList<Batch>> BatchesAsync(Guid productId)
    {
        await using var db = Dbs.Create();
        var batches = await db.Batches.AsNoTracking().Where(b => b.ProductId == productId).ToListAsync();
        // The sort runs in memory after loading, so a batch with no expiry date sorts as
        // DateOnly.MaxValue and comes last; batches with the same expiry are ordered by BatchNo.
        return batches.OrderBy(b => b.Expiry ?? DateOnly.MaxValue).ThenBy(b => b.BatchNo).ToList();
    }

    /// <summary>What a GST change would touch, without saving anything, so the owner can see it first.</summary>
    public virtual async Task<GstBulkPreview> PreviewGstChangeAsync(Session s, GstBulkRequest r)
    {
        ServiceBase.RequireRole(s, UserRole.Owner, "Changing GST % or HSN of many items");
        CheckGstChange(r);
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        var today = FinancialYear.Today(Clock, store.TimeZone);
        var lines = await GstLinesAsync(db, r);
        var changed = lines.Count(l => l.Skip is null);
        var skipped = lines.Count - changed;
        var todayish = r.EffectiveFrom <= today ? "from today" : $"on {Day(r.EffectiveFrom)}";
        var words = $"{Items(changed)} will change {todayish}."
            + (skipped == 0 ? "" : $" {Items(skipped)} stay as they are (the reason is on each).")
            + (r.EffectiveFrom < today ? $" {GstPastWords}" : "");
        return new GstBulkPreview(lines, changed, words);
    }

    /// <summary>Changes the GST % and HSN of a filtered list of items. Saved bills and stock values are never changed.</summary>
    /// <remarks>
    /// From today takes effect at once. A later day waits under <see cref="GstSchedulePrefix"/>
    /// until that date; a bill made before then prices with the present rate, and a cancel is possible before it.
    /// </remarks>
    public virtual async Task<GstBulkResult> ChangeGstAsync(Session s, GstBulkRequest r)
    {
        ServiceBase.RequireRole(s, UserRole.Owner, "Changing GST % or HSN of many items");
        CheckGstChange(r);
        await using var db = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var store = await StoreAsync(db, s.StoreId);
        var today = FinancialYear.Today(Clock, store.TimeZone);
        // The preview only warns about a past day, but saving refuses it. A day before today would
        // reprice bills that are already saved.
        if (r.EffectiveFrom < today) throw new PrilarexException(GstPastWords, nameof(r.EffectiveFrom));
        // Skipped lines are dropped here, so a schedule lists only the items that would change
        // when it was made. ApplyScheduleAsync checks each one again on the day.
        var changes = (await GstLinesAsync(db, r)).Where(l => l.Skip is null).ToList();
        if (changes.Count == 0) throw new PrilarexException("No item would change. Check the group, company or present GST % chosen.", "Filter");
        var hsn = r.NewHsn?.Trim();
        var items = changes.Select(l => new GstScheduleItem(l.ProductId, l.Name, l.OldRate, l.OldHsn, r.NewRate, hsn)).ToList();
        var schedule = new GstSchedule(
            Guid.CreateVersion7(), r.EffectiveFrom, today, Who(s),
            GstScheduleStatus.Pending, items, Describe(r), null, "", 0);
        // A change from today is applied and saved in one commit with status Applied. It never
        // sits as Pending, so ApplyDueGstChangesAsync cannot apply it a second time.
        if (r.EffectiveFrom == today)
        {
            var applied = await ApplyScheduleAsync(db, scope, schedule);
            schedule = schedule with { Status = GstScheduleStatus.Applied, DoneOn = today, DoneBy = Who(s), Changed = applied };
            scope.Audit("gst.bulk.apply", "GstSchedule", schedule.Id, $"{schedule.What}: {Items(applied)} changed from today");
            await SaveScheduleAsync(db, schedule);
            await scope.CommitAsync();
            return new GstBulkResult(schedule.Id, true, applied, r.EffectiveFrom,
                $"GST changed for {Items(applied)} from today. Bills from now on use the new GST; saved bills keep theirs.");
        }
        scope.Audit("gst.bulk.schedule", "GstSchedule", schedule.Id,
            $"{schedule.What}: {Items(schedule.Items.Count)} from {Day(r.EffectiveFrom)}");
        await SaveScheduleAsync(db, schedule);
        await scope.CommitAsync();
        return new GstBulkResult(schedule.Id, false, schedule.Items.Count, r.EffectiveFrom,
            $"{Items(schedule.Items.Count)} will change on {Day(r.EffectiveFrom)}. Until then bills use the present GST. You can cancel it here before that day.");
    }

    /// <summary>Every GST change, pending ones first, for the Manager's page.</summary>
    public virtual async Task<IReadOnlyList<GstSchedule>> GstSchedulesAsync(Session s)
    {
        ServiceBase.RequireRole(s, UserRole.Manager, "GST changes");
        await using var db = Dbs.Create();
        var all = await SchedulesAsync(db);
        // Pending changes come first, soonest day first. Done and cancelled changes follow, latest
        // day first, because their day number is negated. Id breaks ties, so the order is the same
        // on every load.
        return all.OrderBy(g => g.Status == GstScheduleStatus.Pending ? 0 : 1)
            .ThenBy(g => g.Status == GstScheduleStatus.Pending ? g.EffectiveFrom.DayNumber : -g.EffectiveFrom.DayNumber)
            .ThenBy(g => g.Id)
            .ToList();
    }

    /// <summary>Cancels a GST change that has not happened yet.</summary>
    public virtual async Task CancelGstScheduleAsync(Session s, Guid scheduleId)
    {
        ServiceBase.RequireRole(s, UserRole.Owner, "Cancelling a GST change");
        await using var db = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var store = await StoreAsync(db, s.StoreId);
        var today = FinancialYear.Today(Clock, store.TimeZone);
        var all = await SchedulesAsync(db);
        var schedule = all.FirstOrDefault(x => x.Id == scheduleId)
            ?? throw new PrilarexException("That GST change was not found.");
        if (schedule.Status != GstScheduleStatus.Pending) throw new PrilarexException($"That GST change is already {schedule.Status.ToString().ToLowerInvariant()}.");
        // A change whose day has come may already be applied by ApplyDueGstChangesAsync, so from
        // that day on it can no longer be cancelled.
        if (schedule.EffectiveFrom <= today)
            throw new PrilarexException($"That GST change starts on {Day(schedule.EffectiveFrom)}, so it is due now and cannot be cancelled. To set the items back, make a new change from today.");
        schedule = schedule with { Status = GstScheduleStatus.Cancelled, DoneOn = today, DoneBy = Who(s) };
        await SaveScheduleAsync(db, schedule);
        scope.Audit("gst.schedule.cancel", "GstSchedule", schedule.Id,
            $"{schedule.What}: {Items(schedule.Items.Count)} from {Day(schedule.EffectiveFrom)}, set on {Day(schedule.ScheduledOn)} by {schedule.ScheduledBy}");
        await scope.CommitAsync();
    }

    /// <summary>Applies every GST change whose day has come, and returns the ones applied today for the notice line.</summary>
    public virtual async Task<IReadOnlyList<GstRateNotice>> ApplyDueGstChangesAsync(Session s)
    {
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        var today = FinancialYear.Today(Clock, store.TimeZone);
        var appliedNow = new HashSet<Guid>();
        // A cheap check without a transaction comes first, so that in the usual case with nothing
        // due no posting scope is opened.
        if ((await SchedulesAsync(db)).Any(g => current(g, today)))
        {
            await using var scope = await PostingScope.BeginAsync(db, s, Clock);
            // The list is read again inside the scope, so the changes applied are the ones seen
            // under the same transaction that saves them.
            var all = await SchedulesAsync(db);
            // Due changes run oldest day first, then by Id. When two changes touch the same item,
            // the later one is applied last and its values stay.
            foreach (var g in all.Where(g => current(g, today)).OrderBy(g => g.EffectiveFrom).ThenBy(g => g.Id))
            {
                var done = await ApplyScheduleAsync(db, scope, g);
                await SaveScheduleAsync(db, g with
                {
                    Status = GstScheduleStatus.Applied, DoneOn = today, DoneBy = Who(s), Changed = done,
                });
                scope.Audit("gst.schedule.applied", "GstSchedule", g.Id,
                    $"{g.What}: {Items(done)} changed, as scheduled on {Day(g.ScheduledOn)} by {g.ScheduledBy} from {Day(g.EffectiveFrom)}");
                appliedNow.Add(g.Id);
            }
            await scope.CommitAsync();
        }
        // Applied changes are read again after the commit, so the notice also lists changes
        // another session applied earlier today. Only the ones in appliedNow are marked as applied
        // by this call.
        var rest = await SchedulesAsync(db);
        return rest.Where(g => g.Status == GstScheduleStatus.Applied && g.DoneOn == today)
            .Select(g => new GstRateNotice(g.Id, g.Changed, g.ScheduledOn, g.ScheduledBy, g.EffectiveFrom,
                appliedNow.Contains(g.Id)))
            .ToList();
    }

    private static void CheckGstChange(GstBulkRequest r)
    {
        // An empty string for NewHsn counts as given here, then fails the length check below.
        if (r.NewRate is null && r.NewHsn is null) throw new PrilarexException("Type the new GST % or the new HSN, or both.", nameof(r.NewRate));
        if (r.NewRate is { } rate && !GstRates.Contains(rate)) throw new PrilarexException("Choose a valid GST rate (0, 0.25, 3, 5, 12, 18, 28 or 40).", nameof(r.NewRate));
        var hsn = r.NewHsn?.Trim();
        // HSN is checked after trimming. It must be 4, 6 or 8 ASCII digits; for example " 3004 "
        // passes as "3004".
        if (hsn is not null && ((hsn.Length is not (4 or 6 or 8)) || !hsn.All(char.IsAsciiDigit)))
            throw new PrilarexException("Type the new HSN as 4, 6 or 8 digits, as on the GST rate list.", nameof(r.NewHsn));
    }

    /// <summary>The items the filter reaches, with each one's new GST % and HSN, and a reason where Prilarex will not take it.</summary>
    private static async Task<List<GstBulkLine>> GstLinesAsync(PrilarexDb db, GstBulkRequest r)
    {
        var products = await db.Products.AsNoTracking().Include(p => p.Category).ToListAsync();
        var f = r.Filter;
        var cat = f.Category.Trim();
        var brand = f.Brand.Trim();
        var hsn = f.HsnStartsWith.Trim();
        // When Items is null, no item is picked out by hand and the other filters decide alone. An
        // empty list matches nothing.
        var picked = r.Items is null ? null : r.Items.ToHashSet();
        var newHsn = r.NewHsn?.Trim();
        return products
            .Where(p => (f.IncludeRemoved || p.Active)
                && (cat == "" || string.Equals(p.Category?.Name, cat, StringComparison.OrdinalIgnoreCase))
                && (brand == "" || string.Equals(p.Brand, brand, StringComparison.OrdinalIgnoreCase))
                && (f.CurrentRate is not { } from || p.TaxRate == from)
                && (hsn == "" || p.Hsn.StartsWith(hsn, StringComparison.Ordinal))
                && (picked is null || picked.Contains(p.Id)))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Sku, StringComparer.Ordinal)
            .Select(p =>
            {
                // Where no new rate is given, the item keeps its own rate, so a change of HSN only
                // still runs through Skip.
                var rate = r.NewRate is { } to ? to : p.TaxRate;
                var h = newHsn ?? p.Hsn;
                return new GstBulkLine(p.Id, p.Sku, p.Name, p.Category?.Name ?? "", p.Brand,
                    p.TaxRate, p.Hsn, rate, h, Skip(p, rate, h));
            })
            .ToList();
    }

    /// <summary>Why this line will not take the new GST % or HSN, or nothing if it will: a supply that needs zero GST refuses any other rate.</summary>
    private static string? Skip(Product p, decimal rate, string hsn)
    {
        // An item with a non-default GstSupply must stay at zero GST. Any other rate is refused,
        // whatever the HSN.
        if (p.GstSupply != default(GstSupply) && rate != 0) return ItemRules.NeedsZeroGst(p.GstSupply);
        // A line that would end exactly as it is now is skipped. This also keeps an item that is
        // already up to date from bumping its Version.
        return rate == p.TaxRate && hsn == p.Hsn ? "Already at this GST % and HSN." : null;
    }

    /// <summary>Moves every item a schedule still lists to its new GST % and HSN, unless the item cannot take it.</summary>
    private static async Task<int> ApplyScheduleAsync(PrilarexDb db, PostingScope scope, GstSchedule g)
    {
        var ids = g.Items.Select(i => i.ProductId).ToList();
        var map = await db.Products.Include(p => p.Units).Include(p => p.Barcodes).Include(p => p.Category)
            .Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        var changed = 0;
        foreach (var item in g.Items)
        {
            // An item removed since the change was scheduled is passed over quietly and is not
            // counted.
            if (!map.TryGetValue(item.ProductId, out var p)) continue;
            // The rate and HSN are worked out from the item as it is on the day of applying, not
            // as it was when the change was scheduled.
            var rate = item.NewRate is { } nr ? nr : p.TaxRate;
            var hsn = item.NewHsn ?? p.Hsn;
            if (Skip(p, rate, hsn) is { } kept)
            {
                // A refusal is audited only when the item would really have moved. A line that is
                // already up to date leaves no trail.
                if (rate != p.TaxRate || hsn != p.Hsn) scope.Audit("gst.rate.kept", "Product", p.Id, $"{p.Name}: {kept}");
                continue;
            }
            scope.Audit("gst.rate.change", "Product", p.Id,
                $"{p.Name}: GST {Pct(p.TaxRate)} -> {Pct(rate)}, HSN {HsnText(p.Hsn)} -> {HsnText(hsn)}; from {Day(g.EffectiveFrom)}, set on {Day(g.ScheduledOn)} by {g.ScheduledBy}");
            p.TaxRate = rate;
            p.Hsn = hsn;
            // Version is raised before Emit, so the upserted snapshot carries the new version.
            p.Version++;
            p.UpdatedAt = scope.Now;
            scope.Emit("Product", p.Id, p.Version, "product.upserted", Snapshots.Product(p, p.Category?.Name));
            changed++;
        }
        return changed;
    }

    /// <summary>All scheduled GST changes, in no set order, from the settings table.</summary>
    private static async Task<List<GstSchedule>> SchedulesAsync(PrilarexDb db)
    {
        var values = await db.Settings.AsNoTracking()
            .Where(x => x.Key.StartsWith(GstSchedulePrefix))
            .Select(x => x.Value)
            .ToListAsync();
        // A setting that deserializes to null (for example the JSON literal null) is dropped by
        // OfType rather than failing the whole list.
        return values.Select(v => JsonSerializer.Deserialize<GstSchedule>(v, Prilarex.Core.Json.Options)).OfType<GstSchedule>().ToList();
    }

    /// <summary>Saves one scheduled change, under its own key so two of them never share a line.</summary>
    private static async Task SaveScheduleAsync(PrilarexDb db, GstSchedule g)
    {
        // The "N" format gives 32 hex digits with no dashes. Each schedule gets its own row, and
        // saving it again overwrites that row.
        var key = GstSchedulePrefix + g.Id.ToString("N");
        var json = JsonSerializer.Serialize(g, Prilarex.Core.Json.Options);
        var row = await db.Settings.FindAsync(key);
        // Nothing is saved here. The change is written by the caller's scope commit.
        if (row is null) db.Settings.Add(new Setting { Key = key, Value = json });
        else row.Value = json;
    }

    private static string Describe(GstBulkRequest r)
    {
        var f = r.Filter;
        var g = new[]
        {
            f.Category.Trim() == "" ? null : $"group {f.Category.Trim()}",
            f.Brand.Trim() == "" ? null : $"company {f.Brand.Trim()}",
            f.CurrentRate is { } from ? $"now at GST {Pct(from)}" : null,
            f.HsnStartsWith.Trim() == "" ? null : $"HSN {f.HsnStartsWith.Trim()}…",
        }.OfType<string>().ToList();
        var to = new[]
        {
            r.NewRate is { } rate ? $"GST {Pct(rate)}" : null,
            r.NewHsn is { } hsn ? $"HSN {hsn.Trim()}" : null,
        }.OfType<string>();
        // For example, a filter on group Soaps to 18% with HSN 3401 reads "Items group Soaps to
        // GST 18% and HSN 3401".
        return $"Items {(g.Count == 0 ? "(all)" : string.Join(", ", g))} to {string.Join(" and ", to)}";
    }

    /// <summary>
    /// A blank user name is written as "the owner" in the schedule and in the audit text.
    /// </summary>
    private static string Who(Session s) => s.UserName.Trim() == "" ? "the owner" : s.UserName.Trim();

    private static string Items(int n) => $"{n} item{(n == 1 ? "" : "s")}";

    /// <remarks>Invariant, so the date reads the same on every machine.</remarks>
    private static string Day(DateOnly d) => d.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The format drops zeros that add nothing: 0.25m reads "0.25%", 18m reads "18%" and 0m reads
    /// "0%".
    /// </summary>
    private static string Pct(decimal rate) => rate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";

    private static string HsnText(string hsn) => hsn.Trim() == "" ? "(none)" : hsn.Trim();

    /// <summary>The item's MRP lots, the oldest first, each with its rate and stock on hand.</summary>
    public virtual async Task<IReadOnlyList<LotRow>> LotsAsync(Guid productId)
    {
        await using var db = Dbs.Create();
        var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == productId);
        // An item that is missing, or that MrpLots.Kept rejects, gives an empty list rather than
        // an error.
        if (product is null || !MrpLots.Kept(product)) return Array.Empty<LotRow>();
        // Only batches with an empty BatchNo are MRP lots. Named batches are left out.
        var batches = await db.Batches.AsNoTracking().Where(b => b.ProductId == productId && b.BatchNo == "").ToListAsync();
        return MrpLots.Oldest(batches)
            .Select(b => new LotRow(b.Id, b.Mrp, MrpLots.Rate(b, product.SalePrice), b.OnHand, b.MfgDate, b.Expiry, b.Mrp == product.Mrp))
            .ToList();
    }

    /// <summary>What the form says about changing the item's MRP, given the stock in hand, or null.</summary>
    public virtual async Task<string?> MrpChangeNoteAsync(Guid productId, decimal newMrp)
    {
        await using var db = Dbs.Create();
        var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == productId);
        if (product is null) return null;
        var batches = await db.Batches.AsNoTracking().Where(b => b.ProductId == productId && b.BatchNo == "").ToListAsync();
        // When InHand gives no result, the form shows no note.
        return InHand(product, batches, newMrp) is var (units, value) ? MrpLots.MrpChangeWords(newMrp, units, product.Mrp, value) : null;
    }

}
