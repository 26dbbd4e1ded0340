using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The GST registers of the books and the party GSTIN list. The services do the work, locally or over the server connection.
/// </summary>
public static class GstRegisters
{
    /// <summary>
    /// With no server connection the service runs straight on the local books.
    /// </summary>
    public static GstRegisterService Service(AppServices app) => app.Server == null ? new GstRegisterService(app.Dbs, app.Clock) : RemoteServices.Create<GstRegisterService>(app.Server, app.Dbs, app.Clock);

    /// <summary>The financial year the date falls in, from 1 April: a year is entered as its starting year.</summary>
    public static DateOnly FyStart(DateOnly d) => new(d.Month >= 4 ? d.Year : d.Year - 1, 4, 1);

    /// <summary>The quarter the date falls in.</summary>
    public static DateOnly QuarterStart(DateOnly d) => new(d.Year, (d.Month - 1) / 3 * 3 + 1, 1);

    /// <summary>A day as the boxes take one: dd-mm-yyyy.</summary>
    public static string Day(DateOnly d) => d.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// One party on the GST list: its GSTIN, state code and GST type edit straight on the line. A GSTIN new to a
/// party that is neither Registered nor Composition asks R or C before saving; a GSTIN blanked where it was set
/// saves the party as Unregistered.
/// </summary>
public sealed partial class PartyGstLine : ObservableObject
{
    public PartyGstLine(PartyGstRow row)
    {
        Row = row;
        _gstin = row.Gstin;
        _stateCode = row.StateCode;
        // No type is typed at first, so ChosenType is null until the user types one.
        _gstType = "";
    }

    public PartyGstRow Row { get; }
    public string Name => Row.Name;
    public string KindName => Row.Kind == PartyKind.Customer ? nameof(PartyKind.Customer) : nameof(PartyKind.Supplier);
    public string Phone => Row.Phone;
    public string Supply => Row.Supply;
    public string Problem => Row.Problem ?? "";

    /// <summary>The type typed on the line (R, C or U), or null when none is typed.</summary>
    public GstRegistration? ChosenType => GstType.Trim().ToUpperInvariant() switch
    {
        "R" => GstRegistration.Registered,
        "C" => GstRegistration.Composition,
        "U" => GstRegistration.Unregistered,
        _ => null,
    };

    /// <summary>The line gives a GSTIN the table does not know, with no word on its type yet: R or C before saving.</summary>
    public bool NeedsType => Clean(Gstin) is { Length: > 0 } g && g != Row.Gstin && Row.RegType is not (GstRegistration.Registered or GstRegistration.Composition);

    /// <summary>The GSTIN is blanked where it was set: saved as an Unregistered party from here on.</summary>
    public bool Clearing => Row.Gstin != "" && Clean(Gstin) == "";
    /// <summary>
    /// A typed R, C or U wins; without one, a blanked GSTIN shows Unregistered, a new GSTIN asks "R
    /// or C?", and otherwise the stored type shows.
    /// </summary>
    public string Type => ChosenType switch
    {
        GstRegistration.Registered => "Registered",
        GstRegistration.Composition => "Composition",
        GstRegistration.Unregistered => "Unregistered",
        _ => Clearing ? "Unregistered" : NeedsType ? "R or C?" : Row.Type,
    };

    /// <summary>
    /// Both GSTINs compare with spaces removed and in upper case, so "27abc de" against a stored
    /// "27ABCDE" is no change; a typed type counts only where it differs from the stored one.
    /// </summary>
    public bool Changed => Clean(Gstin) != Row.Gstin || StateCode.Trim() != Row.StateCode || ChosenType is { } t && t != Row.RegType;
    public string Edited => Changed ? "Typed" : "";

    private static string Clean(string g) => new string(g.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Changed), nameof(Edited), nameof(NeedsType), nameof(Clearing), nameof(Type))] private string _gstin;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Changed), nameof(Edited))] private string _stateCode;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Changed), nameof(Edited), nameof(ChosenType), nameof(Type))]
    private string _gstType;
}

public sealed partial class PartyGstViewModel : ObservableObject
{
    public const string Help = "Enter: type the party's GSTIN, then its state code (left empty, it is taken from the GSTIN); a GSTIN new to the party asks its GST type, R Registered or C Composition. Ctrl+W saves every line typed.";
    public const string NothingChanged = "Nothing to save: type a GSTIN or a state on a line first.";
    public const string NoProblems = "No party has a GSTIN or state to fix. F5 shows every party again.";

    public static readonly KeyHint[] Hints =
    [
        new("Enter", "Type GSTIN / state"), new("Ctrl+W", "Save"), new("F4", "Customers / suppliers"),
        new("F5", "Only to fix"), new("Esc", "Back"),
    ];

