using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilarex.Presentation;

/// <summary>
/// What Change Over Between Modules does when it is given a key: nothing, go to a screen, or close.
/// </summary>
public sealed record SwitchChoice(SwitchAction Action, string? Screen = null)
{
    public static readonly SwitchChoice None = new(SwitchAction.None);
}

/// <summary>
/// Change Over Between Modules (SW): a handful of lettered lines, and one line, S, that searches the
/// whole menu. This screen itself is left out of the search.
/// </summary>
public sealed partial class SwitchOverViewModel : ObservableObject
{
    private readonly ShellViewModel shell;

    public SwitchOverViewModel(ShellViewModel shell)
    {
        this.shell = shell;
        Hits = new();
        Finder = new("Type to find:", FindMode.Filter);
        _status = "";
    }

    /// <summary>The lettered lines, and the screen each opens.</summary>
    public static readonly IReadOnlyList<SwitchOverItem> Items =
    [
        new('S', "SEARCH MENU",          null,                       ""),
        new('P', "PROFIT & LOSS A/C",    "report:pl",                ""),
        new('B', "BALANCE SHEET",        "statement:bs",             ""),
        new('T', "TRIAL BALANCE",        "report:tb",                ""),
        new('G', "GROUP SUMMARY",        null,                       "Group summary is not a screen of its own in Melrotro Prilarex. In Financial Reports › Trial balance (by group), Enter on a group shows what is in it."),
        new('L', "LEDGERS",              "ledger",                   ""),
        new('O', "OUTSTANDING",          "menu:outstandings",        ""),
        new('C', "SPECIAL RATES",        null,                       "Special rates for a party are not in Melrotro Prilarex yet. Item rates are in Masters › Item Master; buy X get Y in Masters › Schemes."),
        new('D', "DATA ENTRY",           "billprofit",               ""),
        new('K', "STOCK STATUS",         "stock-report",             ""),
        new('U', "SETUP",                "settings",                 ""),
    ];

    public static readonly IReadOnlyList<KeyHint> Hints =
    [
        new("Letter", "Open"),
        new("↑ ↓ Enter", "Open"),
        new("S", "Search Menu"),
        new("Esc", "Back"),
    ];

    // Other names a screen is known by, searched when its own words do not match.
    public static readonly IReadOnlyList<MenuAlias> Aliases =
    [
        new("Day Book", "report:daybook"),
        new("Day Book", "report:daily"),
        new("Outstanding", "menu:outstandings"),
        new("Stock Status", "stock-report"),
        new("Ledger", "ledger"),
        new("Ledger A/c", "ledger"),
        new("Sale Register", "report:salereg"),
        new("Purchase Register", "report:purreg"),
        new("Trial Balance", "report:tb"),
        new("P&L", "report:pl"),
    ];

    public ObservableCollection<MenuHit> Hits { get; }

    /// <summary>What Search the Menu has been asked to find.</summary>
    public ListFind Finder { get; }

    public string Search => Finder.Text;

    /// <summary>The hit the cursor is on, the one Enter opens.</summary>
    public MenuHit? SelectedHit => HitIndex is < 0 || HitIndex >= Hits.Count ? null : Hits[HitIndex];

    /// <summary>The lettered line the cursor is on.</summary>
    [ObservableProperty]
    private int _index;

    /// <summary>The hit the cursor is on.</summary>
    [ObservableProperty]
    private int _hitIndex;

    /// <summary>Search the Menu is on — showing its hits, not its lines.</summary>
    [ObservableProperty]
    private bool _searching;

    /// <summary>What to tell the operator — why a line could not be opened.</summary>
    [ObservableProperty]
    private string _status;

    partial void OnHitIndexChanged(int value) => OnPropertyChanged(nameof(SelectedHit));

    /// <summary>
    /// Takes a key. While searching, typed text narrows the hits, the arrows move among them, Enter
    /// opens one and Esc goes back to the lines. Otherwise a letter opens its line. Null means the key
    /// is not handled here.
    /// </summary>
    public SwitchChoice? Key(KeyInput k)
    {
        // While searching, Esc is checked before the finder sees the key, so it always leaves the
        // search rather than being typed.
        if (Searching)
        {
            if (k.Key == K.Esc)
            {
                EndSearch();
                return SwitchChoice.None;
            }
            // The finder gets the key before the arrows and Enter, so any key it takes as text
            // narrows the hits instead of moving the cursor.
            if (Finder.Type(k))
            {
                Refresh();
                return SwitchChoice.None;
            }
            switch (k.Key)
            {
                case K.Down when k.Mods == 0: MoveHit(1); return SwitchChoice.None;
                case K.Up when k.Mods == 0: MoveHit(-1); return SwitchChoice.None;
                case K.PageDown when k.Mods == 0: MoveHit(10); return SwitchChoice.None;
                case K.PageUp when k.Mods == 0: MoveHit(-10); return SwitchChoice.None;
                case K.Enter when k.Mods == 0:
                    var hit = SelectedHit;
                    return hit is null ? SwitchChoice.None : Open(hit.Entry.Screen);
                // Backspace or Space the finder did not take, such as Backspace on empty text, is
                // swallowed here so it never reaches the shell.
                case K.Backspace or K.Space when k.Mods == 0: return SwitchChoice.None;
                default: return null;
            }
        }

        switch (k.Key)
        {
            case K.Down when k.Mods == 0: Index = Math.Min(Items.Count - 1, Index + 1); return SwitchChoice.None;
            case K.Up when k.Mods == 0: Index = Math.Max(0, Index - 1); return SwitchChoice.None;
            case K.Home when k.Mods == 0: Index = 0; return SwitchChoice.None;
            case K.End when k.Mods == 0: Index = Items.Count - 1; return SwitchChoice.None;
            case K.Enter when k.Mods == 0: return Choose(Index);
            // Esc closes whatever modifiers are held, unlike the keys above, which need none.
            case K.Esc: return new SwitchChoice(SwitchAction.Close);
        }
        if (k is not { Key: K.Char, Mods: 0 }) return null;

        // Upper-cased so 'p' and 'P' open the same line; the first line with that letter wins.
        var letter = char.ToUpperInvariant(k.Ch);
        var i = Items.ToList().FindIndex(item => item.Letter == letter);
        if (i < 0)
        {
            Status = $"No line has the letter {letter}.";
            return SwitchChoice.None;
        }
        return Choose(i);
    }

