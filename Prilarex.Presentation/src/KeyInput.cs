namespace Prilarex.Presentation;

/// <summary>
/// A key press, as the keyboard book reads it. A printable stroke is the character it
/// types; everything else is a named key.
/// </summary>
public readonly record struct KeyInput : IEquatable<KeyInput>
{
    /// <summary>
    /// Shown to the user when a numpad key arrives in its navigation form; such a stroke carries
    /// NumLockOff.
    /// </summary>
    public const string NumLockOffMessage = "Num Lock is off. The number pad still types numbers.";

    public KeyInput(K Key, Mods Mods = Mods.None, char Ch = '\0')
    {
        this.Key = Key; this.Mods = Mods; this.Ch = Ch;
    }
    public K    Key  { get; init; }
    public Mods Mods { get; init; }
    /// <summary>Printable stroke, otherwise '\0'.
    /// Upper-cased when Ctrl or Alt is held so Ctrl+p reaches
    /// a handler wired to Ctrl+P.</summary>
    public char Ch { get; init; }

    public bool Ctrl  => Mods.HasFlag(Mods.Ctrl);
    public bool Alt   => Mods.HasFlag(Mods.Alt);
    public bool Shift => Mods.HasFlag(Mods.Shift);

    /// <summary>
    /// Num Lock was off: this character was read from a numpad key that
    /// arrived in its navigation form.
    /// </summary>
    public bool NumLockOff { get; init; }

    /// <summary>
    /// Plain character stroke. The char is kept as given, so 'p' and 'P' are different strokes.
    /// </summary>
    public static KeyInput Of(char c) => new(K.Char, Mods.None, c);
    /// <summary>
    /// Upper-cased so Ctrl+p and Ctrl+P both meet an entry built with BookKey.Ctrl.
    /// </summary>
    public static KeyInput CtrlOf(char c) => new(K.Char, Mods.Ctrl, char.ToUpperInvariant(c));
    public static KeyInput AltOf(char c) => new(K.Char, Mods.Alt, char.ToUpperInvariant(c));

    public override string ToString() =>
        (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "")
        + (Key == K.Char ? Ch.ToString() : Key.ToString());

    /// <summary>
    /// The digit or decimal point a numpad key carries when it arrives in its navigation
    /// form; null for any other key.
    /// </summary>
    public static KeyInput? NumPad(K key)
    {
        // Each navigation K maps back to the digit printed on its numpad key, for example Down to
        // '2' and Delete to '.'. Any other key maps to '\0', which means no digit.
        char n = key switch
        {
            K.Insert => '0',  K.End    => '1',  K.Down     => '2',
            K.PageDown => '3', K.Left   => '4',  K.Clear    => '5',
            K.Right  => '6',  K.Home   => '7',  K.Up       => '8',
            K.PageUp => '9',  K.Delete => '.',  _          => '\0'
        };
        // NumLockOff lets book entries for Insert, End, arrows and the like refuse this stroke, so
        // typing a digit never fires a navigation action.
        return n == '\0' ? null : new KeyInput(K.Char, Mods.None, n) { NumLockOff = true };
    }

    /// <summary>
    /// A key message as a key press. With Num Lock off, a plain unextended numpad key
    /// (scan codes 71–83) reads as the character it carries. Null means nothing comes out.
    /// </summary>
    public static KeyInput? FromKeyMessage(K key, Mods mods,
        bool? extended, int scanCode, bool numLockOn)
    {
        // Num Lock off: a numpad key arrives as navigation under its own K — `2` as
        // Down, `0` as Insert.
        if (extended == false && scanCode is >= 71 and <= 83 && !numLockOn
            && (mods & (Mods.Ctrl | Mods.Alt)) == 0
            && NumPad(key) is { } padded)
            return padded;

        // Clear is dropped here because it only comes from numpad 5, and with Num Lock off that
        // key was already read as '5' above.
        return key is K.None or K.Clear ? null : new KeyInput(key, mods);
    }

    /// <summary>A digit-row key as its digit. Shift alone makes it another character, so
    /// that stroke gives null; otherwise Shift is dropped from the mods.</summary>
    public static KeyInput? DigitRow(int digit, Mods mods) =>
        (mods & (Mods.Ctrl | Mods.Alt | Mods.Shift)) == Mods.Shift ? null
        : new KeyInput(K.Char, mods & ~Mods.Shift, (char)('0' + digit));

    /// <summary>
    /// Typed text as a key press: a single printable ASCII character that is neither a
    /// letter, a digit nor one of * + . ?. Anything else gives null.
    /// </summary>
    public static KeyInput? Typed(string? text) =>
        text is [var c and > ' ' and < (char)127] && !char.IsLetterOrDigit(c)
             && c is not ('*' or '+' or '.' or '?')
        ? Of(c) : null;

    public void Deconstruct(out K Key, out Mods Mods, out char Ch)
    {
        Key = this.Key; Mods = this.Mods; Ch = this.Ch;
    }
}
