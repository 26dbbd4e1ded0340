using System.Globalization;
using System.Text.RegularExpressions;
using Prilarex.Core;

namespace Prilarex.Data.Services.Imports;

// What to do with a packaged item on a second MRP and rate: another
// lot of the same item, not another item to carry stock against.
//
// MRP is printed on the pack, and the printed pack is what is
// barcoded, so rows that share a barcode and differ only in MRP and
// rate are one item with MRP lots. The keeping rule is in Prilarex.Core
// (MrpLots); the decisions are here.
public static partial class MrpLotMerge
{
    // The note an item comes in with when another lot's rows were
    // settled into it.
    public const string Merged = "Merged as MRP lots";

    // MRP at the end of a name, as a shop writes it: (MRP: 810),
    // (810/-), 810/-, ₹810 or @ 810, with or without brackets, a
    // colon, a rupee sign, rs or /-.
    [GeneratedRegex(
        "(?:(?:^|[\\s\\-/,]+)[(\\[]?\\s*(?:m\\.?\\s?r\\.?\\s?p\\.?\\s*[:\\-.=]?\\s*(?:(?:rs\\.?|₹|inr\\.?)\\s*)?(?<n>\\d+(?:\\.\\d{1,2})?)(?:\\s*/-)?"
        + "|(?:rs\\.?|₹|inr\\.?)\\s*(?<n>\\d+(?:\\.\\d{1,2})?)(?:\\s*/-)?"
        + "|(?<n>\\d+(?:\\.\\d{1,2})?)\\s*(?:/-|rs\\.?|₹))"
        + "|[(\\[]?\\s*@\\s*(?:(?:rs\\.?|₹)\\s*)?(?<n>\\d+(?:\\.\\d{1,2})?)(?:\\s*/-)?)"
        + "\\s*[)\\]]?\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MrpAtEnd();

    // A name with its MRP dropped from the end when the MRP there
    // is the row's own. Not from a mid-name match, and untouched
    // when nothing would be left (a name that is just a figure), or
    // when the number on it differs.
    public static string WithoutMrp(string name, decimal mrp)
    {
        // A missing or zero MRP has nothing to match against, so the name is kept as written.
        if (mrp <= 0) return name;
        var match = MrpAtEnd().Match(name);
        if (!match.Success
            || !decimal.TryParse(match.Groups["n"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var figure)
            || figure != mrp) return name;
        // Only the text before the match is kept, with the separators that led into it trimmed, so
        // "Crocin 500 (MRP: 30)" at MRP 30 reads "Crocin 500".
        var without = name[..match.Index].TrimEnd(' ', '\t', '-', '/', ',');
        return without.Trim() == "" ? name : without;
    }

    // What the export's rows do: left alone, another lot of the
    // same item, or left out with the reason.
    public static IReadOnlyDictionary<int, Decision> Plan(
        IReadOnlyList<Dictionary<string, string>> rows,
        IReadOnlyList<int> rowNos)
    {
        // Rows with no entry here are left alone; only the second and later rows on a barcode get
        // a decision.
        var decisions = new Dictionary<int, Decision>();
        // Barcode to the row that made the item this row would
        // share one with, and the MRPs already taken on that item.
        var itemRows = new Dictionary<string, int>(StringComparer.Ordinal);
        // Keyed by the index of the row that made the item, each MRP mapped to the row number it
        // was first seen on, so a repeated MRP can be named with its row.
        var taken = new Dictionary<int, Dictionary<decimal, int>>();

        for (var index = 0; index < rows.Count; index++)
        {
            var barcode = rows[index].GetValueOrDefault("barcode", "");
            // Barcodes are compared ordinally, so "ab1" and "AB1" are two barcodes and never share
            // an item.
            if (barcode == "") continue; // no barcode to share

            if (!itemRows.TryGetValue(barcode, out var itemIndex))
            {
                // The first row on a barcode makes the item; an item row with no MRP is entered in
                // itemRows but not in taken, and Clashes refuses every later row on that barcode.
                itemRows[barcode] = index;
                var first = Mrp(rows[index]);
                if (first is { } mrp)
                    taken[index] = new() { [mrp] = rowNos[index] };
                continue;
            }

            var item = rows[itemIndex];
            var clashes = Clashes(item, rowNos[itemIndex], rows[index]);
            // Computed again here rather than taken from Clashes, because a missing MRP has
            // already been added as a clash there and this value decides the lot's key.
            var new_ = Mrp(rows[index]);
            if (new_ is { } smrp
                && taken.TryGetValue(itemIndex, out var have)
                && have.TryGetValue(smrp, out var shownOn))
                clashes.Add($"the MRP ₹{Inv.Inr(smrp)} is also on row {shownOn}");
            // A row with no MRP always has a clash, so the second test only lets the compiler bind
            // newMrp.
            if (clashes.Count > 0 || new_ is not { } newMrp)
            {
                decisions[index] = new Refused(Words(
                    barcode, rowNos[itemIndex], string.Join("; ", clashes)));
                continue;
            }
            // Loose goods have one rate, and a batch keeps its own
            // MRP: the rule says whether such an item keeps MRP lots.
            var loose = Loose(ImportService.UnitOf(rows[itemIndex].GetValueOrDefault("unit", "")));
            // The item row's batch is checked before this row's, so the refusal names the item
            // row's batch when both have one; -1 means neither does.
            var keeper = Batch(rows[itemIndex]) != "" ? itemIndex
                : Batch(rows[index]) != "" ? index : -1;
            // When the item is both loose and batched, the loose reason is the one given.
            if (!MrpLots.Kept(keeper >= 0, loose))
            {
                decisions[index] = new Refused(NotKeptWords(
                    barcode, rowNos[itemIndex],
                    WithoutMrp(Name(rows[itemIndex]), Mrp(rows[itemIndex])!.Value),
                    !loose
                        ? $"has a batch number (batch {Batch(rows[keeper])} on {(keeper == index ? "this row" : $"row {rowNos[itemIndex]}")})"
                        : "is sold loose (by " + ImportService.UnitOf(rows[itemIndex]
                            .GetValueOrDefault("unit", "")) + ")"));
                continue;
            }
            // The item row's MRP was taken at the first row, because a row with no MRP is refused
            // before this point, so taken[itemIndex] exists.
            taken[itemIndex][newMrp] = rowNos[index];
            decisions[index] = new LotOf(itemIndex, rowNos[itemIndex],
                WithoutMrp(Name(rows[itemIndex]), Mrp(rows[itemIndex])!.Value), newMrp);
        }
        return decisions;
    }

    // What holds a barcode to one item: each thing the pair of rows
    // differ in, because what they share is what makes a shared
    // barcode one item's rather than two.
    private static List<string> Clashes(
        Dictionary<string, string> item, int itemRow, Dictionary<string, string> row)
    {
        // Every difference is collected rather than stopping at the first, so one refusal lists
        // all of them.
        var clashes = new List<string>();
        void Differs(string what, string a, string d)
        { if (!string.Equals(a, d, StringComparison.OrdinalIgnoreCase))
            clashes.Add($"the {what} differs ({a} on row {itemRow}, {d} here)"); }

        var mrp = Mrp(item);
        var newMrp = Mrp(row);
        if (mrp is null) clashes.Add($"row {itemRow} has no MRP");
        if (newMrp is null) clashes.Add("this row has no MRP");
        // A missing MRP leaves the name as written, so the names are compared through the
        // same-name key with or without a price at their end.
        if (SameNameRule.Key(WithoutMrp(Name(item), mrp ?? 0))
            != SameNameRule.Key(WithoutMrp(Name(row), newMrp ?? 0)))
            clashes.Add($"the name differs ({Name(item)} on row {itemRow}, {Name(row)} here)");
        // Empty and written-out "none" values read the same, so a blank field on one row and
        // "none" on the other is not a clash.
        Differs("HSN", Hsn(item), Hsn(row));
        Differs("GST rate", Gst(item), Gst(row));
        Differs("cess", Cess(item), Cess(row));
        Differs("GST type", Supply(item), Supply(row));
        // Units go through the import's own unit reading, so two spellings of one unit do not
        // clash.
        Differs("unit", ImportService.UnitOf(item.GetValueOrDefault("unit", "")),
            ImportService.UnitOf(row.GetValueOrDefault("unit", "")));
        return clashes;
    }

    // For a row no lot can be made of: the barcode calls for one item.
    public static string Words(string barcode, int itemRow, string clashes) =>
        $"Barcode {barcode} is also on row {itemRow}: a barcode can be on one item only. "
        + $"Items that share one come in as one item with MRP lots only when they differ "
        + $"in MRP and rate alone; here {clashes}. Remove the barcode from one of them in "
        + $"the old software, or make them the same item there, then export the file again.";

    // For a row whose item keeps no MRP lots: it is sold loose or
    // carries a batch.
    public static string NotKeptWords(string barcode, int itemRow, string name, string why) =>
        $"Barcode {barcode} is also on row {itemRow}: a barcode can be on one item only. "
        + $"Only packaged goods come in as one item with MRP lots, and {name} {why}, so "
        + $"it keeps no MRP lots (a loose item has one rate; a batch keeps its own MRP). "
        + $"Remove the barcode from one of them in the old software, or make them one "
        + $"item there, then export the file again.";

    // The note on an item that MRP lots were merged into, and the MRP
    // and rate its highest lot settles on.
    public static string ItemNote(string name, string barcode, decimal itemMrp,
        decimal itemRate, IReadOnlyList<(int ItemRow, decimal Mrp, decimal Rate)> lots)
    {
        // Ties in MRP keep the first lot met in the lots' order; the item row's own pair is
        // appended last, so it wins only when it is strictly highest.
        var (mrp, rate) = Highest(itemMrp, itemRate, lots);
        return $"{Merged}: {name} (barcode {barcode}) comes in as one item with "
            + $"{MrpList(itemMrp, lots)}. "
            + $"Item MRP ₹{Inv.Inr(mrp)}, the highest of its lots (rate "
            + $"₹{Inv.Inr(rate)}); change it in Item Master if a newer pack "
            + $"has a lower MRP.";
    }

    // The note on an item found in Prilarex that takes today's stock at
    // the merged lots' MRPs.
    public static string TodaysStockNote(string item, string sku, string by,
        decimal itemMrp, IReadOnlyList<(int ItemRow, decimal Mrp, decimal Rate)> lots) =>
        $"{Merged}: {item} ({sku}) in Prilarex, found by its {by}, takes today's stock at "
        + $"{MrpList(itemMrp, lots)}.";

    // The MRPs a merged item holds, for its notes: this row's first,
    // then each lot's with its row.
    private static string MrpList(decimal itemMrp, IReadOnlyList<(int ItemRow, decimal Mrp, decimal Rate)> lots)
    {
        // Needs at least one lot; with none, parts is empty and the index below throws.
        var parts = lots.Select(l => $"₹{Inv.Inr(l.Mrp)} (row {l.ItemRow})").ToList();
        var last = parts[parts.Count - 1];
        parts.RemoveAt(parts.Count - 1);
        // For item MRP 30 and lots 35 (row 4) and 40 (row 7): "MRP ₹30 (this row), ₹35 (row 4) and
        // ₹40 (row 7)".
        return $"MRP ₹{Inv.Inr(itemMrp)} (this row){string.Concat(parts.Select(o => ", " + o))}"
            + $" and {last}";
    }

    // The MRP and rate of the highest MRP among the item's own and
    // its lots'.
    public static (decimal Mrp, decimal Rate) Highest(decimal itemMrp, decimal itemRate,
        IEnumerable<(int ItemRow, decimal Mrp, decimal Rate)> lots) =>
        lots.Select(l => (Mrp: l.Mrp, Rate: l.Rate))
            .Append((Mrp: itemMrp, Rate: itemRate))
            .MaxBy(x => x.Mrp);

    // The rate a row's own sales went through: its line's own when
    // there is one, the MRP otherwise: the pack's price.
    public static decimal Rate(Dictionary<string, string> row) =>
        ImportService.TryAmount(row.GetValueOrDefault("sale", ""), out var line) && line > 0
            ? line : Mrp(row) ?? 0;

    // The note on a lot's row: what it brings, and what of its own
    // it does not keep because the item keeps its row's.
    public static string LotNote(LotOf lot, Dictionary<string, string> item,
        Dictionary<string, string> row)
    {
        var note = $"{Merged}: the MRP ₹{Inv.Inr(lot.Mrp)} lot of {lot.Name} (row {lot.ItemRow}), with this row's stock and rate.";
        var sku = row.GetValueOrDefault("sku", "").Trim();
        // The code is compared trimmed and without regard to case, so only a truly different code
        // is reported.
        if (sku is not "" && !sku.Equals(item.GetValueOrDefault("sku", "").Trim(), StringComparison.OrdinalIgnoreCase))
            note += $" Its item code {sku} is not kept (an item has one code).";
        var kept = new List<string>();
        foreach (var (field, said) in new[] { ("category", "category"), ("brand", "brand"),
            ("rack", "rack"), ("reorder", "reorder level") })
        {
            var theirs = row.GetValueOrDefault(field, "").Trim();
            if (theirs is not "" && !theirs.Equals(item.GetValueOrDefault(field, "").Trim(),
                StringComparison.OrdinalIgnoreCase))
                kept.Add($"{said} {theirs}");
        }
        // One field reads "Its brand X is not kept"; three read "Its category A, brand B and rack
        // C are not kept".
        if (kept.Count > 0)
            note += $" Its {(kept.Count == 1 ? kept[0]
                : string.Join(", ", kept.Take(kept.Count - 1))
                  + " and " + kept[kept.Count - 1])} {(kept.Count == 1 ? "is" : "are")} not kept: "
                + $"the item keeps row {lot.ItemRow}'s.";
        return note;
    }

    // What warns a lot's item row was left out over its own problems.
    public static string ItemRowHasAProblem(LotOf lot) =>
        $"Row {lot.ItemRow}, whose item this row would come in with as its MRP "
        + $"₹{Inv.Inr(lot.Mrp)} lot, has a problem of its own. Correct row {lot.ItemRow}; "
        + $"this row comes in with it.";

    /// <summary>
    /// A blank, unreadable, zero or negative MRP counts as no MRP.
    /// </summary>
    public static decimal? Mrp(Dictionary<string, string> row) =>
        ImportService.TryAmount(row.GetValueOrDefault("mrp", ""), out var mrp)
            && mrp > 0 ? mrp : null;

    private static string Name(Dictionary<string, string> row) => row.GetValueOrDefault("name", "");
    private static string Batch(Dictionary<string, string> row) => row.GetValueOrDefault("batch", "").Trim();

    // Goods sold by weight or volume: sold loose.
    internal static bool Loose(string unit) =>
        unit is "KG" or "L" or "G" or "ML";
    // An empty HSN reads as "none", the same as one written "none".
    private static string Hsn(Dictionary<string, string> row)
    { var hsn = row.GetValueOrDefault("hsn", "").Trim().ToUpperInvariant();
        // Upper-cased so "3004ab" and "3004AB" are the same HSN.
        return hsn.Length > 0 ? hsn : "none"; }
    private static string Gst(Dictionary<string, string> row) =>
        row.GetValueOrDefault("gst", "").Trim() is "" or "-"
            ? "none" : Percent(row["gst"]);
    private static string Cess(Dictionary<string, string> row) =>
        row.GetValueOrDefault("cess", "").Trim() == "" ? "0%" : Percent(row["cess"]);
    // Through one rounding: "5" and "5.00" are the same rate.
    private static string Percent(string text) =>
        ImportService.TryAmount(text, out var value)
            ? value.ToString("0.##", CultureInfo.InvariantCulture) + "%" : text.Trim();
    private static string Supply(Dictionary<string, string> row)
    { var text = row.GetValueOrDefault("taxability", "").Trim();
        // A blank taxability reads as taxable; a value the rules do not know is compared as
        // written.
        return text.Length == 0 ? ItemRules.SupplyName(GstSupply.Taxable)
            : ItemRules.Supply(text) is { } supply ? ItemRules.SupplyName(supply) : text; }

    // What the export's rows settled on: another lot of the same
    // item, or left out with the reason.
    public abstract record Decision;

    // The row is another MRP lot of the Item's item: its stock, its
    // rate and its MRP come in with the item, its code and the
    // masters do not.
    public sealed record LotOf(int Item, int ItemRow, string Name, decimal Mrp) : Decision;

    /// <summary>
    /// Words is the full refusal shown for the left-out row.
    /// </summary>
    public sealed record Refused(string Words) : Decision;
}
