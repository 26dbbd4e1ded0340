/*
 * Builds a preview of bringing a stock-only export into Prilarex, without writing anything. Each
 * row is matched to an existing item, checked, and given an action of stock, lot, skip or error.
 * Rows that MrpLotMerge plans as extra MRP lots of an earlier row are folded into that row. A
 * second pass then rewrites or downgrades the item rows once all their lots are known. The preview
 * carries a hash of the table plus the items that would take stock, so a preview matching an
 * applied batch is flagged as already applied.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Data.Services.Imports;

namespace Prilarex.Data.Services;

public sealed partial class ImportService
{
    /// <summary>
    /// Reads today's stock (a software's stock-only export, the kind a stock card prints): every
    /// item in the file that is already in Prilarex and has no stock here yet takes the file's stock,
    /// per MRP. An item in Prilarex that already has stock is left
    /// as it is, and one Prilarex has never heard of is reported rather than invented - import the
    /// item master from the software first. Nothing in Prilarex is changed.
    /// </summary>
    public async Task<ImportPreview> PreviewTodaysStockAsync(SourceTable table)
    {
        // One row carrying a stock value is enough to accept the table; rows without one are still
        // processed below.
        if (table.Kind != ImportKind.Items || table.Rows.Any(r => r.ContainsKey("stock")) is false)
            throw new PrilarexException($"{table.FileName} is not a list of items with their stock, so it has no stock to bring in. Nothing was changed.");
        if (table.Openings == OpeningsAsOf.YearStart)
            throw new PrilarexException($"The stock in {table.FileName} is the opening stock at the start of the year, not today's stock. Nothing was changed. {table.CurrentFiguresFrom}".Trim());

        var (columns, columnOf, values, rowOf) = Shape(table);
        var itemList = ItemListOf(SoftwareOf(table.Source));
        await using var db = dbs.Create();
        var items = await ItemsInPrilarex.LoadAsync(db);
        var results = new List<ImportRowResult>();
        var bringsStock = new Dictionary<Guid, int>();
        var written = new List<Guid>();
        var notInPrilarex = 0;
        var haveStock = 0;

        // found[i] lines up with values[i]: the Prilarex item or null, the field it was found by,
        // and a non-empty message when matching itself failed.
        var found = values.Select(items.Find).ToList();
        var plan = MrpLotMerge.Plan(values, rowOf);

        MrpLotMerge.LotOf? LotAt(int row) => plan.GetValueOrDefault(row) as MrpLotMerge.LotOf;

        // Item rows with any plan entry keep their stock action even at zero quantity, because lot
        // rows below may still add stock to them; the second pass skips them if none do.
        var shortages = Enumerable.Range(0, values.Count)
            .Where(i => found[i].Item1 is not null && plan.ContainsKey(i))
            .Select(i => i).ToHashSet();
        var shortageRows = new Dictionary<int, List<(int Row, decimal Mrp, decimal Rate)>>();

        for (var i = 0; i < values.Count; i++)
        {
            var p = values[i];
            var name = p.GetValueOrDefault("name", "");
            var problems = new List<string>();
            if (name is "") problems.Add("Item name is empty");
            NumberProblems(p, problems, "sale", "mrp", "cost", "stock");
            if (NegativeStock(p)) problems.Add(NegativeStockWords);

            var action = "stock";
            var note = "";
            var advisory = false;
            int? lotOf = null;
            var (item, field, matched) = found[i];
            if (LotAt(i) is { } lot && item is not null)
            {
                // results[lot.Item] must already exist, so the plan has to point each lot at an
                // earlier row. The lot follows that row's outcome: an errored item row errors its
                // lots, and a skipped one skips them with the same note.
                var result = results[lot.Item];
                if (result.Action is "error")
                    problems.Add(MrpLotMerge.ItemRowHasAProblem(lot));
                else if (result.Action is "skip")
                {
                    action = "skip"; note = result.Note;
                }
                else if (OpeningStockOf(p).Qty <= 0)
                {
                    action = "skip";
                    note = $"No stock of {item.Name} at MRP ₹{Inv.Inr(lot.Mrp)} in this list: nothing to bring in.";
                }
                else
                {
                    action = "lot"; lotOf = lot.ItemRow;
                    note = MrpLotMerge.LotNote(lot with { Name = item.Name }, values[lot.Item], p);
                }

                // Only clean lot rows are recorded against their item row's index, with the sheet
                // row number, MRP and rate, for the note rewrite and the summary.
                if (problems.Count is 0 && action is "lot")
                {
                    if (!shortageRows.TryGetValue(lot.Item, out var shorts))
                        shortageRows[lot.Item] = shorts = [];
                    shorts.Add((rowOf[i], lot.Mrp, MrpLotMerge.Rate(p)));
                }
            }
            else if (matched != "") problems.Add(matched);
            else if (item is null)
            {
                // A row with an empty name already has its own problem, so it is not counted as
                // missing from Prilarex.
                if (name != "") { problems.Add($"{name} is not in Prilarex yet: bring in {itemList} first (the items alone), then choose this list again."); notInPrilarex++; }
            }
            else if (plan.GetValueOrDefault(i) is MrpLotMerge.LotOf byLot
                && found[byLot.Item].Item1?.Id == item.Id && bringsStock.ContainsKey(item.Id))
                problems.Add($"{item.Name} ({item.Sku}) is also on row {byLot.ItemRow}, at MRP ₹{Inv.Inr(byLot.Mrp)}, and it is {item.KeptBy} in Prilarex, " +
                             $"so it keeps no MRP lots: an item takes today's stock once. Leave one of the two rows out.");
            else if (bringsStock.TryGetValue(item.Id, out var first))
                problems.Add(plan.GetValueOrDefault(i) is MrpLotMerge.Refused refused
                    ? refused.Words
                    : $"{item.Name} is also on row {first}: an item takes today's stock once. Leave one of the two rows out.");
            else
            {
                // The first row of an item is recorded before the stock checks, so later rows of
                // that item are errors even when this one is skipped.
                bringsStock[item.Id] = rowOf[i];
                if (items.HasStock(item.Id))
                {
                    action = "skip"; advisory = true;
                    note = $"{item.Name} already has stock in Prilarex: today's stock is brought in once only, so it is left as it is.";
                }
                else if (OpeningStockOf(p).Qty <= 0 && !shortages.Contains(i))
                {
                    action = "skip";
                    note = $"No stock of {item.Name} in this list: nothing to bring in.";
                }
                else
                {
                    note = $"{item.Name} ({item.Sku}) in Prilarex, found by its {field}.";
                }
            }

            // Any problem overrides the chosen action, and an advisory skip is counted only when
            // the row is otherwise clean.
            if (problems.Count > 0) { action = "error"; note = ""; lotOf = null; }
            else if (advisory) haveStock++;
            if (action is "stock" && item is not null) written.Add(item.Id);
            results.Add(new(rowOf[i], p, problems, action) { Note = note, LotOf = lotOf });
        }

        for (var i = 0; i < results.Count; i++)
        {
            if (results[i].Action is not "stock" || found[i].Item1 is not { } hit) continue;
            // Example: an item row at quantity 5 with two merged lot rows keeps stock and gets a
            // note listing both lots. An item row at quantity 0 whose lots were all skipped or
            // errored falls through and is skipped, and its id leaves written so it does not enter
            // the hash.
            if (shortageRows.TryGetValue(i, out var lots) && MrpLotMerge.Mrp(values[i]) is { } mrp)
                results[i] = results[i] with { Note = MrpLotMerge.TodaysStockNote(hit.Name, hit.Sku, found[i].By, mrp, lots) };
            else if (OpeningStockOf(values[i]).Qty <= 0)
            {
                results[i] = results[i] with { Action = "skip", Note = $"No stock of {hit.Name} in this list: nothing to bring in." };
                written.Remove(hit.Id);
            }
        }

        // Ids are joined in row order, so the same file that would write a different set of items
        // gets a different hash; alreadyApplied compares it against stored Items batches.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"todays-stock:{TableHash(table)}:{string.Join(",", written.Select(id => id.ToString("N")))}")));
        var alreadyApplied = await db.ImportBatches.AnyAsync(b => b.Kind == ImportKind.Items.ToString() && b.FileHash == hash);
        var stocks = results.Count(r => r.Action is "stock");
        var summary = new List<string> { stocks == 1 ? "1 item takes today's stock" : $"{stocks} items take today's stock" };
        var byMrp = shortageRows.Where(g => results[g.Key].Action is "stock").ToList();
        // Each merged group counts its lot rows plus the item row, so one item with two lot rows
        // reads "3 rows into 1 item".
        if (byMrp.Count > 0) summary.Add($"{"Merged as MRP lots"}: {byMrp.Sum(g => g.Value.Count + 1)} rows into {byMrp.Count} item{(byMrp.Count == 1 ? "" : "s")}");
        if (notInPrilarex > 0) summary.Add($"{(notInPrilarex == 1 ? "1 is" : $"{notInPrilarex} are")} not in Prilarex yet (bring in {itemList} first)");
        if (haveStock > 0) summary.Add($"{(haveStock == 1 ? "1 already has" : $"{haveStock} already have")} stock in Prilarex (brought in once only)");

        return new ImportPreview(ImportKind.Items, table.FileName, hash, columns, columnOf, results, alreadyApplied)
        {
            Openings = table.Openings, OpeningsDate = table.OpeningsDate,
            CurrentFiguresFrom = table.CurrentFiguresFrom, TodaysStock = true,
            NotInPrilarex = notInPrilarex, HaveStock = haveStock,
            Summary = $"{string.Join("; ", summary)}.",
        };
    }
}

/// <summary>
/// Holds the problems an integrity check found, a count per named entry, and how long the check
/// took.
/// </summary>
public sealed record IntegrityReport(IReadOnlyList<string> Problems, IReadOnlyDictionary<string, long> Counts, TimeSpan Took)
{
    /// <summary>True when the stored data agrees with its own rules.</summary>
    public bool Ok => Problems.Count == 0;
}
