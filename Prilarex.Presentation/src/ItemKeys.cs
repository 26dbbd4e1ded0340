namespace Prilarex.Presentation;

/// <summary>One key of a keyboard table: the key as it reads, the menu word next to it, and what it does.</summary>
public sealed record ItemKey<T>(string Keys, string Action, T Command, Func<KeyInput, bool> Matches) where T : struct, Enum;

/// <summary>
/// The keys of the item form, kept as tables rather than wherever a handler
/// happens to look for them: the screens read the same table to find a key and to print the
/// hints, so the two cannot disagree, and a key is added once.
/// </summary>
public static class ItemMasterKeys
{
    /// <summary>
    /// "Plain" means the key with no modifiers at all, so Shift+F4 or Ctrl+PgDn does not trigger
    /// the command bound to the bare key.
    /// </summary>
    private static bool Plain(KeyInput k, K key) => k.Key == key && k.Mods == Mods.None;

    /// <summary>
    /// When no entry matches, the enum's default is returned, so the value 0 of the command type
    /// has to mean "no command".
    /// </summary>
    public static T Find<T>(IReadOnlyList<ItemKey<T>> table, KeyInput k) where T : struct, Enum =>
        table.FirstOrDefault(e => e.Matches(k))?.Command ?? default;

    /// <summary>The hint line for the bar at the foot of the screen.</summary>
    public static IReadOnlyList<KeyHint> Hints<T>(IReadOnlyList<ItemKey<T>> table) where T : struct, Enum =>
        // An entry without a key text stays out of the hint line.
        table.Where(e => e.Keys != "").Select(e => new KeyHint(e.Keys, e.Action)).ToList();

    /// <summary>The one-line form of the same table, for a status line.</summary>
    public static string HelpLine<T>(IReadOnlyList<ItemKey<T>> table) where T : struct, Enum =>
        string.Join(" · ", Hints(table).Select(h => $"{h.Keys} {h.Action}"));

    /// <summary>
    /// Order matters: Find takes the first match, so an earlier entry wins over a later one with an
    /// overlapping test. The two Save rows each show their own hint, and each letter key test rules
    /// out the other modifier, so Ctrl+Alt+W matches neither row.
    /// </summary>
    public static readonly IReadOnlyList<ItemKey<ItemFormCommand>> Form = new[]
    {
        new ItemKey<ItemFormCommand>("PgDn", "Save", ItemFormCommand.Save, k => Plain(k, K.PageDown)),
        new ItemKey<ItemFormCommand>("Ctrl+W", "Save", ItemFormCommand.Save,
            k => k is { Key: K.Char, Ch: 'W', Ctrl: true, Alt: false }),
        new ItemKey<ItemFormCommand>("F4", "Item code", ItemFormCommand.ItemCode, k => Plain(k, K.F4)),
        new ItemKey<ItemFormCommand>("F3", "Company (choose or new)", ItemFormCommand.Company, k => Plain(k, K.F3)),
        new ItemKey<ItemFormCommand>("F6", "Rate ±", ItemFormCommand.RateChange, k => Plain(k, K.F6)),
        new ItemKey<ItemFormCommand>("Alt+G", "New barcode", ItemFormCommand.NewBarcode,
            k => k is { Key: K.Char, Ch: 'G', Alt: true, Ctrl: false }),
        new ItemKey<ItemFormCommand>("Esc", "Cancel", ItemFormCommand.Cancel, k => Plain(k, K.Esc)),
    };
}
