/*
 * Matches an incoming supplier bill against this store's records. It identifies the supplier,
 * flags a seller that looks like the shop itself, checks whom the bill is addressed to and whether
 * the invoice number repeats, and matches every bill line to a product. The supplier is tried by
 * chosen id, GSTIN, phone and name in turn, stopping at the first hit. Item candidates are fetched
 * in three batched queries and loaded into one matcher before the per-line loop.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Data.Services.Purchases;

namespace Prilarex.Data.Services;

public partial class PurchaseService : ServiceBase
{
    public virtual async Task<SupplierBillMatch> MatchSupplierBillAsync(SupplierBillQuery q, Session s)
    {
        RequireRole(s, UserRole.Manager, "Purchase bill");
        await using var db = Dbs.Create();
        var shop = await StoreAsync(db, s.StoreId);
        var gstin = q.Gstin.Trim().ToUpperInvariant();
        var phone = Digits(q.Phone);
        var name = q.Name.Trim();
        var lower = name.ToLowerInvariant();
        var key = SameNameRule.Key(name);
        var shopGstin = shop.Gstin.Trim().ToUpperInvariant();
        // `&&` binds tighter than `||`, so a blank GSTIN never counts as the shop's. Phone digits
        // need at least 6 characters before they are compared.
        var aliasOfShop = gstin != "" && gstin == shopGstin || (phone.Length >= 6 && phone == Digits(shop.Phone)) || IsShopName(name, shop.Name);
        var billTo = q.BuyerGstin.Trim().ToUpperInvariant();
        // With both GSTINs known the check goes by GSTIN alone, and a mismatch is reported as
        // BuyerFound.OtherGstin; only without them does it fall back to the buyer name, giving NotGiven
        // when that is blank.
        var buyerTestedBy = billTo != "" && shopGstin != "" ? billTo == shopGstin ? BuyerFound.ThisShop : BuyerFound.OtherGstin
            : q.BuyerName.Trim() == "" ? BuyerFound.NotGiven : IsShopName(q.BuyerName, shop.Name) ? BuyerFound.ThisShop : BuyerFound.OtherName;
        // Only active supplier parties are searched. The query is deferred and reused by each
        // lookup step below.
        var suppliers = db.Parties.AsNoTracking().Where(p => p.Kind == PartyKind.Supplier && p.Active);
        Party? supplier = null;
        var foundBy = SupplierFoundBy.None;
        // Each step runs only while no supplier is found. An id that is not an active supplier
        // falls through to the GSTIN step.
        if (q.SupplierId is { } id)
            if (await suppliers.FirstOrDefaultAsync(p => p.Id == id) is { } byId)
            {
                supplier = byId;
                foundBy = SupplierFoundBy.Chosen;
            }
        if (supplier is null && gstin != "")
            if (await suppliers.FirstOrDefaultAsync(p => p.Gstin == gstin) is { } byGstin)
            {
                supplier = byGstin;
                foundBy = SupplierFoundBy.Gstin;
            }
        // A phone is accepted only when exactly one supplier has it. If two suppliers share those
        // digits, none is chosen.
        if (supplier is null && phone.Length >= 6)
            if (await suppliers.Where(p => p.Phone == phone).ToListAsync() is { Count: 1 } byPhone)
            {
                supplier = byPhone[0];
                foundBy = SupplierFoundBy.Phone;
            }
        if (supplier is null && key != "")
            if (await SameNameRule.WhereMaybeSameName(suppliers, p => p.Name.ToLower(), [name]).ToListAsync() is { } similar)
            {
                // An exact case-insensitive name wins when it is unique. Otherwise the candidates
                // equal to the rule's key are used. For example, two suppliers with the same exact
                // name fall back to the key comparison.
                var same = similar.Where(p => p.Name.ToLowerInvariant() == lower).ToList();
                var found = same.Count == 1 ? same : similar.Where(p => p.Name.ToLowerInvariant() == key).ToList();
                // The list pattern takes a supplier only when exactly one remains.
                if (found is [var byName])
                {
                    supplier = byName;
                    foundBy = SupplierFoundBy.Name;
                }
            }
        // The invoice check runs only with a known supplier and a non-blank bill number.
        var duplicateInvoice = supplier is { } && q.BillNo.Trim() != "" && await IsDuplicateInvoiceAsync(supplier.Id, q.BillNo);
        // A found supplier's stored state code takes precedence over the state written on the
        // bill.
        var state = supplier != null ? supplier.StateCode : q.StateCode.Trim();
        var from = SupplyFrom(shop.StateCode, state);
        // The bill's barcodes (length ≥ 4)
        var barcodes = q.Items.Select(i => i.Barcode.Trim()).Where(b => b.Length >= 4).Distinct().ToList();
        // Inactive products are kept in this join so that a barcode on a removed item can be
        // reported below.
        var byBarcode = await db.Barcodes.AsNoTracking().Join(db.Products.AsNoTracking(), b => b.ProductId, p => p.Id, (b, p) => new { b, p })
            .Where(x => barcodes.Contains(x.b.Code)).Select(x => new { x.b.Code, x.p.Id, x.p.Name, x.p.Active }).ToListAsync();
        var codes = q.Items.Select(i => SupplierCodeKey(i.Code)).Where(c => c != "").Distinct().ToList();
        var supId = supplier?.Id ?? Guid.Empty;
        // Supplier codes and item names are looked up only among active products.
        var byOwnCode = await db.SupplierItemCodes.AsNoTracking().Join(db.Products.AsNoTracking(), c => c.ProductId, p => p.Id, (c, p) => new { c, p })
            .Where(x => x.c.SupplierId == supId && codes.Contains(x.c.Code) && x.p.Active).Select(x => new { x.c.Code, x.p.Id }).ToListAsync();
        var names = q.Items.Select(i => i.Name).ToList();
        var byItemName = await SameNameRule.WhereMaybeSameName(db.Products.AsNoTracking().Where(p => p.Active), p => p.NameLower, names).Select(p => new { p.NameLower, p.Id, p.Name }).ToListAsync();
        var matcher = new ItemMatcher<BillItem>([MatchKey.Barcode, MatchKey.SupplierCode, MatchKey.Name], x => x.Active);
        foreach (var x in byBarcode) matcher.Add(MatchKey.Barcode, x.Code, new BillItem(x.Id, x.Name, x.Active));
        // These rows carry no name and are marked active because the query has already filtered
        // out inactive products.
        foreach (var x in byOwnCode) matcher.Add(MatchKey.SupplierCode, x.Code, new BillItem(x.Id, "", true));
        foreach (var x in byItemName) matcher.Add(MatchKey.Name, x.NameLower, new BillItem(x.Id, x.Name, true));
        var items = new List<SupplierBillItemMatch>();
        foreach (var i in q.Items)
        {
            var m = matcher.Find(k => k switch
            {
                MatchKey.Barcode => i.Barcode,
                MatchKey.SupplierCode => i.Code,
                MatchKey.Name => i.Name,
                _ => "",
            });
            // Exactly one entry is added per bill line, in bill order. An unmatched line gets a
            // message when its barcode sits on a removed product, or when several products share
            // its name, and an empty message otherwise.
            if (m.Item is { } item)
                items.Add(new SupplierBillItemMatch(item.Id, m.By is MatchKey.Barcode ? ItemFoundBy.Barcode : m.By is MatchKey.SupplierCode ? ItemFoundBy.SupplierCode : ItemFoundBy.Name, ""));
            else if (m.Removed is { } catalogued)
                items.Add(new SupplierBillItemMatch(null, ItemFoundBy.None, $"{i.Name}: its barcode {i.Barcode.Trim()} is on {catalogued.Name}, which was removed from the item list. Bring it back (Item list › F9 › Del), then import the bill again."));
            else if (m.SameName > 0)
                items.Add(new SupplierBillItemMatch(null, ItemFoundBy.None, $"{i.Name}: {m.SameName} items in Prilarex have this name. Give one of them another name, or add this barcode to the right one, then import the bill again."));
            else items.Add(new SupplierBillItemMatch(null, ItemFoundBy.None, ""));
        }
        return new SupplierBillMatch(supplier, foundBy, aliasOfShop, duplicateInvoice, from, items, buyerTestedBy);
    }
}
