/*
 * Two screen models for GST returns. Gstr3bViewModel loads a GSTR-3B return for a typed date
 * range, turns it into a table and bullet notes, and saves it as portal JSON or CSV.
 * Gstr2ViewModel loads the purchase register for a range and, when an imported GSTR-2B file covers
 * exactly that range, also loads the match against it. View picks which table is shown, and every
 * change of View re-renders through Show. Both screens read From and To as text on each load, fill
 * in a default period when either is empty, and catch PrilarexException only, reporting it through
 * Status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>The GSTR-3B return of the books in a period.</summary>
public sealed partial class Gstr3bViewModel : ObservableObject
{
    public static readonly KeyHint[] Hints =
    [
        new("F2", "Change dates"), new("F9", "Save JSON for the CA"),
        new("Alt+P", "Print / Excel"), new("Esc", "Back"),
    ];

    private readonly AppServices app;
    private readonly Session session;

    /// <summary>
    /// Dates as the operator typed them; they are parsed on every load, and an empty value means
    /// use the default period.
    /// </summary>
    [ObservableProperty] private string _from = "";
    [ObservableProperty] private string _to = "";
    [ObservableProperty] private ReportTable? _table;
    [ObservableProperty] private Gstr3bReturn? _return;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _status = "";

    public Gstr3bViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
    }

    /// <summary>Show the return of the default period when no dates are set; the operator can
    /// change the dates at once.</summary>
    public async Task LoadAsync()
    {
        var calendar = app.Clock;
        // Today is computed in the app's time zone. It is used both to choose the default period
        // and as the reference date passed to Dates.TryParse.
        var today = FinancialYear.Today(calendar, await app.TimeZoneAsync());
        // If either field is empty, both are replaced, so a half-entered range is overwritten as a
        // whole.
        if (From == "" || To == "")
        {
            var (from, to) = GstReturns.DefaultPeriod(today);
            From = Dates.Show(from);
            To = Dates.Show(to);
        }
        // A parse failure returns before the try block, so the previously loaded return and table
        // stay on screen.
        if (!Dates.TryParse(From, today, out var start) || !Dates.TryParse(To, today, out var end))
        {
            Status = "Type the dates as dd-mm-yyyy.";
            return;
        }
        try
        {
            var ret = await GstReturns.Service(app).Gstr3bAsync(session, start, end);
            Return = ret;
            Table = Gstr3bService.Table(ret);
            Notes = string.Join(Environment.NewLine, ret.Notes.Select(n => "• " + n));
            Status = "Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it.";
        }
        catch (PrilarexException error)
        {
            // Clearing Return makes SaveJsonAsync return null, so the return from earlier dates
            // cannot be saved after a failed load.
            Return = null;
            Table = null;
            Notes = "";
            Status = error.Message;
        }
    }

    public Task<string?> SaveJsonAsync(string folder)
    {
        // With no return loaded, this yields null and leaves Status unchanged.
        if (Return is not { } ret) return Task.FromResult<string?>(null);
        // The writer is handed a callback that sets Status.
        return GstReturns.WriteAsync(folder, Gstr3bService.JsonFileName(ret), Gstr3bService.ToPortalJson(ret),
            false, s => Status = s);
    }

    public Task<string?> SaveCsvAsync(string folder)
    {
        // Both values are needed: the file name takes the return period from Return, and the
        // content comes from Table.
        if (Table is not { } t || Return is not { } ret) return Task.FromResult<string?>(null);
        return GstReturns.WriteAsync(folder, $"GSTR-3B {ret.ReturnPeriod} {GstReturns.Stamp(app)}.csv",
            t.ToCsv(), true, s => Status = s);
    }
}

/// <summary>GSTR-2: the purchase register and what the supplier filed.</summary>
public sealed partial class Gstr2ViewModel : ObservableObject
{
    public static readonly KeyHint[] Hints =
    [
        new("F3", "Load GSTR-2B"), new("Tab / 1-7", "Change view"), new("Enter", "Open document"),
        new("F9", "Mismatches to Excel"), new("Alt+P", "Print / Excel"), new("F2", "Change dates"),
        new("Esc", "Back"),
    ];

    private readonly AppServices app;
    private readonly Session session;
    [ObservableProperty] private string _from = "";
    [ObservableProperty] private string _to = "";
    /// <summary>
    /// Starts at the enum's zero value. Show and Key treat the enum values as contiguous positions
    /// from zero.
    /// </summary>
    [ObservableProperty] private Gstr2View _view;
    [ObservableProperty] private ReportTable? _table;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _status = "";
    /// <summary>
    /// A one-line strip of every view with its row count, with the current view in square brackets.
    /// </summary>
    [ObservableProperty] private string _tabs = "";

    /// <summary>Everything paid for in the period, without regard to the ITC rules.</summary>
    public Gstr2Register? Register { get; private set; }

    /// <summary>The things paid for, reconciled against what the suppliers filed - null until the
    /// supplier's file is imported.</summary>
    public Gstr2bMatch? Match { get; private set; }

    public Gstr2ViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
    }

    /// <summary>
    /// Any value not listed here falls through to the NotItc label.
    /// </summary>
    public static string ViewName(Gstr2View v) => v switch
    {
        Gstr2View.Register => "Purchase register",
        Gstr2View.All2B => "2B match: all",
        Gstr2View.Matched => Gstr2bMatch.Label(Gstr2bResult.Matched),
        Gstr2View.InTwoBOnly => Gstr2bMatch.Label(Gstr2bResult.InTwoBOnly),
        Gstr2View.InPrilarexOnly => Gstr2bMatch.Label(Gstr2bResult.InPrilarexOnly),
        Gstr2View.Mismatch => Gstr2bMatch.Label(Gstr2bResult.Mismatch),
        _ => Gstr2bMatch.Label(Gstr2bResult.NotItc),
    };

    /// <summary>The match result a 2B view displays, or null for the register and for "all".</summary>
    private static Gstr2bResult? ResultOf(Gstr2View v) => v switch
    {
        Gstr2View.Matched => Gstr2bResult.Matched,
        Gstr2View.InTwoBOnly => Gstr2bResult.InTwoBOnly,
        Gstr2View.InPrilarexOnly => Gstr2bResult.InPrilarexOnly,
        Gstr2View.Mismatch => Gstr2bResult.Mismatch,
        Gstr2View.NotItc => Gstr2bResult.NotItc,
        _ => null,
    };

    public async Task LoadAsync()
    {
        var calendar = app.Clock;
        var today = FinancialYear.Today(calendar, await app.TimeZoneAsync());
        if (From == "" || To == "")
        {
            // When a GSTR-2B file was imported earlier, the default dates become that file's
            // period, unless its dates cannot be read.
            var loaded = Gstr2bSession.Get(app);
            var (from, to) = loaded is null
                ? GstReturns.DefaultPeriod(today)
                : Period(loaded) ?? GstReturns.DefaultPeriod(today);
            From = Dates.Show(from);
            To = Dates.Show(to);
        }
        if (!Dates.TryParse(From, today, out var start) || !Dates.TryParse(To, today, out var end))
        {
            Status = "Type the dates as dd-mm-yyyy.";
            return;
        }
        try
        {
            var service = GstReturns.Service(app);
            Register = await service.PurchaseRegisterAsync(session, start, end);
            // A file loaded for a different period is of no use for these dates.
            var loaded = Gstr2bSession.Get(app);
            // The file is matched only when its period equals the parsed range exactly. For
            // example, a file for 01-04 to 30-04 against a range of 01-04 to 31-05 leaves Match
            // null.
            Match = loaded is not null && Period(loaded) is var p && p is not null && p.Value.Start == start && p.Value.End == end
                ? await service.Match2bAsync(session, loaded)
                : null;
            // Show runs before Status is set because it rewrites Table, Notes and Tabs from
            // Register, Match and View.
            Show();
            Status = Match is null
                ? "Press F3 to load this month's GSTR-2B JSON from the GST portal and match it."
                : "Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it.";
        }
        catch (PrilarexException error)
        {
            // With both cleared, Show renders a null table, and the 2B views display the "No
            // GSTR-2B loaded" note.
            Register = null;
            Match = null;
            Show();
            Status = error.Message;
        }
    }

    /// <summary>The period a loaded file is for, or nothing when it cannot be read.</summary>
    private static (DateOnly Start, DateOnly End)? Period(Gstr2bFile file)
    {
        // A file whose dates throw PrilarexException yields null, so callers fall back to the
        // default period or to no match.
        try { return file.Dates(); }
        catch (PrilarexException) { return null; }
    }

    /// <summary>Load the GSTR-2B JSON the buyer downloaded from the GST portal, match it with what
    /// the books say, and show the result.</summary>
    public async Task<bool> ImportAsync(string path)
    {
        try
        {
            // The file is read, then matched, then the register is loaded. Session state and
            // fields change only after all three succeed, so a failure changes Status alone.
            var file = Gstr2bReader.Read(path);
            var service = GstReturns.Service(app);
            var match = await service.Match2bAsync(session, file);
            var (start, end) = file.Dates();
            var register = await service.PurchaseRegisterAsync(session, start, end);
            // Kept, so the next load of this screen matches the same file.
            Gstr2bSession.Set(app, file);
            From = Dates.Show(start);
            To = Dates.Show(end);
            Register = register;
            Match = match;
            // The generated setter does not raise a change when View is already All2B, so Show is
            // called directly in that case. Any other view switches and re-renders through
            // OnViewChanged.
            if (View == Gstr2View.All2B) Show();
            else View = Gstr2View.All2B;
            Status = $"Loaded the GSTR-2B of {GstCommon.PeriodName(start, end)} ({file.FileName}): "
                + $"{match.Count(Gstr2bResult.Matched)} matched, {match.Count(Gstr2bResult.Mismatch)} mismatch, "
                + $"{match.Count(Gstr2bResult.InPrilarexOnly)} in Prilarex but not in the 2B, "
                + $"{match.Count(Gstr2bResult.InTwoBOnly)} in the 2B but not in Prilarex. "
                + "Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it.";
            return true;
        }
        catch (PrilarexException error)
        {
            Status = error.Message;
            return false;
        }
    }

    /// <summary>
    /// Builds the table, notes and tab strip for the current View from Register and Match,
    /// whichever of them are present.
    /// </summary>
    private void Show()
    {
        var result = ResultOf(View);
        // A null Register or Match gives a null Table.
        Table = View == Gstr2View.Register
            ? Register?.Table()
            : Match?.Table(result);
        Notes = View == Gstr2View.Register
            ? string.Join(Environment.NewLine, (Register?.Notes ?? []).Select(n => "• " + n))
            : Match is null ? "No GSTR-2B loaded for these dates. Download it from the GST portal "
                + "(Returns Dashboard › GSTR-2B › Download › Generate JSON file to download), then press F3."
            : string.Join(Environment.NewLine, Match.Notes.Select(n => "• " + n));
        Tabs = string.Join("   ", Enum.GetValues<Gstr2View>().Select(v =>
        {
            // Only Register and All2B map to a null result, and both are handled before ResultOf
            // is used, so the ! holds. The 2B tabs show no count while Match is null.
            int? count = v == Gstr2View.Register ? Register?.Rows.Count
                : Match is null ? null : (v == Gstr2View.All2B ? Match.Rows.Count : Match.Count(ResultOf(v)!.Value));
            // For example, the view with value 2 and five rows appears as "3 name (5)", and in
            // brackets if it is the current view.
            var tab = $"{(int)v + 1} {ViewName(v)}{(count is null ? "" : $" ({count})")}";
            return v == View ? "[" + tab + "]" : tab;
        }));
    }

    /// <summary>Tab and 1-7 switch the view. Returns whether the key was used.</summary>
    public bool Key(KeyInput k)
    {
        var n = Enum.GetValues<Gstr2View>().Length;
        if (k.Key == K.Tab && !k.Ctrl && !k.Alt)
        {
            // Shift+Tab adds n-1, which is one step back modulo n. For example, with n = 7, view 0
            // becomes (0 + 6) % 7 = 6, and Tab from 6 wraps to 0.
            View = (Gstr2View)(((int)View + (k.Shift ? n - 1 : 1)) % n);
            return true;
        }
        // Digits from '1' up to the count of views are accepted, with '1' selecting the view at
        // position zero.
        if (k.Key == K.Char && !k.Ctrl && !k.Alt && k.Ch >= '1' && k.Ch < '1' + n)
        {
            View = (Gstr2View)(k.Ch - '1');
            return true;
        }
        return false;
    }

    /// <summary>Save what the CA works from after an import: what is claimable, what is not, and
    /// what needs a call.</summary>
    public Task<string?> SaveMismatchesAsync(string folder)
    {
        // Unlike the other save methods, this one reports the missing precondition in Status.
        if (Match is not { } result)
        {
            Status = "Press F3 to load the GSTR-2B first.";
            return Task.FromResult<string?>(null);
        }
        return GstReturns.WriteAsync(folder,
            $"GSTR-2B mismatches {result.Period} {result.Gstin} {GstReturns.Stamp(app)}.csv",
            result.MismatchTable().ToCsv(), true, s => Status = s);
    }

    public Task<string?> SaveCsvAsync(string folder)
    {
        // Saves whichever table is shown at the moment, named after the current view.
        if (Table is not { } t) return Task.FromResult<string?>(null);
        return GstReturns.WriteAsync(folder, $"GSTR-2 {ViewName(View)} {GstReturns.Stamp(app)}.csv",
            t.ToCsv(), true, s => Status = s);
    }

    /// <summary>
    /// The hook generated for the View property, so any change of view, whether from a key or from
    /// code, redraws the screen.
    /// </summary>
    partial void OnViewChanged(Gstr2View value) => Show();
}

/// <summary>A named report behind a browse list on the GST page.</summary>
public sealed record GstView(string Key, string Name, string Shows);
