using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>One standard-narration key and its wording. The keys are fixed by the table's positions; the
/// owner supplies only the words, in whatever language the shop's customers read.</summary>
public sealed partial class NarrationSlot(string key, string text) : ObservableObject
{
    public string Key { get; } = key;
    [ObservableProperty] private string _text = text;
}

/// <summary>The firm's eight standard narrations, each bound to a key: F2 through F9. In any
/// narration or remark box that key puts the wording in, so no one retypes a line they use all day.</summary>
public sealed partial class NarrationViewModel : ObservableObject
{
    private readonly AppServices app;
    private readonly Session session;
    /// <summary>Always eight, so the screen is a fixed grid and one key is one row.</summary>
    public ObservableCollection<NarrationSlot> Slots { get; }
    [ObservableProperty] private string _status;
    /// <summary>What the table held when the screen last loaded or saved, so the owner can see there is
    /// input they have not saved.</summary>
    private List<string> _saved;

    public NarrationViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
        Slots = [];
        _status = "";
        _saved = [];
    }

    /// <summary>Changing these is an owner's decision.</summary>
    public bool CanChange => session.IsAtLeast(UserRole.Owner);

    /// <summary>Whether the screen holds wording the table has not been given, that Esc would throw away.
    /// A narration is a habit built up over weeks: losing one without meaning to is the cost here.</summary>
    public bool HasUnsavedInput => !Slots.Select(x => x.Text.Trim()).SequenceEqual(_saved.Select(x => x.Trim()));

    public async Task LoadAsync()
    {
        var loaded = await app.Accounts.StandardNarrationsAsync();
        // Holds the loaded list, not the eight rows, so a table with fewer than eight narrations
        // makes HasUnsavedInput true until a save.
        _saved = [.. loaded];
        Slots.Clear();
        // Always fills eight rows whatever the table returns: missing ones are blank, and any
        // beyond eight are not shown.
        for (var i = 0; i < 8; i++)
            Slots.Add(new NarrationSlot($"F{i + 2}", i < loaded.Count ? loaded[i] : ""));
        // CanChange only picks the wording here; the service receives the session with each save.
        Status = CanChange
            ? "Type a narration beside its key, then PgDn or Ctrl+W to save. In a Narration or Remark box, that key puts it in."
            : "In a Narration or Remark box, F2 to F9 put these in. The owner changes them.";
    }

    public async Task<bool> SaveAsync()
    {
        try
        {
            // The words go out untrimmed; the stored copy below is trimmed, which HasUnsavedInput
            // also trims before comparing.
            await app.Accounts.SaveStandardNarrationsAsync(session, [.. Slots.Select(x => x.Text)]);
            // Updated only after the save succeeds, so a refused save still reports unsaved input.
            _saved = [.. Slots.Select(x => x.Text.Trim())];
            Status = "Saved. In a Narration or Remark box, F2 to F9 put these in.";
            return true;
        }
        catch (PrilarexException ex)
        {
            Status = ex.Message;
            return false;
        }
    }
}
