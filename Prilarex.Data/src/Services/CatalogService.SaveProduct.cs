/*
 * Saves one product from a partial edit form inside a single posting scope. Permission, field
 * widths, prices and GST rate are checked first; only then are a database context and scope
 * opened, the approver confirmed and the product loaded or created. Every code the item would
 * answer to (item code, fast search code, barcodes) is checked against the database. A form field
 * sent as null falls back to the stored value, so only sent fields change. Audit entries for an
 * existing item are written before the new values replace the old. Barcodes and packs are then
 * reconciled with the form, an upsert event is emitted and the scope committed.
 */
namespace Prilarex.Data.Services;

using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

/// <summary>
/// Items, their codes and their other selling sizes (the "packs": a case of 12, a box of 100).
/// The check, the change and the audit happen together in one transaction, a field that was left
/// out of the form is left alone, and a duplicate is found by looking in the database, not in what
/// was loaded onto the screen.
/// </summary>
public partial class CatalogService : ServiceBase
{
    /// <summary>
    /// Saves an item: its shown fields, its barcodes and its other selling sizes. Returns its id.
    /// An existing item arrives as an object holding only the fields its screen showed
    /// (<see cref="ProductEdit"/>): a field that screen never showed is left as it is.
    /// </summary>
    public virtual async Task<Guid> SaveProductAsync(Session s, ProductEdit e)
    {
        // A non-manager can go on only when the form carries an approval; whether that approval
        // names a real manager with the right secret is checked further down, once the approver
        // has been looked up.
        if (!s.IsAtLeast(UserRole.Manager) && e.Approval == null)
        {
            throw new PrilarexException(
                "Creating or changing items needs a manager. Ask the manager or owner to enter their user name and PIN or passphrase.",
                nameof(e.Approval));
        }
        if (string.IsNullOrWhiteSpace(e.Name))
        {
            throw new PrilarexException("Enter the item name.", nameof(e.Name));
        }
        ServiceBase.CheckName(e.Name, nameof(e.Name));
        // Width limits, so a too-long answer is said rather than cut off.
        foreach (var (shown, value, limit, field) in new[]
        {
            ("Item name", e.Name, 120, nameof(e.Name)),
            ("Item code", e.Sku, 40, nameof(e.Sku)),
            ("Company / brand", e.Brand, 60, nameof(e.Brand)),
            ("Rack", e.Rack, 30, nameof(e.Rack)),
            ("Category", e.Category, 80, nameof(e.Category)),
            ("HSN", e.Hsn, 10, nameof(e.Hsn)),
            ("Unit", e.BaseUnit, 10, "Unit")
        })
        {
            // Lengths are compared after trimming, so surrounding spaces do not count: a
            // 120-letter name with two trailing spaces passes.
            if (value.Trim().Length > limit)
            {
                throw new PrilarexException(
                    $"{shown} is too long (at most {limit} letters).", field);
            }
        }
        // Item1 is the pack name; an all-space name trims to length 0 and is refused just like one
        // longer than 10.
        if (e.Units.Any(u => u.Item1.Trim().Length is > 10 or 0))
        {
            throw new PrilarexException("Pack name must be 1 to 10 letters, e.g. BOX.", "Pack");
        }
        if (e.SalePrice < 0 || e.Mrp < 0)
        {
            throw new PrilarexException("Prices cannot be negative.");
        }
        // The limit is inclusive: exactly 10,000,000 passes and 10,000,000.01 fails. PurchaseCost
        // is checked here only for this upper bound.
        if (e.SalePrice > 10_000_000m || e.Mrp > 10_000_000m || e.PurchaseCost > 10_000_000m)
        {
            // No real item costs a crore.
            throw new PrilarexException(
                $"A price is too large: check it.", nameof(e.SalePrice));
        }
        // PriceProblem returns the message to show, or null when the sale rate and MRP are
        // acceptable together.
        string? queue = ItemRules.PriceProblem("Sale rate", e.SalePrice, e.Mrp);
        if (queue != null)
        {
            throw new PrilarexException(queue, nameof(e.SalePrice));
        }
        // Any tax rate not in GstRates is refused before any database work starts.
        if (!GstRates.Contains(e.TaxRate))
        {
            throw new PrilarexException(
                "Choose a valid GST rate (0, 0.25, 3, 5, 12, 18, 28 or 40).", "Tax");
        }
        CheckMargFields(e);
        await CountApprovalAsync(s, e.Approval, UserRole.Manager);
        // Both the context and the scope are disposed when the method leaves, including when an
        // exception is thrown before CommitAsync.
        await using var ctx = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(ctx, s, Clock);
        // The manager behind the change, when the signed-in user is not one.
        User? approval = await ApproverAsync(
            ctx, s, e.Approval, UserRole.Manager);
        // Managers pass whatever the approval holds; anyone else needs ApproverAsync to have
        // returned a user.
        if (!s.IsAtLeast(UserRole.Manager) && approval == null)
        {
            throw new PrilarexException(
                "Approval not accepted: PIN or passphrase is wrong for that user, or the user is not a manager.",
                nameof(e.Approval));
        }
        bool isNew = e.Id == null;
        Product p;
        if (isNew)
        {
            // Version 7 GUIDs are time-ordered, so new items sort by creation.
            p = new Product
            {
                Id = Guid.CreateVersion7(),
                StoreId = s.StoreId
            };
            ctx.Products.Add(p);
        }
        else
        {
            // Everything loaded, codes and other selling sizes, because each of them is
            // rebuilt from what is on the form.
            p = await ctx.Products
                .Include(x => x.Units)
                .Include(x => x.Barcodes)
                .FirstOrDefaultAsync(x => x.Id == e.Id)
                ?? throw new PrilarexException("Item not found.");
            // A form without ExpectedVersion skips this check. Example: the form was opened at
            // version 4 and another screen saved, making it 5; this save is refused.
            if (e.ExpectedVersion is { } expected && expected != p.Version)
            {
                throw new PrilarexException(
                    "This item was changed on another screen. Reopen it and try again.");
            }
            // Compared before the new price is written, so the audit entry holds old -> new.
            if (p.SalePrice != e.SalePrice)
            {
                scope.Audit("price.change", "Product", p.Id,
                    $"{Inv.S(p.SalePrice)} -> {Inv.S(e.SalePrice)}");
            }
        }
        // Written in capitals, so the same code found by scanning or typed does not
        // count twice; and, when empty, the next code is picked from the database
        string sku;
        // Precedence: the typed code, trimmed and in capitals (" ab12 " becomes "AB12"), then the
        // stored code, then a new code from the database.
        if (e.Sku.Trim() != "")
        {
            sku = e.Sku.Trim().ToUpperInvariant();
        }
        else if (p.Sku != "")
        {
            sku = p.Sku;
        }
        else
        {
            sku = await ScanCodes.NextItemCodeAsync(ctx);
        }
        // Only when the code is new to this item is it handed to ScanCodes.CheckAsync further
        // down; otherwise null is passed.
        bool changed = isNew || sku != p.Sku;
        // Excluding this item's own id means a save that keeps the same code does not clash with
        // itself; a new item's fresh id matches no stored row.
        if (await ctx.Products.AnyAsync(x => x.Sku == sku && x.Id != p.Id))
        {
            throw new PrilarexException(
                $"Item code {sku} is already used.", nameof(e.Sku));
        }
        if (await ctx.Products.AnyAsync(x => x.FastCode == sku && x.Id != p.Id))
        {
            throw new PrilarexException(
                $"Item code {sku} is already another item's fast search code.", nameof(e.Sku));
        }
        // One item can never answer to a code another item already uses.
        string? fast = e.FastCode?.Trim().ToUpperInvariant();
        // An empty fast code skips these checks, but it is not null, so further down it still
        // replaces the stored fast code and clears it. A null one leaves the stored code alone.
        if (fast != null && fast.Length > 0)
        {
            var others = await ctx.Products
                .AsNoTracking()
                .Where(x => x.Id != p.Id && (x.FastCode == fast || x.Sku == fast))
                .Select(x => new { Name = x.Name!, x.Sku, x.FastCode })
                .FirstOrDefaultAsync();
            // One query finds a clash on either field; the message depends on which field matched.
            if (others != null)
            {
                throw new PrilarexException(
                    others.FastCode == fast
                        ? $"Fast search code {fast} is already used by {others.Name} ({others.Sku}). Choose another."
                        : $"{fast} is already the item code of {others.Name}. Choose another fast search code.",
                    nameof(e.FastCode));
            }
            // The item's own barcodes may equal its fast code; only other items' barcodes count.
            bool barcode = await ctx.Barcodes.AnyAsync(b => b.Code == fast && b.ProductId != p.Id);
            if (barcode)
            {
                throw new PrilarexException(
                    $"{fast} is already another item's barcode. Choose another fast search code.",
                    nameof(e.FastCode));
            }
        }
        // A zero-rated or exempt item with a GST % is contradictory.
        GstSupply supply = e.GstSupply ?? p.GstSupply;
        // Example: an item stored as exempt, with the form sending TaxRate 5 and no supply, is
        // refused.
        if (supply != GstSupply.Taxable && e.TaxRate != 0)
        {
            throw new PrilarexException(ItemRules.NeedsZeroGst(supply), "Tax");
        }
        decimal maxDiscount = e.MaxDiscountPercent ?? p.MaxDiscountPercent;
        // A maximum of 0 means no limit. Example: maximum 10 with an every-bill discount of 12 is
        // refused.
        if (maxDiscount > 0 && e.DiscountPercent > maxDiscount)
        {
            throw new PrilarexException(
                $"Discount % on every bill ({Inv.S(e.DiscountPercent)}%) is more than its maximum " +
                $"discount ({Inv.S(maxDiscount)}%). Lower one of them.", nameof(e.DiscountPercent));
        }
        bool buyInPack = e.BuyInPack ?? p.BuyInPack;
        if (buyInPack && e.Units.Count == 0)
        {
            throw new PrilarexException(
                "Buy in packs needs a pack: fill Packing (e.g. BOX of 12) first, or clear Buy in packs.",
                nameof(e.BuyInPack));
        }
        decimal defaultSaleQty = e.DefaultSaleQty ?? p.DefaultSaleQty;
        // Loose items may default to a fraction; a default of 1.5 is refused only when the item is
        // sold whole.
        if (defaultSaleQty > 0 && !e.IsLoose && defaultSaleQty != decimal.Truncate(defaultSaleQty))
        {
            throw new PrilarexException(
                $"Default sale qty must be a whole number: {e.Name.Trim()} is sold in whole " +
                $"{e.BaseUnit.Trim().ToUpperInvariant()}.", nameof(e.DefaultSaleQty));
        }
        Guid? categoryId = null;
        if (e.Category.Trim() != "")
        {
            // The category is matched by its trimmed name; a missing one is added in the same
            // transaction, and its new id is used at once.
            var c = await ctx.Categories.FirstOrDefaultAsync(x => x.Name == e.Category.Trim());
            if (c == null)
            {
                c = ctx.Categories.Add(new Category
                {
                    Id = Guid.CreateVersion7(),
                    StoreId = s.StoreId,
                    Name = e.Category.Trim()
                }).Entity;
            }
            categoryId = c.Id;
        }
        p.Sku = sku;
        p.Name = e.Name.Trim();
        p.NameLower = p.Name.ToLowerInvariant();
        p.CategoryId = categoryId;
        p.Brand = e.Brand.Trim();
        p.Rack = e.Rack.Trim().ToUpperInvariant();
        p.BaseUnit = e.BaseUnit.Trim().ToUpperInvariant();
        p.IsLoose = e.IsLoose;
        // Any value from 0 up to, but not including, 100 passes, so 99.5 is accepted.
        if (e.DiscountPercent is < 0 or >= 100)
        {
            throw new PrilarexException("Discount % must be from 0 to 99.", nameof(e.DiscountPercent));
        }
        // Only a change of an item that already existed is logged.
        if (!isNew && p.DiscountPercent != e.DiscountPercent)
        {
            scope.Audit("discount.change", "Product", p.Id,
                $"{Inv.S(p.DiscountPercent)}% -> {Inv.S(e.DiscountPercent)}%");
        }
        if (!isNew)
        {
            // Called while p still holds the old MRP, before it is overwritten below, so the
            // helper can compare it with e.Mrp.
            await KeepApartForMrpChangeAsync(ctx, scope, s, p, MrpLots.Kept(e.TrackBatches, e.IsLoose), e.Mrp);
        }
        p.SalePrice = e.SalePrice;
        p.Mrp = e.Mrp;
        p.TaxRate = e.TaxRate;
        p.CessRate = e.CessRate;
        p.Hsn = e.Hsn.Trim();
        p.DiscountPercent = e.DiscountPercent;
        p.ReorderLevel = e.ReorderLevel;
        p.TrackBatches = e.TrackBatches;
        p.Active = e.Active;
        // The form's purchase cost is taken only for a new item or one with no cost yet; otherwise
        // it is ignored.
        if (isNew || p.LastPurchaseCost == 0)
        {
            p.LastPurchaseCost = e.PurchaseCost;
        }
        if (!isNew && e.Discontinued is { } discontinued && discontinued != p.Discontinued)
        {
            scope.Audit(discontinued ? "product.discontinue" : "product.continue", "Product", p.Id, p.Name);
        }
        // When the form left the maximum out, maxDiscount equals the stored value and nothing is
        // logged.
        if (!isNew && maxDiscount != p.MaxDiscountPercent)
        {
            scope.Audit("maxdiscount.change", "Product", p.Id,
                $"{Inv.S(p.MaxDiscountPercent)}% -> {Inv.S(maxDiscount)}%");
        }
        decimal rateA = e.RateA ?? p.RateA;
        decimal rateB = e.RateB ?? p.RateB;
        decimal rateC = e.RateC ?? p.RateC;
        // One audit entry covers all three rate levels, even if only one changed.
        if (!isNew && (rateA != p.RateA || rateB != p.RateB || rateC != p.RateC))
        {
            scope.Audit("rate.levels", "Product", p.Id,
                $"A {Inv.S(p.RateA)} -> {Inv.S(rateA)}, B {Inv.S(p.RateB)} -> {Inv.S(rateB)}, C {Inv.S(p.RateC)} -> {Inv.S(rateC)}");
        }
        p.Discontinued = e.Discontinued ?? p.Discontinued;
        p.Hidden = e.Hidden ?? p.Hidden;
        if (fast != null)
        {
            p.FastCode = fast;
        }
        p.GstSupply = supply;
        (p.RateA, p.RateB, p.RateC) = (rateA, rateB, rateC);
        p.BuyInPack = buyInPack;
        p.DefaultSaleQty = defaultSaleQty;
        p.NegativeStock = e.NegativeStock ?? p.NegativeStock;
        p.MaxQty = e.MaxQty ?? p.MaxQty;
        p.ReorderQty = e.ReorderQty ?? p.ReorderQty;
        p.ReorderDays = e.ReorderDays ?? p.ReorderDays;
        p.MaxDiscountPercent = maxDiscount;
        p.MinMarginPercent = e.MinMarginPercent ?? p.MinMarginPercent;
        p.PurchaseDiscountPercent = e.PurchaseDiscountPercent ?? p.PurchaseDiscountPercent;
        // Each save raises the version by one; this is the number ExpectedVersion is compared with
        // on the next save.
        p.Version++;
        p.UpdatedAt = scope.Now;
        // Item-level barcodes: trimmed, blanks dropped, and duplicates removed case-sensitively.
        List<string> codes = e.Barcodes.Select(b => b.Trim()).Where(b => b != "").Distinct().ToList();
        // A client built before the forms carried pack barcodes sends none: the item's
        // packs and their barcodes are then kept as they are.
        bool keepUnsent = !isNew && e.PackBarcodes == null && p.Units.Count > 1;
        // In this mode every pack on the form must already exist on the item, and at least one
        // must be sent; otherwise the save is refused with a message naming the stored packs.
        if (keepUnsent)
        {
            if (e.Units.Count == 0 ||
                e.Units.Any(u => !p.Units.Any(x => string.Equals(x.Unit, u.Item1.Trim(), StringComparison.OrdinalIgnoreCase))))
            {
                throw new PrilarexException(
                    ItemPacks.OlderForm(p.Name, p.Units), "Pack");
            }
        }
        // Pairs of (barcode, pack name); the pack name is put in capitals, the barcode only
        // trimmed, and a barcode listed twice keeps its first pack.
        var packs = (e.PackBarcodes ?? [])
            .Select(x => (x.Item1.Trim(), x.Item2.Trim().ToUpperInvariant()))
            .Where(x => x.Item1 != "")
            .DistinctBy(x => x.Item1)
            .ToList();

        // Pack names are compared case-insensitively after trimming, so "box" matches BOX.
        bool HasPack(string unit) =>
            e.Units.Any(u => string.Equals(u.Item1.Trim(), unit, StringComparison.OrdinalIgnoreCase));

        // An older form's barcodes on a pack it still sends are kept as they are.
        bool KeptPack(Barcode b) => b.Unit != null && (keepUnsent || (e.PackBarcodes == null && HasPack(b.Unit)));

        // Null for a code not listed as a pack barcode, which makes it an item-level barcode.
        string? UnitOf(string code) =>
            packs.Where(x => x.Item1 == code).Select(x => (string?)x.Item2).FirstOrDefault();

        foreach (var (code, unit) in packs)
        {
            // A code cannot be both an item-level and a pack barcode, and a pack barcode must name
            // a pack on the form.
            if (codes.Contains(code))
            {
                throw new PrilarexException(PackBarcode.Twice(code), "PackBarcode");
            }
            if (!HasPack(unit))
            {
                throw new PrilarexException(PackBarcode.NoPack(code, unit), "PackBarcode");
            }
        }
        // From here on, codes holds item-level and pack barcodes together.
        codes = [.. codes, .. packs.Select(x => x.Item1)];
        // Example: "123" is too short and "12 34" contains a space; the first such code is named.
        string? bad = codes.FirstOrDefault(c => c.Length < 4 || c.Length > 48 || c.Any(char.IsWhiteSpace));
        if (bad != null)
        {
            throw new PrilarexException(
                $"'{bad}' does not look like a barcode (4 to 48 letters or digits). Scan it again.", "Barcode");
        }
        // Only the first clash found is reported.
        Barcode? clash = await ctx.Barcodes
            .Where(b => codes.Contains(b.Code) && b.ProductId != p.Id)
            .FirstOrDefaultAsync();
        if (clash != null)
        {
            throw new PrilarexException(await ClashMessageAsync(ctx, clash), "Barcode");
        }
        // Stored barcodes missing from the form are dropped, except pack barcodes KeptPack
        // protects.
        List<Barcode> removed = p.Barcodes
            .Where(b => !codes.Contains(b.Code) && !KeptPack(b))
            .ToList();
        // New codes are found by case-sensitive comparison with the stored ones.
        List<string> added = codes.Where(c => !p.Barcodes.Any(b => b.Code == c)).ToList();
        await ScanCodes.CheckAsync(ctx, p.Id, changed ? sku : null, added);
        // Barcodes that stay but whose pack differs from the form. Example: a code stored under
        // BOX and sent under CASE moves to CASE; one no longer listed as a pack barcode gets a
        // null unit.
        List<Barcode> repacked = p.Barcodes
            .Except(removed)
            .Where(b => !KeptPack(b) && b.Unit != UnitOf(b.Code))
            .ToList();
        // A new item gets no barcode entry; its create entry below stands for it.
        if (!isNew && (removed.Count > 0 || added.Count > 0 || repacked.Count > 0))
        {
            scope.Audit("barcode.change", "Product", p.Id,
                $"removed [{string.Join(", ", removed.Select(b => b.Code))}] " +
                $"added [{string.Join(", ", added.Select(c => UnitOf(c) is { } unit ? $"{c} ({unit})" : c))}]" +
                (repacked.Count > 0
                    ? $" pack [{string.Join(", ", repacked.Select(b => $"{b.Code} ({UnitOf(b.Code)})"))}]"
                    : ""));
        }
        // Removed from the context, which deletes the row, and from the loaded collection.
        foreach (Barcode b in removed)
        {
            ctx.Barcodes.Remove(b);
            p.Barcodes.Remove(b);
        }
        foreach (Barcode b in repacked)
        {
            b.Unit = UnitOf(b.Code);
        }
        foreach (string code in added)
        {
            ItemParts.AddBarcode(ctx, s.StoreId, p.Id, code, UnitOf(code));
        }
        // The other selling sizes: rebuilt from the form (their ids carry over, so nothing
        // else pointing at one is lost).
        foreach (ProductUnit gone in p.Units
            .Where(x => !keepUnsent && !e.Units.Any(u => string.Equals(u.Item1.Trim(), x.Unit, StringComparison.OrdinalIgnoreCase)))
            .ToList())
        {
            // The query is copied with ToList before the loop because p.Units is changed inside
            // it; when keepUnsent holds, no pack is removed.
            ctx.ProductUnits.Remove(gone);
            p.Units.Remove(gone);
        }
        foreach (var (unit, factor, price) in e.Units)
        {
            // A zero or negative factor stops the save partway through the loop, after earlier
            // packs may have been changed on their tracked rows.
            if (factor <= 0)
            {
                throw new PrilarexException($"Pack {unit}: pieces per pack must be more than zero.");
            }
            // Matching ignores case, so sending "box" updates the stored BOX and keeps its id.
            ProductUnit? existing = p.Units.FirstOrDefault(
                x => string.Equals(x.Unit, unit.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                // New packs are stored under their name in capitals.
                ItemParts.AddPack(ctx, p.Id, unit.Trim().ToUpperInvariant(), factor, price);
            }
            else
            {
                existing.Factor = factor;
                existing.SalePrice = price;
            }
        }
        // The entry names the approver when one was used.
        scope.Audit(isNew ? "product.create" : "product.update", "Product", p.Id,
            p.Name + (approval == null ? "" : $" (approved by {approval.Username})"));
        // The snapshot gets the category name from the form, or null when it was blank.
        scope.Emit("Product", p.Id, p.Version, "product.upserted",
            Snapshots.Product(p, e.Category.Trim() == "" ? null : e.Category.Trim()));
        await scope.CommitAsync();
        // For a new item this is the id generated above.
        return p.Id;
    }
}
