/*
 * Builds an import preview without writing anything: CheckAsync loads the existing products,
 * barcodes, parties or bank statement row hashes once, then walks the spreadsheet rows in order.
 * Each row gets an action of create, skip, lot or error, plus the problems found. Repeats are
 * judged against the database and against earlier rows of the same file, through the seen, skuRows
 * and barcodeRows collections filled as the loop goes. For items, MrpLotMerge decisions made up
 * front tie later rows to an earlier item row as extra MRP lots. A final pass rewrites those item
 * rows' notes once all their lots are known.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Data.Services.Imports;

namespace Prilarex.Data.Services;

/// <summary>
/// Bulk import from a spreadsheet: masters (items, customers, suppliers) and bank statements.
/// <para>
/// Preview says what it found before anyone presses Save: what would be added, what would be
/// skipped because it is already here, and every row that could not be understood.
/// </para>
/// </summary>
public sealed partial class ImportService
{
    /// Checks every row against what the database already holds and against the rows above it.
    /// Nothing is written here.
    private async Task<ImportPreview> CheckAsync(
        ImportKind kind, string fileName, string hash, IReadOnlyList<string> headers,
        Dictionary<string, int> map, IReadOnlyList<Dictionary<string, string>> rows,
        IReadOnlyList<int> rowNos, string? software)
    {
        await using var db = dbs.Create();
        // Matches on both kind and file content hash, so the same file imported as another kind
        // does not count.
        var alreadyImported = await db.ImportBatches
            .AnyAsync(b => b.Kind == kind.ToString() && b.FileHash == hash);

        var results = new List<ImportRowResult>();
        // Labels of required fields with no mapped column; each becomes a problem on every row, so
        // one unmapped required column turns the whole file into errors.
        var unmapped = Fields[kind]
            .Where(f => f.Required && !map.ContainsKey(f.Key))
            .Select(f => f.Label)
            .ToList();

        var products = await db.Products.AsNoTracking()
            .Select(p => new { p.Id, p.Sku, p.Name, p.Active })
            .ToListAsync();
        // DistinctBy keeps the first product per SKU so ToDictionary does not throw on repeated
        // SKUs.
        var bySku = products.DistinctBy(p => p.Sku).ToDictionary(p => p.Sku, StringComparer.Ordinal);
        var byId = products.ToDictionary(p => p.Id);
        // Names go through SameNameRule.Key so they compare in the same normalised form as the
        // rows' names below.
        var itemNames = (await db.Products.AsNoTracking().Select(p => p.NameLower).ToListAsync())
            .Select(SameNameRule.Key).ToHashSet();
        // Maps each barcode to its owning product id, kept first per code; the owner's details are
        // then looked up in byId.
        var barcodes = (await db.Barcodes.AsNoTracking()
                .Select(b => new { b.Code, b.ProductId })
                .ToListAsync())
            .DistinctBy(b => b.Code)
            .ToDictionary(b => b.Code, b => b.ProductId, StringComparer.Ordinal);

        // Item and bank imports also fall to Customer here, but partyNames is read only in the
        // customer and supplier branch.
        var partyKind = kind == ImportKind.Suppliers ? PartyKind.Supplier : PartyKind.Customer;
        var partyNames = (await db.Parties.AsNoTracking()
                .Where(p => p.Kind == partyKind)
                .Select(p => p.Name)
                .ToListAsync())
            .Select(SameNameRule.Key).ToHashSet();

        // Keys already met earlier in this file: item keys, party name keys or bank row hashes,
        // depending on kind; Add returning false marks a repeat.
        var seen = new HashSet<string>();
        // Existing statement line hashes are loaded only for bank imports; other kinds get an
        // empty set.
        var statementRows = kind == ImportKind.BankStatement
            ? (await db.BankStatementLines.AsNoTracking().Select(b => b.RowHash).ToListAsync()).ToHashSet()
            : new HashSet<string>();
        // Barcode to the first created row carrying it; skuRows holds uppercased item codes to a
        // row description, so a code used as item code on one row and barcode on another is
        // caught.
        var barcodeRows = new Dictionary<string, (int Row, string Name)>(StringComparer.Ordinal);
        var skuRows = new Dictionary<string, string>(StringComparer.Ordinal);
        // Plan maps a row index to a decision: LotOf ties the row to an earlier item row, and
        // Refused carries its own problem text.
        IReadOnlyDictionary<int, MrpLotMerge.Decision> decisions = kind == ImportKind.Items
            ? MrpLotMerge.Plan(rows, rowNos)
            : new Dictionary<int, MrpLotMerge.Decision>();
        // Keyed by the item row's index in rows, collecting each lot row's number, MRP and rate
        // for the final note pass.
        var lots = new Dictionary<int, List<(int Row, decimal Mrp, decimal Rate)>>();

        // Exactly one result is added per row, in order, so results[k] always belongs to rows[k];
        // the lot lookups rely on this.
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var problems = new List<string>(unmapped.Select(m => $"Column '{m}' not mapped"));
            var action = "create";
            MrpLotMerge.LotOf? lotOf = null;

            switch (kind)
            {
                case ImportKind.Items:
                {
                    var name = row.GetValueOrDefault("name", "");
                    if (name == "")
                        problems.Add("Item name is empty");
                    NumberProblems(row, problems, ["sale", "mrp", "cost", "stock", "reorder", "gst", "cess"]);
                    // Only a parsable GST is checked against the allowed rates; an unparsable
                    // value adds nothing here.
                    if (row.TryGetValue("gst", out var gst) && TryAmount(gst, out var gstRate)
                        && !CatalogService.GstRates.Contains(gstRate))
                        problems.Add($"GST {gst}% is not a valid rate");
                    if (row.TryGetValue("taxability", out var taxability) && taxability != "")
                    {
                        // Any understood supply other than Taxable must carry a GST of zero or
                        // none.
                        if (ItemRules.Supply(taxability) is not { } supply)
                            problems.Add($"GST type '{taxability}' not understood: use Taxable, Nil rated, Exempt or Non-GST");
                        else if (supply != GstSupply.Taxable && row.TryGetValue("gst", out var supplyGst)
                                 && TryAmount(supplyGst, out var supplyRate) && supplyRate != 0m)
                            problems.Add(ItemRules.NeedsZeroGst(supply));
                    }
                    if (NegativeStock(row))
                        problems.Add(NegativeStockWords);
                    if (row.TryGetValue("expiry", out var expiry) && expiry != "" && !TryDate(expiry, out _))
                        problems.Add($"Expiry '{expiry}' not understood");

                    var sku = row.GetValueOrDefault("sku", "");
                    // Example: SKU "ab12" gives "sku:AB12"; no SKU gives "name:" plus the
                    // normalised name. The prefixes keep SKU and name keys apart in seen.
                    var key = sku.Length > 0 ? "sku:" + sku.ToUpperInvariant() : "name:" + SameNameRule.Key(name);
                    var barcode = row.GetValueOrDefault("barcode", "");

                    // lot.Item indexes an earlier row already in results; the lot row skips with a
                    // skipped item row, and gets a problem when the item row is an error.
                    if (decisions.GetValueOrDefault(i) is MrpLotMerge.LotOf lot)
                    {
                        var item = results[lot.Item];
                        if (item.Action == "skip")
                        {
                            action = "skip";
                        }
                        else
                        {
                            if (item.Action == "error")
                                problems.Add(MrpLotMerge.ItemRowHasAProblem(lot));
                            action = "lot";
                            lotOf = lot;
                        }
                    }
                    else if ((key.StartsWith("sku:") && bySku.ContainsKey(key.Substring(4)))
                             || itemNames.Contains(SameNameRule.Key(name))
                             || (barcode != "" && barcodes.ContainsKey(barcode)))
                    {
                        action = "skip";
                    }
                    else if (!seen.Add(key))
                    {
                        action = "skip";
                    }

                    // Code checks run only for rows that would be created; skipped and lot rows
                    // add nothing to skuRows or barcodeRows.
                    if (action == "create")
                    {
                        if (name != "" && GstMissing(row))
                            problems.Add(NoGst(name, software));
                        var code = row.GetValueOrDefault("sku", "").ToUpperInvariant();
                        // A barcode equal, uppercased, to an existing item's code or to an earlier
                        // created row's code is reported; the database is checked first.
                        if (barcode != "" && bySku.TryGetValue(barcode.ToUpperInvariant(), out var codeItem))
                            problems.Add(ScanCodes.BarcodeIsItemCode(barcode, ScanCodes.Item(codeItem.Name, codeItem.Sku), codeItem.Active));
                        else if (barcode != "" && skuRows.TryGetValue(barcode.ToUpperInvariant(), out var codeRow))
                            problems.Add(ScanCodes.BarcodeIsItemCode(barcode, codeRow, true));

                        // The reverse check: this row's uppercased code among existing barcodes,
                        // owner taken from byId, then among barcodes of earlier rows.
                        if (code != "" && barcodes.TryGetValue(code, out var productId) && byId.TryGetValue(productId, out var barcodeItem))
                            problems.Add(ScanCodes.ItemCodeIsBarcode(code, ScanCodes.Item(barcodeItem.Name, barcodeItem.Sku), barcodeItem.Active));
                        else if (code != "" && barcodeRows.TryGetValue(code, out var barcodeRow))
                            problems.Add(ScanCodes.ItemCodeIsBarcode(code, ScanCodes.Row(barcodeRow.Row, barcodeRow.Name), true));

                        // TryAdd keeps the first row with a given code.
                        if (code != "")
                            skuRows.TryAdd(code, ScanCodes.Row(rowNos[i], name));

                        if (barcode != "")
                        {
                            // A Refused decision takes precedence over the repeated-barcode
                            // message; only the first row with a barcode is recorded.
                            if (decisions.GetValueOrDefault(i) is MrpLotMerge.Refused refused)
                                problems.Add(refused.Words);
                            else if (barcodeRows.TryGetValue(barcode, out var other))
                                problems.Add($"Barcode {barcode} is also on row {other.Row}: a barcode can be on one item only. Remove it from one of them in the old software, then export the file again.");
                            else
                                barcodeRows[barcode] = (rowNos[i], name);
                        }
                    }

                    // Runs for every item row whatever its action. Example: 0.65 rounds to itself
                    // and passes; 0.655 rounds to 0.66 and is reported.
                    if (row.TryGetValue("cess", out var cess) && TryAmount(cess, out var cessRate)
                        && cessRate != Math.Round(cessRate, 2))
                        problems.Add($"Cess {cess}% has more than 2 decimals: give it as a percent like 12 or 0.65.");
                    break;
                }
                case ImportKind.Customers:
                case ImportKind.Suppliers:
                {
                    var name = row.GetValueOrDefault("name", "");
                    if (name == "")
                        problems.Add("Name is empty");
                    if (row.TryGetValue("balance", out var balance) && !TryAmount(balance, out _))
                        problems.Add($"Balance '{balance}' is not a number");
                    // Only the length is checked.
                    if (row.TryGetValue("gstin", out var gstin) && gstin != "" && gstin.Length != 15)
                        problems.Add("GSTIN must have 15 characters");
                    // State is validated only when GSTIN is blank.
                    if (row.GetValueOrDefault("gstin", "") == "" && row.TryGetValue("state", out var state)
                        && state != "" && IndianStates.CodeOf(state) == null)
                        problems.Add($"State '{state}' is not one Prilarex knows: write the state's name in full, or its two-digit GST code (27 for Maharashtra).");
                    // A name already held by a party of this kind skips without entering seen;
                    // otherwise the first row with a name creates and later same-name rows skip.
                    if (partyNames.Contains(SameNameRule.Key(name)) || !seen.Add(SameNameRule.Key(name)))
                        action = "skip";
                    break;
                }
                case ImportKind.BankStatement:
                {
                    if (!TryDate(row.GetValueOrDefault("date", ""), out _))
                        problems.Add("Date not understood");
                    var amount = BankAmount(row, out var amountRead);
                    if (!amountRead)
                        problems.Add("Amount not understood");
                    var rowHash = RowHash(row);
                    if (statementRows.Contains(rowHash) || !seen.Add(rowHash))
                        action = "skip";
                    // Zero amounts skip even when new, while unreadable amounts leave an error.
                    if (amountRead && amount == 0m)
                        action = "skip";
                    break;
                }
            }

            // Problems override any action, so a row that would skip still becomes error. Only a
            // clean lot row points at its item's row number and joins lots.
            if (problems.Count == 0 && lotOf is not null)
            {
                results.Add(new ImportRowResult(rowNos[i], row, problems, "lot")
                {
                    LotOf = lotOf.ItemRow,
                    Note = MrpLotMerge.LotNote(lotOf, rows[lotOf.Item], row),
                });
                if (!lots.TryGetValue(lotOf.Item, out var itemLots))
                    lots[lotOf.Item] = itemLots = [];
                itemLots.Add((rowNos[i], lotOf.Mrp, MrpLotMerge.Rate(row)));
            }
            else
            {
                results.Add(new ImportRowResult(rowNos[i], row, problems, problems.Count > 0 ? "error" : action));
            }
        }

        // Runs after all rows so each item note sees all its lots; only item rows still set to
        // create with a readable MRP are rewritten.
        foreach (var (itemRow, itemLots) in lots)
        {
            if (results[itemRow].Action == "create" && MrpLotMerge.Mrp(rows[itemRow]) is { } mrp)
            {
                // with copies the result, changing only Note.
                results[itemRow] = results[itemRow] with
                {
                    Note = MrpLotMerge.ItemNote(
                        MrpLotMerge.WithoutMrp(rows[itemRow].GetValueOrDefault("name", ""), mrp),
                        rows[itemRow].GetValueOrDefault("barcode", ""),
                        mrp,
                        MrpLotMerge.Rate(rows[itemRow]),
                        itemLots),
                };
            }
        }

        // alreadyImported only travels in the preview; rows are judged the same whether or not the
        // file was seen before.
        return new ImportPreview(kind, fileName, hash, headers, map, results, alreadyImported);
    }
}
