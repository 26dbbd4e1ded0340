using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The Group screen's model: create a group or change a saved one. It holds a name and the <c>GroupPicker</c>
/// for the group it sits under. <see cref="SaveAsync"/> refuses an empty name or no parent group.
/// </summary>
public sealed partial class GroupEditViewModel : ObservableObject
{
    /// <summary>The Group screen's keys, shared with the ledger screen.</summary>
    public static readonly IReadOnlyList<BookKey> Keys = LedgerEditViewModel.Keys;

    private readonly AppServices _app;
    private readonly Session _session;

    public GroupEditViewModel(AppServices app, Session session)
    {
        _app = app;
        _session = session;
        Under = new GroupPicker();
        Name = "";
        Error = "";
        FocusField = "";
    }

    /// <summary>The group being changed, or <see langword="null"/> when it is not saved yet.</summary>
    public Guid? Id { get; private set; }

    public GroupPicker Under { get; }

    public string HelpLine => BookKeys.HelpLine(Keys);

    /// <summary>
    /// Loads a group to change, or nothing for one not saved yet. The picker gets the group listing; a group being
    /// changed is left out of its own listing.
    /// </summary>
    public async Task LoadAsync(Guid? id, Guid? parentId = null)
    {
        var all = await _app.Ledgers.GroupsAsync();
        // An id that matches no group falls through and loads the screen as a new group, with Id
        // still null.
        if (id is { } made && all.FirstOrDefault(g => g.Id == made) is { } group)
        {
            Id = group.Id;
            Name = group.Name;
            // Leaving the group out of its own listing means the picker can never offer it as its
            // own parent.
            Under.Load([.. all.Where(g => g.Id != group.Id)], group.ParentId);
            return;
        }
        // For a new group the picker starts on parentId, which may be null and then preselects
        // nothing.
        Under.Load(all, parentId);
    }

    /// <summary>Handles an editing chord and reports whether it knew the key.</summary>
    public async Task<bool> KeyAsync(KeyInput k)
    {
        switch (BookKeys.ActionFor(Keys, k))
        {
            case "save":
                await SaveAsync();
                return true;
            case "allgroups":
            case "search":
                // Opens the full choice list and puts the cursor on the Group field it searches into.
                Under.ShowAll();
                FocusField = "Group";
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Saves the group; sets <see cref="Error"/> and returns null if it could not be. An I/O or database failure
    /// leaves the outcome unconfirmed, and the message says so.
    /// </summary>
    public async Task<Guid?> SaveAsync()
    {
        // Both are cleared first so an earlier message never survives a later save attempt.
        Error = "";
        FocusField = "";
        // Only whitespace counts as empty here, but Name is passed to SaveGroupAsync untrimmed, so
        // surrounding spaces are kept as typed.
        if (Name.Trim() == "") { Error = "Enter the group name."; FocusField = "Name"; return null; }
        var parent = Under.Chosen;
        if (parent is null)
        {
            Error = "Choose the group it is under: type in Under group, then press Enter on the group.";
            FocusField = "Group";
            return null;
        }
        try
        {
            var id = await _app.Ledgers.SaveGroupAsync(_session, Id, Name, parent.Id);
            // Id is set after a save so the next save changes this group instead of creating a
            // second one.
            SavedId = id;
            Id = id;
            return id;
        }
        catch (Exception e) when (e is IOException or SqliteException or DbUpdateException)
        {
            Error = SaveMessages.Unconfirmed(e);
            return null;
        }
        catch (PrilarexException e) { Error = e.Message; FocusField = e.Field ?? ""; return null; }
    }

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _focusField = "";

    /// <summary>The group saved this session, or null.</summary>
    public Guid? SavedId { get; private set; }
}
