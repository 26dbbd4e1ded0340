using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>Add or edit one ledger: its name, where it is filed, and its opening balance.</summary>
public sealed partial class LedgerEditViewModel : ObservableObject
{
    public static readonly IReadOnlyList<BookKey> Keys = new[]
    {
        BookKey.Of(K.PageDown, "Save", "save"),
        BookKey.Ctrl('W', "Save", "save"),
        BookKey.Of(K.F7, "All Groups", "allgroups"),
        BookKey.Char('?', "Search", "search"),
        BookKey.Of(K.Esc, "Cancel", "cancel"),
    };
    public static readonly string[] Sides = { "Dr", "Cr" };

    private AppServices _app;
    private Session _s;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _alias = "";
    [ObservableProperty] private string _opening = "";
    [ObservableProperty] private string _side = "Dr";
    /// <summary>Is it a bank account group: then the account number, IFSC and branch appear.</summary>
    [ObservableProperty] private bool _isBank;
    [ObservableProperty] private string _bankAccountNo = "";
    [ObservableProperty] private string _ifsc = "";
    [ObservableProperty] private string _bankBranch = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _focusField = "";
    private string _key = Guid.NewGuid().ToString("N");
    private HashSet<Guid> _bankGroups = new();

    public LedgerEditViewModel(AppServices app, Session session)
    {
        _app = app;
        _s = session;
        Code = "";
        Under = new GroupPicker();
    }

    public Guid? Id { get; private set; }
    public string Code { get; private set; }
    public bool IsSystem { get; private set; }
    public GroupPicker Under { get; }
    public string HelpLine => BookKeys.HelpLine(Keys);

    /// <summary>Put an existing ledger before the operator, or start a new one. <paramref name="prefill"/> is a
    /// name typed where a ledger was expected; it becomes the new ledger's name.</summary>
    public async Task LoadAsync(Guid? id, Guid? groupId = null, string? prefill = null)
    {
        var groups = await _app.Ledgers.GroupsAsync();
        // Ledgers under these two groups, or under any group filed below them, count as bank
        // accounts.
        var roots = groups.Where(g => g.Code is "G-BANK" or "G-BANKOD").Select(g => g.Id).ToList();
        var bankGroups = new HashSet<Guid>();
        // Each group is walked up to the top, so the cost grows with the depth of the tree times
        // the number of groups.
        foreach (var g in groups.Where(x => Within(groups, x, roots)))
        {
            bankGroups.Add(g.Id);
        }
        _bankGroups = bankGroups;
        // The handler is added on every call, so calling LoadAsync twice on one model runs it
        // twice; the result is the same each time.
        Under.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(GroupPicker.Group))
            {
                var g = Under.Group;
                // Picking a group outside the bank tree, or clearing the pick, hides the bank
                // fields.
                IsBank = g is not null && _bankGroups.Contains(g.Id);
            }
        };
        if (id is { } have && await _app.Ledgers.LedgerAsync(have) is { } l)
        {
            Id = l.Id;
            Code = l.Code;
            IsSystem = l.IsSystem;
            Name = l.Name;
            Alias = l.Alias;
            // The balance is stored signed, credit negative; the screen shows the amount without
            // sign and the side apart. A stored -2500 shows as 2500 with Cr; zero shows an empty
            // field with Dr.
            Opening = l.Opening == 0 ? "" : Num.S(Math.Abs(l.Opening));
            Side = l.Opening < 0 ? "Cr" : "Dr";
            BankAccountNo = l.BankAccountNo;
            Ifsc = l.Ifsc;
            BankBranch = l.BankBranch;
            Under.Load(groups, l.GroupId);
        }
        else
        {
            // The typed name is only used for a new ledger, or when the id given no longer finds
            // one.
            if (prefill is { Length: > 0 } t) Name = t.Trim();
            Under.Load(groups, groupId);
        }
    }

    /// <summary>Is <paramref name="g"/> filed, at any depth, under one of <paramref name="roots"/>?</summary>
    private static bool Within(IReadOnlyList<GroupRow> all, GroupRow? g, List<Guid> roots)
    {
        // The walk stops at a group with no parent or whose parent id is not in the list; a parent
        // chain that loops back would never end.
        for (GroupRow? p = g; p is not null;
             p = p.ParentId is { } id ? all.FirstOrDefault(y => y.Id == id) : null)
        {
            if (roots.Contains(p.Id)) return true;
        }
        return false;
    }

    /// <summary>Resolve a key from the bottom line. True when it was handled here.</summary>
    public async Task<bool> KeyAsync(KeyInput k)
    {
        switch (BookKeys.ActionFor(Keys, k))
        {
            case "save":
                await SaveAsync();
                return true;
            case "allgroups":
                Under.ShowAll();
                FocusField = "Group";
                return true;
            // Search and All Groups do the same here: both open the full group list and move the
            // cursor to it.
            case "search":
                Under.ShowAll();
                FocusField = "Group";
                return true;
            default:
                return false;
        }
    }

    /// <summary>Say the reason and put the cursor on the field at fault.</summary>
    private LedgerRow? Refuse(string message, string field)
    {
        Error = message;
        FocusField = field;
        return null;
    }

    public LedgerRow? Saved { get; private set; }

    /// <summary>Save the ledger. Null on a refusal, with <see cref="Error"/> set and the cursor on the field at fault.</summary>
    public async Task<LedgerRow?> SaveAsync()
    {
        Error = "";
        FocusField = "";
        if (Name.Trim() == "")
        {
            return Refuse("Enter the ledger name.", "Name");
        }
        if (Under.Chosen is not { } g)
        {
            return Refuse("Choose the group it is under: type in Under group, then press Enter on the group.", "Group");
        }
        decimal open = 0;
        // A sign typed into the amount is refused: the side alone carries the direction. An empty
        // field saves as zero.
        if (Opening.Trim() != "" && (!Num.TryD(Opening, out open) || open < 0))
        {
            return Refuse("Enter the opening balance as an amount, with Dr or Cr beside it.", "Opening");
        }
        try
        {
            var row = await _app.Ledgers.SaveLedgerAsync(_s, new LedgerEdit
            {
                IdempotencyKey = _key,
                Id = Id,
                Name = Name,
                Alias = Alias,
                GroupId = g.Id,
                Opening = Side == "Cr" ? -open : open,
                BankAccountNo = IsBank ? BankAccountNo : "",
                Ifsc = IsBank ? Ifsc : "",
                BankBranch = IsBank ? BankBranch : "",
            });
            // A fresh key is taken only after a save goes through; a failed or unconfirmed save
            // keeps the old one, so saving again sends the same key and the service can tell it is
            // a repeat rather than a second ledger.
            _key = Guid.NewGuid().ToString("N");
            Saved = row;
            Id = row.Id;
            Code = row.Code;
            return row;
        }
        catch (Exception ex) when (ex is IOException or Microsoft.Data.Sqlite.SqliteException or
            Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            Error = SaveMessages.Unconfirmed(ex);
            return null;
        }
        catch (PrilarexException ex)
        {
            return Refuse(ex.Message, ex.Field ?? "");
        }
    }
}

