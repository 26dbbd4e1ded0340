using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilarex.Presentation;

/// <summary>A key chord that does not type a character: <c>Ctrl+Left</c>, <c>Shift+Down</c>.</summary>
/// <param name="Key">The key.</param>
/// <param name="Mods">The chord's modifiers; <see cref="Mods.None"/> for a bare key.</param>
/// <param name="Ch">Set instead of <paramref name="Mods"/> for a printing key, which a window types itself.</param>
public readonly record struct Chord(K Key, Mods Mods = Mods.None, char Ch = '\0')
{
    // On a typed key ("+", "*", "?") the state is where its shift sits, and no handler ever reads the bit,
    // so both ends ignore it. "Shift+Char" keeps the bit: a letter means a different thing shifted.
    static bool Typed(K key) => key is K.Plus or K.Star or K.Question;

    /// <summary>Whether this chord is the key that was pressed.</summary>
    public bool Matches(KeyInput k) => !k.NumLockOff && k.Key == Key
        && (Typed(Key) ? k.Mods & ~Mods.Shift : k.Mods) == (Typed(Key) ? Mods & ~Mods.Shift : Mods)
        && (Key != K.Char || char.ToUpperInvariant(k.Ch) == char.ToUpperInvariant(Ch));

    /// <summary>The chord as it is written: <c>Ctrl+S</c>, <c>PgDn</c>.</summary>
    public override string ToString()
    {
        // Modifiers are written in a fixed order, Ctrl then Alt then Shift, so a chord with Ctrl,
        // Alt and Shift set prints as "Ctrl+Alt+Shift+" followed by the key, whatever order the
        // flags were combined in.
        var s = Mods.HasFlag(Mods.Ctrl) ? "Ctrl+" : "";
        s += Mods.HasFlag(Mods.Alt) ? "Alt+" : "";
        // Shift is left off a typed key such as "+" or "?", because pressing it already needs
        // Shift; Matches ignores that bit too, so the printed chord and the matched chord stay the
        // same.
        s += Mods.HasFlag(Mods.Shift) && !Typed(Key) ? "Shift+" : "";
        // Only these keys get their own spelling; every other key prints its enum name as it
        // stands, so renaming a member of K changes the words on the help line and in the key
        // list.
        return s + Key switch
        {
            K.Char => char.ToUpperInvariant(Ch).ToString(),
            K.Question => "?",
            K.Plus => "+",
            K.Minus => "-",
            K.Star => "*",
            K.PageUp => "PgUp",
            K.PageDown => "PgDn",
            K.Delete => "Del",
            _ => Key.ToString(),
        };
    }
}

/// <summary>
/// One key a screen answers to, with the words printed for it.
/// <para>The chord the code reads and the words on the help panel and on the key table are not two copies that
/// have to agree: they are the same record, so no key can go unstated and no list of them needs checking.</para>
/// </summary>
/// <param name="Id">The answer's name, as the window's keyboard map names it. Unique within a screen.</param>
/// <param name="Action">What pressing it does, in the words the help panel prints.</param>
/// <param name="Chords">Every chord that does it; two spellings of one key are still one row.</param>
/// <param name="InLine">True when it belongs on the one-line strip at the bottom.</param>
/// <param name="Where">Where it works, when that is not all of the screen.</param>
public sealed record ScreenKey(string Id, string Action, IReadOnlyList<Chord> Chords, bool InLine = true, string Where = "")
{
    /// <summary>The chords as they are printed: <c>Ctrl+S</c>, <c>PgUp/PgDn</c>.</summary>
    public string Keys => string.Join("/", Chords);

    /// <summary>Whether this row is the key that was pressed.</summary>
    public bool Matches(KeyInput k) => Chords.Any(c => c.Matches(k));
}

/// <summary>
/// Everything a screen can be told by the keyboard, and so everything it says about itself.
/// <para>A window keeps one of these. Its key handler asks it which key was pressed and acts; the choice's own row
/// says what it is while it is highlighted; the last line of the screen is the keys in it. Those are not three
/// places that would have to be kept equal: they are this one table.</para>
/// </summary>
public sealed class KeyTable
{
    /// <summary>The spaces that set apart two keys on the line at the bottom of the screen.</summary>
    public const string Gap = "  ";

    /// <summary>
    /// The array is kept as it is given, not copied. Find returns the first row that matches, so
    /// when two rows share a chord, the one listed first wins.
    /// </summary>
    public KeyTable(string title, params ScreenKey[] keys)
    {
        // ShownTo passes this title on to the filtered table, so the choice keeps its name even
        // when some of its keys are hidden.
        Title = title;
        // An empty list is allowed: Find then always returns null, Has returns false, and HelpLine
        // is an empty string.
        Keys = keys;
    }

    /// <summary>What the screen's choice is called on its own row.</summary>
    public string Title { get; }

    /// <summary>The keys the screen answers for, in the order their chords are best found.</summary>
    public IReadOnlyList<ScreenKey> Keys { get; }

    /// <summary>The key the press is, or <c>null</c> when the screen does not answer it.</summary>
    public string? Find(KeyInput k) => Keys.FirstOrDefault(x => x.Matches(k))?.Id;

    /// <summary>Whether the screen has a key for that one, in <b>any</b> of its spellings.</summary>
    public bool Has(K key) => Keys.Any(x => x.Chords.Any(c => c.Key == key));

    /// <summary>The keys that fit on the one line at the bottom of the screen, in order.</summary>
    public IReadOnlyList<ScreenKey> Line => [.. Keys.Where(x => x.InLine)];

    /// <summary>The keys as the line at the bottom of the screen prints them, ready to be centred.</summary>
    public string HelpLine => string.Join(Gap, Line.Select(x => x.Keys + "-" + x.Action));

    /// <summary>The keys on the line at the bottom of the screen, as hints.</summary>
    public IReadOnlyList<KeyHint> Hints => [.. Line.Select(x => new KeyHint(x.Keys, x.Action))];

    /// <summary>Every key the screen answers, in the words the help panel prints.</summary>
    public IReadOnlyList<KeyHint> All => [.. Keys.Select(x => new KeyHint(x.Where == "" ? x.Keys : x.Keys + " (" + x.Where + ")", x.Action))];

    /// <summary>
    /// The same table without the keys whose choice <paramref name="mayOpen"/> refuses; this table itself when it
    /// refuses none.
    /// </summary>
    public KeyTable ShownTo(Func<string, bool> mayOpen) =>
        Keys.All(k => mayOpen(k.Id)) ? this : new KeyTable(Title, Keys.Where(k => mayOpen(k.Id)).ToArray());
}
