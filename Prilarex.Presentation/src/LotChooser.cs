using System.Globalization;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>One line of the "which MRP" list. Kind says what the line is: a lot, or one of the rows
/// for an MRP the list does not hold.</summary>
public sealed record LotChoice(
    LotChoiceKind Kind, LotRow? Lot, string No, string Mrp, string Rate, string Stock, string Mfg);

/// <summary>The finder's batch answer for one item: a scan or a search can land on an item the business
/// tracks by lot. The rows the shop still has, plus the choice of an MRP not among them, each
/// with the lot's own MRP.</summary>
/// <remarks>
/// A keyboard scan holds no MRP, so the shelf's lot line is the only ground for the choice, and the
/// finder that holds the lines is the only place with the item at hand: hence LotsAsync,
/// InStock and AtOnce here rather than in both clients.
/// </remarks>
public static class LotChooser
{

    /// <summary>The last row of the pick for an item with no stock.</summary>
    public const string NotInListRow = "MRP on the packet is not in this list either";

    /// <summary>
    /// The kept lots of an item, or none where the item keeps none by MRP; a failed read gives none
    /// rather than blocking the line.
    /// </summary>
    public static async Task<IReadOnlyList<LotRow>> LotsAsync(CatalogService catalog, IndexedProduct p)
    {
        // Items kept without lots by MRP never ask the catalog; a failed read gives an empty list,
        // while a cancellation still passes up to the caller.
        try { return MrpLots.Kept(p.TrackBatches, p.IsLoose) ? await catalog.LotsAsync(p.Id) : []; }
        catch (Exception e) when (e is not OperationCanceledException) { return []; }
    }

    /// <summary>
    /// The one line that settles a scan or a find on its own, or null: the only line still holding
    /// stock, or, where none holds stock, the line <see cref="Latest"/> names. With more than one line
    /// in stock the cashier picks.
    /// </summary>
    public static LotRow? AtOnce(IReadOnlyList<LotRow> lots) => InStock(lots).Count(c => c.Lot is not null) switch
    {
        0 => Latest(lots),
        1 => InStock(lots).First(c => c.Lot is not null).Lot,
        _ => null,
    };

    /// <summary>The lot a lotless line takes: the one at the item's own MRP, else the last one.</summary>
    public static LotRow? Latest(IReadOnlyList<LotRow> lots) => lots.FirstOrDefault(l => l.AtItemMrp) ?? (lots.Count > 0 ? lots[^1] : null);

    /// <summary>The pick while the item has stock here: every line that still holds stock, numbered,
    /// followed by the choice of an MRP that is not among them.</summary>
    public static IReadOnlyList<LotChoice> InStock(IReadOnlyList<LotRow> lots)
    {
        // Only lots holding stock are listed; lots at zero or below go to Others instead, so each
        // lot appears in exactly one of the two picks.
        List<LotChoice> shown = [.. Numbered(lots.Where(l => l.OnHand > 0))];
        // The not-here row always closes the list, so even with no stocked lot the pick holds one
        // line; AtOnce counts only rows that carry a lot for that reason.
        shown.Add(new(LotChoiceKind.NotHere, null,
            "", "MRP on the packet is not here", "", "", ""));
        return shown.AsReadOnly();
    }

    /// <summary>The pick while the item has none here: every line with no stock, numbered, followed by
    /// the row for an MRP that is in none of them.</summary>
    public static IReadOnlyList<LotChoice> Others(IReadOnlyList<LotRow> lots)
    {
        // Lots at zero or below land here; billing one of them takes its stock under zero, as the
        // heading warns.
        List<LotChoice> shown = [.. Numbered(lots.Where(l => l.OnHand <= 0))];
        // Always last, so the numbered lots keep their keys 1 to 9 above it.
        shown.Add(new(LotChoiceKind.NotInList, null,
            "", NotInListRow, "", "", ""));
        return shown.AsReadOnly();
    }

    /// <summary>A lot's row in the pick: its number, then its own MRP, rate and what it holds; rows
    /// past the ninth get no number.</summary>
    private static IEnumerable<LotChoice> Numbered(IEnumerable<LotRow> lots) => lots.Select((l, i) =>
        new LotChoice(LotChoiceKind.Lot, l, i < 9 ? (i + 1).ToString(CultureInfo.InvariantCulture) : "",
            MrpLots.Money(l.Mrp),
            MrpLots.Money(l.Rate),
            MrpLots.Qty(l.OnHand),
            l.MfgDate?.ToString("MM-yyyy", CultureInfo.InvariantCulture) ?? ""));

    /// <summary>The in-stock menu's heading.</summary>
    public static string Title(string item) => $"{item}: Which MRP is printed on the packet?";

    /// <summary>The other menu's heading.</summary>
    public static string OthersTitle(string item) => $"{item}: MRPs with no stock now (billing one takes its stock below zero)";

    /// <summary>The speech line for an MRP the item has none of.</summary>
    public static string NotInListWords(string item) => $"{item}: the MRP on the packet is in no lot of this item. " +
        "Nothing was added: scan the item again and pick an MRP from the list, or ask the manager to enter this MRP with the purchase.";

    /// <summary>The lot a chosen row prices and stocks its line as: its identity is its one row's, and the
    /// number is no batch's.</summary>
    public static Batch AsBatch(LotRow lot, Guid productId) => new()
    {
        Id = lot.Id,
        ProductId = productId,
        BatchNo = "",
        Mrp = lot.Mrp,
        SalePrice = lot.Rate,
        OnHand = lot.OnHand,
        Expiry = lot.Expiry,
        MfgDate = lot.MfgDate,
    };
}