/// <summary>One group, marked or not, for <see cref="GroupsViewModel"/>.</summary>
public sealed partial class GroupItem : ObservableObject
{
    public GroupItem(GroupRow group)
    {
        Group = group;
    }

    public GroupRow Group { get; }
    public string Indented => Group.Indented;
    public string Kind => Group.ParentId is null ? "Primary" : Group.IsSystem ? "Sub-group" : "Own sub-group";

    [ObservableProperty] private bool _marked;
}

/// <summary>Groups of Accounts: the tree to list ledgers by, with Multiple Select to pick several groups.</summary>
public sealed partial class GroupsViewModel : ObservableObject
{
    public static readonly IReadOnlyList<BookKey> Keys = new[]
    {
        BookKey.Of(K.F2, "New", "new"),
        BookKey.Of(K.F3, "Edit", "edit"),
        BookKey.Of(K.Enter, "Ledgers", "open"),
        BookKey.Of(K.Tab, "Multiple Select", "mark"),
        BookKey.Of(K.F7, "All Groups", "all"),
        BookKey.Char('?', "Search", "search"),
        BookKey.Of(K.PageUp, "Page up", "pageup"),
        BookKey.Of(K.PageDown, "Page down", "pagedown"),
        BookKey.Of(K.Delete, "Delete", "delete"),
        BookKey.Of(K.Esc, "Back", "back"),
    };

    private AppServices _app;
    private List<GroupRow> _all = new();
    private readonly HashSet<Guid> _marked = new();

    public GroupsViewModel(AppServices app)
    {
        _app = app;
        Items = new();
    }

    public ObservableCollection<GroupItem> Items { get; }
    public string HelpLine => BookKeys.HelpLine(Keys);

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private int _index = -1;
    [ObservableProperty] private string _status = "";

    public GroupItem? Selected => Index is >= 0 && Index < Items.Count ? Items[Index] : null;

    /// <summary>Load the tree afresh: the groups can have changed since the operator was last here.</summary>
    public async Task RefreshAsync()
    {
        _all = (await _app.Ledgers.GroupsAsync()).ToList();
        // Marks on groups that no longer exist are dropped, so Chosen never hands back a deleted
        // group.
        _marked.IntersectWith(_all.Select(g => g.Id));
        Fill();
    }