    private SwitchChoice Choose(int i)
    {
        // The cursor moves to the line even when the line then cannot be opened, so the operator
        // sees which line the status is about.
        Index = i;
        var item = Items[i];
        if (item.Letter == 'S')
        {
            Searching = true;
            Finder.Clear();
            Refresh();
            return SwitchChoice.None;
        }
        if (item.Screen is not { } screen)
        {
            Status = item.Missing;
            return SwitchChoice.None;
        }
        return Open(screen);
    }

    private SwitchChoice Open(string screen)
    {
        // A screen the shell refuses leaves this screen open, with the refusal as the status;
        // success clears any earlier status.
        var refused = shell.Refusal(screen);
        if (refused is not null)
        {
            Status = refused;
            return SwitchChoice.None;
        }
        Status = "";
        return new(SwitchAction.Open, screen);
    }

    private void Refresh()
    {
        // Empty search text gives no words, and All over no words is true, so every searchable
        // entry is a hit.
        var words = Plain(Search).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Hits.Clear();
        foreach (var h in Searchable())
        {
            var own = Words(h);
            // An entry's own words are tried first; an alias is tried only when they fail, and the
            // alias that matched is kept on the hit for display.
            if (words.All(w => own.Contains(w, StringComparison.Ordinal))) Hits.Add(h);
            else if (Aliases.FirstOrDefault(a => a.Screen == h.Entry.Screen
                                               && words.All(w => Plain(a.Words).Contains(w, StringComparison.Ordinal))) is { } hit)
                Hits.Add(h with { Alias = hit.Words });
        }
        // HitIndex may already be 0, in which case its change handler does not run, yet the hits
        // behind it have changed; SelectedHit is raised by hand for that case.
        HitIndex = 0;
        OnPropertyChanged(nameof(SelectedHit));
        // NotFound stays off for empty text, though the status below still reports no entries if
        // nothing is searchable.
        Finder.NotFound = Hits.Count == 0 && Search != "";
        Status = Hits.Count > 0 ? "" : $"No menu entry has \"{Search.Trim()}\". Backspace to change it, Esc for the letters.";
    }

    private void MoveHit(int by)
    {
        // With no hits, Clamp would get a maximum of -1 below its minimum of 0 and throw.
        if (Hits.Count == 0) return;
        HitIndex = Math.Clamp(HitIndex + by, 0, Hits.Count - 1);
    }

    private void EndSearch()
    {
        Searching = false;
        Finder.Clear();
        Hits.Clear();
        Status = "";
        Index = 0;
    }

    /// <summary>Every menu entry the operator may open, except this screen itself.</summary>
    public IReadOnlyList<MenuHit> Searchable() =>
        ShellViewModel.Menus.SelectMany(m => m.Items.Select(i => new MenuHit(m.Name + " › " + i.Label, i.HotKey, i, "")))
                            .Where(h => h.Entry.Screen != "switchover" && shell.Can(h.Entry)).ToList();

    /// <summary>
    /// Lower-cases and drops everything but letters, digits and spaces, so "P&amp;L" becomes "pl"
    /// and "Ledger A/c" becomes "ledger ac"; search text and entry words go through the same step
    /// so they compare alike.
    /// </summary>
    private static string Plain(string s) => new(s.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray());

    /// <summary>
    /// An entry is found by its menu path, its hot key and any quick-menu label pointing at the
    /// same screen.
    /// </summary>
    private static string Words(MenuHit h) =>
        Plain(string.Join(' ', new[] { h.Path, h.HotKey }.Concat(
            ShellViewModel.QuickMenu.Where(q => q.Screen == h.Entry.Screen).Select(q => q.Label))));

    /// <summary>
    /// Gives the path of the first menu item that opens the screen, or an empty string when none
    /// does.
    /// </summary>
    public static string PathOf(string screen)
    {
        foreach (var menu in ShellViewModel.Menus)
            foreach (var item in menu.Items)
                if (item.Screen == screen) return menu.Name + " › " + item.Label;
        return "";
    }
}
