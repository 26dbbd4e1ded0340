namespace Prilarex.Data.Services;

/// <summary>
/// Match what <i>Item Setup</i> types against the store's items, by each code's own rule: a <b>code</b>
/// ignoring case and the spaces around it; a <b>barcode</b> exactly as printed, only its outer spaces
/// trimmed; a <b>supplier code</b> like a code; a <b>name</b> the same way throughout the system, through
/// <i>SameNameRule</i>. Only names can repeat, so only a name can match more than one item.
/// A code held by an item that is no longer being sold is reported as that item, set aside.
/// </summary>
public sealed class ItemMatcher<T> where T : class
{
    /// <summary>Items by code, barcode and supplier code — the first to carry one keeps it.</summary>
    private readonly Dictionary<MatchKey, Dictionary<string, T>> _keyed = new()
    {
        [MatchKey.Code]         = new(StringComparer.Ordinal),
        [MatchKey.Barcode]      = new(StringComparer.Ordinal),
        [MatchKey.SupplierCode] = new(StringComparer.Ordinal),
    };

    /// <summary>Every item that can be found, by its <see cref="SameNameRule"/> key — one to many.</summary>
    private readonly Dictionary<string, List<T>> _byName = new(StringComparer.Ordinal);

    /// <summary>The same names, trimmed and lower-cased: a name typed letter for letter is its own item even
    /// where <see cref="SameNameRule"/> calls another the same name.</summary>
    private readonly Dictionary<string, List<T>> _byExactName = new(StringComparer.Ordinal);

    /// <summary>
    /// The order decides which code wins when an item's codes point at different items: the first
    /// key in it that finds anything is the answer, and the later keys are not tried.
    /// </summary>
    public ItemMatcher(IReadOnlyList<MatchKey> order, Func<T, bool> active)
    {
        _order = order;
        _active = active;
    }

    private readonly IReadOnlyList<MatchKey> _order;

    /// <summary>Whether an item is still being sold.</summary>
    private readonly Func<T, bool> _active;

    /// <summary>Record an item at its save; the first of a code to be there keeps it.</summary>
    public void Add(MatchKey key, string value, T item)
    {
        if (key == MatchKey.Name)
        {
            // An item no longer being sold does not hold its name.
            if (!_active(item)) return;

            var n = SameNameRule.Key(value);

            if (!_byName.TryGetValue(n, out var list)) _byName[n] = list = [];
            list.Add(item);

            // Kept apart from the rule's key, so two names the rule joins can still be told apart
            // when one is typed exactly.
            var exact = value.Trim().ToLowerInvariant();
            if (!_byExactName.TryGetValue(exact, out var same)) _byExactName[exact] = same = [];
            same.Add(item);
        }
        else _keyed[key].TryAdd(key is MatchKey.Code or MatchKey.SupplierCode ? CodeKey(value) : value,
            item);                                                       // the first one to carry it is kept
    }

    /// <summary>What is already there under any of this item's codes.</summary>
    public Match Find(Func<MatchKey, string> value)
    {
        foreach (var key in _order)
        {
            // A key the caller has no value for reads as empty and is skipped.
            var v = value(key) ?? "";
            if (key == MatchKey.Name)
            {
                var n = SameNameRule.Key(v);
                // A name the rule reduces to nothing would match every other such name, so it is
                // passed over.
                if (n == "") continue;                                     // nothing left of it

                // The same letters are the same name — one match however it is cased or introduced.
                if (_byExactName.TryGetValue(v.Trim().ToLowerInvariant(), out var same) && same.Count == 1)
                    return new(same[0], key, null, 0);

                // Several items under one rule key give no item, only their count in SameName, so
                // the screen must ask which one is meant.
                if (!_byName.TryGetValue(n, out var list)) continue;
                return list.Count == 1
                    ? new(list[0], key, null, 0)
                    : new(null, key, null, list.Count);
            }

            // Barcodes keep their case, since a printed code is matched exactly; codes and
            // supplier codes go through CodeKey, as they did when added.
            var k = key == MatchKey.Barcode ? v.Trim() : CodeKey(v);
            // A barcode shorter than four characters is too short to look up.
            if (k == "" || (key == MatchKey.Barcode && k.Length < 4) ||
                !_keyed[key].TryGetValue(k, out var found)) continue;

            // A code held by an item no longer sold still blocks the code: the match carries no
            // item, and the old holder comes back as Removed so the screen can offer to let it go.
            return _active(found) ? new(found, key, null, 0) : new(null, key, found, 0);    // one to let go of
        }
        // No key matched: Item, By and Removed are null and SameName is 0.
        return default;
    }

    /// <summary>One shape for a code, however a shopkeeper spelled it — upper-cased, its outer spaces trimmed.</summary>
    public static string CodeKey(string code) =>
        code.Trim().ToUpperInvariant();

    /// <param name="SameName">How many items share the name when more than one does; otherwise <c>0</c>.</param>
    public readonly record struct Match(T? Item, MatchKey? By, T? Removed, int SameName);
}
