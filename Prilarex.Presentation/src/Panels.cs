using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;

namespace Prilarex.Presentation;

/// <summary>Assigns the menus' captions their hot-key letters: for each caption the first letter no earlier caption took, trying a preferred letter first, then the initials of its words, then every letter in turn.</summary>
public static class MenuLetters
{
    /// <summary>What a caption with no free letter is reached by.</summary>
    public const string ArrowsWords = "Alt, then → to it";

    /// <summary>Each caption's letter position, or -1 where none is free; <paramref name="reserved"/> letters are never picked.</summary>
    public static IReadOnlyList<int> Pick(IReadOnlyList<string> captions, IReadOnlySet<char>? reserved = null)
    {
        // Reserved letters are upper-cased into the taken set, so "x" and "X" reserve the same
        // key.
        HashSet<char> taken = new(reserved?.Select(char.ToUpperInvariant) ?? []);
        // One slot per caption, in caption order; each slot is an index into its caption, or -1.
        int[] letters = new int[captions.Count];
        for (int m = 0; m < captions.Count; m++)
        {
            string caption = captions[m];
            letters[m] = -1;

            // The candidates in order: a preferred letter, the words' initials, then every letter.
            List<int> rest = [];

            // The preferred letter's position is only a candidate if the caption holds that letter
            // in either case; "Exit" with 'x' gives index 1.
            if (Preferred.TryGetValue(caption, out char want) && caption.IndexOf(want, StringComparison.OrdinalIgnoreCase) is >= 0 and int at)
            {
                rest.Add(at);
            }
            // A word's initial is a letter at the start or after a non-letter, so "Day Close"
            // offers D then C.
            for (int i = 0; i < caption.Length; i++)
            {
                if (char.IsAsciiLetter(caption[i]) && (i == 0 || !char.IsAsciiLetter(caption[i - 1])))
                {
                    rest.Add(i);
                }
            }
            // Every letter is then offered, repeating earlier candidates; those fail harmlessly
            // because their letter is already taken or was just tried.
            for (int i = 0; i < caption.Length; i++)
            {
                if (char.IsAsciiLetter(caption[i]))
                {
                    rest.Add(i);
                }
            }

            // Captions are served in order, so an earlier caption wins a shared letter; reordering
            // the menus can change later captions' keys.
            foreach (int i in rest)
            {
                // Add both tests and claims the letter in one step, comparing upper-cased so case
                // never gives two captions the same key.
                if (taken.Add(char.ToUpperInvariant(caption[i])))
                {
                    letters[m] = i;
                    break;
                }
            }
        }
        return letters;
    }

    /// <summary>The letters A to Z that <see cref="ShellViewModel.HotKey"/> already answers with Alt.</summary>
    public static IReadOnlySet<char> HotKeyLetters() => Enumerable.Range('A', 26).Select(c => (char)c).Where(c => ShellViewModel.HotKey(KeyInput.AltOf(c)) is not null).ToHashSet();

    /// <summary>The heading bar's letters, drawn from <see cref="ShellViewModel.Menus"/> and kept clear of <see cref="HotKeyLetters"/>.</summary>
    public static IReadOnlyList<int> Bar() => Pick([.. ShellViewModel.Menus.Select(m => m.Name)], HotKeyLetters());

    /// <summary>A drop-down's captions with their letters.</summary>
    public static IReadOnlyList<int> DropDown(MenuGroup g) => Pick([.. g.Items.Select(e => e.Label)], null);

    /// <summary>A caption with its access-key marker before the letter at <paramref name="at"/>; the caption's own underscores are doubled so they show as written.</summary>
    public static string Header(string caption, int at) => at < 0 ? caption.Replace("_", "__") : caption[..at].Replace("_", "__") + "_" + caption[at..].Replace("_", "__");

    /// <summary>The caption's letter upper-cased, or '\0' for none.</summary>
    public static char Letter(string caption, int at) => at < 0 ? '\0' : char.ToUpperInvariant(caption[at]);

    /// <summary>How each heading with no letter is reached.</summary>
    public static IReadOnlyList<string> ByArrows()
    {
        // Bar is recomputed here so the listed headings match the letters the bar itself shows.
        IReadOnlyList<int> at = Bar();
        // The Where index lines up with Bar's result because both walk ShellViewModel.Menus in the
        // same order.
        return [.. ShellViewModel.Menus.Where((_, i) => at[i] < 0).Select(m => m.Name + ": " + ArrowsWords)];
    }

    /// <summary>Captions whose letter is a given one rather than their first free initial.</summary>
    private static readonly Dictionary<string, char> Preferred = new() { ["Exit"] = 'x' };
}

