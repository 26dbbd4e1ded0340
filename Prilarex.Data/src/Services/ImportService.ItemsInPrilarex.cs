using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ExcelDataReader;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public sealed partial class ImportService
{
    /// <summary>
    /// Prilarex's own items, matched against a sheet row by item code, barcode or name. Only
    /// active items match. It also knows which items have stock movements.
    /// </summary>
    private sealed partial class ItemsInPrilarex
    {
        /// <summary>
        /// Code is tried before barcode and barcode before name, so a row whose item code matches
        /// is never looked up by name. Inactive items can't match; the matcher reports them as
        /// removed instead.
        /// </summary>
        private readonly ItemMatcher<Item> _matcher = new ItemMatcher<Item>(
            [MatchKey.Code, MatchKey.Barcode, MatchKey.Name],
            x => x.Active);

        // The ids of the items that have any stock movement at all.
        private readonly HashSet<Guid> _stocked;

        private ItemsInPrilarex(List<Item> items, IEnumerable<(string Code, Guid ProductId)> barcodes, HashSet<Guid> stocked)
        {
            _stocked = stocked;
            // Barcodes arrive apart from items, so items are indexed by id here to attach each
            // barcode to its item. A barcode whose product is not in the list is dropped.
            var byId = new Dictionary<Guid, Item>();
            foreach (var item in items)
            {
                byId[item.Id] = item;
                _matcher.Add(MatchKey.Code, item.Sku, item);
                _matcher.Add(MatchKey.Name, item.NameLower, item);
            }
            foreach (var (code, productId) in barcodes)
            {
                if (byId.TryGetValue(productId, out var item))
                {
                    _matcher.Add(MatchKey.Barcode, code, item);
                }
            }
        }

        public static async Task<ItemsInPrilarex> LoadAsync(PrilarexDb db)
        {
            var items = await db.Products.AsNoTracking()
                .Select(p => new Item(p.Id, p.Sku, p.Name, p.NameLower, p.Active, p.Mrp, p.TrackBatches, p.IsLoose))
                .ToListAsync();
            var barcodes = await db.Barcodes.AsNoTracking()
                .Select(b => new { b.Code, b.ProductId })
                .ToListAsync();
            // Any movement at all counts as stock, so the set holds each product id once however
            // many movements it has.
            var stocked = (await db.StockMovements.AsNoTracking()
                .Select(m => m.ProductId)
                .Distinct()
                .ToListAsync()).ToHashSet();
            return new ItemsInPrilarex(items, barcodes.Select(b => (b.Code, b.ProductId)), stocked);
        }

        public bool HasStock(Guid id) => _stocked.Contains(id);

        /// <summary>
        /// The item a row names, what it was found by, and why it could not be used when it
        /// was not found.
        /// </summary>
        public (Item? Item, string By, string Problem) Find(Dictionary<string, string> row)
        {
            // The name is trimmed here because the same value is used in the duplicate-name
            // message below.
            var name = row.GetValueOrDefault("name", "").Trim();
            var match = _matcher.Find(k => k switch
            {
                MatchKey.Code => row.GetValueOrDefault("sku", ""),
                MatchKey.Barcode => row.GetValueOrDefault("barcode", ""),
                MatchKey.Name => name,
                _ => "",
            });
            var by = match.By switch
            {
                MatchKey.Code => "item code",
                MatchKey.Barcode => "barcode",
                MatchKey.Name => "name",
                _ => "",
            };

            if (match.Item is { } found)
            {
                return (found, by, "");
            }
            // A removed item comes before the duplicate-name check, so a row whose code points at
            // a removed item gets the removed message even if its name is also shared.
            if (match.Removed is { } removed)
            {
                return (null, by, removed.Name + " (" + removed.Sku + ") was removed from Prilarex's item list. Bring it back (Item list › F9 › Del), then choose this list again.");
            }
            if (match.SameName > 0)
            {
                return (null, by, $"{name}: {match.SameName} items in Prilarex have this name. Give one of them another name, then choose this list again.");
            }
            // An empty method and problem mean the row matched nothing, as opposed to a match that
            // cannot be used.
            return (null, "", "");
        }

        public sealed record Item(Guid Id, string Sku, string Name, string NameLower, bool Active, decimal Mrp, bool TrackBatches, bool IsLoose)
        {
            public bool KeepsLots => MrpLots.Kept(TrackBatches, IsLoose);

            public string KeptBy => IsLoose ? "sold loose" : "kept by batch";
        }
    }

    /// <summary>An opening due read from a sheet and not booked.</summary>
    public sealed record PendingDue(Guid Party, decimal Amount);

    /// <summary>Opening stock and opening dues held back for a later pass.</summary>
    public sealed record PendingOpenings(List<OpeningStockLine> Stock, List<PendingDue> Dues, DateOnly? AsOf);
}
