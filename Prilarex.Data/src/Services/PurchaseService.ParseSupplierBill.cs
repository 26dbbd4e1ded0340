/*
 * Builds a supplier-bill match for the session's site from an invoice's text. It needs the store's
 * GSTIN, which it passes to the parser along with the supplier's round-off charges and the parsing
 * settings. It then finds the supplier by GSTIN or by printed name, and pairs each parsed line
 * with an earlier line and an item match. Per-line keys then fetch past purchase rates, MRPs and
 * batches. The result also carries charge lines, invoices, provenance, a reference date and
 * per-product holder counts. One database context serves every lookup and is disposed when the
 * method returns.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Auth;
using Prilarex.Core.DataContracts;
using Prilarex.Data.Services.Purchases;

namespace Prilarex.Data.Services;

/// <summary>Purchase-side operations: supplier-bill parsing and matching.</summary>
public partial class PurchaseService : ServiceBase
{
    /// <summary>
    ///     Parse a downloaded supplier invoice and work out what each line is for the buyer.
    /// </summary>
    public async Task<SupplierBillMatch?> MatchSupplierBillAsync(
        SupplierBillQuery q, Session s)
    {
        // Every helper below gets this same context, so it stays open until the whole match is
        // built.
        await using var db = Dbs.Create();
        var storeId = s.EffectiveSite.Id;
        var store = await db.Stores.AsNoTracking().FirstOrDefaultAsync(x => x.Id == storeId);
        // Parsing needs the buyer's GSTIN, so a missing store or an empty GSTIN returns null
        // instead of a partial result.
        if (store?.Gstin is not { Length: > 0 } buyerGstin) return null;

        // The round-off amount is passed as a double. Later, charges?.GstInclusive decides whether
        // amounts include GST, and the parsing settings are used when charges is null.
        var charges = await RoundOffsForSupplierAsync(
            q.SupplierGstin, q.SupplierGstinFrom, decimal.ToDouble(q.RoundOffRupees));
        var setting = await new ParsingSettingsService(Dbs)
            .GetAsync<SupplierBillParsingSettings>();
        var parsed = SupplierBillParser.Parse(
            q.Text, q.Format, buyerGstin, storeId, charges, setting);

        // supplierFoundBy records which rule produced the supplier (GSTIN, exact name or name key)
        // and stays None when none did.
        Party? supplier = null;
        var supplierFoundBy = SupplierFoundBy.None;
        if (parsed.SupplierGstin is { Length: > 0 } sg)
        {
            supplier = await db.Parties.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Gstin == sg && p.IsSupplier && !p.IsDeleted);
            // Outside a chain there is one person behind a GSTIN, however often they register —
            // so an achieved match is also the copy a later line turns into.
            if (supplier != null && !store.SharesPartiesAcrossSites)
                supplier = supplier.OriginalId is { } same && same != supplier.Id
                    ? await db.Parties.AsNoTracking().FirstOrDefaultAsync(x => x.Id == same)
                    : supplier;
            // This is checked after the OriginalId redirect, so an unknown original leaves
            // supplier null and lets the name search below run.
            if (supplier != null) supplierFoundBy = SupplierFoundBy.Gstin;

            // A party that both supplies and buys has one identity, so that party is the supplier.
            if (supplier != null && parsed.SupplierGstType != null)
                await ResolveSupplierIsCustomerAsync(db, supplier, parsed.SupplierGstType.Value);
        }
        // Without a GSTIN match, the name the bill prints: exactly first, then by the same-name key.
        if (supplier == null && parsed.SupplierName is { Length: > 0 } supplierName)
        {
            // The exact test compares trimmed, invariant lower-cased names, so " Metro Drugs " on
            // the bill equals a stored "metro drugs".
            var lower = supplierName.Trim().ToLowerInvariant();
            var key = SameNameRule.Key(supplierName);
            // Every non-deleted supplier is loaded into memory because SameNameRule.Key runs in
            // C#, not inside the query.
            var suppliers = await db.Parties.AsNoTracking()
                .Where(p => p.IsSupplier && !p.IsDeleted).ToListAsync();
            supplier = suppliers.FirstOrDefault(p => p.Name.Trim().ToLowerInvariant() == lower);
            if (supplier != null) supplierFoundBy = SupplierFoundBy.Name;
            else
            {
                // This is reached only when no exact name matched, and the first supplier in list
                // order whose key equals the bill's key wins.
                supplier = suppliers.FirstOrDefault(p => SameNameRule.Key(p.Name) == key);
                if (supplier != null) supplierFoundBy = SupplierFoundBy.NameKey;
            }
        }
        // Outside a chain there is one buyer identity on a GSTIN, so an achieved match can only
        // be the row that identity points at. Inside a chain a copy's rates are its own, so the
        // match stays to prefill from.
        var buyerFoundBy = BuyerFound.None;
        const string buyerName = null;
        // With parties shared across sites, the first identity rule that yields a buyer sets
        // buyerFoundBy and ends this loop.
        if (store.SharesPartiesAcrossSites)
            foreach (var (value, rule, link) in IdentityRules)
            {
                var buyer = await FindByIdentityAsync(
                    db, connectsOnly: false, value, rule, link);
                if (buyer != null)
                {
                    buyerFoundBy = buyer.FoundBy;
                    break;
                }
            }

        // This loop runs whatever the sharing setting. It changes buyerFoundBy only while it is
        // still None, and stops at the first result whose link did not fail.
        foreach (var (value, rule, link) in IdentityRules)
        {
            var found = await FindByIdentityAsync(db, connectsOnly: false, value, rule, link);
            // One whose link failed is named in its own line's message, not the bill's, so it
            // cannot be offered as the bill's one peer.
            if (found == null || found.FoundBy == BuyerFound.BuyerLinkFailed) continue;
            if (buyerFoundBy == BuyerFound.None) buyerFoundBy = found.FoundBy;
            break;
        }

        // lines and lining receive the same objects in the same order, so a position in one is the
        // same line in the other.
        var lines = new List<SupplierBillLine>();
        var lining = new List<SupplierBillLine>();
        // Lines are handled one at a time because each awaits MatchItemAsync on the shared
        // context.
        foreach (var i in parsed.Lines)
        {
            // An earlier line is reused only when its cell equals this line's index and the key of
            // its supplier code equals the parsed code.
            var previous = q.PreviousLines?.FirstOrDefault(
                p => p.Cell == i.Index && SupplierLineKey.Key(p.SupplierCode) == i.SupplierCode);

            // Batch takes the parsed value first and falls back to the earlier line's. Expiry and
            // pack ratios come only from the earlier line, so both are absent on a first import.
            lines.Add(new SupplierBillLine
            {
                Index = i.Index,
                Name = i.Name,
                SupplierCode = i.SupplierCode,
                Barcode = i.Barcode,
                QtyUnits = i.QtyUnits,
                NetPurchaseRate = i.NetPurchaseRate,
                PurchaseRate = i.PurchaseRate,
                DiscountPercent = i.DiscountPercent,
                Mrp = i.Mrp,
                GstRate = i.GstRate,
                Batch = i.Batch ?? previous?.BatchNo,
                Expiry = previous?.Expiry,
                Ratios = PackScale.Canonicalise(previous?.Ratios),
                Duplicate = i.Duplicate,
                Returned = i.Returned,
                Match = await MatchItemAsync(db, i, storeId),
            });
            // Every line, matched or not, with what this business has always paid for it.
            lining.Add(lines[^1]);
        }

        // The result holds two dictionaries keyed by ImportLineKey: Domain for past purchase rates
        // and Mrp for past MRPs.
        var linings = await PriorLiningAsync(db, lines);
        // keys is filled in parsed-line order, which is also the order of lines. That lets
        // keys[line] in the Lining projection be that line's key, and a null key is looked up as a
        // default ImportLineKey.
        var keys = new List<ImportLineKey?>(parsed.Lines.Count);
        // Keys are awaited one by one because an EF Core context does not allow overlapping
        // operations.
        foreach (var i in parsed.Lines) keys.Add(await LineKeyOfAsync(db, i));
        // Per line, the distinct batches it has moved.
        var priorBatches = await PriorBatchesAsync(db, keys);

        // The round-off is parsed and then rounded to whole rupees with decimal.Round, which by
        // default rounds halves to even, so 2.5 becomes 2. Provenance is told whether the parsed
        // round-off text is anything but "0". The reference date looks up the next SALE due for
        // GSTR-1, the next TRANSPORT due for Builty, and nothing otherwise. NeedsBuyerChoice is
        // true when no line matched an active item and no out-of-network line's distributor equals
        // the chosen buyer. The two held-by counts give, per matched product, the batches still on
        // hand and the distinct suppliers on past documents.
        return new SupplierBillMatch
        {
            Format = parsed.Format,
            SupplierGstin = parsed.SupplierGstin,
            SupplierName = parsed.SupplierName,
            SupplierId = supplier?.Id,
            SupplierFoundBy = supplierFoundBy,
            SupplierPaymentTermDays = supplier?.PaymentTermDays,
            SupplierPaymentTermDaysOptions = OptionsOf(
                supplier?.PaymentTermDaysOptions, supplier?.PaymentTermDays),
            IsTwoStock = setting.GetEffective().TreatAsTwoStock(parsed.SupplierGstin, parsed.Format),
            RoundOffRupees = decimal.Round(decimal.Parse(parsed.RoundOffRupees)),
            AmountsIncludeGst = charges?.GstInclusive ?? setting.GetEffective().AmountsIncludeGst,
            Lines = lines,
            ChargeLines = parsed.ChargeLines.Select(c => new SupplierChargeLine
            {
                Kind = c.Kind,
                Label = c.Label,
                LabelKey = SameNameRule.Key(c.Label),
                RateRupees = decimal.Parse(c.RateRupees),
                Batch = c.Batch,
                ExpiryMonth = c.ExpiryMonth,
                ExpiryYear = c.ExpiryYear,
                Remembered = PriorCharge(q.PreviousCharges, c) is { } p
                    ? new SupplierChargeRecent
                {
                    LastBatchNo = p.LastBatchNo,
                    LastExpiryMonth = p.LastExpiry?.Month,
                    LastExpiryYear = p.LastExpiry?.Year,
                    AdoptedCount = p.AdoptedCount,
                    ReachedTheBill = p.ReachedTheBill,
                }
                : null,
            })
                .ToList(),
            Invoices = parsed.Invoices.Select(i => new SupplierInvoice
            {
                InvoiceNo = i.InvoiceNo,
                InvoiceDate = i.InvoiceDate is { } d ? DateTime.Parse(d) : null,
            })
                .ToList(),
            Originals = await OriginalsForAsync(db, supplier?.OriginalId ?? supplier?.Id,
                lines.Select(l => l.Match).OfType<ActiveItem>().ToList()),
            Lining = lining.Select((m, line) => new ImportLineLining
            {
                Line = line,
                LastPurchaseRate = linings.Domain.TryGetValue(keys[line] ?? new ImportLineKey(), out var p)
                    ? LinedKept(p) : null,
                LastMrp = linings.Mrp.TryGetValue(keys[line] ?? new ImportLineKey(), out var x)
                    ? LinedKept(x) : null,
                // A line that matched nothing has no stock, so no prior batch.
                LastBatchNo = m.Match is ActiveItem it
                    ? priorBatches.TryGetValue(keys[line] ?? new ImportLineKey(), out var b)
                            ? b.FirstOrDefault(x => x.Product == it.Id)?.No
                            : null
                        : null,
            })
                .ToList(),
            Provenance = await PriorProvenanceAsync(db, supplier, parsed.RoundOffRupees != "0", null),
            ReferenceDate = await ReferenceDateAsync(
                parsed.Format == SupplierBillFormat.Gstr1 ? NextDueAsync(db, "SALE") :
                parsed.Format == SupplierBillFormat.Builty ? NextDueAsync(db, "TRANSPORT") :
                null, parsed.Invoices),
            // Anything in the file that was dropped. Null when nothing was.
            UnseenLines = Convert(parsed.UnseenLines),
            FirstVisit = q.BuyerChoice is null,
            BuyerId = q.BuyerChoice,
            BuyerFoundBy = buyerFoundBy,
            BuyerName = buyerName,
            NeedsBuyerChoice = !lines.Any(i => i.Match is ActiveItem
                || (q.BuyerChoice != null && (i.Match as OutOfNetwork)?.Distributor == q.BuyerChoice)),
            HeldVideBy = (await PriorHoldersAsync(db, id => id,
                    (List<Guid> v) => db.Batches.AsNoTracking().Where(
                        b => v.Contains(b.ProductId) && b.OnHand > 0)
                        .GroupBy(b => b.ProductId)
                        .ToDictionaryAsync(g => g.Key, g => g.Count()),
                    true, lines.Select(l => l.Match)))!,
            HeldVideBoughtFrom = (await PriorHoldersAsync(db,
                    (Party w) => new Item(w.Id, w.Name),
                    (List<Guid> v) => db.DocumentLines.AsNoTracking().Join(db.Documents.AsNoTracking(),
                            l => l.DocumentId, d => d.Id, (l, d) => new { l.ProductId, d.SupplierId })
                        .Where(x => v.Contains(x.ProductId) && x.SupplierId != null)
                        .GroupBy(x => x.ProductId)
                        .ToDictionaryAsync(g => g.Key, g => g.Select(x => x.SupplierId!.Value).Distinct().Count()),
                    true, lines.Select(l => l.Match)))!,
        };
    }

}
