using System.Globalization;
using Prilarex.Core;

namespace Prilarex.Data;

/// <summary>
/// The rules that let a product hold stock at more than one MRP. A lot is a
/// batch without a number, one per MRP; a line picks its lot by MRP, and an
/// MRP change is recorded as a stock adjustment whose key names the item.
/// </summary>
public static class MrpLots
{
    /// <summary>The reason label for stock kept apart at an older MRP.</summary>
    public const string KeptApartReason = "kept-apart";

    /// <summary>What the party name of every MRP-change record begins
    /// with.</summary>
    public const string RecordPrefix = "MRP change:";

    /// <summary>A record of a change and nothing more: no stock moves and no
    /// money, so nothing about it may be undone.</summary>
    public const string RecordStays =
        "This is the record of an MRP change in Item Master. It moves no money "
        + "and no stock value, so it cannot be cancelled or modified. To change "
        + "the MRP again, use Masters › Item Master.";

    /// <summary>The title the MRP chooser opens with.</summary>
    public const string ChooserTitle = "Which MRP is printed on the packet?";
    /// <summary>The chooser's own row: without it there is no way to say the
    /// packet's MRP is not among those offered.</summary>
    public const string NotHereRow = "MRP on the packet is not here";

    /// <summary>
    /// RecordItem relies on this prefix being followed directly by 32 hex digits of the product id.
    /// </summary>
    private const string KeyPrefix = "mrp-item-";

    /// <summary>A kept-apart item: one that tracks no batches and is not
    /// sold loose.</summary>
    public static bool Kept(Product p) =>
        Kept(p.TrackBatches, p.IsLoose);

    /// <summary>The same test on the two flags, for callers without a
    /// Product.</summary>
    public static bool Kept(bool trackBatches, bool isLoose) =>
        !trackBatches && !isLoose;

    /// <summary>A lot is a batch with no number: the product's unnamed
    /// balance at one MRP.</summary>
    public static bool IsLot(Batch b) => b.BatchNo == "";

    /// <summary>A line on a kept-apart item at an MRP other than the
    /// product's goes to the older lot carrying that MRP instead of the
    /// shared one.</summary>
    public static bool IntoOlderLot(Product p, decimal? lineMrp,
                                    IEnumerable<decimal> lotMrps) =>
        Kept(p) && lineMrp is > 0m and var m && m != p.Mrp && lotMrps.Contains(m);

    /// <summary>An MRP-change record: a stock adjustment whose party name
    /// begins with the record prefix.</summary>
    public static bool IsRecord(Document d) =>
        d.Type == DocType.StockAdjustment && d.PartyName.StartsWith(RecordPrefix, StringComparison.Ordinal);

    /// <summary>A fresh key per record: the product id, then a random tail,
    /// so the same item may be recorded again.</summary>
    public static string RecordKey(Guid productId) =>
        KeyPrefix + productId.ToString("N") + "-"
        + Guid.NewGuid().ToString("N")[..22];

    /// <summary>Which item a record stands for, read off its key — the one
    /// place the key's shape is known. Null where it is no record.</summary>
    public static Guid? RecordItem(Document d)
    {
        // The length check precedes the slice so AsSpan never reads past the end of a short or
        // foreign key.
        if (!IsRecord(d)
            || !d.IdempotencyKey.StartsWith(KeyPrefix, StringComparison.Ordinal)
            || d.IdempotencyKey.Length < KeyPrefix.Length + 32
            || !Guid.TryParseExact(d.IdempotencyKey.AsSpan(KeyPrefix.Length, 32), "N",
                                   out var id))
            return null;
        return id;
    }

    /// <summary>Oldest first: ids are uuid-v7, so ordering by Id is
    /// creation order.</summary>
    public static IEnumerable<Batch> Oldest(IEnumerable<Batch> lots) =>
        lots.OrderBy(b => b.Id);

    /// <summary>The lot a line starts on: the oldest with stock, else the
    /// one at the item's MRP, else the newest.</summary>
    public static Batch? Default(IReadOnlyList<Batch> lots, decimal itemMrp) =>
        Oldest(lots).FirstOrDefault(b => b.OnHand > 0)
        ?? lots.FirstOrDefault(b => b.Mrp == itemMrp)
        ?? Oldest(lots).LastOrDefault();

    /// <summary>The rate a row arrives on once a lot is picked: the lot's
    /// own price when it has one, the item's rate otherwise.</summary>
    public static decimal Rate(Batch lot, decimal itemRate) =>
        lot.SalePrice > 0 ? lot.SalePrice : itemRate;

    /// <summary>Caps a rate at the lot's own MRP in the line's unit. A rate
    /// that fits, or a batch that is no lot, is untouched.</summary>
    public static decimal WithinMrp(decimal rate, Batch? lot, decimal factor) =>
        lot is not null && IsLot(lot) && lot.Mrp > 0
            ? Math.Min(rate, Rounding.UnitPrice(lot.Mrp * factor))
            : rate;

