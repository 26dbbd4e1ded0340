using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>The only place that sees Windows key codes: <see cref="System.Windows.Input.Key"/> ->
/// <see cref="Prilarex.Presentation.KeyInput"/> and back, for dispatch, for replaying key inputs and
/// for parsing key names. Named keys read the extended-key bit and scan code from the keyboard
/// message (<see cref="Message"/>).</summary>
public static class KeyMap
{
    /// <summary>The Num Lock hint has been logged (Prilarex never switches Num Lock).</summary>
    private static bool _numLockOffLogged;

    /// <summary>The modifier state of a key event being replayed; see <see cref="Press"/>.</summary>
    [ThreadStatic]
    private static ModifierKeys? _pressing;

    /// <summary>The timestamp of the event being replayed in <see cref="_pressing"/>.</summary>
    [ThreadStatic]
    private static int _pressingAt;

    /// <summary>The modifier keys behind an event: the real keyboard state, except for the event
    /// <see cref="Press"/> is replaying, which carries the modifiers of the key input it was
    /// given.</summary>
    private static ModifierKeys Held(KeyEventArgs e) =>
        _pressing != null && e.Timestamp == _pressingAt
            ? (ModifierKeys)_pressing
            : Keyboard.Modifiers;

    /// <summary>The key an event carries, with its modifiers. Letters, digits, number-pad digits and
    /// the decimal point carry the character; the rest map by key code.</summary>
    /// <remarks>Shift with the 8 key is the multiply key and Shift with the = key the plus key.
    /// A number-pad digit resets the Num Lock hint so it is logged again the next time Num Lock
    /// is found off.</remarks>
    public static KeyInput? From(KeyEventArgs e)
    {
        // With Alt held WPF reports Key.System and the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var m = Held(e);
        var mods = (m.HasFlag(ModifierKeys.Control) ? Mods.Ctrl : 0) | (m.HasFlag(ModifierKeys.Alt) ? Mods.Alt : 0)
                   | (m.HasFlag(ModifierKeys.Shift) ? Mods.Shift : 0);
        var k = key switch
        {
            Key.Enter => K.Enter, Key.Tab => K.Tab, Key.Escape => K.Esc,
            Key.Home => K.Home, Key.End => K.End, Key.Prior => K.PageUp, Key.Next => K.PageDown,
            Key.Insert => K.Insert, Key.Delete => K.Delete, Key.Back => K.Backspace, Key.Space => K.Space,
            Key.Up => K.Up, Key.Down => K.Down, Key.Left => K.Left, Key.Right => K.Right,
            Key.Clear => K.Clear,
            Key.Multiply => K.Star,
            Key.Add => K.Plus,
            Key.OemPlus when mods.HasFlag(Mods.Shift) => K.Plus,
            Key.D8 when mods.HasFlag(Mods.Shift) => K.Star,
            >= Key.F1 and <= Key.F12 => K.F1 + (key - Key.F1),
            Key.D0 or Key.D1 or Key.D2 or Key.D3 or Key.D4 or Key.D5 or Key.D6 or Key.D7 or Key.D8 or Key.D9
            or Key.A or Key.B or Key.C or Key.D or Key.E or Key.F or Key.G or Key.H or Key.I or Key.J
            or Key.K or Key.L or Key.M or Key.N or Key.O or Key.P or Key.Q or Key.R or Key.S or Key.T
            or Key.U or Key.V or Key.W or Key.X or Key.Y or Key.Z
            or Key.NumPad0 or Key.NumPad1 or Key.NumPad2 or Key.NumPad3 or Key.NumPad4
            or Key.NumPad5 or Key.NumPad6 or Key.NumPad7 or Key.NumPad8 or Key.NumPad9
            or Key.Decimal or Key.OemPeriod => K.Char,
            _ => K.None,
        };
        // Runs before the None check so any number-pad digit re-arms the Num Lock hint.
        if (key is >= Key.NumPad0 and <= Key.NumPad9 or Key.Decimal)
            _numLockOffLogged = false;
        if (k == K.None) return null;
        // Digit-row keys keep Shift, unlike the letters below.
        if (k == K.Char && key is >= Key.D0 and <= Key.D9) return KeyInput.DigitRow(key - Key.D0, mods);
        if (k == K.Char)
        {
            var c = key is >= Key.A and <= Key.Z ? (char)('a' + (key - Key.A))
                : key is >= Key.NumPad0 and <= Key.NumPad9 ? (char)('0' + (key - Key.NumPad0))
                : '.';
            // Ctrl or Alt with a letter gives the upper-case character; alone it is lower case,
            // and Shift is dropped either way.
            if (mods.HasFlag(Mods.Ctrl) || mods.HasFlag(Mods.Alt))
                c = char.ToUpperInvariant(c);
            return new KeyInput(K.Char, mods & ~Mods.Shift, c);
        }
        // Only named keys need the raw message; characters have returned above.
        var (shifted, vk) = Message(key);
        var result = KeyInput.FromKeyMessage(k, mods, shifted, vk, Keyboard.IsKeyToggled(Key.NumLock));
        // The hint is logged once until a number-pad digit resets the flag.
        if (result is { NumLockOff: true } && !_numLockOffLogged)
        {
            _numLockOffLogged = true;
            App.Log("Num Lock is off: number pad keys are typed as numbers (Prilarex does not switch Num Lock)");
        }
        return result;
    }

