using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Prilarex.Presentation;

/// <summary>The ledger list: a browse window over every ledger. Enter opens the one at the bar as a book; F2 makes a
/// new one; F3 edits the one at the bar; Del removes an unused one. F7 shows every ledger again; F10 limits the list
/// to ledgers with a balance; ? starts a new search.</summary>
public sealed partial class LedgersViewModel(AppServices app, LedgerService? ledgers = null) : ObservableObject
{
    public const int Page = 20;
    /// <summary>
    /// A given LedgerService takes the place of the app's one for listing; deletion still goes
    /// through the app's.
    /// </summary>
    private readonly AppServices _app = app; private readonly LedgerService _ledgers = ledgers ?? app.Ledgers;
    public ObservableCollection<LedgerRow> Items { get; } = new();
    [ObservableProperty] private string? _search = "";
    [ObservableProperty] private int _index = -1;
    [ObservableProperty] private bool _balanceOnly;
    [ObservableProperty] private string _status = "";
    /// <summary>The groups the list is limited to; none means every ledger.</summary>
    public IReadOnlyList<Guid> Groups { get; private set; } = Array.Empty<Guid>();
    private readonly LastSearch _last = new();

    public async Task RefreshAsync() => await _last.Ask(ListAsync);
    /// <summary>A ledger the user picked has been shown; no re-search may unpick it (<see cref="LastSearch"/>).</summary>
    public Task AnsweredAsync() => _last.AnsweredAsync();

    private async Task ListAsync(Func<bool> last)
    {
        // A slower, older search must not overwrite the rows of a newer one, so the rows are
        // dropped when this is no longer the last search asked.
        var rows = await _ledgers.LedgersAsync(Search, Groups); if (!last()) return;
        var was = Selected?.Id;
        // The balance filter is applied here on the returned rows, so only the search text and
        // groups reach the service.
        Items.Clear(); foreach (var l in rows.Where(l => !BalanceOnly || l.Balance != 0)) Items.Add(l);
        // The bar stays on the ledger it was on when that ledger is still listed, and goes to the
        // top when it is not; an empty list leaves no bar at -1. Index is raised again by hand
        // because the value may be unchanged while the rows under it have changed.
        Index = Items.Count > 0 ? Math.Max(Items.ToList().FindIndex(l => l.Id == was), 0) : -1; OnPropertyChanged(nameof(Index));
        Status = Groups.Count > 0 ? $"{Items.Count} ledger(s) in the chosen group(s). F7 shows all."
            : BalanceOnly ? $"{Items.Count} ledger(s) with a balance. F10 shows all." : "";
    }

    /// <summary>Limit the list to ledgers in the chosen group(s).</summary>
    public Task ShowGroupsAsync(IReadOnlyList<Guid> groups) { Groups = groups; return RefreshAsync(); }

    public LedgerRow? Selected => Index >= 0 && Index < Items.Count ? Items[Index] : null;

    public static readonly IReadOnlyList<BookKey> Keys = new[]
    {
        BookKey.Of(K.F2, "New", "new", Mods.None),
        BookKey.Of(K.F3, "Edit", "edit", Mods.None),
        BookKey.Of(K.Enter, "Open", "open", Mods.None),
        BookKey.Of(K.F7, "All", "all", Mods.None),
        BookKey.Of(K.F10, "Balance Only", "balance", Mods.None),
        BookKey.Char('?', "Search", "search"),
        BookKey.Of(K.PageUp, "Page up", "pageup", Mods.None),
        BookKey.Of(K.PageDown, "Page down", "pagedown", Mods.None),
        BookKey.Of(K.Delete, "Delete", "delete", Mods.None),
        BookKey.Of(K.Esc, "Back", "back", Mods.None),
    };
    public string HelpLine => BookKeys.HelpLine(Keys);

    private bool _quiet;

    /// <summary>A changed search lists the ledgers again.</summary>
    partial void OnSearchChanged(string value) { if (!_quiet) _ = RefreshAsync(); }
    /// <summary>F10 filters the list, or shows every ledger again.</summary>
    partial void OnBalanceOnlyChanged(bool value) { if (!_quiet) _ = RefreshAsync(); }

    /// <summary>Handle a key on the list and return the action it stands for; null when the action needs a ledger
    /// at the bar and there is none. The names for the shown keys are <see cref="Keys"/>'s.</summary>
    public async Task<string?> KeyAsync(KeyInput k)
    {
        // ↓/↑ are not shown but work; Num Lock off turns the pad's digits into them, and so they skip this
        if (k.Key == K.Down && !k.NumLockOff && k.Mods == Mods.None) { if (Items.Count > 0) Index = Math.Min(Items.Count - 1, Index + 1); return "down"; }
        if (k.Key == K.Up && !k.NumLockOff && k.Mods == Mods.None) { if (Items.Count > 0) Index = Math.Max(0, Index - 1); return "up"; }
        var action = BookKeys.ActionFor(Keys, k);
        // The ledger at the bar must not be replaced by a search still running while it is opened
        // or edited.
        if (action is "open" or "edit") await _last.AnsweredAsync();
        switch (action)
        {
            // Clearing the filters one by one would start a listing for each change; _quiet holds
            // those back so that exactly one refresh follows. The finally keeps later changes from
            // staying silent if a setter throws.
            case "all": Groups = Array.Empty<Guid>(); _quiet = true; try { BalanceOnly = false; Search = ""; } finally { _quiet = false; }
                await RefreshAsync(); break;
            case "balance": BalanceOnly = !BalanceOnly; break;
            case "search": Search = ""; break;
            // Max(0, Index) lets Page Down from no bar start at the top, and Min keeps the bar on
            // the last row; with 25 rows, Page Down from row 10 lands on 24.
            case "pagedown": if (Items.Count > 0) Index = Math.Min(Items.Count - 1, Math.Max(0, Index) + Page); break;
            case "pageup": if (Items.Count > 0) Index = Math.Max(0, Index - Page); break;
            // These need a ledger at the bar; null tells the caller to do nothing.
            case "delete": case "edit": case "open": if (Selected is null) return null; break;
        }
        return action;
    }