    /// <summary>The item's own rate for a line, resolved by Prices.Master
    /// from the product, its price level, the unit and the lot's rate, then
    /// capped at the packet's MRP in the line's unit where it has one.</summary>
    public static decimal MasterRate(Product p, ProductUnit? unit, decimal factor,
                                     decimal lotRate, decimal lotMrp,
                                     PriceLevel level = PriceLevel.None)
    {
        // The cap is applied after level, unit and lot pricing are resolved, so no price level can
        // lift a rate above the packet's MRP in that unit.
        var rate = Prices.Master(p.SalePrice, Prices.LevelRate(level, p.RateA, p.RateB, p.RateC),
                                 factor, unit?.SalePrice, unit is not null, lotRate);
        // A rate that fits stays as it is.
        return lotMrp > 0 ? Math.Min(rate, Rounding.UnitPrice(lotMrp * factor)) : rate;
    }

    /// <summary>The warning under a rate above THIS lot's own MRP in the
    /// line's unit. Null where the rate fits or the batch is no lot.</summary>
    public static string? AboveLotMrp(decimal typed, Batch? lot, decimal factor) =>
        lot is null || !IsLot(lot) || !(lot.Mrp > 0) ? null
            : ItemRules.AboveMrp(typed, Rounding.UnitPrice(lot.Mrp * factor))
                ? RateAboveMrp(Rounding.UnitPrice(lot.Mrp * factor))
                : null;

    /// <summary>How a line's quantity splits across lots: the lot at the
    /// preferred MRP first, up to what it holds, then the others with stock,
    /// oldest first. What no lot holds lands on the preferred lot, or on the
    /// newest where none was preferred.</summary>
    public static IReadOnlyList<(Batch Lot, decimal Qty)> Pieces(
        IReadOnlyList<Batch> lots, decimal? preferMrp, decimal qty)
    {
        // Throwing here rather than returning empty keeps a line's quantity from silently
        // disappearing.
        if (lots.Count == 0)
            throw new ArgumentException("An item with no lots has no pieces.", nameof(lots));
        // The preferred lot is taken even with no stock, so a packet's stated MRP can still carry
        // the line.
        var preferred = preferMrp is { } m ? lots.FirstOrDefault(b => b.Mrp == m) : null;
        var order = (preferred is null ? [] : new[] { preferred })
            .Concat(Oldest(lots).Where(b => !ReferenceEquals(b, preferred) && b.OnHand > 0));
        var taken = new List<(Batch, decimal)>();
        var need = qty;
        foreach (var lot in order)
        {
            if (need <= 0) break;
            // Negative balances count as zero, so an overdrawn lot never gives quantity back to
            // the line.
            var take = Math.Min(need, Math.Max(lot.OnHand, 0));
            if (take <= 0) continue;
            taken.Add((lot, take));
            need -= take;
        }
        // Example: lots holding 2 and 5, qty 10, preferred the first: pieces are 2 then 5, and the
        // shortfall 3 is added to the first, giving 5 and 5.
        if (need > 0)
        {
            // The shortfall is still part of the line: add it to the
            // preferred lot, or the newest, whether or not it took a share.
            var last = preferred ?? Oldest(lots).Last();
            // Merging into an existing piece keeps one entry per lot, so callers can key pieces by
            // lot.
            var i = taken.FindIndex(x => ReferenceEquals(x.Item1, last));
            if (i >= 0) taken[i] = (last, taken[i].Item2 + need);
            else taken.Add((last, need));
        }
        return taken;
    }

    /// <summary>A lot id greater than every id among the given lots: a fresh
    /// uuid-v7 where it already sorts past them, else the greatest existing
    /// id plus one, compared as big-endian bytes.</summary>
    public static Guid NewLotId(IEnumerable<Batch> lots)
    {
        // Lot ordering is by Id, so a new lot must sort last even when an existing id came from a
        // clock ahead of this one.
        var minted = Guid.CreateVersion7();
        // With no lots the floor is Guid.Empty and any fresh v7 id beats it.
        var floor = lots.Select(b => b.Id).DefaultIfEmpty(Guid.Empty).Max();
        if (minted.CompareTo(floor) > 0) return minted;
        Span<byte> b = stackalloc byte[16];
        // Big-endian bytes match Guid.CompareTo ordering for v7 ids, which makes the increment
        // below give the next id in that order.
        floor.TryWriteBytes(b, bigEndian: true, out _);
        // Incrementing from the last byte with carry; e.g. a floor ending FF becomes one ending 00
        // with the byte before raised by one.
        for (var i = 15; i >= 0 && ++b[i] == 0; i--) { } // add one, carrying
        return new Guid(b, bigEndian: true);
    }