    /// <summary>The question-mark key: the / ? key with Shift and no other modifier.</summary>
    public static KeyInput? Question(KeyEventArgs e) =>
        e.Key == Key.OemQuestion && Held(e) == ModifierKeys.Shift ? new KeyInput(K.Question, Mods.Shift, '\0') : null;

    /// <summary>Plays a key input back through the real keystroke path: a preview key-down event
    /// is raised at the focused element of the window holding <paramref name="from"/>, with the key
    /// input's modifiers reported as held.</summary>
    public static void Press(KeyInput k, DependencyObject from)
    {
        // Keys with no WPF code, such as punctuation other than the question mark, are dropped
        // without replay.
        if (WpfKey(k) is not { } key) return;
        // The question mark is the / ? key, so Shift is always reported with it.
        var mods = (k.Ctrl ? ModifierKeys.Control : 0) | (k.Alt ? ModifierKeys.Alt : 0)
                   | (k.Shift || k.Key == K.Question ? ModifierKeys.Shift : 0);
        // Queued at Input priority so the replay runs after the current key handling ends, in the
        // order it was asked for.
        _ = from.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            var window = Window.GetWindow(from);
            if (window is not { IsEnabled: true }) return;
            // While a modal loop runs, only the active window takes the keystroke.
            if (ComponentDispatcher.IsThreadModal && !window.IsActive) return;
            var source = PresentationSource.FromVisual(window);
            if (source == null) return;
            var focused = Keyboard.FocusedElement as DependencyObject;
            // Keyboard focus in another window is ignored; the window's own focus scope, or the
            // window itself, takes the event.
            var target = focused == null || Window.GetWindow(focused) != window
                ? FocusManager.GetFocusedElement(window) as DependencyObject ?? window
                : focused;
            // The timestamp is how Held tells the replayed event from real ones: a real event with
            // the same tick would also get the replayed modifiers.
            var ts = Environment.TickCount;
            var ev = new KeyEventArgs(Keyboard.PrimaryDevice, source, ts, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent, Source = target };
            if (App.LogFolder != "") App.Log($"key chip {k}");
            _pressing = mods;
            _pressingAt = ts;
            // The finally clears the override even if a handler throws, so later real keys read
            // the real keyboard.
            try { InputManager.Current.ProcessInput(ev); }
            finally { _pressing = null; }
        });
    }

    /// <summary>Whether <see cref="Press"/> can play the key input back: only a key with a WPF key code can be
    /// pressed, so a key chip for any other stays plain text.</summary>
    public static bool CanPress(KeyInput k) => WpfKey(k) is not null;

    /// <summary>The WPF key code behind a neutral key input: printable characters by the character
    /// (A..Z and 0..9 only), the other named keys directly; the question mark is the / ? key.</summary>
    private static Key? WpfKey(KeyInput k)
    {
        if (k.Key != K.Char)
        {
            return k.Key switch
            {
                K.Enter => Key.Enter, K.Tab => Key.Tab, K.Esc => Key.Escape,
                K.Up => Key.Up, K.Down => Key.Down, K.Left => Key.Left, K.Right => Key.Right,
                K.Home => Key.Home, K.End => Key.End, K.PageUp => Key.Prior, K.PageDown => Key.Next,
                K.Insert => Key.Insert, K.Delete => Key.Delete, K.Backspace => Key.Back, K.Space => Key.Space,
                >= K.F1 and <= K.F12 => Key.F1 + (k.Key - K.F1),
                K.Plus => Key.Add,
                K.Star => Key.Multiply,
                K.Question => Key.OemQuestion,
                _ => null,
            };
        }
        // Only A..Z and 0..9 map; "." and other characters give null.
        var c = char.ToUpperInvariant(k.Ch);
        return c is >= 'A' and <= 'Z' ? Key.A + (c - 'A') : c is >= '0' and <= '9' ? Key.D0 + (c - '0') : null;
    }

    /// <summary>Parses a key name into a key input: Ctrl/Alt/Shift prefixes (also the arrow
    /// captions <c>↑ ↓ ← →</c>), then a letter, digit, F-key or key name.</summary>
    public static KeyInput? ParseKey(string token)
    {
        var t = token.Trim();
        var mods = Mods.None;
        while (true)
        {
            // Each prefix must be followed by at least one character, so "Ctrl+" alone is left as
            // is and does not parse; prefixes may repeat and come in any order.
            if (t.Length > 5 && t.StartsWith("Ctrl+", StringComparison.OrdinalIgnoreCase)) { mods |= Mods.Ctrl; t = t[5..]; }
            else if (t.Length > 4 && t.StartsWith("Alt+", StringComparison.OrdinalIgnoreCase)) { mods |= Mods.Alt; t = t[4..]; }
            else if (t.Length > 6 && t.StartsWith("Shift+", StringComparison.OrdinalIgnoreCase)) { mods |= Mods.Shift; t = t[6..]; }
            else break;
        }
        // A letter or digit drops Shift; with Ctrl or Alt it is the upper-case character.
        if (t.Length == 1 && char.IsAsciiLetterOrDigit(t[0]))
            return new KeyInput(K.Char, mods & ~Mods.Shift, (mods & (Mods.Ctrl | Mods.Alt)) != 0 ? char.ToUpperInvariant(t[0]) : char.ToLowerInvariant(t[0]));
        // Names are case-sensitive, unlike the prefixes.
        K? named = t switch
        {
            "Enter" => K.Enter, "Tab" => K.Tab, "Esc" => K.Esc, "Home" => K.Home, "End" => K.End,
            "PgUp" => K.PageUp, "PgDn" => K.PageDown, "Ins" or "Insert" => K.Insert, "Del" or "Delete" => K.Delete,
            "Space" => K.Space, "Backspace" => K.Backspace,
            "Up" or "↑" => K.Up, "Down" or "↓" => K.Down, "Left" or "←" => K.Left, "Right" or "→" => K.Right,
            "+" => K.Plus, "*" => K.Star, "?" => K.Question,
            _ => null,
        };
        // Accepts F1..F12 only: "F0", "F13" and "Fx" give null.
        if (named == null && t.Length is 2 or 3 && t[0] == 'F' && int.TryParse(t[1..], out var f) && f is >= 1 and <= 12) named = (K)((int)K.F1 + f - 1);
        return named is { } n ? new KeyInput(n, mods, '\0') : null;
    }

    /// <summary>A character typed outside a text input. Text boxes and password boxes take their
    /// own typing, so there nothing is reported.</summary>
    public static KeyInput? Typed(TextCompositionEventArgs e) =>
        Keyboard.FocusedElement is TextBoxBase or PasswordBox ? null : KeyInput.Typed(e.Text);

    /// <summary>The keyboard message being processed, if it is the key-down of <paramref name="key"/>:
    /// its extended-key bit and its scan code; otherwise no bit and 0.</summary>
    private static (bool? shifted, int vk) Message(Key key)
    {
        // The key's own message is used only when it is the matching WM_KEYDOWN or WM_SYSKEYDOWN;
        // a replayed key gets no bit and 0.
        var msg = ComponentDispatcher.CurrentKeyboardMessage;
        if ((msg.message is 0x100 or 0x104) && (int)msg.wParam.ToInt64() == KeyInterop.VirtualKeyFromKey(key))
        {
            var l = msg.lParam.ToInt64();
            // Bit 24 of lParam is the extended-key flag and bits 16..23 the scan code.
            return ((l & (1 << 24)) != 0, (int)(l >> 16) & 0xFF);
        }
        return (null, 0);
    }

    /// <summary>Text boxes and password boxes type number-pad keys read with Num Lock off
    /// (NumLockOff) as their character: the key-down is handled and a text composition carrying
    /// that character is started at the box instead.</summary>
    public static void TypeNumPadDigits()
    {
        foreach (var type in new[] { typeof(TextBox), typeof(PasswordBox) })
            EventManager.RegisterClassHandler(type, UIElement.PreviewKeyDownEvent, new KeyEventHandler((sender, e) =>
            {
                // Only keys read as Num Lock off are turned into text; other keys reach the box as
                // usual.
                if (From(e) is not { NumLockOff: true } k) return;
                // Handled first so the box does not also act on the key as navigation.
                e.Handled = true;
                TextCompositionManager.StartComposition(new TextComposition(InputManager.Current, (IInputElement)sender, k.Ch.ToString()));
            }));
    }
}
