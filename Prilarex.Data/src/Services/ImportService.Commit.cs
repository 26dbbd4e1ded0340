/*
 * Writes a previewed import file into the store. Every refusal check runs before the posting scope
 * opens, so a bad file writes nothing. It then records the batch and the column mapping, and
 * creates a product, party or bank statement line for each row marked create. Opening stock and
 * dues gathered along the way are saved as a pending setting keyed by the file hash, in the same
 * commit as the rows, and PostOpeningsAsync then posts them. Committing an already imported file
 * again reads that pending setting instead of creating rows.
 */
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;
using Prilarex.Data.Services.Imports;

namespace Prilarex.Data.Services;

public sealed partial class ImportService
{
    /// <summary>Commits a previewed file. Owner only; every row lands, or none do.</summary>
    public Task<ImportOutcome> CommitAsync(
        Session s, ImportPreview preview,
        DateOnly? openingDate, bool mastersOnly = false) => Shield.GuardAsync(async () =>
    {
        // The role check runs before anything else, including the already-imported path.
        if (!s.IsAtLeast(UserRole.Owner)) throw new PrilarexException("Imports need the owner to sign in.");
        // A today's-stock file carries only stock, and masters-only drops stock, so together they
        // would bring in nothing.
        if (preview.TodaysStock && mastersOnly) throw new PrilarexException(
            "Today's stock brings in stock only: without it there is nothing to bring in. Nothing was imported.");

        // Finishing the same file again does not import it again: it carries on where it
        // left off.
        if (preview.AlreadyImported)
        {
            // A plain context with no posting scope: this path only reads or deletes the pending
            // setting.
            await using var finish = dbs.Create();
            var pending = await SettingsStore.GetAsync(finish, PendingKey(preview.FileHash));
            // No pending setting means the file's openings were posted already or it had none, so
            // there is nothing left to do.
            if (pending is null)
                throw new PrilarexException("This file was already imported. Nothing was changed.");

            // Masters-only on a second commit drops the pending openings instead of posting them.
            // The outcome has an empty batch and zero counts.
            if (mastersOnly)
            {
                await finish.Settings.Where(x => x.Key == PendingKey(preview.FileHash)).ExecuteDeleteAsync();
                return new ImportOutcome(Guid.Empty, 0, 0, preview.Skipped, 0, 0m, 0m, "");
            }

            // AsOf is the opening date stored at the first commit, so the bills check below uses
            // that date, not the one passed now.
            var opened = JsonSerializer.Deserialize<PendingOpenings>(pending, Json.Options)!;
            if (opened.Stock.Count > 0 || opened.Dues.Count > 0)
            {
                await RefuseOpeningsAfterBillsAsync(s, opened.AsOf, "Nothing more was imported.");
            }
            // Guid.Empty and zero created, because this path makes no new batch and no new rows.
            return await PostOpeningsAsync(
                preview.FileHash, opened, s, Guid.Empty, 0, preview.TakeStock, preview.Skipped);
        }

        // Refuse to import over anything that will not import, not the first failure found.
        if (preview.Invalid > 0) throw new PrilarexException(
            $"{preview.Invalid} rows have errors. Fix them or untick those rows.");

        // An MRP lot whose item row is not imported has no product to join.
        // Refuse the whole file before any of it is written.
        var unsheltered = preview.Kind == ImportKind.Items
            ? preview.Rows.FirstOrDefault(r => r.Action == "lot" && !preview.Rows.Any(i => i.RowNo == r.LotOf && i.Action is "create" or "stock")) : null;
        // Example: row 7 is a lot with LotOf 4, and row 4's action is neither create nor stock, so
        // the file is refused and row 7 is named.
        if (unsheltered is not null) throw new PrilarexException(
            $"Row {unsheltered.RowNo} is an MRP lot of row {unsheltered.LotOf}'s item " +
            $"(Merged as MRP lots), and row {unsheltered.LotOf} is not being imported. " +
            "Import the two together, or leave both out. Nothing was imported.");

        // The old software has no GST anywhere. Refuse the whole file rather than importing
        // every item at 0% and calling it done: an item that should have tax must not be sold
        // without tax.
        var noGst = preview.Kind == ImportKind.Items
            ? preview.Rows.FirstOrDefault(r => r.Action == "create" && GstMissing(r.Values)) : null;
        // Only the first create row missing GST is named in the message.
        if (noGst is not null) throw new PrilarexException(
            $"{NoGst(noGst.Values.GetValueOrDefault("name", ""), "the old software")} Nothing was imported.");

        // TakeStock counts the items that take today's stock. When it is zero, HaveStock picks
        // which reason is given.
        if (preview.TodaysStock && preview.TakeStock == 0) throw new PrilarexException(
            preview.HaveStock > 0
                ? $"The items in {preview.FileName} already have stock in Prilarex: today's stock is brought in once only. Nothing was changed."
                : $"No item in {preview.FileName} takes today's stock. Nothing was changed.");

        // Openings are checked before anything lands.
        if (!mastersOnly && HasOpenings(preview))
        {
            // Both checks run before the posting scope begins, so a refusal here leaves the
            // database untouched.
            await RefuseYearStartOpeningsAsync(s, preview, openingDate);
            await RefuseOpeningsAfterBillsAsync(s, openingDate, "Nothing was imported.");
        }

        // Today's stock: the units in hand, counted once and never again.
        var opening = preview.TodaysStock
            ? await TodaysStockLinesAsync(preview) : [];

        // The batch id is also stored on bank statement lines and passed to the audit entry.
        var batch = Guid.CreateVersion7();
        var created = 0;
        // Skipped comes from the preview. The loop below adds nothing to it.
        var skipped = preview.Skipped;
        var willOpen = new List<OpeningStockLine>();
        var dues = new List<(Guid Party, decimal Amount)>();

        await using var db = dbs.Create();
        await using var post = await PostingScope.BeginAsync(db, s, clock);

        // RowsImported takes the preview's valid count, not the created counter from the loop.
        db.ImportBatches.Add(new ImportBatch
        {
            Id = batch, Kind = preview.Kind.ToString(), FileName = preview.FileName,
            FileHash = preview.FileHash, RowsTotal = preview.Rows.Count, RowsImported = preview.Valid,
            RowsSkipped = skipped, At = post.Now, UserId = s.UserId,
        });

        // The mapping is stored under the kind and a signature of the headers, so a file with the
        // same header layout can find it again.
        await SettingsStore.SetAsync(db,
            $"import.map.{preview.Kind}.{Signature(preview.Headers)}",
            JsonSerializer.Serialize(preview.Mapping));

        // Categories by name, case aside.
        var categories = await db.Categories.ToDictionaryAsync(c => c.Name.ToLower());

        // SKUs the file brings are reserved up front, so a generated code for a blank SKU cannot
        // clash with a code a later row supplies. They are uppercased, as the product SKU is
        // below.
        var taken = preview.Rows.Where(r => r.Action == "create")
            .SelectMany(r => r.Values.Where(x => x.Key == "sku").Select(x => x.Value))
            .Where(x => x is { Length: > 0 })
            .Select(x => x.ToUpperInvariant()).ToHashSet(StringComparer.Ordinal);

        // Lot rows grouped by the row number of their item, so each item row finds its lots by its
        // own RowNo.
        var lots = preview.Rows.Where(r => r.LotOf is not null)
            .GroupBy(r => r.LotOf!.Value).ToDictionary(g => g.Key, g => g.ToList());

        // Only create rows make records. Lot rows come in through their item row.
        foreach (var row in preview.Rows.Where(r => r.Action == "create"))
        {
            var v = row.Values;
            switch (preview.Kind)
            {
                case ImportKind.Items:
                    Guid? categoryId = null;
                    var category = Text("category", v);
                    if (category is { Length: > 0 })
                    {
                        // A new category goes into the dictionary too, so later rows with the same
                        // name, case aside, reuse it instead of adding another.
                        if (!categories.TryGetValue(category.ToLower(), out var found))
                        {
                            found = new Category { Id = Guid.CreateVersion7(), StoreId = s.StoreId, Name = category };
                            db.Categories.Add(found); categories[category.ToLower()] = found;
                        }
                        categoryId = found.Id;
                    }

                    var unit = UnitOf(Text("unit", v));
                    var mrpLot = lots.GetValueOrDefault(row.RowNo);
                    var name = Text("name", v);
                    var mrp = Number("mrp", v);
                    // The sale price is used when above zero, otherwise the MRP. For example, sale
                    // 0 and MRP 45 gives a rate of 45.
                    var rate = Number("sale", v) is var s0 && s0 > 0 ? s0 : Number("mrp", v);
                    if (mrpLot is not null)
                    {
                        // One product for the lot: the MRP taken out of its name, the highest MRP and rate kept.
                        var lot = MrpLotMerge.Mrp(v);
                        // When no MRP can be read from the item row, the name, MRP and rate stay
                        // as the row gave them.
                        if (lot is decimal named)
                        {
                            name = MrpLotMerge.WithoutMrp(name, named);
                            (mrp, rate) = MrpLotMerge.Highest(
                                named, MrpLotMerge.Rate(v),
                                mrpLot.Select(r => (r.RowNo, MrpLotMerge.Mrp(r.Values) ?? 0m, MrpLotMerge.Rate(r.Values))));
                        }
                    }
                    // IsLoose holds only for KG, L, G and ML. TrackBatches is set when the batch
                    // column is not blank. GstSupply takes the default when the taxability text
                    // gives no value.
                    var product = new Product
                    {
                        Id = Guid.CreateVersion7(), StoreId = s.StoreId,
                        Name = name, NameLower = name.ToLowerInvariant(),
                        CategoryId = categoryId, Brand = Text("brand", v),
                        Rack = Text("rack", v).ToUpperInvariant(),
                        BaseUnit = unit, IsLoose = unit is "KG" or "L" or "G" or "ML",
                        SalePrice = Rounding.UnitPrice(rate), Mrp = Rounding.UnitPrice(mrp),
                        LastPurchaseCost = Rounding.UnitPrice(Number("cost", v)),
                        TaxRate = Number("gst", v), CessRate = Number("cess", v),
                        Hsn = Text("hsn", v), ReorderLevel = Rounding.Quantity(Number("reorder", v)),
                        TrackBatches = Text("batch", v) != "",
                        GstSupply = ItemRules.Supply(Text("taxability", v)).GetValueOrDefault(),
                        Version = 1L, UpdatedAt = post.Now,
                    };
                    var existing = Text("sku", v);
                    // A given SKU is uppercased. A blank one gets the next generated code that is
                    // not in taken.
                    product.Sku = existing is { Length: > 0 }
                        ? existing.ToUpperInvariant()
                        : await ScanCodes.NextItemCodeAsync(db, taken);
                    db.Products.Add(product);
                    var barcode = Text("barcode", v);
                    if (barcode is { Length: > 0 })
                        ItemParts.AddBarcode(db, s.StoreId, product.Id, barcode, null);

                    // A lot item's opening stock comes from its own row plus all its lot rows, not
                    // from OpeningStockOf.
                    if (mrpLot is null)
                    {
                        var (ob, oc) = OpeningStockOf(v);
                        // Only a positive quantity opens stock. Masters-only still creates the
                        // product but no stock.
                        if (ob > 0 && !mastersOnly)
                            willOpen.Add(new OpeningStockLine(
                                product.Id, ob, oc, Text("batch", v),
                                TryDate(Text("expiry", v), out var expiry) ? expiry : null,
                                product.Mrp));
                    }
                    else if (!mastersOnly)
                        willOpen.AddRange(LotLines(product.Id, product.Mrp, mrpLot.Prepend(row)));

                    // The snapshot carries the category name as typed, or null when it is blank.
                    post.Emit("Product", product.Id, product.Version, "product.upserted",
                        Snapshots.Product(product, category is { Length: > 0 } ? category : null));
                    break;

                default:
                    // Default covers every kind other than Items and BankStatement: Suppliers
                    // become supplier parties and the rest become customers.
                    var kind = preview.Kind == ImportKind.Suppliers ? PartyKind.Supplier : PartyKind.Customer;
                    // Phone keeps digits only, so "98-765 43210" becomes "9876543210". StateCode
                    // is the GSTIN's first two characters, else the code for the state name, else
                    // empty.
                    var party = new Party
                    {
                        Id = Guid.CreateVersion7(), StoreId = s.StoreId, Kind = kind,
                        Name = Text("name", v),
                        Phone = new string(Text("phone", v).Where(char.IsDigit).ToArray()),
                        Address = Text("address", v),
                        Gstin = Text("gstin", v).ToUpperInvariant(),
                        StateCode = Text("gstin", v).Length >= 2 ? Text("gstin", v)[..2] : IndianStates.CodeOf(Text("state", v)) ?? "",
                        CreditLimit = Rounding.Money(Number("limit", v)),
                        Version = 1L, UpdatedAt = post.Now,
                    };
                    db.Parties.Add(party);

                    var opens = OpeningDue(preview.Kind, Text("balance", v));
                    // A zero balance adds no due.
                    if (opens != 0 && !mastersOnly) dues.Add((party.Id, opens));

                    post.Emit("Party", party.Id, party.Version, "party.upserted", Snapshots.Party(party));
                    break;

                case ImportKind.BankStatement:
                    // The parse result is ignored, so an unreadable date leaves the line with
                    // whatever value TryDate gave out.
                    TryDate(Text("date", v), out var date);
                    // The description is cut to its first 200 characters.
                    db.BankStatementLines.Add(new BankStatementLine
                    {
                        Id = Guid.CreateVersion7(), ImportBatchId = batch, Date = date,
                        Description = Text("desc", v) is var d1 && d1.Length > 200 ? d1[..200] : Text("desc", v),
                        Reference = Text("ref", v), Amount = Rounding.Money(BankAmount(v, out _)),
                        RowHash = RowHash(v),
                    });
                    break;
            }
            // Counts every create row, whatever the kind.
            created++;
        }

        // Today's stock joins the year-start lines in one pending list.
        willOpen.AddRange(opening);

        // The stock count is added to the audit text only for today's-stock files.
        post.Audit("import", preview.Kind.ToString(), batch,
            $"{preview.FileName} created={created} skipped={skipped}" +
            (preview.TodaysStock ? $" stock={opening.Count}" : ""));

        // The openings are written down with the batch, so a later commit of the same
        // file can still post them.
        if (willOpen.Count > 0 || dues.Count > 0)
            await SettingsStore.SetAsync(db, PendingKey(preview.FileHash),
                JsonSerializer.Serialize(new PendingOpenings(
                    willOpen, dues.Select(d => new PendingDue(d.Party, d.Amount)).ToList(), openingDate),
                    Json.Options));

        // The pending openings are set before this commit, so they land together with the rows and
        // a later commit of the same file can still post them.
        await post.CommitAsync();

        // The stock figure passed on is the number of distinct products in today's stock lines,
        // not the number of lines.
        return await PostOpeningsAsync(
            preview.FileHash, new(willOpen, dues.Select(d => new PendingDue(d.Party, d.Amount)).ToList(), openingDate),
            s, batch, created, opening.Select(l => l.ProductId).Distinct().Count(), skipped);
    });
}