/// <summary>The about-box's matter, apart from its drawing. The version is the build's own.</summary>
public static class AboutText
{
    public const string Title = "About Melrotro Prilarex";

    public const string Maker = "Melrotro Prilarex is made by Melrotro Labs.";

    /// <summary>What shows when the build carries no copyright notice.</summary>
    public const string DefaultNotice = "© 2026 Melrotro Labs Private Limited. All rights reserved.";

    /// <summary>The build's own number, three places.</summary>
    public static string Version { get; } = "Version " + typeof(AboutText).Assembly.GetName().Version?.ToString(3);

    /// <summary>The build's own copyright notice, else <see cref="DefaultNotice"/>.</summary>
    public static string Notice { get; } =
        System.Reflection.CustomAttributeExtensions.GetCustomAttribute<System.Reflection.AssemblyCopyrightAttribute>(typeof(AboutText).Assembly)?.Copyright?.Trim() is { Length: > 0 } notice ? notice : DefaultNotice;

    /// <summary>The whole of the text, ready to show.</summary>
    public static string Body => Maker + "\n\n" + Version + "\n" + Notice;
}

/// <summary>A list's own quick-find line: what a key does to the box, which row it finds, and how a miss reads.</summary>
public sealed partial class ListFind(string prompt = ListFind.FindPrompt, FindMode mode = FindMode.Seek) : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>What a list's type-ahead box reads.</summary>
    public const string FindPrompt = "Type to find:";

    /// <summary>What the name list's box reads.</summary>
    public const string NamePrompt = "Type the name:";

    /// <summary>What a miss reads.</summary>
    public const string NotFoundText = "no match";

    public string Prompt { get; } = prompt;

    /// <summary>How the list's keys reach it.</summary>
    public FindMode Mode { get; } = mode;

    /// <summary>The count shown beside the box.</summary>
    [ObservableProperty]
    private string _countText = "";

    /// <summary>What has been typed so far.</summary>
    [ObservableProperty]
    private string _text = "";

    /// <summary>Whether the last seek found nothing.</summary>
    [ObservableProperty]
    private bool _notFound;

    /// <summary>"1 item" or "2,160 items", grouped the Indian way.</summary>
    public static string Count(int n, string one, string many) => n != 1 ? n.ToString("#,##,##0", CultureInfo.GetCultureInfo("en-IN")) + " " + many : "1 " + one;

    /// <summary>Whether a key was taken by the box — a letter adds to it, Backspace takes one off, Esc clears it; a control key is never taken.</summary>
    public bool Type(KeyInput k)
    {
        // Ctrl and Alt chords are left to the window's own shortcuts.
        if (k.Ctrl || k.Alt)
        {
            return false;
        }

        switch (k.Key)
        {
            // Typed letters are kept lower-case; matching ignores case anyway.
            case K.Char when !char.IsControl(k.Ch) && !char.IsWhiteSpace(k.Ch):
                Text += char.ToLowerInvariant(k.Ch);
                return true;

            // A space is only taken after some text, so a leading space still reaches the list.
            case K.Space when Text != "":
                Text += " ";
                return true;

            // On an empty box Backspace and Esc fall through, leaving them for the list or window.
            case K.Backspace when Text != "":
                Text = Text[..^1];
                return true;

            case K.Esc when Text != "":
                Text = "";
                return true;

            default:
                return false;
        }
    }

    /// <summary>Empties the box.</summary>
    public void Clear() => Text = "";

    /// <summary>The first row whose name starts with the typed text, else <paramref name="current"/> with <see cref="NotFound"/> set.</summary>
    public int Seek(IReadOnlyList<string?> names, int current)
    {
        // An empty box finds nothing new and clears any earlier miss, so the cursor stays where it
        // was.
        if (Text == "")
        {
            NotFound = false;
            return current;
        }

        // The first match from the top wins, not the one nearest the cursor; null names are
        // skipped.
        for (int i = 0; i < names.Count; i++)
        {
            if (names[i] is { } name && Starts(name, Text))
            {
                NotFound = false;
                return i;
            }
        }

        // On a miss the cursor stays put, so a mistyped letter never moves the selection.
        NotFound = true;
        return current;
    }

    /// <summary>Whether a name starts with the typed text, case ignored and leading blanks skipped.</summary>
    public static bool Starts(string name, string typed) => typed.Trim() != "" && name.TrimStart().StartsWith(typed.TrimStart(), StringComparison.OrdinalIgnoreCase);

    partial void OnTextChanged(string value)
    {
        // Clearing the box by any route, including Clear and Esc, also clears the miss mark.
        if (value == "")
        {
            NotFound = false;
        }
    }
}
