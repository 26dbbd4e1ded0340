using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The picker list: the whole catalog loaded once into memory and searched there on every
/// keystroke, with no query per keystroke. Reset and loaded again when the catalog changes, and
/// refreshed in the background when it is older than asked for.
/// </summary>
public sealed class ProductIndex
{
    private readonly QueryService _queries;
    private IReadOnlyList<IndexedProduct> _items = [];
    /// <summary>
    /// Codes are matched with ordinal, case-sensitive keys; Code tries each spelling from ScanCodes
    /// in turn.
    /// </summary>
    private Dictionary<string, (IndexedProduct Product, string Form)> _codes = new(StringComparer.Ordinal);
    private Task _loading, _refresh;

    public ProductIndex(QueryService queries)
    {
        _queries = queries;
    }

    public int Count => _items.Count;

    /// <summary>The moment the catalog behind this was drawn up; the default, that it is not there yet.</summary>
    public DateTime LoadedAt { get; private set; }

    /// <summary>Builds the index if it has not been; returns at once when it has.</summary>
    public Task EnsureLoadedAsync() => LoadedAt != default ? Task.CompletedTask : _loading is { IsFaulted: false, IsCanceled: false } ? _loading : _loading = LoadAsync();

    /// <summary>Loads the catalog's products and the codes that point at them.</summary>
    public async Task LoadAsync()
    {
        var index = await _queries.CatalogIndexAsync();
        var byId = index.Items.ToDictionary(i => i.Id);
        var codes = new Dictionary<string, (IndexedProduct Product, string Form)>(StringComparer.Ordinal);
        // A code whose product is not among the items is dropped, and when one code is listed
        // twice the first listing is kept.
        foreach (var (code, productId, form) in index.Codes)
            if (byId.TryGetValue(productId, out var product)) codes.TryAdd(code, (product, form));
        (_items, _codes, LoadedAt) = (index.Items, codes, DateTime.UtcNow);
    }

    /// <summary>Empties the index, so that the next load builds it afresh.</summary>
    public void Reset() => (_items, _codes, LoadedAt, _loading) = ([], new Dictionary<string, (IndexedProduct, string)>(StringComparer.Ordinal), default, null);

    /// <summary>What a code in the index stands for: the product and the form it was printed in.</summary>
    public (IndexedProduct Product, string Form)? Code(string code)
    {
        foreach (var spelled in ScanCodes.Spellings(code))
            if (_codes.TryGetValue(spelled, out var hit))
                return hit;
        return null;
    }

    /// <summary>Starts a reload in the background when the index is loaded and older than <paramref name="maxAge"/>; returns at once.</summary>
    public void RefreshIfOlderThan(TimeSpan maxAge)
    {
        // Nothing is started before the first load, while the index is younger than maxAge, or
        // while an earlier refresh is still running.
        if (LoadedAt == default || DateTime.UtcNow - LoadedAt < maxAge || _refresh is { IsCompleted: false }) return;
        _refresh = Task.Run(async () =>
        {
            try { await LoadAsync(); }
            catch (Exception e) when (e is IOException or InvalidOperationException) { /* stale until the next one */ }
        });
    }

    public IndexedProduct Get(Guid id) => _items.FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// An exact fast code first, then names that start with the text, then those whose name,
    /// brand or SKU hold every word. <c>r:</c> lists a rack's products. An empty filter lists the
    /// first so many.
    /// </summary>
    public IReadOnlyList<IndexedProduct> Search(string text, int take = 40, bool onlyInStock = false, bool all = false)
    {
        // The text is lowercased once here, so names are compared against NameLower with an
        // ordinal match.
        var t = text.Trim().ToLowerInvariant();
        IEnumerable<IndexedProduct> pool = onlyInStock ? _items.Where(i => i.OnHand > 0) : _items;
        if (!all)
            pool = pool.Where(i => !i.Hidden && !i.Discontinued);

        // a rack's own stock list
        if (t.StartsWith("r:"))
            return pool.Where(i => string.Equals(i.Rack, t[2..], StringComparison.OrdinalIgnoreCase)).Take(take).ToList();

        if (t == "") return pool.Take(take).ToList();

        var words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A fast code counts only when it equals the whole text; an empty fast code never matches
        // an empty text, which has already returned above.
        var exact = pool.Where(i => i.FastCode != "" && string.Equals(i.FastCode, t, StringComparison.OrdinalIgnoreCase)).ToList();
        var starting = new List<IndexedProduct>(exact);
        var contains = new List<IndexedProduct>();
        foreach (var i in pool)
        {
            // Fast-code hits are already at the head of the list, so they are skipped here and not
            // listed twice.
            if (exact.Count > 0 && exact.Any(f => ReferenceEquals(f, i))) continue;
            if (i.NameLower.StartsWith(t, StringComparison.Ordinal))
            {
                starting.Add(i);
                // The scan stops once enough names start with the text, because the rows that only
                // contain the words come after them and would be cut by Take anyway.
                if (starting.Count >= take) break;
            }
            else if (contains.Count < take && words.All(w =>
                        i.NameLower.Contains(w, StringComparison.Ordinal) ||
                        i.Brand.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                        i.Sku.Contains(w, StringComparison.OrdinalIgnoreCase)))
            {
                contains.Add(i);
            }
        }
        // Starting matches come first in catalog order and are followed by the contains matches,
        // the whole list cut to take; 40 starting hits leave no room for any contains row.
        return starting.Concat(contains).Take(take).ToList();
    }
}