    public PartyGstViewModel(AppServices app, Session session)
    {
        _app = app;
        _session = session;
        _index = -1;
        _status = "";
    }

    public ObservableCollection<PartyGstLine> Lines { get; } = [];

    /// <summary>The selected party: its GSTIN and state code edit straight on its line.</summary>
    public PartyGstLine? Selected => Index >= 0 && Index < Lines.Count ? Lines[Index] : null;

    /// <summary>Any line with a GSTIN or state typed: Ctrl+W saves every one of them.</summary>
    public bool HasChanges => Lines.Any(l => l.Changed);

    public async Task LoadAsync(string? status = null)
    {
        try
        {
            var rows = await GstRegisters.Service(_app).PartyGstListAsync(_session, Kind, ProblemsOnly);
            var position = Index;
            Lines.Clear();
            foreach (var row in rows) Lines.Add(new PartyGstLine(row));
            // Keeps the cursor near where it was after a reload: a row index past the new end
            // clamps to the last line, and an empty list leaves nothing selected (-1).
            Index = Lines.Count == 0 ? -1 : Math.Clamp(position, 0, Lines.Count - 1);
            OnPropertyChanged(nameof(Selected));
            Status = status ?? (Lines.Count > 0 ? Help : ProblemsOnly ? NoProblems : "There are no parties yet: add them in Masters › Ledger Master or Suppliers.");
        }

        catch (PrilarexException e) { Status = e.Message; }
    }

    /// <summary>Saves every typed GSTIN and state, then tells which parties were saved as Unregistered. On an error the line it names is selected.</summary>
    public async Task<bool> SaveAsync()
    {
        Field = null;
        // Each edit carries the row's version as loaded, so the service can hold it against the
        // stored party.
        var lines = Lines.Where(l => l.Changed).Select(l => new PartyGstEdit(l.Row.Id, l.Gstin, l.StateCode, l.Row.Version) { RegType = l.ChosenType }).ToList();
        if (lines.Count == 0) { Status = NothingChanged; return false; }
        // Only lines blanking a set GSTIN with no type typed, or with U typed, are reported as
        // turned Unregistered; a line typing R or C over a blank is left out of the note.
        var cleared = Lines.Where(l => l.Changed && l.Clearing && l.ChosenType is null or GstRegistration.Unregistered).Select(l => l.Name).ToList();
        try
        {
            var count = await GstRegisters.Service(_app).SavePartyGstAsync(_session, lines);
            var note = cleared.Count == 0 ? "" : $" No GSTIN now, so saved as Unregistered: {string.Join(", ", cleared)}.";
            // Reloading refetches every row with its new version and drops the typed text, so the
            // lines compare clean again; a count of zero reports nothing saved.
            await LoadAsync(count == 0 ? NothingChanged : $"Saved {count} part{(count == 1 ? "y" : "ies")}.{note} Each change is in the audit log.");
            return count > 0;
        }

        catch (PrilarexException e)
        {
            Status = e.Message;
            Field = e.Field;
            // An error names its party as "Name: ..."; the first changed line whose name starts
            // the message is selected, so two changed parties with the same name select the
            // earlier one.
            var at = Lines.ToList().FindIndex(l => l.Changed && e.Message.StartsWith(l.Name + ":", StringComparison.Ordinal));
            if (at >= 0) Index = at;
            return false;
        }
    }

    public async Task<bool> NextKindAsync()
    {
        if (Unsaved()) return false;
        // F4 cycles all parties, customers only, suppliers only, then all again.
        Kind = Kind is null ? PartyKind.Customer : Kind == PartyKind.Customer ? PartyKind.Supplier : null;
        await LoadAsync();
        return true;
    }

    public async Task<bool> ToggleProblemsAsync()
    {
        if (Unsaved()) return false;
        ProblemsOnly = !ProblemsOnly;
        await LoadAsync();
        return true;
    }

    /// <summary>F4/F5 would refetch the list and drop what is typed here, so they wait for Ctrl+W.</summary>
    private bool Unsaved()
    {
        var n = Lines.Count(l => l.Changed);
        if (n == 0) return false;
        Status = $"{n} line{(n == 1 ? "" : "s")} typed and not saved: Ctrl+W saves {(n == 1 ? "it" : "them")} first.";
        return true;
    }
    /// <summary>
    /// Selected is derived from Index, so it is raised whenever Index changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Selected))] private int _index;
    [ObservableProperty] private string _status;
    [ObservableProperty] private PartyKind? _kind;
    [ObservableProperty] private bool _problemsOnly;
    [ObservableProperty] private string? _field;
    private readonly AppServices _app;
    private readonly Session _session;
}
