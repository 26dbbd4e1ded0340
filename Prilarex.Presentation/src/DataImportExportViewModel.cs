/*
 * Runs the owner-only screen that brings a shop's items, parties, stock and dues in from files
 * exported by its previous software, and that writes the shop's own data out to a folder. KeyAsync
 * routes each key by the current Step, and every public entry point first asks Refusal, which
 * blocks anyone below owner and any remote counter. Import moves through these steps: FindAsync or
 * AddFilesAsync fill Files; CheckAsync fixes the set in _checking; CheckChosenAsync reads and
 * previews it into Tables, stopping on the BooksFrom page when a set read by TallyXmlReader has no
 * dated openings; ImportAsync previews each table again and commits it. Refresh and Said
 * re-announce the many computed texts that depend on Step, Picked, Files and Tables. While Working
 * is true, KeyAsync swallows every key so no second action starts mid-operation.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Services.Imports;
using Inv = Prilarex.Core.Inv;

namespace Prilarex.Presentation;

/// <summary>Data Import / Export: bringing in the items and parties from the software the shop used before, and exporting
/// the shop's own data. Only the shop owner may use it, and never on a counter of the server.</summary>
public sealed partial class DataImportExportViewModel : ObservableObject
{
    public const string Title = "DATA IMPORT / EXPORT";

    /// <summary>
    /// Returned by Refusal for any user below owner, whether or not the app is remote.
    /// </summary>
    public const string OwnerOnly = "Only the shop owner can import or export the shop's data. Sign in as the owner (Ctrl+U).";

    /// <summary>
    /// Returned by Refusal only when the owner is signed in but _app.IsRemote is true.
    /// </summary>
    public const string AtCounter = "This computer is a counter of the Melrotro Prilarex server: the shop's data is imported and exported on the shop's own computer, not on a counter.";

    /// <summary>
    /// CheckLine's answer when no table has anything to import and none is a supplier's bill.
    /// </summary>
    public const string NothingToImport = "Nothing here can be imported yet. Esc goes back to the files.";

    /// <summary>
    /// Status on the menu, set by LoadAsync and by Back(DataStep.Menu).
    /// </summary>
    public const string MenuLine = "↑ ↓ then Enter. Nothing is ever changed in the old software.";

    /// <summary>A list kept in Excel or CSV, read by its columns. Changed to what it holds with F4.</summary>
    public const string ByColumnsSource = "Excel or CSV list";

    /// <summary>
    /// Heading shared by the Find row, the Choose row and nothing else in BuildEntries.
    /// </summary>
    public const string ImportGroup = "Bring in the items and parties from the old software";

    /// <summary>
    /// Heading of every export row that BuildEntries adds from Guide.Exports.
    /// </summary>
    public const string ExportGroup = "Export from Melrotro Prilarex";

    /// <summary>
    /// Label of the menu row that runs FindAsync over Folders.
    /// </summary>
    public const string FindLabel = "Find the exported files (Desktop, Documents, Downloads)";

    /// <summary>
    /// Label of the menu row that raises ChooseFiles, the same thing Ctrl+O does.
    /// </summary>
    public const string ChooseLabel = "Choose the files… (Ctrl+O)";

    public const string MastersOnlyLabel = "Bring in the items and parties alone, without their stock and dues";

    /// <summary>
    /// How many rows PgUp and PgDn move the highlight on the menu and in the file list.
    /// </summary>
    public const int Page = 10;

    /// <summary>
    /// In FindAsync only the first 25 files offered get true as ImportCheck.Look's second argument,
    /// and the rest get false; files added by hand in AddFilesAsync always get true.
    /// </summary>
    public const int Describe = 25;

    /// <summary>
    /// Quoted in ConfirmBooksFromAsync's message when the typed day is after today.
    /// </summary>
    public const string BooksFromLabel = "Books beginning from";

    /// <summary>
    /// Gives the clock, time zone, readers, importer, exports and item index; every service call
    /// goes through it.
    /// </summary>
    private AppServices _app;
    /// <summary>
    /// The signed-in user; IsOwner and Refusal read its role, and commits and exports are made
    /// under it.
    /// </summary>
    private Session _session;
    /// <summary>
    /// The file rows that CheckAsync last sent to be checked. CheckChosenAsync reads them again
    /// after the books-start day is answered, so the second pass uses the same files even if the
    /// ticks have changed since.
    /// </summary>
    private IReadOnlyList<ImportFileRow> _checking;
    /// <summary>
    /// The cached read of the TallyXmlReader set in _checking. It is kept across the books-start
    /// question so the files are not read twice. CheckAsync and Esc from the BooksFrom page clear
    /// it.
    /// </summary>
    private TallyRead? _tallyRead;
    /// <summary>
    /// The day the books begin, as confirmed by ConfirmBooksFromAsync; null until then.
    /// CheckTallyAsync stamps undated year-start openings with it.
    /// </summary>
    private DateOnly? _booksFrom;

    /// <summary>
    /// Leaves every text empty and every index at -1, meaning nothing is highlighted. LoadAsync
    /// must run afterwards to fill the cut-over date and the status.
    /// </summary>
    public DataImportExportViewModel(AppServices app, Session session, OldSoftwareGuide? guide = null)
    {
        _app = app;
        _session = session;
        // Passing no guide uses OldSoftwareGuide.Default; the guide names the old software in the
        // menu, in the status lines and in export words.
        Guide = guide ?? OldSoftwareGuide.Default;
        CutOverText = "";
        _exportFromText = "";
        _exportToText = "";
        Status = "";
        BooksFromText = "";
        BooksFromWords = "";
        // A value of -1 means no row; the key handlers only move an index when their list has
        // rows, and Toggle, ChangeKindAsync and OpenMap ignore an index outside the list.
        _fileIndex = -1;
        _tableIndex = -1;
        _mapIndex = -1;
        Files = new ObservableCollection<ImportFileRow>();
        Tables = new ObservableCollection<CheckedTable>();
        Totals = new ObservableCollection<TotalLine>();
        NoGstItems = new ObservableCollection<string>();
        MapRows = new ObservableCollection<MapRow>();
        Result = new ObservableCollection<string>();
        ExportResult = new ObservableCollection<string>();
        // The folders FindAsync searches, from ImportCheck.DefaultFolders.
        Folders = ImportCheck.DefaultFolders();
        // Where RunExportAsync writes. FindAsync does not offer files from this folder when
        // ImportCheck.Offered says so.
        ExportFolder = ImportCheck.DefaultExportFolder();
        // Starts empty so CheckChosenAsync never sees null, even before any check.
        _checking = [];
    }

    /// <summary>What the screen says about each old software. Null keeps <see cref="OldSoftwareGuide.Default"/>.</summary>
    public OldSoftwareGuide Guide { get; }

    /// <summary>What the screen is showing right now.</summary>
    [ObservableProperty]
    private DataStep _step;

    /// <summary>
    /// Index into Entries, clamped by the menu keys to 0 through Entries.Count - 1.
    /// </summary>
    [ObservableProperty]
    private int _menuIndex;

    /// <summary>
    /// Index into Files, or -1 when the list is empty; CheckAsync checks this row when nothing is
    /// ticked.
    /// </summary>
    [ObservableProperty]
    private int _fileIndex;

    [ObservableProperty]
    private int _tableIndex;

    /// <summary>The table whose columns are being shown for the shopkeeper to say which is which.</summary>
    [ObservableProperty]
    private int _mapIndex;

    /// <summary>
    /// The typed cut-over date. LoadAsync fills it with today, and ImportAsync parses it and
    /// rejects a day after today.
    /// </summary>
    [ObservableProperty]
    private string _cutOverText;

    /// <summary>The From date of a period export.</summary>
    [ObservableProperty]
    private string _exportFromText;

    /// <summary>
    /// The To date of a period export; StartExportAsync fills it with today.
    /// </summary>
    [ObservableProperty]
    private string _exportToText;

    /// <summary>What the box under the screen says: what is happening now, or what to do next.</summary>
    [ObservableProperty]
    private string _status;

    /// <summary>
    /// Set while files are read, previews run, imports commit or exports write; KeyAsync answers
    /// true at once while it is set.
    /// </summary>
    [ObservableProperty]
    private bool _working;

    /// <summary>The old software the shopkeeper chose on the menu; null until one is chosen.</summary>
    [ObservableProperty]
    private OldSoftware? _picked;

    /// <summary>The export being run from the menu.</summary>
    [ObservableProperty]
    private DataExport? _currentExport;

    /// <summary>The exported files found or chosen.</summary>
    public ObservableCollection<ImportFileRow> Files { get; }

    /// <summary>
    /// One row per previewed table. A single file can give several rows, such as an extra
    /// today's-stock row from CheckTablesAsync, or the whole TallyXmlReader set under its masters
    /// file.
    /// </summary>
    public ObservableCollection<CheckedTable> Tables { get; }

    /// <summary>
    /// Rebuilt from Tables by Refresh through ImportCheck.Totals.
    /// </summary>
    public ObservableCollection<TotalLine> Totals { get; }

    /// <summary>The items in the check that have no GST rate.</summary>
    public ObservableCollection<string> NoGstItems { get; }

    /// <summary>
    /// One line per field of the table kind being mapped, built by OpenMap and read back by
    /// ApplyMappingAsync.
    /// </summary>
    public ObservableCollection<MapRow> MapRows { get; }

    /// <summary>What the import said when it was committed.</summary>
    public ObservableCollection<string> Result { get; }

    /// <summary>
    /// The files the last export wrote. While it is not empty, Enter on the export page opens the
    /// folder instead of exporting again; a change to either date clears it.
    /// </summary>
    public ObservableCollection<string> ExportResult { get; }

    /// <summary>
    /// Only the constructor sets it; FindAsync copies it to a local before scanning on a worker
    /// thread.
    /// </summary>
    public IReadOnlyList<string> Folders { get; private set; }

    /// <summary>
    /// Created if missing by RunExportAsync before each export.
    /// </summary>
    public string ExportFolder { get; private set; }

    /// <summary>Opens a document in Melrotro Prilarex: a screen, a folder, or the supplier's bill in Purchase entry
    /// (<c>purchase-bill:&lt;path&gt;</c>).</summary>
    public event Action<string>? Navigate;

    /// <summary>Asks the window to show the file picker.</summary>
    public event Action? ChooseFiles;

    /// <summary>
    /// Built once, on first read. Which exports appear is therefore fixed by what
    /// _app.DataExports.Has answered at that moment.
    /// </summary>
    public IReadOnlyList<DataMenuEntry> Entries => entries ??= BuildEntries();

    /// <summary>
    /// Backing field for Entries; null until Entries is first read.
    /// </summary>
    private IReadOnlyList<DataMenuEntry>? entries;

    /// <summary>
    /// Order of the menu: the Find and Choose rows, then one Steps row per guide choice, then one
    /// Export row per available export. MenuIndex and OpenAsync index this order.
    /// </summary>
    private List<DataMenuEntry> BuildEntries()
    {
        var list = new List<DataMenuEntry>
        {
            new(ImportGroup, FindLabel, DataEntryKind.Find, OldSoftware.None, null),
            new(ImportGroup, ChooseLabel, DataEntryKind.Choose, OldSoftware.None, null),
        };

        // The heading every Steps row shares: the guide's question followed by the Enter hint.
        var steps = $"{Guide.Question} Enter shows how to export from it.";
        // Each choice becomes a Steps row carrying its software, which OpenAsync passes to
        // ShowSteps.
        foreach (var s in Guide.Choices)
            list.Add(new DataMenuEntry(steps, s.Choice, DataEntryKind.Steps, s.Software, null));

        // Only export rows carry a DataExport; OpenAsync's default arm relies on that with
        // entry.Export!.
        foreach (var e in from e in Guide.Exports where _app.DataExports.Has(e.Id) select e)
            list.Add(new DataMenuEntry(ExportGroup, e.Label, DataEntryKind.Export, OldSoftware.None, e));

        return list;
    }

    /// <summary>
    /// Decides both Refusal and whether anything on the screen may run.
    /// </summary>
    public bool IsOwner => _session.IsAtLeast(UserRole.Owner);

    /// <summary>The software the checked tables came out of; else the one the ticked files, then any file, came out of.</summary>
    public OldSoftware? Detected
        => Tables.Select(t => t.Software).FirstOrDefault(s => s is not null)
            ?? Files.Where(f => f.Ticked).Select(f => f.Software).FirstOrDefault(s => s is not null)
            ?? Files.Select(f => f.Software).FirstOrDefault(s => s is not null);

    /// <summary>What the next screen talks about: the software the shopkeeper named, else the one detected.</summary>
    public SoftwareSteps Chosen => Guide.For(Picked ?? Detected ?? OldSoftware.None);

    /// <summary>
    /// Map and Check both read "step 2 of 4", as BooksFrom does, since each comes between the files
    /// and the cut-over date. The last arm covers the Export step and shows CurrentExport's label,
    /// or nothing after "Export: " when it is null.
    /// </summary>
    public string StepLine => Step switch
    {
        DataStep.Menu => "Bring in from the old software, or export from Melrotro Prilarex",

        DataStep.Steps => "How to export from " + Chosen.Name,

        DataStep.Files => "Import, step 1 of 4: the exported files",

        DataStep.Map => "Import, step 2 of 4: which column is which",

        DataStep.Check => "Import, step 2 of 4: check",

        DataStep.CutOver => "Import, step 3 of 4: the cut-over date",

        DataStep.Done => "Import, step 4 of 4: done",

        DataStep.BooksFrom => "Import, step 2 of 4: the day the books begin in " + Chosen.Name,

        _ => "Export: " + CurrentExport?.Label,
    };

    /// <summary>The keys the bottom bar shows.</summary>
    public static readonly IReadOnlyList<KeyHint> Hints =
    [
        new("↑ ↓", "Choose"),
        new("Enter", "Open / next"),
        new("PgDn", "Confirm"),
        new("Space", "Tick a file"),
        new("Ctrl+O", "Choose files"),
        new("F3", "Find again"),
        new("F4", "What a list holds"),
        new("F6", "Which column"),
        new("Alt+I", "Supplier's bill"),
        new("Esc", "Back"),
    ];

    /// <summary>The cut-over page's label, worded with the old software's own name.</summary>
    public string CutOverLabel => "Cut-over date (the day you stop billing in " + Chosen.Name + ")";

    /// <summary>
    /// The Chosen software's own advice for items with no GST rate, followed by the general advice.
    /// Re-importing only adds what is missing because previews count rows already present as
    /// skipped.
    /// </summary>
    public string NoGstHelp => Chosen.NoGst + " Then import that file again: what is already here is skipped. "
        + "Or add them in Masters › Item Master. For an item with no GST, write 0.";

    /// <summary>
    /// Shown as the status once ImportAsync reaches Done; Enter there asks Navigate for the
    /// cut-over reconciliation report.
    /// </summary>
    public string NextLine => "Next: Reports › Cut-over reconciliation. Compare its figures with "
        + Chosen.Name + "'s own reports. Enter opens it; Esc goes back to Data Import / Export.";

    /// <summary>The heading over what the old software said, by its own name.</summary>
    public string OldHeader => "Total in " + Chosen.Name;

    /// <summary>
    /// Raises change notices for every computed property that depends on Step, Picked, Files or
    /// Tables, since the toolkit cannot see those dependencies. Step and Picked changes, Refresh
    /// and the two file-listing methods call it.
    /// </summary>
    private void Said()
    {
        OnPropertyChanged(nameof(Chosen));
        OnPropertyChanged(nameof(StepLine));
        OnPropertyChanged(nameof(CutOverLabel));
        OnPropertyChanged(nameof(NoGstHelp));
        OnPropertyChanged(nameof(NextLine));
        OnPropertyChanged(nameof(OldHeader));
        OnPropertyChanged(nameof(ImportSummary));
        OnPropertyChanged(nameof(OffersMastersOnly));
    }

    /// <summary>
    /// An owner on a remote counter gets AtCounter. Anyone below owner gets OwnerOnly, whether
    /// remote or not. Null lets the caller go ahead.
    /// </summary>
    private string? Refusal()
    {
        if (IsOwner) return _app.IsRemote ? AtCounter : null;
        return OwnerOnly;
    }

    /// <summary>
    /// Every preview and commit goes through this one importer.
    /// </summary>
    private IOldSoftwareImporter Importer => _app.OldSoftwareImporter;

    /// <summary>
    /// Today in the shop's time zone, from the app clock; used for default dates and as the latest
    /// date allowed.
    /// </summary>
    private async Task<DateOnly> TodayAsync() => ShopTime.Today(_app.Clock, await _app.TimeZoneAsync());

    /// <summary>
    /// Called when the screen opens; find set to true skips the menu and searches for files at
    /// once.
    /// </summary>
    public async Task LoadAsync(bool find = false)
    {
        // Filled before the refusal check, so the field shows today even when the screen refuses
        // to work.
        CutOverText = Dates.Show(await TodayAsync());
        var refusal = Refusal();
        if (refusal is not null)
        {
            Status = refusal;
            return;
        }

        // FindAsync sets the Files step and its own status, so only the menu path needs MenuLine
        // here.
        if (find) await FindAsync();
        else Status = MenuLine;
    }

    /// <summary>Returns false only to go back to what was open before this screen.</summary>
    public async Task<bool> KeyAsync(KeyInput k)
    {
        // Answering true keeps the screen open and drops the key while work is running.
        if (Working) return true;

        // On a refused screen Esc is the only key that leaves (false); any other key just repeats
        // the reason.
        var refusal = Refusal();
        if (refusal is not null)
        {
            if (k.Key == K.Esc) return false;
            Status = refusal;
            return true;
        }
        // Ctrl+O raises the file picker on the menu, steps, files and check pages only; the window
        // then hands the chosen paths to AddFilesAsync.
        if (k.Key == K.Char && k.Ctrl && !k.Alt && k.Ch == 'O' && Step is DataStep.Menu or DataStep.Steps or DataStep.Files or DataStep.Check)
        {
            ChooseFiles?.Invoke();
            return true;
        }
        if (k.Key == K.Char && k.Alt && !k.Ctrl && char.ToUpperInvariant(k.Ch) == 'I' && Step is DataStep.Files or DataStep.Check)
        {
            OpenSupplierBill();
            return true;
        }

        switch (Step)
        {
            case DataStep.Menu:
                switch (k.Key)
                {
                    // Up, Down, PgUp, PgDn, Home and End clamp MenuIndex to the list; the menu
                    // always has at least the Find and Choose rows, so End never sets -1.
                    case K.Up: MenuIndex = Math.Max(0, MenuIndex - 1); return true;
                    case K.Down: MenuIndex = Math.Min(Entries.Count - 1, MenuIndex + 1); return true;
                    case K.PageUp: MenuIndex = Math.Max(0, MenuIndex - Page); return true;
                    case K.PageDown: MenuIndex = Math.Min(Entries.Count - 1, MenuIndex + Page); return true;
                    case K.Home: MenuIndex = 0; return true;
                    case K.End: MenuIndex = Entries.Count - 1; return true;
                    // Enter acts exactly as a click on that row would, through OpenAsync.
                    case K.Enter: await OpenAsync(MenuIndex); return true;
                    default: return false;
                }

            case DataStep.Steps:
                // From the how-to page, Enter goes straight to searching for the saved files.
                if (k.Key is K.Enter or K.PageDown) { await FindAsync(); return true; }
                if (k.Key == K.Esc) { Back(DataStep.Menu); return true; }
                return false;

            case DataStep.Files:
                switch (k.Key)
                {
                    // The guards keep FileIndex at -1 on an empty list; Space then passes -1 to
                    // Toggle, which ignores it.
                    case K.Up when Files.Count > 0: FileIndex = Math.Max(0, FileIndex - 1); return true;
                    case K.Down when Files.Count > 0: FileIndex = Math.Min(Files.Count - 1, FileIndex + 1); return true;
                    case K.PageUp when Files.Count > 0: FileIndex = Math.Max(0, FileIndex - Page); return true;
                    case K.PageDown when Files.Count > 0: FileIndex = Math.Min(Files.Count - 1, FileIndex + Page); return true;
                    case K.Space: Toggle(FileIndex); return true;
                    // F3 searches again and keeps the ticks and the hand-chosen files.
                    case K.F3: await FindAsync(); return true;
                    // Enter checks the ticked files, or the highlighted one when none is ticked.
                    case K.Enter: await CheckAsync(); return true;
                    case K.Esc: Back(DataStep.Menu); return true;
                    default: return false;
                }

            case DataStep.Map:
                switch (k.Key)
                {
                    case K.Up when MapRows.Count > 0: MapIndex = Math.Max(0, MapIndex - 1); return true;
                    case K.Down when MapRows.Count > 0: MapIndex = Math.Min(MapRows.Count - 1, MapIndex + 1); return true;
                    // Left and Right cycle the line's column through "none" and each header; Space
                    // steps forward like Right.
                    case K.Left: ChangeColumn(-1); return true;
                    case K.Right: case K.Space: ChangeColumn(1); return true;
                    // Enter or PgDn previews the table again with the chosen columns.
                    case K.Enter: case K.PageDown: await ApplyMappingAsync(); return true;
                    // Esc drops MapRows without touching Tables, so the table keeps its earlier
                    // columns and preview.
                    case K.Esc: Back(DataStep.Check); Status = "The columns are as they were. " + CheckLine(); return true;
                    default: return false;
                }

            case DataStep.Check:
                switch (k.Key)
                {
                    case K.Up when Tables.Count > 0: TableIndex = Math.Max(0, TableIndex - 1); return true;
                    case K.Down when Tables.Count > 0: TableIndex = Math.Min(Tables.Count - 1, TableIndex + 1); return true;
                    // F4 reads a plain list as the next kind of table; F6 opens the column
                    // mapping.
                    case K.F4: await ChangeKindAsync(); return true;
                    case K.F6: OpenMap(); return true;
                    // NextAsync either imports straight away, goes to the cut-over page, or
                    // repeats what blocks it.
                    case K.Enter: case K.PageDown: await NextAsync(); return true;
                    case K.Esc: Back(DataStep.Files); return true;
                    default: return false;
                }

            case DataStep.CutOver:
                // If ImportAsync returns false, Step is unchanged, so the date page stays open
                // with the reason in Status.
                if (k.Key is K.Enter or K.PageDown) { await ImportAsync(); return true; }
                if (k.Key == K.Esc) { Back(DataStep.Check); return true; }
                return false;

            case DataStep.Done:
                // After the import, Enter opens the reconciliation report through the host.
                if (k.Key == K.Enter) { Navigate?.Invoke("report:cutover"); return true; }
                if (k.Key == K.Esc) { Back(DataStep.Menu); return true; }
                return false;

            case DataStep.BooksFrom:
                if (k.Key is K.Enter or K.PageDown) { await ConfirmBooksFromAsync(); return true; }
                // Dropping the cached read means the next check reads the files again.
                if (k.Key == K.Esc) { _tallyRead = null; Back(DataStep.Files); return true; }
                return false;

            // The first Enter or PgDn runs the export. Once files are listed, Enter opens the
            // folder and PgDn does nothing more until a date edit clears the list.
            default: // Export
                if (k.Key is K.Enter or K.PageDown)
                {
                    if (ExportResult.Count == 0) await RunExportAsync();
                    else if (k.Key == K.Enter) Navigate?.Invoke("folder:" + ExportFolder);
                    return true;
                }
                if (k.Key == K.Esc) { Back(DataStep.Menu); return true; }
                return false;
        }
    }

    /// <summary>
    /// Sets the step and the status that goes with it; steps without their own line get an empty
    /// status. Setting Step also triggers Said through OnStepChanged.
    /// </summary>
    private void Back(DataStep to)
    {
        Step = to;
        Status = to switch
        {
            DataStep.Menu => MenuLine,
            DataStep.Files => FilesLine(),
            DataStep.Check => CheckLine(),
            _ => "",
        };
    }

    /// <summary>Acts on the menu row at <paramref name="index"/> the way Enter does in the screen.</summary>
    public async Task OpenAsync(int index)
    {
        // Refused again here because the window can call OpenAsync directly, not only through
        // KeyAsync.
        var refusal = Refusal();
        if (refusal is not null)
        {
            Status = refusal;
            return;
        }
        // An index outside the menu is ignored without changing MenuIndex.
        if (index < 0 || index >= Entries.Count) return;

        // Moves the highlight to the row acted on, so a click also highlights it.
        MenuIndex = index;
        var entry = Entries[index];
        switch (entry.Kind)
        {
            case DataEntryKind.Find:
                await FindAsync();
                break;

            case DataEntryKind.Choose:
                ChooseFiles?.Invoke();
                break;

            case DataEntryKind.Steps:
                ShowSteps(entry.Software);
                break;

            default:
                await StartExportAsync(entry.Export!);
                break;
        }
    }

    /// <summary>Shows how to export from <paramref name="software"/>.</summary>
    public void ShowSteps(OldSoftware software)
    {
        // Checked here too, because ShowSteps is public and can be called without going through
        // the menu.
        var refusal = Refusal();
        if (refusal is not null)
        {
            Status = refusal;
            return;
        }

        // Picking the software makes Chosen name it on every later page, ahead of what the files
        // themselves suggest.
        Picked = software;
        Step = DataStep.Steps;
        Status = "When the files are saved, press Enter: Melrotro Prilarex finds them. Esc: back.";
    }

    /// <summary>
    /// An index outside Files does nothing. Otherwise it highlights the row and flips its tick.
    /// </summary>
    public void Toggle(int index)
    {
        if (index < 0 || index >= Files.Count) return;
        FileIndex = index;
        Files[index].Ticked = !Files[index].Ticked;
        // Chosen can depend on which files are ticked through Detected, so it is announced again.
        OnPropertyChanged(nameof(Chosen));
        Status = FilesLine();
    }

    private string FilesLine()
    {
        var ticked = Files.Count(f => f.Ticked);
        var note = Files.Any(f => f.SupplierBill) ? " Alt+I opens a supplier's bill in Purchase entry." : "";
        return Files.Count == 0
            ? "No exported files found on the Desktop, in Documents or in Downloads. "
              + "Export them from " + Chosen.Name + " (Esc, then its name in the list shows how), save them there, then press F3. Or Ctrl+O to choose them."
            : $"{Files.Count} file(s) found, {ticked} ticked. Space ticks a file; "
              + $"Enter checks the ticked files together (or the highlighted one).{note} Nothing is changed in {Chosen.Name}.";
    }

    /// <summary>
    /// Replaces the scanned rows with a fresh scan and keeps two things across it: which paths were
    /// ticked, and the rows chosen by hand.
    /// </summary>
    public async Task FindAsync()
    {
        var refusal = Refusal();
        if (refusal is not null) { Status = refusal; return; }

        // The step changes before the scan, so the file page shows while the search runs.
        Step = DataStep.Files;
        Working = true;
        Status = "Looking for exported files on the Desktop, in Documents and in Downloads…";
        try
        {
            var zone = await _app.TimeZoneAsync();
            // Paths are compared ignoring case, so a file found again under a differently cased
            // path stays ticked.
            var ticked = Files.Where(f => f.Ticked).Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var chosen = Files.Where(f => f.ByHand).ToList();

            // Copied to locals so the worker-thread lambda does not read the view model's
            // properties.
            var readers = _app.OldSoftwareReaders;
            var folders = Folders;
            var exports = ExportFolder;
            // Runs off the UI thread: find files in Folders (passing 200 to ImportCheck.Find),
            // drop those ImportCheck.Offered rejects for the export folder, and look at each one,
            // the first Describe of them with the deeper flag.
            var looks = await Task.Run(() => ImportCheck.Find(folders, readers, 200)
                .Where(f => ImportCheck.Offered(f, exports))
                .Select((f, i) => ImportCheck.Look(f, i < Describe))
                .ToList());

            Files.Clear();
            // Hand-chosen rows go first, except any the scan found too; for those the scanned row
            // stands and keeps its earlier tick.
            foreach (var c in chosen.Where(c => !looks.Any(l => string.Equals(l.File.Path, c.Path, StringComparison.OrdinalIgnoreCase))))
                Files.Add(c);
            foreach (var l in looks) Files.Add(Row(l, zone, false, ticked.Contains(l.File.Path)));

            // The generated setter only notifies when the value changes; the explicit notice
            // refreshes the highlight even when the index was already 0 and the rows beneath it
            // changed.
            FileIndex = Files.Count > 0 ? 0 : -1;
            OnPropertyChanged(nameof(FileIndex));
        }
        finally { Working = false; }

        // Runs after Working is cleared, since the software detected from the new files may change
        // Chosen and every text built on it.
        Said();
        Status = FilesLine();
    }

    /// <summary>Checks the files the shopkeeper chose in the window's own file picker (Ctrl+O): kept at the top of the
    /// list, ticked.</summary>
    public async Task AddFilesAsync(IEnumerable<string> paths)
    {
        // Refused callers leave Files untouched.
        var refusal = Refusal();
        if (refusal is not null) { Status = refusal; return; }

        var chosen = paths.ToList();
        // A cancelled picker, with no paths, changes nothing and stays on the current step.
        if (chosen.Count == 0) return;

        Working = true;
        try
        {
            var zone = await _app.TimeZoneAsync();
            var readers = _app.OldSoftwareReaders;
            // Each path is classified with its last-write time and looked at fully, on a worker
            // thread.
            var looks = await Task.Run(() => chosen
                .Select(p => ImportCheck.Look(ImportCheck.Classify(p, File.GetLastWriteTimeUtc(p), null, readers), true))
                .ToList());

            foreach (var l in looks)
            {
                // Removing an earlier row for the same path, ignoring case, keeps Files free of
                // duplicates.
                var existing = Files.FirstOrDefault(f => string.Equals(f.Path, l.File.Path, StringComparison.OrdinalIgnoreCase));
                if (existing is not null) Files.Remove(existing);
                // Each file goes in at the top, ticked, so the last path given ends up first; for
                // example, paths A then B give B, A.
                Files.Insert(0, Row(l, zone, true, ticked: true));
            }
        }
        finally { Working = false; }

        // Even when called from the menu or the check page, the screen moves to the file list.
        Step = DataStep.Files;
        FileIndex = Files.Count > 0 ? 0 : -1;
        OnPropertyChanged(nameof(FileIndex));
        Said();
        Status = FilesLine();
    }

    /// <summary>
    /// Builds one file row. Saved is the file's modified time in the shop's zone, written as
    /// dd-MM-yyyy HH:mm with the invariant culture so the separators do not follow the machine's
    /// culture.
    /// </summary>
    private ImportFileRow Row(FileLook l, string zone, bool byHand, bool ticked) => new()
    {
        Look = l,
        ByHand = byHand,
        Ticked = ticked,
        Description = ImportCheck.Describe(l, Guide),
        Saved = ShopTime.Local(l.File.Modified, zone).ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Fixes which files are checked: every ticked row, or else the highlighted row; with neither,
    /// it only repeats the file line.
    /// </summary>
    public async Task CheckAsync()
    {
        var refusal = Refusal();
        if (refusal is not null) { Status = refusal; return; }

        var chosen = Files.Where(f => f.Ticked).ToList();
        if (chosen.Count == 0 && FileIndex >= 0 && FileIndex < Files.Count) chosen.Add(Files[FileIndex]);
        if (chosen.Count == 0) { Status = FilesLine(); return; }

        // Stored so CheckChosenAsync can run again on the same set after the books-start answer.
        _checking = chosen;
        // A different set of files: an earlier read and an earlier answer about the books must not stand.
        _tallyRead = null;
        _booksFrom = null;

        // Everything past choosing the set, including any books-start question, happens in
        // CheckChosenAsync.
        await CheckChosenAsync();
    }

    /// <summary>Reads and checks the kept set of files. Tally's files are read once as one set, then checked under the day
    /// the books begin once that has been said.</summary>
    private async Task CheckChosenAsync()
    {
        // The status is set before reading; the later assignments replace it once the tables or
        // the question are ready.
        Working = true;
        Status = "Reading and checking the files…";
        var tables = new List<CheckedTable>();
        TallyRead? ask = null;
        try
        {
            // Tally's files are read together as one set; every other file is read on its own.
            var chosen = _checking;
            // The set is every chosen file whose reader is TallyXmlReader and whose export kind is
            // something; any other file is checked on its own.
            var tally = await Task.Run(() => chosen
                .Where(f => f.Look.File.Reader is { Reader: TallyXmlReader } && TallyXmlReader.ExportOf(f.Path) is not TallyExport.None)
                .ToList());
            // The ??= reuses the cached read on the second pass after the books-start day is
            // given, so the set is not read again.
            var read = tally.Count == 0 ? null : _tallyRead ??= await ReadTallyAsync(tally);

            // A set that says no day for its books asks once, before any of its tables is shown.
            if (read is not null && read.Undated && _booksFrom is null)
            {
                // Leaves tables empty; the question is asked after Working is cleared, below.
                ask = read;
            }
            else
            {
                // Keeps the files' order. The whole set's tables are added once, where its first
                // member stands, and the other members add nothing. For example, [plainList, setA,
                // setB] gives plainList's tables, then the set's, and nothing for setB.
                foreach (var f in chosen)
                {
                    if (read is null || !tally.Contains(f))
                        tables.AddRange(await CheckFileAsync(f));
                    else if (f == tally[0])
                        tables.AddRange(await CheckTallyAsync(read));
                }
            }
        }
        finally { Working = false; }

        // Asking replaces the check entirely; Tables is cleared there so no stale preview shows
        // behind the question.
        if (ask is not null)
        {
            AskBooksFrom(ask);
            return;
        }

        // Tables is only replaced once the whole set has been checked, never part-way through.
        Tables.Clear();
        foreach (var t in tables) Tables.Add(t);
        TableIndex = Tables.Count > 0 ? 0 : -1;
        OnPropertyChanged(nameof(TableIndex));

        // Each new check starts with openings included; the owner must choose masters-only again.
        MastersOnly = false;

        Refresh();
        Step = DataStep.Check;
        // When a books-start day was given, the status first says which day the opening stock and
        // balances are dated, then gives the next step.
        Status = (_booksFrom is { } from && _tallyRead is { } r
                     ? $"The opening stock and balances in {r.Masters.Name} "
                       + $"are as on {Dates.Show(from)}, the day the books begin. "
                     : "")
                 + CheckLine();
    }

    /// <summary>
    /// Clears Tables and Totals, then proposes a day from the masters file; BooksFromWords explains
    /// the proposal and BooksFromText holds it ready for Enter.
    /// </summary>
    private void AskBooksFrom(TallyRead r)
    {
        Tables.Clear();
        TableIndex = -1;
        Refresh();

        var proposed = TallyXmlReader.ProposedBooksFrom(r.Masters.Path);
        BooksFromWords = TallyXmlReader.ProposalWords(r.Masters.Name, proposed);
        BooksFromText = Dates.Show(proposed);

        Step = DataStep.BooksFrom;
        Status = $"Enter or PgDn confirms the day the books begin in {Chosen.Name}; or type the right one first. "
                 + "Esc: back to the files.";
    }

    /// <summary>
    /// Parses the typed day, rejects a day after today, stores it, and runs the same check again
    /// over _checking with the cached read.
    /// </summary>
    public async Task ConfirmBooksFromAsync()
    {
        var refusal = Refusal();
        if (refusal is not null) { Status = refusal; return; }

        // Without a cached read, such as after Esc cleared it, there is nothing to date, so it
        // goes back to the files.
        if (_tallyRead is not { } r)
        {
            Back(DataStep.Files);
            return;
        }

        var today = await TodayAsync();
        // A bad entry keeps the page and shows the proposed day as the example of the format.
        if (!Dates.TryParse(BooksFromText, today, out var date))
        {
            Status = "Type the day the books begin as dd-mm-yyyy, for example "
                     + Dates.Show(TallyXmlReader.ProposedBooksFrom(r.Masters.Path)) + ".";
            return;
        }
        if (date > today)
        {
            Status = $"The books cannot begin after today ({Dates.Show(today)}): type the day {Chosen.Name} shows as {BooksFromLabel}.";
            return;
        }

        // Set before the re-check so CheckChosenAsync skips the question and CheckTallyAsync
        // stamps the openings.
        _booksFrom = date;
        await CheckChosenAsync();
    }

    /// <summary>What to do next on the check: answer a question about a list, map its columns, go on, or open a
    /// supplier's bill.</summary>
    private string CheckLine()
    {
        // Checked in this order: a parties question first, then unmapped columns, then anything
        // importable, then supplier's bills. The first match decides the whole line.
        if (Tables.FirstOrDefault(t => t.AskParties) is { } asking)
            return ImportCheck.AskPartiesLine(asking.FileName);

        // Names the first table whose fields could not be matched and lists those fields.
        if (Tables.FirstOrDefault(t => t.NeedsMapping) is { } unknown)
            return $"Melrotro Prilarex could not tell which column of {unknown.FileName} is the "
                   + $"{string.Join(", ", unknown.Unmatched)}. "
                   + "Highlight it (↑ ↓) and press F6 to say which column is which.";

        var supplierBill = Tables.Any(t => t.SupplierBill);
        if (Importable().Count > 0)
            return "Check the numbers. Enter or PgDn: next, the cut-over date. Esc: back to the files." + (supplierBill ? " Alt+I opens the supplier's bill in Purchase entry." : "");
        if (!supplierBill)
            return NothingToImport;

        return "This is a supplier's bill. Open it in Purchase entry (Alt+I)?";
    }

    /// <summary>Checks one file on its own (everything but Tally's set, see <see cref="CheckChosenAsync"/>).</summary>
    private async Task<IReadOnlyList<CheckedTable>> CheckFileAsync(ImportFileRow f)
    {
        // A local copy, because the party-side fallback below may swap it for a plain-list reading
        // of the same file.
        var file = f.Look.File;
        if (file.SupplierBill)
            return [new CheckedTable
            {
                Path = file.Path,
                Source = "A supplier's bill",
                SupplierBill = true,
                Refusal = "This is a supplier's bill. Open it in Purchase entry (Alt+I)?",
            }];

        var reader = file.Reader;
        if (reader is not null)
        {
            // Tables that ImportCheck.Look already read are reused; only an unread file is read
            // here, on a worker thread.
            var read = f.Look.Tables;
            if (read is null)
            {
                try
                {
                    read = await Task.Run(() => reader.Reader.Read(file.Path));
                }
                catch (PrilarexException e) when (e.Code == "party_side_not_said")
                {
                    // The file does not say whether its parties are customers or suppliers: read it as a plain list instead.
                    var plain = await Task.Run(() => ImportCheck.AskedAsPlainList(file));
                    // If the file cannot be taken as a plain list either, it is refused with the
                    // reader's own message. Otherwise read stays null and the file falls through
                    // to column reading below.
                    if (plain is null) return [Refused(file.Path, e.Message)];
                    file = plain.File;
                }
                catch (PrilarexException e)
                {
                    // Any other error the app raises becomes a refused row instead of stopping the
                    // check.
                    return [Refused(file.Path, e.Message)];
                }
                catch (Exception e) when (ImportCheck.Unreadable(e))
                {
                    // Errors that ImportCheck.Unreadable accepts are worded by ImportCheck.Trouble
                    // with the file and software names; any other exception propagates.
                    return [Refused(file.Path, ImportCheck.Trouble(e, f.Name, Chosen.Name))];
                }
            }
            // A successful read, from the look or just now, is previewed table by table.
            if (read is not null) return await CheckTablesAsync(file.Path, f.Name, reader.Software, read);
        }

        // Looks again at the file, which may now be the plain-list reading, to learn its kind or
        // whether it leaves the party side unsaid.
        var look = await Task.Run(() => ImportCheck.Look(file, true));
        // The row is marked Customers but has no preview, so it is not importable, and NextAsync
        // refuses to go on while it is there. F4 answers it.
        if (look.File.AskParties)
            return [new CheckedTable
            {
                Path = file.Path,
                Source = ByColumnsSource,
                Kind = ImportKind.Customers,
                AskParties = true,
                Refusal = "Customers or suppliers? The file does not say. F4: once for Customers, twice for Suppliers. "
                          + "Nothing in it is imported until you say.",
            }];

        // A list whose kind the look does not give is read as items.
        return [await CheckByColumnsAsync(file.Path, look.File.Kind ?? ImportKind.Items)];
    }

    /// <summary>Reads the kept set of Tally files once, up to today.</summary>
    private async Task<TallyRead> ReadTallyAsync(IReadOnlyList<ImportFileRow> files)
    {
        // Every file here passed CheckChosenAsync's filter on a TallyXmlReader, so the first one's
        // reader is not null.
        var software = files[0].Look.File.Reader!.Software;
        var paths = files.Select(f => f.Path).ToList();
        var exports = await Task.Run(() => paths.Select(TallyXmlReader.ExportOf).ToArray());

        // The masters file names the set everywhere after; without one, the first file stands in.
        var masters = Array.IndexOf(exports, TallyExport.Masters);
        var masterFile = masters >= 0 ? files[masters] : files[0];

        // A set that ImportCheck.TallyHalfSet judges incomplete is not read at all; its refusal is
        // kept in the record instead.
        var half = ImportCheck.TallyHalfSet(exports, Chosen.Name);
        if (half is not null)
            return new TallyRead(software, masterFile, null, half);

        // The reader is built with today's date and reads every path of the set at once.
        var reader = new TallyXmlReader(await TodayAsync());
        IReadOnlyList<SourceTable> read;
        try
        {
            read = await Task.Run(() => reader.Read(paths));
        }
        catch (PrilarexException e)
        {
            // Failures become a refused record rather than an exception, so they are cached and
            // shown like any other result.
            return new TallyRead(software, masterFile, null, e.Message);
        }
        catch (Exception e) when (ImportCheck.Unreadable(e))
        {
            return new TallyRead(software, masterFile, null, ImportCheck.Trouble(e,
                string.Join(", ", files.Select(f => f.Name)), Chosen.Name));
        }

        return new TallyRead(software, masterFile, read, null);
    }

    /// <summary>The previews for one read Tally set, its stated openings dated on the day the books begin when that has
    /// been said.</summary>
    private async Task<IReadOnlyList<CheckedTable>> CheckTallyAsync(TallyRead r)
    {
        // A refused or unread set gives one refused items row at the masters file.
        if (r.Tables is null)
            return [Refused(r.Masters.Path, r.Refusal ?? "", ImportKind.Items)];

        // Only a copy is stamped: the read itself stays as it was, for any other answer about the day.
        if (_booksFrom is { } day)
            r = r with
            {
                Tables = r.Tables
                    .Select(t => t is { Openings: OpeningsAsOf.YearStart, OpeningsDate: null } ? t with { OpeningsDate = day } : t)
                    .ToList(),
            };

        // The set is previewed under the masters file's path and name, whatever files it spans.
        return await CheckTablesAsync(r.Masters.Path, r.Masters.Name, r.Software, r.Tables!);
    }

    /// <summary>Each table one file held, previewed, named for the software it came out of, or refused.</summary>
    private async Task<IReadOnlyList<CheckedTable>> CheckTablesAsync(string path, string name, OldSoftware software,
        IReadOnlyList<SourceTable> read)
    {
        // An empty read gives a single refused row rather than no row, so the file does not
        // silently vanish from the check.
        if (read.Count == 0)
            return [Refused(path, name + " has no items or parties in it.")];

        var tables = new List<CheckedTable>();
        foreach (var t in read)
        {
            // Names each table by the guide for its software and the table's own source.
            var source = ImportCheck.Named(Guide, software, t.Source);
            ImportPreview preview;
            try
            {
                // A preview that fails still keeps its table on the refused row, so OpenMap can
                // tell an export read by itself from a file that could not be read.
                preview = await Importer.PreviewAsync(t);
            }
            catch (PrilarexException e)
            {
                tables.Add(new CheckedTable { Path = path, Source = source, Kind = t.Kind, Software = software, Table = t, Refusal = e.Message });
                continue;
            }

            // The plain preview always comes before its optional today's-stock row, which
            // ImportAsync's ordering also keeps.
            tables.Add(new CheckedTable { Path = path, Source = source, Kind = t.Kind, Software = software, Table = t, Preview = preview });

            // Today's stock for the items that are already in Melrotro Prilarex, as a table of its own.
            var trued = await TodaysStockAsync(t, preview);
            if (trued is not null)
                tables.Add(new CheckedTable
                {
                    Path = path,
                    Source = source + ": today's stock for items already in Melrotro Prilarex",
                    Kind = t.Kind,
                    Software = software,
                    Table = t,
                    Preview = trued,
                });
        }
        return tables;
    }

    /// <summary>The same table again, as today's stock for the items already in Melrotro Prilarex — or null when the table brought
    /// no stock, or nothing there takes it.</summary>
    private async Task<ImportPreview?> TodaysStockAsync(SourceTable t, ImportPreview preview)
    {
        if (t.Kind != ImportKind.Items || preview.Openings != OpeningsAsOf.Current
                                       || preview.Skipped == 0
                                       || !t.Rows.Any(r => r.ContainsKey("stock")))
            return null;

        ImportPreview trued;
        try
        {
            // Any failure here is dropped quietly: the table's own row is already in place.
            trued = await Importer.PreviewTodaysStockAsync(t);
        }
        catch (PrilarexException)
        {
            return null;
        }
        // A preview that would take no stock adds no row; otherwise ImportCheck.Keep trims it
        // before it is shown.
        return trued.TakeStock == 0 ? null : ImportCheck.Keep(trued);
    }

    /// <summary>
    /// Previews a plain list as the given kind. A null mapping leaves the importer to pick the
    /// columns, and the preview's Mapping is what OpenMap later shows.
    /// </summary>
    private async Task<CheckedTable> CheckByColumnsAsync(string path, ImportKind kind, Dictionary<string, int>? mapping = null)
    {
        try
        {
            var preview = await Importer.PreviewAsync(kind, path, mapping);
            return new CheckedTable { Path = path, Source = ByColumnsSource, Kind = kind, Mapping = mapping, Preview = preview };
        }
        catch (PrilarexException e)
        {
            // Refused rows keep the kind asked for, so F4 can go on cycling from it.
            return Refused(path, e.Message, kind);
        }
        catch (Exception e) when (ImportCheck.Unreadable(e))
        {
            return Refused(path, ImportCheck.Trouble(e, Path.GetFileName(path), Chosen.Name), kind);
        }
    }

    /// <summary>One file that could not be checked, and what is at fault.</summary>
    private static CheckedTable Refused(string path, string why, ImportKind kind = default) => new()
    {
        Path = path,
        Source = "not read",
        Kind = kind,
        Refusal = why,
    };

    /// <summary>Only a list the shop keeps in Excel or CSV is asked about here: it is checked again as the next kind of
    /// table in turn.</summary>
    private async Task ChangeKindAsync()
    {
        // Acts only on the highlighted table, and only on a plain list or one that asks about its
        // parties.
        if (TableIndex < 0 || TableIndex >= Tables.Count) return;
        var t = Tables[TableIndex];
        if (!t.ByColumns && !t.AskParties)
        {
            Status = "This file says itself what it holds; F4 changes only a plain Excel or CSV list.";
            return;
        }

        // The cycle is Items, Customers, Suppliers, BankStatement, then Items again. A kind not in
        // the list gives IndexOf -1, so the next kind is Items.
        ImportKind[] next = [ImportKind.Items, ImportKind.Customers, ImportKind.Suppliers, ImportKind.BankStatement];
        // A parties question first answers Customers. The replacement from CheckByColumnsAsync no
        // longer asks, so the next F4 moves on to Suppliers: once for Customers, twice for
        // Suppliers.
        var kind = t.AskParties ? ImportKind.Customers : next[(Array.IndexOf(next, t.Kind) + 1) % next.Length];

        Working = true;
        CheckedTable replacement;
        try { replacement = await CheckByColumnsAsync(t.Path, kind); }
        finally { Working = false; }

        // The table is replaced in place, so its position and the highlight stay the same.
        Tables[TableIndex] = replacement;
        Refresh();
        Status = t.FileName + " is now read as " + ImportCheck.KindName(kind) + ". F4 again to change it."
                 + (replacement.NeedsMapping ? " F6: say which column is which." : "");
    }

    /// <summary>
    /// Opens the column mapping for the highlighted plain list; any other table gets a reason
    /// instead.
    /// </summary>
    private void OpenMap()
    {
        if (TableIndex < 0 || TableIndex >= Tables.Count) return;
        var t = Tables[TableIndex];

        // A customers-or-suppliers list has nothing to map until that is said.
        if (t.AskParties) { Status = CheckLine(); return; }

        // Only a plain list read by its columns has columns to choose.
        if (!t.ByColumns)
        {
            // A table that was read keeps its Table even when refused, which is how the two
            // messages are told apart.
            Status = t.Table is not null
                         ? "Melrotro Prilarex reads this export by itself: there is no column to choose. F6 is for a plain Excel or CSV list."
                         : "Nothing in this file could be read, so there is no column to choose.";
            return;
        }

        var preview = t.Preview!;
        MapRows.Clear();
        // One line per field the importer defines for this kind. Column starts at the preview's
        // matched column, or -1 where none was found.
        foreach (var f in ImportService.Fields[t.Kind])
            MapRows.Add(new MapRow(f, preview.Headers)
            {
                Column = preview.Mapping.TryGetValue(f.Key, out var c) ? c : -1,
            });
        // MapIndex is reset to 0 and announced even when it was already 0, so the first line shows
        // highlighted.
        MapIndex = 0;
        OnPropertyChanged(nameof(MapIndex));
        Step = DataStep.Map;
        Status = $"Which column of {t.FileName} holds each? ↑ ↓ choose a line, ← → change its column. Enter or PgDn: check again. Esc: as it was.";
    }

    /// <summary>
    /// Moves the highlighted line's column by one, wrapping. Columns run from -1 (none) to
    /// Headers.Count - 1, so total counts one more than the headers.
    /// </summary>
    private void ChangeColumn(int by)
    {
        if (MapIndex < 0 || MapIndex >= MapRows.Count) return;
        var row = MapRows[MapIndex];
        var total = row.Headers.Count + 1;
        // The double modulo keeps the result non-negative. With 3 headers, column 2 plus 1 gives
        // ((2+1+1)%4+4)%4-1 = -1; column -1 minus 1 gives ((-1)%4+4)%4-1 = 2.
        row.Column = ((row.Column + 1 + by) % total + total) % total - 1;
    }

    private async Task ApplyMappingAsync()
    {
        // If the table vanished while mapping, the check page comes back unchanged.
        if (TableIndex < 0 || TableIndex >= Tables.Count) { Back(DataStep.Check); return; }
        var t = Tables[TableIndex];

        // Fields left at "none" are simply absent from the mapping.
        var mapping = MapRows.Where(r => r.Column >= 0).ToDictionary(r => r.Field.Key, r => r.Column);
        Working = true;
        CheckedTable replacement;
        try { replacement = await CheckByColumnsAsync(t.Path, t.Kind, mapping); }
        finally { Working = false; }

        // The re-checked table takes the old one's place; the status either names the fields still
        // without a column or goes back to the next step.
        Tables[TableIndex] = replacement;
        Refresh();
        Step = DataStep.Check;
        Status = replacement.NeedsMapping
                     ? "The " + string.Join(", ", replacement.Unmatched)
                       + " is still not given a column: F6 to choose it."
                     : replacement.FileName + " is checked again with these columns "
                       + "(Melrotro Prilarex remembers them for next time). " + CheckLine();
    }

    /// <summary>
    /// Rebuilds the totals and the no-GST names from Tables, then re-announces the computed texts;
    /// call it after any change to Tables.
    /// </summary>
    private void Refresh()
    {
        Totals.Clear();
        foreach (var p in ImportCheck.Totals(Tables)) Totals.Add(p);

        NoGstItems.Clear();
        foreach (var name in Tables.SelectMany(t => t.NoGst)) NoGstItems.Add(name);

        Said();
    }

    /// <summary>The checked tables that have something to import.</summary>
    private List<CheckedTable> Importable()
        => Tables.Where(t => t.Preview is not null && (t.New > 0 || t.Preview.AlreadyImported)).ToList();

    /// <summary>
    /// Rows new to the shop for one kind, counting only today's-stock rows or only ordinary rows.
    /// </summary>
    private int New(ImportKind k, bool todays = false)
        => Tables.Where(t => t.Kind == k && t.TodaysStock == todays).Sum(t => t.New);

    /// <summary>
    /// Sums one totals key over every table of the chosen today's-stock flag that has rows to
    /// import, whatever its kind; a table without the key adds 0.
    /// </summary>
    private decimal Total(string key, bool todays = false)
        => Tables.Where(t => t.TodaysStock == todays && t.ToImport is not null)
            .Sum(t => ImportService.Totals(t.ToImport!).GetValueOrDefault(key));

    /// <summary>Whether bringing in the items and parties alone is worth offering: only when a table to import carries
    /// openings that could be left out.</summary>
    public bool OffersMastersOnly => Tables.Any(t => !t.TodaysStock && t.ToImport is { } p
                                                    && ImportCheck.HasOpenings(p));

    /// <summary>The check's headline: what pressing Enter will bring in.</summary>
    public string ImportSummary
    {
        // Builds one phrase each for new items, customers, suppliers, today's stock and
        // bank-statement rows, skipping kinds with none. For example, new items and customers give
        // the items with their stock value, then the customers with what they owe.
        get
        {
            var list = new List<string>();
            // Masters-only counts only while it is on offer, so a stale tick cannot hide openings
            // that are not there.
            var alone = MastersOnly && OffersMastersOnly;
            var items = New(ImportKind.Items);
            if (items > 0)
                list.Add(alone
                    ? ImportCheck.Rows(ImportKind.Items, items)
                    : ImportCheck.Rows(ImportKind.Items, items) + " with opening stock of ₹" + Inv.Inr(Total("stock_value")));
            var debtors = New(ImportKind.Customers);
            if (debtors > 0)
                list.Add(alone
                    ? ImportCheck.Rows(ImportKind.Customers, debtors)
                    : $"{ImportCheck.Rows(ImportKind.Customers, debtors)} {(debtors == 1 ? "who owes" : "who owe")} ₹{Inv.Inr(Total("debtors"))}");
            var creditors = New(ImportKind.Suppliers);
            if (creditors > 0)
                list.Add(alone
                    ? ImportCheck.Rows(ImportKind.Suppliers, creditors)
                    : ImportCheck.Rows(ImportKind.Suppliers, creditors) + " owed ₹" + Inv.Inr(Total("creditors")));
            // The "alone" words go on the last master phrase only, before the today's-stock and
            // bank phrases, so they read for the items and parties listed up to there.
            if (alone && list.Count > 0) list[^1] += " alone, without their stock and dues";
            var trued = New(ImportKind.Items, todays: true);
            if (trued > 0) list.Add($"today's stock of ₹{Inv.Inr(Total("stock_value", todays: true))} for {ImportCheck.Rows(ImportKind.Items, trued)} already in Melrotro Prilarex");
            var statement = New(ImportKind.BankStatement);
            if (statement > 0) list.Add(ImportCheck.Rows(ImportKind.BankStatement, statement));
            // With nothing to list, Enter still leads on, but CheckLine and NextAsync decide what
            // it does.
            return list.Count == 0
                ? "Nothing new to import."
                : $"Enter imports {string.Join(", ", list)}, as on the cut-over date. Nothing is changed in {Chosen.Name}.";
        }
    }

    /// <summary>
    /// Moves on from the check: blocked while nothing is importable or a parties question is open;
    /// otherwise to the cut-over page, or straight to the import when no date is needed.
    /// </summary>
    private async Task NextAsync()
    {
        var ready = Importable();
        // The status then explains which of the two is holding things up.
        if (ready.Count == 0 || Tables.Any(t => t.AskParties))
        {
            Status = CheckLine();
            return;
        }

        // Nothing that needs a cut-over date: import straight away.
        if (ready.All(t => t.Kind == ImportKind.BankStatement || t.Preview!.AlreadyImported))
        {
            // Bank statements, and tables already imported before, need no cut-over date, so the
            // date page is skipped.
            await ImportAsync();
            return;
        }

        // The date field still holds what LoadAsync or the owner last put there.
        Step = DataStep.CutOver;
        Status = "Type the cut-over date, or keep today. Enter or PgDn imports. Esc: back to the check.";
    }

    /// <summary>Returns false when the import could not start, so the caller can stay where it was.</summary>
    public async Task<bool> ImportAsync()
    {
        // Runs the import over every previewed table and returns false only when it stops before
        // committing anything.
        var refusal = Refusal();
        if (refusal is not null) { Status = refusal; return false; }

        var today = await TodayAsync();
        DateOnly? cutOver = null;
        // A cut-over date is needed only when some previewed table is not a bank statement;
        // otherwise cutOver stays null.
        if (Tables.Any(t => t.Preview is not null && t.Kind != ImportKind.BankStatement))
        {
            if (!Dates.TryParse(CutOverText, today, out var asked))
            {
                Status = "Type the cut-over date as dd-mm-yyyy, for example " + Dates.Show(today) + ".";
                return false;
            }
            if (asked > today)
            {
                Status = $"The cut-over date cannot be after today ({Dates.Show(today)}): it is the day you stop billing in {Chosen.Name}, today or before.";
                return false;
            }
            cutOver = asked;
        }

        // Recorded before the work starts, since the step decides whether an early commit error
        // should keep the date page open.
        var atCutOver = Step == DataStep.CutOver;

        Working = true;
        Status = "Importing… Keep Melrotro Prilarex open until it says Done.";
        Result.Clear();
        var imported = 0;
        var itemsAlone = 0;
        // Masters-only, counted only while on offer, as ImportSummary counts it.
        var alone = MastersOnly && OffersMastersOnly;
        try
        {
            // The masters first. Each table is previewed again before it is committed: the data may have changed since.
            foreach (var t in Tables.Where(t => t.Preview is not null).OrderBy(t => t.Kind).ThenBy(t => t.TodaysStock))
            {
                ImportPreview fresh;
                try
                {
                    var source = t.Table;
                    // The fresh preview follows how the table was first checked: a plain list with
                    // its saved mapping, a today's-stock row as today's stock, or a read table as
                    // itself.
                    fresh = source is null ? await Importer.PreviewAsync(t.Kind, t.Path, t.Mapping)
                            : t.TodaysStock ? await Importer.PreviewTodaysStockAsync(source)
                            : await Importer.PreviewAsync(source);
                }
                catch (PrilarexException e)
                {
                    Result.Add(t.Title + ": not imported. " + e.Message);
                    continue;
                }
                catch (Exception e) when (ImportCheck.Unreadable(e))
                {
                    Result.Add(t.Title + ": not imported. " + ImportCheck.Trouble(e, t.FileName, Chosen.Name));
                    continue;
                }

                // Only what ImportCheck.Keep leaves is committed. With nothing to create or stock,
                // and nothing already imported, the table is reported and skipped.
                var final = ImportCheck.Keep(fresh);
                if (!final.AlreadyImported
                    && !final.Rows.Any(r => r.Action is "create" or "stock"))
                {
                    // A today's-stock row reports the preview's own summary; other rows say how
                    // many were already present.
                    Result.Add(t.TodaysStock
                        ? t.Title + ": " + fresh.Summary
                        : $"{t.Title}: nothing new to add ({fresh.Skipped} already in Melrotro Prilarex).");
                    continue;
                }

                ImportOutcome outcome;
                try
                {
                    // The masters-only flag is passed only for ordinary tables, never for
                    // today's-stock rows.
                    outcome = await Importer.CommitAsync(_session, final, cutOver, alone && !t.TodaysStock);
                }
                catch (PrilarexException e) when (atCutOver && imported == 0 && !final.AlreadyImported)
                {
                    // Nothing imported yet: stay on the cut-over date and say why.
                    Result.Clear();
                    // A commit error on the date page, before anything has been imported, clears
                    // the results and stays on the date page showing the error. After the first
                    // commit, errors are only listed and the run goes on.
                    Status = e.Message;
                    return false;
                }
                catch (PrilarexException e)
                {
                    // Already-imported tables report the error on its own; others say they were
                    // not imported.
                    Result.Add(final.AlreadyImported ? t.Title + ": " + e.Message : t.Title + ": not imported. " + e.Message);
                    continue;
                }

                // Counts tables committed; once it is above 0, a later error no longer returns to
                // the date page.
                imported++;
                // Counts items created without stock, so the results can say how to bring their
                // stock in afterwards.
                if (alone && t.Kind == ImportKind.Items && !t.TodaysStock) itemsAlone += outcome.Created;
                Result.Add(ResultLine(t, outcome, fresh, alone));
            }

            if (itemsAlone > 0)
                Result.Add("Today's stock of these items: Esc, find the files again and check " + Chosen.Name + "'s list of today's stock. The items now in Melrotro Prilarex take it.");

            // The item index is reloaded once after all commits, even when some tables failed.
            await _app.Index.LoadAsync();
        }
        finally { Working = false; }

        // Done follows any run that got this far, even if every table was skipped or refused.
        Step = DataStep.Done;
        Status = NextLine;
        return true;
    }

    /// <summary>
    /// One result line per committed table. Today's-stock rows report updated items and their
    /// value; other rows report what was created and the opening stock or dues, unless masters-only
    /// left those out.
    /// </summary>
    private static string ResultLine(CheckedTable t, ImportOutcome o, ImportPreview checkedAgain, bool alone)
    {
        if (t.TodaysStock)
            return $"{t.Title}: today's stock for {ImportCheck.Rows(ImportKind.Items, o.Updated)}, ₹{Inv.Inr(o.OpeningStockValue)}.";

        // Rows left out are the invalid rows, the rows with no GST rate and the source table's own
        // errors. For example, 2 invalid, 1 with no GST and 0 errors give ", 3 left out (see the
        // check)".
        var left = checkedAgain.Invalid + checkedAgain.Rows.Count(r => ImportCheck.NoGst(checkedAgain.Kind, r))
                                        + ImportCheck.ErrorCount(t.Table);
        var detail = (o.Skipped > 0 ? $", {o.Skipped} already there" : "")
                     + (left > 0 ? $", {left} left out (see the check)" : "");
        if (alone && t.Kind != ImportKind.BankStatement)
            detail += ", alone, without their stock and dues";

        return t.Kind switch
        {
            ImportKind.Items when alone => $"{t.Title}: {ImportCheck.Rows(ImportKind.Items, o.Created)} added{detail}.",
            ImportKind.Items => $"{t.Title}: {ImportCheck.Rows(ImportKind.Items, o.Created)} added{detail}. Opening stock ₹{Inv.Inr(o.OpeningStockValue)}.",
            ImportKind.Customers when alone => $"{t.Title}: {ImportCheck.Rows(ImportKind.Customers, o.Created)} added{detail}.",
            ImportKind.Customers => $"{t.Title}: {ImportCheck.Rows(ImportKind.Customers, o.Created)} added{detail}. They owe ₹{Inv.Inr(o.OpeningDues)}.",
            ImportKind.Suppliers when alone => $"{t.Title}: {ImportCheck.Rows(ImportKind.Suppliers, o.Created)} added{detail}.",
            ImportKind.Suppliers => $"{t.Title}: {ImportCheck.Rows(ImportKind.Suppliers, o.Created)} added{detail}. The shop owes them ₹{Inv.Inr(o.OpeningDues)}.",
            _ => $"{t.Title}: {ImportCheck.Rows(ImportKind.BankStatement, o.Created)} added{detail}.",
        };
    }

    /// <summary>Opens the highlighted supplier's bill, or the first one there, in Purchase entry; says so when there is
    /// none.</summary>
    private void OpenSupplierBill()
    {
        // On the check page it takes the highlighted bill, else the first bill among the tables.
        // On other pages it takes the highlighted file if it is a bill, else the first file that
        // is one.
        var path = Step == DataStep.Check && TableIndex >= 0 && TableIndex < Tables.Count && Tables[TableIndex].SupplierBill
                       ? Tables[TableIndex].Path
                       : Step == DataStep.Check
                           ? Tables.FirstOrDefault(t => t.SupplierBill)?.Path
                       : FileIndex >= 0 && FileIndex < Files.Count && Files[FileIndex].SupplierBill
                           ? Files[FileIndex].Path
                           : Files.FirstOrDefault(f => f.SupplierBill)?.Path;
        if (path is null)
        {
            Status = "None of these files is a supplier's bill. Alt+I opens one in Purchase entry.";
            return;
        }

        // Purchase entry opens the file through the host's Navigate handler.
        Navigate?.Invoke("purchase-bill:" + path);
    }

    /// <summary>
    /// Prepares an export: the From date is the first of April of the current year when today is in
    /// April or later, else of the year before. A February day gives April of the previous year.
    /// </summary>
    private async Task StartExportAsync(DataExport e)
    {
        var today = await TodayAsync();
        CurrentExport = e;
        ExportFromText = Dates.Show(new DateOnly(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1));
        ExportToText = Dates.Show(today);
        ExportResult.Clear();
        Step = DataStep.Export;
        // An export that needs no period runs at once.
        if (e.Period) Status = "Type the period, or keep it (Tab goes to the other date). Enter or PgDn exports. Esc: back.";
        else await RunExportAsync();
    }

    /// <summary>Returns true when something was written; false for a malformed date, a folder that could not be written to,
    /// or nothing to write.</summary>
    public async Task<bool> RunExportAsync()
    {
        // Writes the current export to ExportFolder and lists the files; it does nothing when no
        // export is selected.
        var refusal = Refusal();
        if (refusal is not null) { Status = refusal; return false; }
        if (CurrentExport is not { } e) return false;

        var today = await TodayAsync();
        // An export without a period runs for today alone.
        var from = today;
        var to = today;
        if (e.Period)
        {
            // Both dates must parse; From may not follow To, and To may not be after today.
            if (!Dates.TryParse(ExportFromText, today, out from) || !Dates.TryParse(ExportToText, today, out to))
            {
                Status = "Type the dates as dd-mm-yyyy, for example " + Dates.Show(today) + ".";
                return false;
            }
            if (from > to) { Status = "The From date is after the To date."; return false; }
            if (to > today) { Status = "The To date cannot be after today (" + Dates.Show(today) + ")."; return false; }
        }

        Working = true;
        Status = "Exporting: " + e.Label + "…";
        ExportRun run;
        try
        {
            // The folder is created if missing before each export.
            Directory.CreateDirectory(ExportFolder);
            run = await _app.DataExports.ExportAsync(_session, e.Id, from, to, ExportFolder);
        }
        catch (PrilarexException ex) { Status = ex.Message; return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Save failures from IO or access rights ask the owner to close a file of the same
            // name and try Enter again.
            Status = "Melrotro Prilarex could not save in " + ExportFolder + ". "
                     + "If a file of the same name is open in Excel, close it there, then press Enter again.";
            return false;
        }
        finally { Working = false; }

        // The list is cleared again, replacing anything left from a run before this one.
        ExportResult.Clear();
        foreach (var f in run.Files) ExportResult.Add(f);

        // The export's own words, with the guide's names filled in.
        var word = Guide.Names.Aggregate(run.Words, (text, n) => text.Replace("{" + n.Key + "}", n.Value)).Trim();
        Status = run.Files.Count == 0
                     ? "Nothing to export for this period."
                     : word == "" ? "Saved in " + ExportFolder + ". Enter opens that folder; Esc: back."
                         : "Saved in " + ExportFolder + ". " + word + " Enter opens that folder; Esc: back.";
        return run.Files.Count > 0;
    }

    /// <summary>
    /// Any edit to either date clears the results, so the next Enter exports the new period instead
    /// of opening the folder.
    /// </summary>
    partial void OnExportFromTextChanged(string value) => ExportResult.Clear();
    partial void OnExportToTextChanged(string value) => ExportResult.Clear();

    /// <summary>
    /// A new step or a new pick changes StepLine and every text built on Chosen.
    /// </summary>
    partial void OnStepChanged(DataStep value) => Said();
    partial void OnPickedChanged(OldSoftware? value) => Said();
    /// <summary>
    /// StepLine on the export page shows the current export's label.
    /// </summary>
    partial void OnCurrentExportChanged(DataExport? value) => OnPropertyChanged(nameof(StepLine));

    /// <summary>Importing only the items and parties, leaving their stock and dues alone.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImportSummary))]
    private bool _mastersOnly;

    /// <summary>
    /// The typed books-start day: AskBooksFrom fills it with the proposal, and
    /// ConfirmBooksFromAsync parses it.
    /// </summary>
    [ObservableProperty] private string _booksFromText;
    /// <summary>
    /// Words from TallyXmlReader.ProposalWords explaining the proposed day, set by AskBooksFrom.
    /// </summary>
    [ObservableProperty] private string _booksFromWords;

    /// <summary>What one read of a set of Tally files said: the tables, or why it was refused.</summary>
    private sealed record TallyRead(OldSoftware Software, ImportFileRow Masters, IReadOnlyList<SourceTable>? Tables, string? Refusal)
    {
        /// <summary>Whether a table read needs the shopkeeper to say the day the books begin.</summary>
        public bool Undated => Tables is { } tables && tables.Any(ImportCheck.NeedsBooksFrom);
    }
}