    /// <summary>The MRP per unit the line is in. A line in a packed unit
    /// stores the packet's MRP, so it is divided by the unit factor and
    /// rounded as a unit price; purchase and opening lines, and lines without
    /// a factor, keep MRP as stored.</summary>
    public static decimal LineMrp(DocType type,
                                  DocumentLine line) =>
        type is not (DocType.Purchase or DocType.PurchaseReturn or DocType.Opening)
         && line.UnitFactor > 0
            ? Rounding.UnitPrice(line.Mrp / line.UnitFactor)
            : line.Mrp;

    /// <summary>₹ with Indian digit grouping, dropping paise when whole:
    /// ₹500, not ₹500.00.</summary>
    public static string Money(decimal amount) => "₹" + (amount == decimal.Truncate(amount)
        ? amount.ToString("#,##,##0", India)
        : amount.ToString("#,##,##0.00", India));

    /// <summary>The warning under a rate above a packet's MRP.</summary>
    public static string RateAboveMrp(decimal mrp) =>
        "Rate is above MRP ₹" + mrp.ToString("0.00", CultureInfo.InvariantCulture) + ".";

    /// <summary>The message under a rate the MRP cap cut: names the rate
    /// asked for and the MRP it was billed at.</summary>
    public static string CappedWords(string label, decimal rate, decimal mrp) =>
        $"{label} {Money(rate)} is above this packet's MRP {Money(mrp)}: billed at {Money(mrp)}.";

    /// <summary>The message under a packet field holding more than the
    /// packet's balance: the MRP first, then what is left.</summary>
    public static string ShortWords(decimal mrp, decimal left) =>
        $"MRP {Money(mrp)}: only {Qty(left)} left. Choose another MRP.";

    /// <summary>The party name of the adjustment that keeps old stock apart
    /// at its MRP.</summary>
    public static string RecordName(decimal oldMrp) =>
        $"{RecordPrefix} stock kept apart at MRP {Money(oldMrp)}";

    /// <summary>The party name of the record of an MRP change, naming both
    /// the old and the new MRP.</summary>
    public static string RecordChangedName(decimal oldMrp, decimal newMrp) =>
        $"{RecordPrefix} MRP {Money(oldMrp)} to {Money(newMrp)}";
    /// <summary>
    /// Used when no stock stays behind at the old MRP, hence the closing sentence that nothing
    /// moved.
    /// </summary>
    public static string MrpChangedWords(decimal oldMrp, decimal newMrp) =>
        $"MRP changed from {Money(oldMrp)} to {Money(newMrp)} for new stock. "
        + "No stock was moved.";

    /// <summary>The message when an MRP change leaves existing stock at the
    /// old MRP and rate.</summary>
    public static string MrpChangeWords(decimal newMrp, decimal qty, decimal oldMrp, decimal oldRate) =>
        $"MRP changed to {Money(newMrp)} for new stock. {Qty(qty)} in stock "
        + $"stay at MRP {Money(oldMrp)} and sell at {Money(oldRate)}.";

    /// <summary>Phrases what was kept apart, per size that has stock both
    /// before and after: what is held at which MRP, then what stays at which
    /// MRP. Empty where nothing was kept apart.</summary>
    public static string KeptApartWords(
        IReadOnlyList<(string Size, IReadOnlyList<(decimal Qty, decimal Mrp)> Before,
                                   IReadOnlyList<(decimal Qty, decimal Mrp)> After)> items)
    {
        // A size with nothing held before or nothing left after has nothing kept apart and is
        // dropped from the sentence.
        var kept = items.Where(x => x.Before.Count > 0 && x.After.Count > 0).ToList();
        // Sizes are labelled only when more than one remains, so a single-size item reads without
        // its size name.
        return kept.Count == 0 ? ""
            : "Kept apart: " + string.Join(" ",
                kept.Select(x => SizeClause(x, kept.Count > 1)));
    }

    /// <summary>Piece counts printed like stock elsewhere: a packet of 275
    /// says 275.</summary>
    public static string Qty(decimal q) => q.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>"2 at MRP ₹275, 37 at MRP ₹360": one clause listing
    /// quantities and their MRPs.</summary>
    internal static string QtyAtMrpList(IEnumerable<(decimal Qty, decimal Mrp)> xs) =>
        string.Join(", ", xs.Select(x => $"{Qty(x.Qty)} at MRP {Money(x.Mrp)}"));

    /// <summary>One size's part of that sentence: its label where there is
    /// more than one, what was held before, and what stays at which
    /// MRP.</summary>
    internal static string SizeClause(
        (string Size, IReadOnlyList<(decimal Qty, decimal Mrp)> Before,
         IReadOnlyList<(decimal Qty, decimal Mrp)> After) x, bool named) =>
        $"{(named ? x.Size + ": " : "")}{QtyAtMrpList(x.Before)}; "
        + $"{string.Join(", ", x.After.Select(s => $"{Qty(s.Qty)} still at MRP {Money(s.Mrp)}"))}.";

    /// <summary>
    /// en-IN gives the lakh grouping used by Money, e.g. 150000 prints as 1,50,000.
    /// </summary>
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");
}
