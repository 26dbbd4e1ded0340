using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

// =============================================================================
// CATALOG SERVICE — the products-screen query.
//
// The database narrows, orders and caps the rows; only the requested page is
// downloaded.
// =============================================================================

public partial class CatalogService : ServiceBase {

    /// <summary>
    /// Finds products for the catalogue grid and the bill picker.
    /// <para>
    /// Ranking happens in two passes. An exact SKU match or a name prefix comes first. Name-fragment
    /// matches only fill whatever room the prefix pass left over. Both passes are ordered by name.
    /// </para>
    /// </summary>
    /// <param name="text">
    /// A search fragment, or <c>"r:"</c> followed by a rack, which browses that single rack.
    /// </param>
    /// <param name="onlyInStock">Options: restrict to products with <c>OnHand &gt; 0</c>.</param>
    /// <param name="take">Maximum number of rows returned.</param>
    public virtual async Task<IReadOnlyList<ProductHit>> Catalog(string text, bool onlyInStock, int take) {
        await using var db = Dbs.Create();

        // Active, not hidden and not discontinued holds for every row in every mode, including
        // rack browse.
        var query = db.Products.AsNoTracking().Where(p => p.Active && !p.Hidden && !p.Discontinued);
        if (onlyInStock) query = query.Where(p => p.OnHand > 0);

        var t = text.Trim().ToLowerInvariant();
        // The input was lowercased above, so only a lowercase "r:" prefix is tested; the rack is
        // uppercased again before comparing, so "R:a1" browses rack "A1".
        if (t.StartsWith("r:")) {
            var rack = t[2..].ToUpperInvariant();
            query = query.Where(p => p.Rack == rack);
            // Clearing the text turns a rack search into the alphabetical browse of that rack.
            t = "";
        }

        List<Product> rows;
        // Whitespace-only text also lands here after trimming.
        if (t == "") {
            // No search: the browse list, alphabetical, capped.
            rows = await query.OrderBy(p => p.NameLower).Take(take).ToListAsync();
        } else {
            // Escaping lets a literal "%" or "_" in the fragment match itself, using the backslash
            // escape passed to each Like call.
            var like = EscapeLike(t);

            /*
             * Prefix pass first: a name that starts with the fragment, or an exact SKU.
             */
            rows = await query
                .Where(p => EF.Functions.Like(p.NameLower, like + "%", "\\")
                            || p.Sku == t.ToUpper())
                .OrderBy(p => p.NameLower)
                .Take(take)
                .ToListAsync();

            // The fill pass runs only while the prefix pass left room; a full first page never
            // triggers the second query.
            if (rows.Count < take) {
                /*
                 * Substring pass fills the rest. NameLower is already lowercased — no ILIKE needed.
                 */
                var got   = rows.Select(r => r.Id).ToList();
                // Rows already returned are excluded by id so a name matching both passes appears
                // once, and the cap is the remaining room.
                var fuzzy = await query
                    .Where(p => !got.Contains(p.Id)
                                && EF.Functions.Like(p.NameLower, "%" + like + "%", "\\"))
                    .OrderBy(p => p.NameLower)
                    .Take(take - rows.Count)
                    .ToListAsync();

                // Appending keeps every prefix hit ahead of every fragment hit, even where a
                // fragment name sorts earlier.
                rows.AddRange(fuzzy);
            }
        }

        return rows
            .Select(p => new ProductHit(p.Id, p.Sku, p.Name, p.BaseUnit, p.SalePrice, p.Mrp, p.OnHand, p.Rack, null))
            .ToList();
    }
}

/// <summary>
/// Filter carried by the GST-bulk revision selector.
/// </summary>
public sealed record GstBulkFilter {
    public string Category { get; init; } = "";
    public string Brand { get; init; } = "";
    public decimal? CurrentRate { get; init; }
    public string HsnStartsWith { get; init; } = "";
    public bool IncludeRemoved { get; init; }
}

/// <summary>
/// Body for the GST bulk revision: <see cref="Filter"/> selects the rows; <see cref="NewRate"/>
/// and/or <see cref="NewHsn"/> are the change to stamp; <see cref="EffectiveFrom"/> is the
/// effective date; <see cref="Items"/> is an explicit id list.
/// </summary>
public sealed record GstBulkRequest {
    /// <summary>Selector — which rows the revision covers.</summary>
    public required GstBulkFilter Filter { get; init; }

    /// <summary>Rate to stamp on the selected rows.</summary>
    public decimal? NewRate { get; init; }

    /// <summary>HSN/SAC to stamp on the selected rows.</summary>
    public string NewHsn { get; init; }

    /// <summary>Effective date of the change.</summary>
    public required DateOnly EffectiveFrom { get; init; }

    /// <summary>Explicit item ids.</summary>
    public IReadOnlyList<Guid> Items { get; init; }
}
