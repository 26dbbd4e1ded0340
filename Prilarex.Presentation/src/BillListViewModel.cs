/*
 * Drives a keyboard-operated list of bills: filter fields (search text, kind, date range, party)
 * feed one query, and its rows and selection feed a history and detail panel. Each filter change
 * calls RefreshAsync, which runs through LastSearch so that only the newest query writes rows, and
 * KeyAsync waits for that answer before acting on the selection. Choosing a period writes the From
 * and To texts, while typing a date switches the period to Custom. StartAsync must run first: it
 * fixes today's date and the starting filters, and the first refresh sets _started, which lets
 * later property changes reload.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>Bill list screen.  The range is explicit — today, yesterday, this month, all days or any dates.</summary>
public sealed partial class BillListViewModel : ObservableObject
{
    private readonly AppServices app;
    private readonly Session? session;
    public BillListViewModel(AppServices app, QueryService? queries = null, Session? session = null)
    {
        this.app = app;
        this.session = session;
        // When no QueryService is passed, the one held by AppServices is used.
        _queries = queries ?? this.app.Queries;
        Bills    = new ObservableCollection<BillRow>();
    }

    public ObservableCollection<BillRow> Bills { get; }
    [ObservableProperty] private string _search = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Caption))] private string _date = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Selected))] private int _index;

    /// <summary>
    /// Lets a refresh drop its results once a newer one has started, and lets key handling wait for
    /// the newest one to finish.
    /// </summary>
    private readonly LastSearch _last = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Caption))] private BillKind _kind;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OpensOn))] private ModifyFor _purpose = ModifyFor.Reprint;
    [ObservableProperty] private BillPeriod _period = BillPeriod.AllDays;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Caption))] private string _to = "";
    [ObservableProperty] private string _party = "";
    [ObservableProperty] private ModifyField? _field = ModifyField.No;
    private readonly QueryService _queries;
    /// <summary>
    /// Set in StartAsync. Until then, period ranges are measured from a clock reading taken when
    /// they are needed.
    /// </summary>
    private DateOnly? _today;
    /// <summary>
    /// Stays false until the first refresh runs, so filter changes made during setup do not each
    /// start a query.
    /// </summary>
    private bool _started;
    /// <summary>
    /// True while a chosen period writes Date and To, so those writes are not taken as typed dates.
    /// </summary>
    private bool _settingPeriod;

    [ObservableProperty] private bool _showDetail;
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private IReadOnlyList<string> _history = [];
    [ObservableProperty] private IReadOnlyList<string> _detail  = [];
    /// <summary>
    /// Counts LoadHistoryAsync calls, so a slower, older call can tell that a newer one has
    /// replaced it.
    /// </summary>
    private int _histories;

    public BillRow? Selected => Index >= 0 && Index < Bills.Count ? Bills[Index] : null;
    public IReadOnlyList<KeyHint> Hints => ScreenKeys.BillList.Hints;
    public static IReadOnlyList<KeyHint> ModifyHints => ScreenKeys.BillList.Hints;
    /// <summary>
    /// Turning this on from All picks Sale and keeps any narrower kind. Turning it off goes back to
    /// All.
    /// </summary>
    public bool ModifyOnly { get => Kind != BillKind.All; set => Kind = value ? (Kind == BillKind.All ? BillKind.Sale : Kind) : BillKind.All; }
    public bool Purchases { get => Kind == BillKind.Purchase; set { if (value) Kind = BillKind.Purchase; else if (Kind == BillKind.Purchase) Kind = BillKind.Sale; } }

    /// <summary>What opening a bill does for the chosen purpose.</summary>
    public DocAction OpensOn => Purpose switch { ModifyFor.Edit => DocAction.Modify, ModifyFor.Return => DocAction.Return, _ => DocAction.Print };
    public string Caption
    {
        get
        {
            var what = Kind switch { BillKind.Sale => "Sale bills", BillKind.Purchase => "Purchase bills", _ => "All entries" };
            var from = ImportService.TryDate(Date, out var a) ? DayText(a) : null;
            var to = ImportService.TryDate(To, out var b) ? DayText(b) : null;
            // Each side shows only if it parses. With both equal the text reads "Sale bills of"
            // that day; with no dates it reads "of all days"; with only To it reads "up to".
            return from is null && to is null ? what + " of all days" : from is null ? what + " up to " + to
                : to is null ? what + " of " + from : from == to ? what + " of " + from : $"{what} from {from} to {to}";
        }
    }

    public async Task LoadHistoryAsync()
    {
        // Each call takes a number, and only the call still holding the latest one after its three
        // awaits writes the panels.
        var mine = Interlocked.Increment(ref _histories);
        var row = Selected;
        if (row is null) { History = []; Detail = []; return; }
        var history = await _queries.BillHistoryAsync(row.Id);
        var doc = await _queries.DocumentAsync(session, row.Id);
        var viewer = await app.TimeZoneAsync();
        if (mine != Volatile.Read(ref _histories)) return;
        History = BillHistoryWords.Panel(history, viewer);
        Detail  = doc is null ? [] : BillHistoryWords.Detail(doc);
    }

    /// <summary>Typing a date re-bounds the range.  Loading the dates of a chosen range does not count.</summary>
    private void DatesTyped()
    {
        // Writing Date and To for a chosen period also lands here, and must not turn that period
        // back into Custom.
        if (_settingPeriod) return;
        Period = BillPeriod.Custom;
        RefreshAsync();
    }

    private static (DateOnly?, DateOnly?) Range(BillPeriod period, DateOnly today) => period switch
    {
        BillPeriod.Today     => (today, today),
        BillPeriod.Yesterday => (today.AddDays(-1), today.AddDays(-1)),
        BillPeriod.ThisMonth => (new DateOnly(today.Year, today.Month, 1), today),
        _                    => (null, null)
    };

    private static string DayText(DateOnly? d) => d?.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";

    public async Task StartAsync()
    {
        // Set before Period, because the period change handler builds its range from this value.
        _today = FinancialYear.Today(app.Clock, await app.TimeZoneAsync());
        // A narrowed kind opens for reprinting and the all-entries list opens for editing. Sales
        // start on today's bills, everything else on this month's.
        Purpose  = Kind != BillKind.All ? ModifyFor.Reprint : ModifyFor.Edit;
        Period   = Kind == BillKind.Sale ? BillPeriod.Today : BillPeriod.ThisMonth;
        Field    = ModifyField.No;
        await RefreshAsync();
    }

    /// <summary>Pure key → step: one press, one answer.</summary>
    public BillListStep Key(KeyInput k)
    {
        var bound = ScreenKeys.BillList.Find(k);
        if (bound == "open") return Enter();
        // Tab is left alone while a box field has focus, so it can move through the fields.
        // Otherwise the detail key toggles the panel.
        if (bound == "detail" && (k.Key != K.Tab || Field is null)) { ShowDetail = !ShowDetail; return BillListStep.Handled; }
        if (bound == "new") return BillListStep.NewSale;
        if (bound == "modify") return Selected is null ? BillListStep.Handled : BillListStep.Edit;
        if (k.Mods == Mods.None)
        {
            if (k.Key is K.Down or K.Up) return Arrow(k.Key == K.Down ? 1 : -1);
            // A plain character typed while the list has focus starts a new search with just that
            // character and moves focus to the No field.
            if (k.Key == K.Char && Field is null) { Search = k.Ch is char x ? x.ToString() : ""; Field = ModifyField.No; return BillListStep.Handled; }
        }
        // None tells the caller that this screen did not use the key.
        return BillListStep.None;
    }

    public async Task<BillListStep> KeyAsync(KeyInput k)
    {
        var bound = ScreenKeys.BillList.Find(k);
        // Keys that act on the selected bill wait for the pending search first. Enter counts only
        // when it would open a bill: from the list, or from the No field once something is typed.
        if (bound is "modify" or "print" or "audit"
            || bound == "open" && (Field is null || Field == ModifyField.No && Search.Trim() != ""))
            await _last.AnsweredAsync();
        return Key(k);
    }

    private BillListStep Enter()
    {
        // Enter moves to the next box field, except from a filled No field, where it opens the
        // matching bill.
        if (Field is { } f && (f != ModifyField.No || Search.Trim() == "")) { Field = ModifyBox.Next(f); return BillListStep.Handled; }   // advance before action
        return Selected is null ? BillListStep.Handled : BillListStep.Open;
    }

    private BillListStep Arrow(int step)
    {
        if (Field is { } f)
        {
            switch (f)
            {
                // Up and down cycle the value of the Type, For and Period fields. Any other focus
                // leaves the box and moves the selection.
                case ModifyField.Type: Kind = ModifyBox.Cycle(ModifyBox.Kinds, Kind, step); return BillListStep.Handled;
                case ModifyField.For:  Purpose = ModifyBox.Cycle(ModifyBox.Purposes, Purpose, step); return BillListStep.Handled;
                case ModifyField.Period: Period = ModifyBox.Cycle(ModifyBox.Periods, Period, step); return BillListStep.Handled;
            }
        }
        Field = null;
        // The selection is clamped to the list, so on row 0 Up stays at 0, and from -1 Down lands
        // on 0.
        if (Bills.Count > 0) Index = Math.Clamp(Index + step, 0, Bills.Count - 1);
        return BillListStep.Handled;
    }

    /// <summary>The page's registered keys; "all" lists all days.  See <see cref="ScreenKeys.BillList"/>.</summary>
    public async Task<string?> HandleKeyAsync(KeyInput k)
    {
        var id = ScreenKeys.BillList.Find(k);
        if (id == "all") await AllDaysAsync();
        // The key id is returned, so the caller can act on the other registered keys.
        return id;
    }

    public async Task AllDaysAsync() { Period = BillPeriod.AllDays; await RefreshAsync(); }

    public Task RefreshAsync() => _last.Ask(async last =>
    {
        _started = true;
        // Rows are capped at 200. A date that does not parse leaves that bound open.
        var docs = await _queries.DocumentsAsync(session, new DocumentQuery(ModifyOnly,
            ImportService.TryDate(Date, out var a) ? a : null, Search, 200,
            Purchases: Purchases, To: ImportService.TryDate(To, out var b) ? b : null, Party: Party));
        // After each await, a newer refresh makes this one stop without touching the list.
        if (!last()) return;
        // Only posted sale bills are checked for a replacing bill number.
        var sales = docs.Where(d => d.Type == DocType.Sale && d.Status == DocStatus.Posted).Select(d => d.Id).ToList();
        var replaced = await _queries.ReplacedByNumbersAsync(sales);
        if (!last()) return;
        var prints = await _queries.AllPrintsAsync(docs.Select(d => d.Id).ToList());
        if (!last()) return;
        // Index is set to -1 before clearing, so Selected stays null while the list is rebuilt.
        // Setting it afterwards loads that bill's history: the row whose number is the one typed
        // (the search also finds numbers that only contain it), else the first.
        Index = -1; Bills.Clear();
        foreach (var d in docs)
            Bills.Add(new BillRow(d, replaced.TryGetValue(d.Id, out var r) ? "Replaced by " + r : d.Status.ToString(),
                prints.GetValueOrDefault(d.Id)));
        // If no row's number equals the search, FindIndex gives -1 and Math.Max turns that into
        // the first row.
        Index = Bills.Count > 0 ? Math.Max(0, Bills.ToList().FindIndex(b => string.Equals(b.DocNo, Search.Trim(), StringComparison.OrdinalIgnoreCase))) : -1;
        // The note is blank for a list of sales only, or for a session that may see the purchase
        // register.
        Note = ModifyOnly && !Purchases || CostRule.SeesReport(session, "purreg") ? ""
             : "Purchases and payments are shown to a manager or the owner.";
    });

    /// <summary>
    /// Search refreshes even before the first start.
    /// </summary>
    partial void OnSearchChanged(string value) => RefreshAsync();

    partial void OnDateChanged(string value) => DatesTyped();

    partial void OnIndexChanged(int value)
    {
        if (_started) LoadHistoryAsync();
    }

    partial void OnKindChanged(BillKind value)
    {
        if (_started) RefreshAsync();
    }

    partial void OnPeriodChanged(BillPeriod value)
    {
        if (value == BillPeriod.Custom) return;
        // A period chosen before StartAsync takes today from the clock in a fixed time zone.
        var (from, to) = Range(value, _today ?? FinancialYear.Today(app.Clock, "Asia/Kolkata"));
        _settingPeriod = true;
        try
        {
            Date = DayText(from);
            To   = DayText(to);
        }
        finally
        {
            _settingPeriod = false;
        }
        // Date and To have already been written by this point, so one refresh covers both bounds.
        if (_started) RefreshAsync();
    }

    partial void OnToChanged(string value) => DatesTyped();

    partial void OnPartyChanged(string value)
    {
        if (_started) RefreshAsync();
    }
}