    /// <summary>Rebuild the rows under the search, keeping the cursor where it was and the marks as they are.</summary>
    private void Fill()
    {
        // The cursor is kept by group id, not by position, since the rows can be filtered or
        // reordered by the rebuild.
        var at = Selected?.Group.Id;
        Items.Clear();
        foreach (var g in _all.Where(g =>
                     Search.Trim() == "" || g.Name.Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            Items.Add(new GroupItem(g) { Marked = _marked.Contains(g.Id) });
        }
        var found = at is null ? -1 : Items.ToList().FindIndex(i => i.Group.Id == at);
        // If the former group has been filtered out, the cursor goes to the first row, or to -1
        // when nothing is left.
        Index = found >= 0 ? found : Items.Count > 0 ? 0 : -1;
        // Raised even when Index did not change, so anything bound to Selected looks again at the
        // rebuilt list.
        OnPropertyChanged(nameof(Index));
        Status = _marked.Count > 0 ? $"{_marked.Count} group(s) marked. Enter lists their ledgers; Tab unmarks." : "";
    }

    /// <summary>The groups the listing should show ledgers of: the marked ones, or the cursor's when none.</summary>
    public IReadOnlyList<Guid> Chosen
    {
        get
        {
            // Marks survive a search, so groups marked but now filtered out of sight are still
            // chosen.
            if (_marked.Count > 0) return _marked.ToArray();
            return Selected is { } g ? new[] { g.Group.Id } : Array.Empty<Guid>();
        }
    }

    /// <summary>Resolve a key. Returns what was done, for the screen to drive from, or null.</summary>
    public async Task<string?> KeyAsync(KeyInput k)
    {
        // Arrow keys are handled before the key table and only without modifiers and with Num Lock
        // on; otherwise they fall through to the table.
        if (k.Key == K.Down && !k.NumLockOff && k.Mods == Mods.None)
        {
            if (Items.Count > 0) Index = Math.Min(Items.Count - 1, Index + 1);
            return "down";
        }
        if (k.Key == K.Up && !k.NumLockOff && k.Mods == Mods.None)
        {
            if (Items.Count > 0) Index = Math.Max(0, Index - 1);
            return "up";
        }
        var action = BookKeys.ActionFor(Keys, k);
        if (action == "mark" && Selected is { } g)
        {
            g.Marked = !g.Marked;
            if (g.Marked) _marked.Add(g.Group.Id);
            else _marked.Remove(g.Group.Id);
            // Marking moves the cursor down a row so Tab can be pressed repeatedly to mark a run
            // of groups; on the last row it stays.
            Index = Math.Min(Items.Count - 1, Index + 1);
            Status = _marked.Count > 0 ? $"{_marked.Count} group(s) marked. Enter lists their ledgers; Tab unmarks." : "";
            return action;
        }
        switch (action)
        {
            case "all":
                // With a search typed, All Groups clears it and the list refills from the loaded
                // tree; with no search it reloads from the service.
                if (Search != "") Search = "";
                else await RefreshAsync();
                return action;
            case "search":
                Search = "";
                return action;
            case "pagedown":
                // A cursor of -1 is treated as 0 first; 20 rows is the page size for both
                // directions.
                if (Items.Count > 0) Index = Math.Min(Items.Count - 1, Math.Max(0, Index) + 20);
                return action;
            case "pageup":
                if (Items.Count > 0) Index = Math.Max(0, Index - 20);
                return action;
            // These actions need a group under the cursor; with an empty list they come back as
            // null so the screen does nothing.
            case "mark" or "edit" or "open" or "delete" when Selected is null:
                return null;
        }
        return action;
    }

    /// <summary>
    /// Every change to the search text rebuilds the rows at once.
    /// </summary>
    partial void OnSearchChanged(string value) => Fill();

    /// <summary>The question to put on Delete, or null when there is nothing to delete. Refusing a group
    /// still in use is left to the service.</summary>
    public string? DeleteQuestion()
    {
        if (Selected is not { } g) return null;
        return "Delete the group " + g.Group.Name + "?\n\n" +
               "Only a group you made, with nothing under it, can be deleted.";
    }

    /// <summary>Delete the cursor group. Returns what to say when it could not be done.</summary>
    public async Task<(bool ok, string message)> DeleteAsync(Session s)
    {
        if (Selected is not { } g) return (false, "");
        try
        {
            await _app.Ledgers.DeleteGroupAsync(s, g.Group.Id);
            // The tree is reloaded after a delete so the removed group leaves the list and its
            // mark is dropped.
            await RefreshAsync();
            return (true, "Group " + g.Group.Name + " deleted.");
        }
        catch (PrilarexException ex)
        {
            return (false, ex.Message);
        }
    }
}
