using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Data.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilarex.Presentation;

/// <summary>
/// GSTR-1 preparation: the return for a month or a quarter from the bills, shown table by table, and the upload file saved from the
/// same return. It prepares; the shop files on the portal. Works locally and against a server.
/// </summary>
public sealed partial class Gstr1ViewModel : ObservableObject
{
    private readonly AppServices app;
    private readonly Session session;

    [ObservableProperty] private string _from;
    [ObservableProperty] private string _to;
    [ObservableProperty] private string _status;
    [ObservableProperty] private int _section;
    [ObservableProperty] private ReportTable _table;
    [ObservableProperty] private Gstr1Return _result;
    [ObservableProperty] private string _reconciliationLine;
    [ObservableProperty] private bool _reconciles;
    [ObservableProperty] private string _sectionLine;

    private readonly Gstr1Service _service;

    public Gstr1ViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
        _from = "";
        _to = "";
        _status = "";
        _reconciliationLine = "";
        _sectionLine = "";
        // Remote mode reaches the same service through the server; local mode reads the databases
        // directly.
        _service = app.IsRemote ? RemoteServices.Create<Gstr1Service>(app.Server!, app.Dbs) : new Gstr1Service(app.Dbs);
    }

    /// <summary>The reminder that the return is prepared here, not filed.</summary>
    public string CaLine => "Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it.";

    /// <summary>
    /// Builds the return for the typed dates; with none typed yet, the dates default to the whole of last month.
    /// </summary>
    public async Task LoadAsync()
    {
        // Either box blank refills both with last month, overwriting the one that was typed.
        if (From == "" || To == "")
        {
            IClock clock = app.Clock;
            // Shop-time today less one month, e.g. 15-05-2026 gives 01-04-2026 to 30-04-2026.
            DateOnly last = FinancialYear.Today(clock, await app.TimeZoneAsync()).AddMonths(-1);
            (DateOnly start, DateOnly end) = GstCommon.Month(last.Year, last.Month);
            From = start.ToString("dd-MM-yyyy");
            To = end.ToString("dd-MM-yyyy");
        }
        // Earlier results are cleared before parsing, so a bad date leaves no stale return on
        // screen.
        Result = null;
        Table = null;
        ReconciliationLine = "";
        Reconciles = false;
        SectionLine = "";
        if (!ImportService.TryDate(From, out DateOnly from) || !ImportService.TryDate(To, out DateOnly to))
        {
            Status = "Dates as dd-mm-yyyy: a whole month or a whole quarter.";
            return;
        }
        try
        {
            Result = await _service.BuildAsync(session, from, to);
            ReconciliationLine = Gstr1Tables.ReconciliationLine(Result);
            Reconciles = Result.Reconciles;
            // Keeps the table number picked for the previous period.
            Show(Section);
            Status = Result.Checks.Count != 0
                ? $"GSTR-1 for {GstCommon.PeriodName(from, to)}: {Result.Checks.Count} thing{(Result.Checks.Count == 1 ? "" : "s")} to check (last table, Check these). ← → for the tables."
                : $"GSTR-1 for {GstCommon.PeriodName(from, to)}. ← → for the tables.";
        }
        catch (PrilarexException e)
        {
            Status = e.Message;
        }
    }

    /// <summary>One of the tables, by number, wrapping round at either end.</summary>
    public void Show(int i)
    {
        int n = Gstr1Tables.Names.Count;
        // Double modulo keeps the index in range for negatives: with 8 tables, -1 gives 7 and 8
        // gives 0.
        Section = ((i % n) + n) % n;
        Table = Result is null ? null : Gstr1Tables.Section(Result, Section);
        SectionLine = $"{Section + 1} of {n}: {Gstr1Tables.Names[Section]}   (← → other tables)";
    }

    /// <summary>
    /// ← and → turn the tables once a return is open: false when the key meant something else. Plain arrows only.
    /// </summary>
    public bool Key(KeyInput k)
    {
        if (Result is null || k.Mods != Mods.None)
        {
            return false;
        }
        switch (k.Key)
        {
            case K.Left:
                Show(Section - 1);
                break;
            case K.Right:
                Show(Section + 1);
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>The upload file into <paramref name="folder"/>; the saved file's path, or empty when nothing was saved.</summary>
    public async Task<string> SaveJsonAsync(string folder)
    {
        if (Result is null)
        {
            Status = "Open the return first (F2, the dates, Enter).";
            return "";
        }
        try
        {
            // The JSON is built before the folder is made, so a failure there creates nothing on
            // disk.
            string json = Gstr1Json.Write(Result);
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, Gstr1Json.FileName(Result));
            // No byte order mark on the upload file.
            await File.WriteAllTextAsync(file, json, new System.Text.UTF8Encoding(false));
            Status = Result.Reconciles
                ? "Saved " + file + ". Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it."
                : "Saved " + file + ". It does NOT reconcile with the books: go through the Reconciliation and Check these tables with your CA before uploading.";
            return file;
        }
        catch (PrilarexException e)
        {
            Status = e.Message;
            return "";
        }
    }

    /// <summary>The shown table as CSV in <paramref name="folder"/>. Empty when nothing was open.</summary>
    public async Task<string> ExportCsvAsync(string folder)
    {
        if (Table is null || Result is null)
        {
            return "";
        }
        Directory.CreateDirectory(folder);
        // The period and table name can contain '/', which is not allowed in file names, so it
        // becomes '-'. Local machine time, unlike the shop-time stamp.
        string file = Path.Combine(folder, $"GSTR-1 {Result.Fp} {Gstr1Tables.Names[Section]} {DateTime.Now:yyyy-MM-dd HHmm}.csv".Replace('/', '-'));
        // A byte order mark, so Excel reads the CSV as UTF-8.
        await File.WriteAllTextAsync(file, Table.ToCsv(), new System.Text.UTF8Encoding(true));
        Status = "Saved " + file;
        return file;
    }

    public static readonly KeyHint[] Hints =
    [
        new("← →", "Table"),
        new("F2", "Change month"),
        new("Alt+J", "Save upload file (JSON)"),
        new("Alt+P", "Print / Excel"),
        new("Enter", "Open document"),
        new("Esc", "Back"),
    ];
}
