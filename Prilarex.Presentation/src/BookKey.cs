namespace Prilarex.Presentation;

/// <summary>
/// One key of a form's keyboard book as the book header shows it: the key's display
/// string (“F1”, “PgDn”, “N”) and the label of the action it holds.
/// </summary>
public sealed record KeyHint(string Keys, string Action);

/// <summary>
/// One entry of a keyboard book: the key's display string, the label shown for it, the
/// action it holds and the predicate that says a key press meets the entry.
/// </summary>
public sealed record BookKey(string Keys, string Label, string Action, Func<KeyInput, bool> Matches)
{
    /// <summary>An entry for a named key held with exactly the given modifiers.</summary>
    public static BookKey Of(K key, string label, string action, Mods mods = Mods.None) =>
        new(Name(key, mods), label, action,
            k => k.Key == key && k.Mods == mods && !k.NumLockOff);

    /// <summary>
    /// Meets only an unmodified character, and never one read from the numpad with Num Lock off.
    /// Case must match exactly.
    /// </summary>
    public static BookKey Char(char c, string label, string action) =>
        new(c.ToString(), label, action,
            k => k.Key == K.Char && k.Mods == Mods.None && !k.NumLockOff && k.Ch == c);

    /// <summary>
    /// Shift is not checked, so Ctrl+Shift+c also meets Ctrl('c'). Alt must be up, so AltGr strokes
    /// that carry Ctrl+Alt are refused.
    /// </summary>
    public static BookKey Ctrl(char c, string label, string action) =>
        new("Ctrl+" + char.ToUpperInvariant(c), label, action,
            k => k.Key == K.Char && k.Ctrl && !k.Alt && k.Ch == char.ToUpperInvariant(c));

    private static string Name(K key, Mods mods) =>
        (mods.HasFlag(Mods.Ctrl) ? "Ctrl+" : "") +
        (mods.HasFlag(Mods.Alt) ? "Alt+" :  "") +
        (mods.HasFlag(Mods.Shift) ? "Shift+" : "") +
        key switch
        {   K.PageDown => "PgDn", K.PageUp => "PgUp", K.Delete => "Del",
            K.Left => "Left", K.Right => "Right", _ => key.ToString() };
}

/// <summary>
/// The <see cref="BookKey"/> list as the view reads it: the action a key holds, the help
/// line and the hints.
/// </summary>
public static class BookKeys
{
    /// <summary>
    /// The first matching entry wins. When entries overlap, their order in the book decides the
    /// action. Returns null when nothing matches.
    /// </summary>
    public static string? ActionFor(this IReadOnlyList<BookKey> keys, KeyInput k) =>
        keys.FirstOrDefault(x => x.Matches(k))?.Action;

    /// <summary>“PgDn-Save  Esc-Quit …”, in the order the book lists the keys.</summary>
    public static string HelpLine(this IReadOnlyList<BookKey> keys) =>
        string.Join("  ", keys.Select(x => x.Keys + "-" + x.Label));

    /// <summary>
    /// The hint shows the label, not the action name, so it reads the same as HelpLine.
    /// </summary>
    public static KeyHint[] Hints(this IReadOnlyList<BookKey> keys) =>
        keys.Select(x => new KeyHint(x.Keys, x.Label)).ToArray();

    /// <summary>
    /// PgDn alone, or Ctrl+W, saves the form.
    /// </summary>
    public static bool SavesForm(KeyInput k) =>
        k.Key == K.PageDown && k.Mods == Mods.None && !k.NumLockOff
        || k.Key == K.Char && k.Ctrl && !k.Alt && k.Ch == 'W';
}
