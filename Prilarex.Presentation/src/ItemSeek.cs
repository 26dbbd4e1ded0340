using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>Where the finder should land, given what it found. One place, so the screen, the scan
/// seek and the search seek agree.</summary>
public static class ItemSeek
{

    /// <summary>A find is read as a seek when the first row's name begins with what was typed, or its fast code is exactly that.</summary>
    /// <remarks>
    /// The fast code is compared with the typed text trimmed.
    /// </remarks>
    public static bool Seeks(IReadOnlyList<IndexedProduct> found, string typed) =>
        found.Count > 0
        && (ListFind.Starts(found[0].Name, typed)
            || (found[0].FastCode != "" && string.Equals(found[0].FastCode, typed.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>Every row of the list, whole, in the one order the grid shows.</summary>
    public static IReadOnlyList<IndexedProduct> Whole(ProductIndex index) => index.Search("", int.MaxValue, false, false);

    /// <summary>Where row <paramref name="id"/> is in the grid's rows, or -1.</summary>
    public static int IndexOf(IEnumerable<object> rows, Guid? id)
    {
        // Counts every row seen, whatever its type, so the position matches the grid even where
        // the rows are mixed.
        int at = 0;
        foreach (object? r in rows)
        {
            // Rows that are not products still take up a place, so the index matches the grid's
            // own row positions.
            if (r is IndexedProduct row && row.Id == id) return at;
            at++;
        }
        return -1;
    }
}
