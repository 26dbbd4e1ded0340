/*
 * Checks and saves edits to items, customers and suppliers, and lists or searches them. Each
 * public method creates its own PrilarexDb and disposes it in a finally block, so calls share only
 * the injected factory and clock. Item and party changes open a PostingScope, bump the row's
 * Version and UpdatedAt, write an audit entry, emit a snapshot event and then commit. Reads use
 * no-tracking queries. Removal only flips Active, and is refused while stock or balance is not
 * zero.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// Maintain items and customers and suppliers: add, change, remove. Removing never deletes a row — it sets
/// Active = false, so invoices and account history keep pointing at it. Every change is logged and queued for
/// the other computers.
/// </summary>
public partial class CatalogService : ServiceBase
{
    public CatalogService(DbFactory dbs, IClock clock) : base(dbs, clock) { }

    /// <summary>
    /// An ordinary e-mail shape: text@text.text, and no space inside. This checks the shape, not whether the
    /// mail box exists.
    /// </summary>
    private static readonly Regex EmailShape = new(@"^[^\s@]+@[^\s@]+\.[^\s@]+$");

    /// <summary>
    /// The checks Marg has on the same fields: the fast code, Rate-A to Rate-C against the MRP, the default
    /// sale qty, the maximum and reorder levels, the reorder days and the discount and margin percentages.
    /// </summary>
    private static void CheckMargFields(ProductEdit e)
    {
        // A null fast code skips the check. Otherwise the text from ItemRules becomes the message,
        // and the field name tells the screen which box to mark.
        if (e.FastCode is { } fast && ItemRules.FastCodeProblem(fast) is { } fastProblem)
            throw new PrilarexException(fastProblem, nameof(e.FastCode));

        // A null rate is skipped. The loop stops at the first rate that fails against the MRP, so
        // a Rate-B problem shows only once Rate-A passes.
        foreach (var (label, rate, field) in new (string, decimal?, string)[]
                 { ("Rate-A", e.RateA, nameof(e.RateA)), ("Rate-B", e.RateB, nameof(e.RateB)),
                   ("Rate-C", e.RateC, nameof(e.RateC)) })
            if (rate is { } r && ItemRules.PriceProblem(label, r, e.Mrp) is { } rateProblem)
                throw new PrilarexException(rateProblem, field);

        if (e.DefaultSaleQty is { } defaultQty)
        {
            // Both bounds are allowed. A value that Rounding.Quantity changes has too many
            // decimals and is refused; by the message, 2.5 passes and 2.5001 fails.
            if (defaultQty is < 0 or > 1000000 || Rounding.Quantity(defaultQty) != defaultQty)
                throw new PrilarexException("Default sale qty looks wrong: a quantity of at most 3 decimals.", nameof(e.DefaultSaleQty));
        }
        // These two levels are checked only for range (0 to 1,000,000 inclusive), not for
        // decimals.
        foreach (var (label, level, field) in new (string, decimal?, string)[]
                 { ("Maximum qty", e.MaxQty, nameof(e.MaxQty)), ("Reorder qty", e.ReorderQty, nameof(e.ReorderQty)) })
            if (level is { } l && l is < 0 or > 1000000)
                throw new PrilarexException($"{label} looks wrong: check it.", field);
        // 0 and 366 are both accepted.
        if (e.ReorderDays is { } days && days is < 0 or > 366)
            throw new PrilarexException("Days must be from 0 to 366 (days of sales to keep in stock).", nameof(e.ReorderDays));
        // The upper bound is exclusive: 99.99 passes and 100 fails. The field keys here are fixed
        // strings, not nameof.
        foreach (var (label, pct, field) in new (string, decimal?, string)[]
                 { ("Maximum discount %", e.MaxDiscountPercent, "MaxDiscount"),
                   ("Purchase discount %", e.PurchaseDiscountPercent, "PurchaseDiscount") })
            if (pct is { } d && d is < 0 or >= 100)
                throw new PrilarexException($"{label} must be from 0 to 99.", field);
        // 0 and 1000 are both accepted.
        if (e.MinMarginPercent is { } margin && margin is < 0 or > 1000)
            throw new PrilarexException("Minimum margin % must be from 0 to 1000.", "MinMargin");
    }

    /// <summary>The message for a barcode that another item already carries.</summary>
    private static async Task<string> ClashMessageAsync(PrilarexDb db, Barcode clash)
    {
        // FirstAsync throws if no product row has the clashing barcode's ProductId. The row is
        // only read for the message, so it is not tracked.
        var owner = await db.Products.AsNoTracking().FirstAsync(x => x.Id == clash.ProductId);
        // The wording depends on whether the owner is active, because a removed owner must be
        // brought back or cleared first.
        return owner.Active
            ? $"Barcode {clash.Code} is already on {owner.Name} ({owner.Sku}). Check the pack, or remove it from that item first."
            : $"Barcode {clash.Code} is on {owner.Name} ({owner.Sku}), which was removed. Bring it back (Item list › F9 › Del), or remove the barcode from it first.";
    }

    /// <summary>
    /// Add one barcode to an item. A manager, or a manager's approval, is needed. False if the item already has it.
    /// </summary>
    public virtual async Task<bool> AddBarcodeAsync(Session s, Guid productId, string code, Approval? approval = null)
    {
        // The code is trimmed first, so "  12345 " becomes "12345", which is 5 characters and
        // passes. After trimming, 4 to 48 characters with no whitespace inside are accepted.
        string c = code.Trim();
        if (c.Length < 4 || c.Length > 48 || c.Any(char.IsWhiteSpace))
            throw new PrilarexException("That does not look like a barcode. Scan it again.", "Barcode");
        // This runs before the scope opens, so it happens even when the item later turns out
        // missing or the barcode clashes.
        await CountApprovalAsync(s, approval, UserRole.Manager);

        PrilarexDb db = Dbs.Create();
        try
        {
            await using var scope = await PostingScope.BeginAsync(db, s, Clock);
            User? approver = await ApproverAsync(db, s, approval, UserRole.Manager);
            // A manager or owner session needs no approver. For anyone else, the message tells a
            // missing approval apart from one that was given but not accepted.
            if (!s.IsAtLeast(UserRole.Manager) && approver == null)
                throw new PrilarexException(approval is null
                    ? "Adding a barcode needs a manager. Ask the manager or owner to approve with their PIN or passphrase."
                    : "Approval not accepted: PIN or passphrase is wrong for that user, or the user is not a manager.");

            // Barcodes are loaded for the duplicate check below, and Category for the snapshot
            // name.
            var p = await db.Products.Include(x => x.Units).Include(x => x.Barcodes).Include(x => x.Category)
                        .FirstOrDefaultAsync(x => x.Id == productId)
                ?? throw new PrilarexException("Item not found.");
            // The item already carries this code, so the method returns false. The scope is
            // disposed without commit, so no audit is written and the version is unchanged.
            if (p.Barcodes.Any(b => b.Code == c))
                return false;

            // This looks across all items, removed ones too, because another owner of the same
            // code is refused with ClashMessageAsync.
            var clash = await db.Barcodes.FirstOrDefaultAsync(b => b.Code == c);
            if (clash != null)
                throw new PrilarexException(await ClashMessageAsync(db, clash), "Barcode");

            await ScanCodes.CheckAsync(db, p.Id, null, [c]);
            ItemParts.AddBarcode(db, s.StoreId, p.Id, c, null);
            // Version is raised before Emit, so the event carries the new number.
            p.Version++;
            p.UpdatedAt = scope.Now;
            // The audit text names the approver only when an approval was used.
            scope.Audit("barcode.add", "Product", p.Id,
                c + " → " + p.Name + (approver == null ? "" : " (approved by " + approver.Username + ")"));
            scope.Emit("Product", p.Id, p.Version, "product.upserted", Snapshots.Product(p, p.Category?.Name));
            await scope.CommitAsync();
            return true;
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// An item with the same name as this one, active ones first, or null. Removed items count too.
    /// </summary>
    public virtual async Task<SameNameItem?> SameNameItemAsync(string name, Guid? exceptId)
    {
        // A name whose key is empty returns null without opening the database.
        string key = SameNameRule.Key(name);
        if (key == "") return null;

        PrilarexDb db = Dbs.Create();
        try
        {
            // The query narrows candidates in SQL. The exact match is decided in memory with
            // SameNameRule.Key, which is applied to both sides.
            var candidates = await SameNameRule.WhereMaybeSameName(
                db.Products.AsNoTracking().Where(x => exceptId == null || x.Id != exceptId),
                x => x.NameLower, [name]).ToListAsync();
            // Active items sort as 0 and removed ones as 1, so an active match wins; among items
            // of equal status, the query order is kept.
            var found = candidates.Where(x => SameNameRule.Key(x.NameLower) == key)
                .OrderBy(x => !x.Active ? 1 : 0).FirstOrDefault();
            // The last argument is true when the match found is a removed item.
            return found == null ? null : new SameNameItem(found.Id, found.Sku, found.Name, !found.Active);
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Add a new customer or supplier, or change an existing one. Returns its id.</summary>
    public virtual async Task<Guid> SavePartyAsync(Session s, PartyEdit e)
    {
        if (string.IsNullOrWhiteSpace(e.Name))
            throw new PrilarexException("Enter the name.", "Name");
        ServiceBase.CheckName(e.Name, "Name");
        // Adding a supplier, or editing any party, needs Manager. A new customer needs no
        // particular role here.
        if (e.Kind == PartyKind.Supplier || e.Id is not null)
            ServiceBase.RequireRole(s, UserRole.Manager, "Editing parties");

        // The values returned by PartyGstRule, not the raw input, are what get saved below.
        var (gstin, state, reg) = PartyGstRule.Check(e.Gstin, e.StateCode, e.RegType);
        if (e.CreditLimit < 0)
            throw new PrilarexException("Credit limit cannot be negative.", "CreditLimit");
        // 0 means no limit, as the message says. 999 is the largest value accepted.
        if (e.CreditDays is < 0 or > 999)
            throw new PrilarexException("Credit days: type a number of days from 0 (no limit) to 999.", "CreditDays");
        // An empty e-mail is allowed. Anything else must match EmailShape after trimming.
        string email = e.Email.Trim();
        if (email != "" && !EmailShape.IsMatch(email))
            throw new PrilarexException("The e-mail is not complete. Type it as name@example.com, or leave it empty.", "Email");
        ServiceBase.CheckName(e.Area, "Area");
        ServiceBase.CheckName(e.Route, "Route");
        // A null or 0 rate level needs no role. Any other value needs Manager.
        if (e.RateLevel is { } level && level != 0)
            ServiceBase.RequireRole(s, UserRole.Manager, "Setting a customer's rate level");

        PrilarexDb db = Dbs.Create();
        try
        {
            await using var scope = await PostingScope.BeginAsync(db, s, Clock);

            Party p;
            // For an edit, the party is loaded and keeps its stored Kind. A new party gets a
            // version-7 id and the requested Kind.
            if (e.Id is { } id)
                p = await db.Parties.FindAsync(id) ?? throw new PrilarexException("Party not found.");
            else
                p = db.Parties.Add(new Party { Id = Guid.CreateVersion7(), StoreId = s.StoreId, Kind = e.Kind }).Entity;

            // Only digits are kept, so "(0) 12-34" is stored as "01234".
            string phone = new string(e.Phone.Where(char.IsDigit).ToArray());
            // Only customers are checked for a repeated mobile number, removed ones included. p.Id
            // excludes the party being saved.
            if (phone != "" && e.Kind == PartyKind.Customer &&
                await db.Parties.AnyAsync(x => x.Phone == phone && x.Kind == PartyKind.Customer && x.Id != p.Id))
                throw new PrilarexException("A customer with this mobile number is already saved. Press Esc, then type the number in the search to find them.", "Phone");

            string name = e.Name.Trim();
            string key = SameNameRule.Key(name);
            // The same-name check runs unless the caller has confirmed it with SameNameOk, or
            // unless an edit leaves the name key unchanged. A change that keeps the key, such as a
            // spelling in different case if the key ignores case, passes without a prompt.
            if (!e.SameNameOk && (e.Id is null || SameNameRule.Key(p.Name) != key))
            {
                var others = await SameNameRule.WhereMaybeSameName(
                    db.Parties.AsNoTracking().Where(x => x.Kind == e.Kind && x.Id != p.Id),
                    x => x.Name.ToLower(), [name]).Select(x => x.Name).ToListAsync();
                // The first other party of the same kind whose key matches is named in the
                // message.
                string? same = others.FirstOrDefault(x => SameNameRule.Key(x) == key);
                if (same != null)
                    throw new PrilarexException($"Another {(e.Kind == PartyKind.Customer ? "customer" : "supplier")} is already saved as {same}.",
                        "DuplicateName");
            }

            p.Name = name;
            p.Phone = phone;
            p.Address = e.Address;
            p.Gstin = gstin;
            p.StateCode = state;
            p.CreditLimit = e.CreditLimit;
            p.Active = e.Active;
            p.RegType = reg;
            p.Area = e.Area.Trim();
            p.Route = e.Route.Trim();
            p.Phone2 = new string(e.Phone2.Where(char.IsDigit).ToArray());
            p.Email = email;
            p.CreditDays = e.CreditDays;
            // A null rate level leaves the stored value as it is.
            if (e.RateLevel is { } rateLevel)
                p.RateLevel = rateLevel;
            p.Version++;
            p.UpdatedAt = scope.Now;

            // The action name depends on whether an id was given, that is, whether this was an
            // edit or a new party.
            scope.Audit(e.Id is null ? "party.create" : "party.update", "Party", p.Id, p.Name);
            scope.Emit("Party", p.Id, p.Version, "party.upserted", Snapshots.Party(p));
            await scope.CommitAsync();
            return p.Id;
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Hide or restore an item.</summary>
    public virtual async Task SetProductActiveAsync(Session s, Guid id, bool active)
    {
        // The role is checked before any database work.
        ServiceBase.RequireRole(s, UserRole.Manager, active ? "Bringing back an item" : "Removing an item");
        PrilarexDb db = Dbs.Create();
        try
        {
            await using var scope = await PostingScope.BeginAsync(db, s, Clock);
            var p = await db.Products.Include(x => x.Category).FirstOrDefaultAsync(x => x.Id == id)
                ?? throw new PrilarexException("Item not found.");

            // If the item is already in the wanted state, nothing is saved, audited or emitted, so
            // calling this twice is harmless.
            if (p.Active != active)
            {
                // Only removal is blocked by stock; bringing an item back is allowed at any stock
                // level. The format shows up to 3 decimals.
                if (!active && p.OnHand != 0)
                    throw new PrilarexException($"{p.Name} has {p.OnHand:0.###} {p.BaseUnit} in stock. Bring the stock to 0 first (Insert = Add / less stock), then remove it.");
                p.Active = active;
                p.Version++; p.UpdatedAt = scope.Now;
                scope.Audit(active ? "product.restore" : "product.remove", "Product", p.Id, p.Name);
                scope.Emit("Product", p.Id, p.Version, "product.upserted", Snapshots.Product(p, p.Category?.Name));
                await scope.CommitAsync();
            }
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Remove or restore a customer or supplier.</summary>
    public virtual async Task SetPartyActiveAsync(Session s, Guid id, bool active)
    {
        ServiceBase.RequireRole(s, UserRole.Manager, active ? "Bringing back a customer or supplier" : "Removing a customer or supplier");
        PrilarexDb db = Dbs.Create();
        try
        {
            await using var scope = await PostingScope.BeginAsync(db, s, Clock);
            var p = await db.Parties.FindAsync(id) ?? throw new PrilarexException("Customer or supplier not found.");
            if (p.Active != active)
            {
                // A balance of either sign blocks removal. Math.Abs keeps the amount in the
                // message positive.
                if (!active && p.Balance != 0)
                    throw new PrilarexException($"{p.Name} has a balance of ₹{Math.Abs(p.Balance):0.00}. Settle it first (Money received / Money paid), then remove.");
                p.Active = active;
                p.Version++; p.UpdatedAt = scope.Now;
                scope.Audit(active ? "party.restore" : "party.remove", "Party", p.Id, p.Name);
                scope.Emit("Party", p.Id, p.Version, "party.upserted", Snapshots.Party(p));
                await scope.CommitAsync();
            }
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Removed items, to bring back with F9.</summary>
    public virtual async Task<List<IndexedProduct>> RemovedProductsAsync(string text, int take = 300)
    {
        PrilarexDb db = Dbs.Create();
        try
        {
            var q = db.Products.AsNoTracking().Include(p => p.Category).Where(p => !p.Active);
            // The text is lowered to match NameLower. For the SKU it is upper-cased and compared
            // exactly, so "ab12" finds SKU "AB12".
            string t = text.Trim().ToLowerInvariant();
            // The backslash passed as the third argument is the escape character that EscapeLike
            // uses.
            if (t != "") q = q.Where(p => EF.Functions.Like(p.NameLower, "%" + EscapeLike(t) + "%", "\\") || p.Sku == t.ToUpper());
            var rows = await q.OrderBy(p => p.NameLower).Take(take).ToListAsync();
            // Fields this list does not need are filled with zeros, an empty array, false and
            // null.
            return rows.Select(p => new IndexedProduct(p.Id, p.Sku, p.Name, p.NameLower, p.BaseUnit, p.IsLoose,
                p.SalePrice, p.Mrp, p.TaxRate, p.OnHand, p.Rack, p.TrackBatches, Array.Empty<(string, decimal, decimal?)>(), p.Brand, p.Category?.Name ?? "",
                0m, 0m, p.Discontinued, p.Hidden, p.FastCode, 0m, 0m, 0m, false, 0m, NegativeStock.Shop, 0m, 0m, null, false)).ToList();
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// Save a buy-X-get-Y scheme for one item, as the new active one: any other scheme on that
    /// item stops being the active one.
    /// </summary>
    public virtual async Task<Guid> SaveSchemeAsync(Session s, Guid productId,
        decimal buy, decimal free, DateOnly from, DateOnly to)
    {
        ServiceBase.RequireRole(s, UserRole.Manager, "Schemes");
        // Both quantities must be positive. A start and end on the same day are allowed.
        if (buy <= 0 || free <= 0)
            throw new PrilarexException("Enter buy and free quantities, e.g. 2 + 1.");
        if (to < from)
            throw new PrilarexException("End date is before start date.");

        PrilarexDb db = Dbs.Create();
        try
        {
            // Every active scheme on the item is switched off in the same SaveChanges as the new
            // one, so both changes are stored together.
            foreach (var old in await db.Schemes.Where(x => x.ProductId == productId && x.Active).ToListAsync())
                old.Active = false;
            var scheme = new Scheme
            {
                Id = Guid.CreateVersion7(), StoreId = s.StoreId, ProductId = productId,
                BuyQty = buy, FreeQty = free, From = from, To = to,
            };
            db.Schemes.Add(scheme);
            // The audit row is added directly to the context with Clock.UtcNow, because no
            // PostingScope is used here.
            db.AuditLogs.Add(new AuditLog { StoreId = s.StoreId, At = Clock.UtcNow,
                UserId = s.UserId, Action = "scheme.save", EntityType = "Product", EntityId = productId,
                Details = $"{buy}+{free} {from}..{to}" });
            await db.SaveChangesAsync();
            return scheme.Id;
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Escape all LIKE metacharacters so a search of '50%' is a literal '50%'.</summary>
    private static string EscapeLike(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>Search this kind of party by part of the name or the mobile number.</summary>
    public virtual async Task<IReadOnlyList<Party>> SearchPartiesAsync(PartyKind kind, string text, int take = 50, bool removed = false)
    {
        PrilarexDb db = Dbs.Create();
        try
        {
            string t = text.Trim();
            // With removed false only active parties are listed, and with removed true only
            // removed ones.
            var q = db.Parties.AsNoTracking().Where(p => p.Kind == kind && p.Active == !removed);
            if (t != "")
            {
                string like = "%" + EscapeLike(t) + "%";
                // Text made only of digits searches both phone columns; any other text searches
                // the name. So "98" looks in the phones, and "Shop 9" looks in the name.
                q = t.All(char.IsDigit)
                    ? q.Where(p => EF.Functions.Like(p.Phone, like, "\\") || EF.Functions.Like(p.Phone2, like, "\\"))
                    : q.Where(p => EF.Functions.Like(p.Name, like, "\\"));
            }
            // Results are sorted by name and cut to take, which defaults to 50.
            return await q.OrderBy(p => p.Name).Take(take).ToListAsync();
        }
        finally { await db.DisposeAsync(); }
    }
}