    /// <summary>The book of the ledger at the bar (Enter on the list opens it as a book).</summary>
    public async Task<LedgerBook?> BookAsync()
    {
        if (Selected is not { } l) return null;
        var today = FinancialYear.Today(_app.Clock, await _app.TimeZoneAsync());
        // The book runs from 1 April of the current financial year to today: on 15 March 2025 that
        // is 1 April 2024 to 15 March 2025, and on 10 May 2025 it is 1 April 2025 to 10 May 2025.
        return new LedgerBook(l.Code, new DateOnly(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1), today);
    }

    /// <summary>The question the Delete key asks, or null when there is nothing at the bar.</summary>
    public string? DeleteQuestion() => Selected is not { } l ? null : $"Delete the ledger {l.Name}?\n\nOnly a ledger with no entries can be deleted.";

    /// <summary>Delete the ledger at the bar (entries block it) and refresh; the message for the status line.</summary>
    public async Task<(bool, string)> DeleteAsync(Session s)
    {
        if (Selected is not { } l) return (false, "");
        try { await _app.Ledgers.DeleteLedgerAsync(s, l.Id); await RefreshAsync(); return (true, "Ledger " + l.Name + " deleted."); }
        catch (PrilarexException e) { return (false, e.Message); }
    }
}

/// <summary>The group a ledger's group field names: typing finds it among the groups whose name contains what was
/// typed, arrows choose among the matches, and Enter keeps the one typed in full or the one chosen.</summary>
public sealed partial class GroupPicker : ObservableObject
{
    /// <summary>What the field shows, and what is typed: a group's name, given or chosen.</summary>
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private GroupRow? _group;
    /// <summary>The groups to choose among while the text matches them.</summary>
    public ObservableCollection<GroupRow> Matches { get; } = new();
    [ObservableProperty] private int _index = -1;
    private List<GroupRow> _all = new();

    /// <summary>Load the groups, taking the chosen one if it is among them, else showing them all.</summary>
    public void Load(IReadOnlyList<GroupRow> groups, Guid? chosen)
    {
        _all = groups.ToList();
        if (chosen is { } id && _all.FirstOrDefault(g => g.Id == id) is { } g) Take(g); else ShowAll();
    }

    /// <summary>Every group, whatever is typed.</summary>
    public IReadOnlyList<GroupRow> All => _all;

    private void Fill(IEnumerable<GroupRow> groups)
    {
        Matches.Clear(); foreach (var g in groups) Matches.Add(g);
        // The first match is highlighted so that Enter picks it at once; Index is raised by hand
        // in case it was already 0.
        Index = Matches.Count > 0 ? 0 : -1; OnPropertyChanged(nameof(Index));
    }

    /// <summary>Show every group, and start again from the whole list if something was typed.</summary>
    public void ShowAll()
    {
        Group = null;
        // Clearing the text refills the matches through OnTextChanged, so Fill is called here only
        // when the text was already empty.
        if (Text != "") Text = ""; else Fill(_all);
    }

    public void Move(int by)
    {
        // The highlight stops at the first and last match rather than wrapping round.
        if (Matches.Count > 0) Index = Math.Clamp(Index + by, 0, Matches.Count - 1);
    }

    /// <summary>Keep what was highlighted among them, or what there was; else nothing.</summary>
    public bool Pick()
    {
        if (Index >= 0 && Index < Matches.Count) { Take(Matches[Index]); return true; }
        // With no highlighted match, Enter still succeeds when a group was already taken.
        return Group is not null;
    }

    /// <summary>
    /// The matches are emptied so that Chosen falls back on Group alone.
    /// </summary>
    public void Take(GroupRow g) { Group = g; Text = g.Name; Matches.Clear(); Index = -1; }

    /// <summary>The group the field settles on if Enter is pressed: the one taken, or - when only one is left to
    /// match - that one, so a name typed in full and entered needs no arrow. Null while more than one is left.</summary>
    public GroupRow? Chosen => Group ?? (Matches.Count == 1 ? Matches[0] : null);

    partial void OnTextChanged(string value)
    {
        // Take sets Text to the group's name; this keeps the group it just set instead of treating
        // the name as typing.
        if (Group is not null && value == Group.Name) return;   // setting the text told us of the group - keep it
        Group = null;                                           // typed on - the group is no longer known
        // Surrounding spaces in what was typed do not affect matching, and case is ignored, so "
        // cash " matches "Cash in Hand".
        Fill(_all.Where(g => g.Name.Contains(value.Trim(), StringComparison.OrdinalIgnoreCase)));
    }
}
