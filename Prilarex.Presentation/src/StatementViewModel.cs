/*
 * Builds the report screens (balance sheet, P&L, trial balance, opening balances and drilled-down
 * groups) by asking the statement service for a Statement and turning its left and right rows into
 * display cells. LoadAsync fills any blank dates, then RefreshAsync parses them and picks the
 * service call from Kind and the group fields. KeyAsync moves the selection, flips toggles,
 * switches reports and drills. Each report switch or group drill first pushes Kind, the group
 * fields, Side and Index onto a back stack, and Esc pops it. A ledger drill only sets Book and
 * returns "ledger" for the caller to act on.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// Reports: Balance Sheet, Trial Balance, P&amp;L and opening balances. From/To are dd-mm-yyyy entries;
/// Enter on a row drills into its group or ledger, Esc goes back one level.
/// </summary>
public sealed partial class StatementViewModel : ObservableObject
{
    /// <summary>Page-up / page-down step.</summary>
    public const int Page = 20;

    private AppServices _app;

    [ObservableProperty] private Prilarex.Data.Services.Statement _statement;
    [ObservableProperty] private string _from;
    [ObservableProperty] private string _to;
    [ObservableProperty] private bool _detailed;
    [ObservableProperty] private bool _balanceOnly;
    [ObservableProperty] private string _status;
    /// <summary>
    /// 0 shows LeftRows and any other value shows RightRows, through Rows.
    /// </summary>
    [ObservableProperty] private int _side;
    /// <summary>
    /// Position in Rows. Refresh, navigation and side switches clamp it to the last row, or to 0
    /// when the list is empty.
    /// </summary>
    [ObservableProperty] private int _index;
    /// <summary>
    /// Id of the group shown when Kind is "group". The two flags below record whether that group
    /// was reached from opening balances or from P&amp;L, so a refresh or a deeper drill keeps the
    /// same basis.
    /// </summary>
    private Guid? _group;
    private bool _groupOpening;
    private bool _groupFromPl;
    /// <summary>
    /// Each entry is a full snapshot of the navigation state, so popping one restores the report,
    /// the column and the row together.
    /// </summary>
    private readonly Stack<(string Kind, Guid? Group, bool GroupOpening, bool GroupFromPl, int Side, int Index)> _back;

    /// <summary>Left column's render-ready rows.</summary>
    public IReadOnlyList<StatementCell> LeftRows { get; private set; }

    /// <summary>Right column's render-ready rows.</summary>
    public IReadOnlyList<StatementCell> RightRows { get; private set; }

    /// <summary>bs | pl | tb | opening | group.</summary>
    public string Kind { get; private set; }

    /// <summary>The ledger to open after a drill, or null.</summary>
    public LedgerBook? Book { get; private set; }

    /// <summary>Report titles.</summary>
    public static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
    {
        ["bs"] = "Balance sheet", ["pl"] = "Profit & loss (by group)", ["tb"] = "Trial balance (by group)",
        ["opening"] = "Opening balances",
    };

    /// <summary>Function keys of the report screen.</summary>
    public static readonly IReadOnlyList<BookKey> Keys = new[]
    {
        BookKey.Of(K.F2, "Date", "date"),
        BookKey.Of(K.F3, "P&L", "pl"), BookKey.Of(K.F7, "Balance Only", "balance"), BookKey.Of(K.F1, "Summary", "summary", Mods.Ctrl),
        BookKey.Of(K.F2, "Opening", "opening", Mods.Alt),
        BookKey.Of(K.Enter, "Drill down", "drill"), BookKey.Of(K.Left, "Liabilities / Dr", "left"), BookKey.Of(K.Right, "Assets / Cr", "right"),
        BookKey.Of(K.PageUp, "Page up", "pageup"), BookKey.Of(K.PageDown, "Page down", "pagedown"), BookKey.Of(K.Esc, "Back", "back"),
    };

    /// <summary>The function-key line.</summary>
    public string HelpLine => BookKeys.HelpLine(Keys);

    /// <summary>Whether the report has two columns to switch between.</summary>
    public bool TwoSided => this.Kind is "bs" or "pl" or "opening";

    /// <summary>FY start for a date.</summary>
    private static DateOnly FyStart(DateOnly d) => new(d.Month >= 4 ? d.Year : d.Year - 1, 4, 1);

    /// <summary>Today's date by the clock and the time zone.</summary>
    private async Task<DateOnly> TodayAsync() => FinancialYear.Today(_app.Clock, await _app.TimeZoneAsync());

    /// <summary>Constructor.</summary>
    public StatementViewModel(AppServices app)
    {
        this._app = app;
        _from = "";
        _to = "";
        _status = "";
        this.LeftRows = Array.Empty<StatementCell>();
        this.RightRows = Array.Empty<StatementCell>();
        this.Kind = "bs";
        this._back = new Stack<(string, Guid?, bool, bool, int, int)>();
    }

    /// <summary>Starts one report with the current period.</summary>
    public async Task LoadAsync(string kind)
    {
        this.Kind = kind;
        var today = await this.TodayAsync();
        // Only blank dates are filled, so dates already entered survive a reload.
        if (this.To == "")
        {
            this.To = today.ToString("dd-MM-yyyy");
        }
        if (this.From == "")
        {
            // FyStart goes back to 1 April. For example 15-02-2025 gives 01-04-2024, and
            // 10-04-2025 gives 01-04-2025.
            this.From = StatementViewModel.FyStart(today).ToString("dd-MM-yyyy");
        }
        await this.RefreshAsync();
    }

    /// <summary>Rebuilds the report for the dates and toggles.</summary>
    public async Task RefreshAsync()
    {
        // If either date fails to parse, only Status changes and the previous report stays on
        // screen.
        if (!ImportService.TryDate(this.To, out var to) || !ImportService.TryDate(this.From, out var from))
        {
            this.Status = "Dates as dd-mm-yyyy.";
            return;
        }
        try
        {
            StatementService stm = this._app.Statements;
            // Checked in order: tb, opening, group with an id, pl, and balance sheet otherwise. A
            // "group" Kind without an id falls through to the balance sheet. A group gets From
            // only when it came from P&L, and null otherwise.
            Statement s = this.Kind == "tb" ? await stm.TrialBalanceAsync(to, this.Detailed, this.BalanceOnly)
                : this.Kind == "opening" ? await stm.BalanceSheetAsync(to, this.Detailed, this.BalanceOnly, openingOnly: true)
                : this.Kind == "group" && this._group is Guid gid
                    ? await stm.GroupAsync(gid, this._groupFromPl ? from : null, to, this._groupOpening, this.BalanceOnly)
                    : this.Kind == "pl" ? await stm.ProfitAndLossAsync(from, to, this.Detailed, this.BalanceOnly)
                    : await stm.BalanceSheetAsync(to, this.Detailed, this.BalanceOnly);
            this.Statement = s;
            // Trial balance and group statements put debit and credit side by side in the left
            // column. The right column always has a single amount.
            this.LeftRows = StatementViewModel.Cells(s.Left, twoColumns: s.Kind is StatementKind.TrialBalance or StatementKind.Group);
            this.RightRows = StatementViewModel.Cells(s.Right, twoColumns: false);
            if (!this.TwoSided)
            {
                // One-column reports force the left column so Rows never points at an unused right
                // list.
                this.Side = 0;
            }
            // Keeps the old row where possible. For example, index 30 on a 12-row report becomes
            // 11.
            this.Index = Math.Clamp(this.Index, 0, Math.Max(0, this.Rows.Count - 1));
            // These properties are not generated observable fields, so the view is told of their
            // change by hand. TwoSided follows Kind.
            this.OnPropertyChanged(nameof(this.LeftRows));
            this.OnPropertyChanged(nameof(this.RightRows));
            this.OnPropertyChanged(nameof(this.TwoSided));
            this.Status = s.Basis;
        }
        catch (PrilarexException ex)
        {
            this.Status = ex.Message;
        }
    }

    /// <summary>Each row's text, its one or two amount cells, and whether it is a section heading.</summary>
    private static IReadOnlyList<StatementCell> Cells(IReadOnlyList<StatementRow> rows, bool twoColumns)
    {
        var list = new List<StatementCell>();
        // Text is indented three spaces per depth, so depth 2 gets six spaces. The flag is true
        // for depth-0 rows that are not Header lines.
        list.AddRange(rows.Select(r => new StatementCell(new string(' ', r.Depth * 3) + r.Text,
            StatementViewModel.Amount(r.Amount, twoColumns || r.Line == StatementLine.Memo),
            twoColumns ? StatementViewModel.Amount(r.Credit, true) : "", r.Depth == 0 && r.Line != StatementLine.Header, r)));
        return new ReadOnlyCollection<StatementCell>(list);
    }

    /// <summary>
    /// Null gives an empty cell. Zero is also blanked when blankZero is set, which happens in
    /// two-column mode and on memo lines.
    /// </summary>
    private static string Amount(decimal? v, bool blankZero) => v is decimal d && !(blankZero && d == 0) ? Inv.Inr(d) : "";

    /// <summary>The shown column.</summary>
    public IReadOnlyList<StatementCell> Rows => this.Side != 0 ? this.RightRows : this.LeftRows;

    /// <summary>The selected row, or null.</summary>
    public StatementRow? Selected => this.Index < 0 || this.Index >= this.Rows.Count ? null : this.Rows[this.Index].Row;

    /// <summary>Keys; Enter drops to the selected row's ledger; Esc goes back one level.</summary>
    public async Task<string> KeyAsync(KeyInput k)
    {
        // Plain arrows are handled here before the key table, and only with no modifiers and Num
        // Lock on. Anything else goes to ActionFor.
        if (k.Key == K.Down && !k.NumLockOff && k.Mods == Mods.None)
        {
            this.Index = Math.Min(Math.Max(0, this.Rows.Count - 1), this.Index + 1);
            return "down";
        }
        if (k.Key == K.Up && !k.NumLockOff && k.Mods == Mods.None)
        {
            this.Index = Math.Max(0, this.Index - 1);
            return "up";
        }
        // Whatever action is found, including null or one with no case below, is returned to the
        // caller unchanged.
        var action = BookKeys.ActionFor(StatementViewModel.Keys, k);
        switch (action)
        {
            case "pl":
                // Pressing this on the report already shown does nothing and pushes nothing.
                if (this.Kind != "pl")
                {
                    this.Push();
                    this.Kind = "pl";
                    this.Index = 0;
                    this.Side = 0;
                    await this.RefreshAsync();
                }
                break;
            case "opening":
                if (this.Kind != "opening")
                {
                    this.Push();
                    this.Kind = "opening";
                    this.Index = 0;
                    this.Side = 0;
                    await this.RefreshAsync();
                }
                break;
            case "balance":
                // A toggle keeps the report and row, and the refresh re-clamps Index.
                this.BalanceOnly = !this.BalanceOnly;
                await this.RefreshAsync();
                break;
            case "summary":
                this.Detailed = !this.Detailed;
                await this.RefreshAsync();
                break;
            case "left":
                this.Side = 0;
                this.Index = Math.Min(this.Index, Math.Max(0, this.Rows.Count - 1));
                break;
            // On a one-column report no case matches, so the side is unchanged but "right" is
            // still returned.
            case "right" when this.TwoSided:
                this.Side = 1;
                this.Index = Math.Min(this.Index, Math.Max(0, this.Rows.Count - 1));
                break;
            case "pagedown":
                // For example, index 5 on 12 rows gives min(11, 25), so the selection lands on 11.
                this.Index = Math.Min(Math.Max(0, this.Rows.Count - 1), this.Index + StatementViewModel.Page);
                break;
            case "pageup":
                this.Index = Math.Max(0, this.Index - StatementViewModel.Page);
                break;
            case "drill":
                return await this.DrillAsync();
            case "back":
                if (this._back.Count == 0)
                {
                    // An empty stack tells the caller to leave the report screen.
                    return "close";
                }
                var back = this._back.Pop();
                this.Kind = back.Kind; this._group = back.Group; this._groupOpening = back.GroupOpening; this._groupFromPl = back.GroupFromPl; this.Side = back.Side; this.Index = back.Index;
                await this.RefreshAsync();
                break;
        }
        return action;
    }

    /// <summary>
    /// Called before Kind or the group fields change, so the snapshot holds the level being left.
    /// </summary>
    private void Push() => this._back.Push((this.Kind, this._group, this._groupOpening, this._groupFromPl, this.Side, this.Index));

    /// <summary>Drill: a group row opens its group, a ledger row its ledger, Balance Sheet's Profit/Loss line opens P&amp;L.</summary>
    private async Task<string> DrillAsync()
    {
        // Cleared first so a ledger chosen by an earlier drill is not reopened.
        this.Book = null;
        var row = this.Selected;
        if (row == null)
        {
            return null;
        }
        if (row.GroupId is Guid gid)
        {
            // The opening and P&L context is carried into nested groups, so deeper levels use the
            // same basis as the report they came from.
            bool opening = this.Kind == "opening" || (this.Kind == "group" && this._groupOpening);
            bool fromPl = this.Kind == "pl" || (this.Kind == "group" && this._groupFromPl);
            this.Push();
            this._group = gid;
            this._groupOpening = opening;
            this._groupFromPl = fromPl;
            this.Kind = "group";
            this.Side = 0;
            this.Index = 0;
            await this.RefreshAsync();
            return "drill";
        }
        var code = row.LedgerCode;
        // Needs a ledger code and both dates valid. The ledger starts at From in a P&L context,
        // and otherwise at the FY start of To, so To 31-03-2025 gives 01-04-2024.
        if (code != null && ImportService.TryDate(this.To, out var to) && ImportService.TryDate(this.From, out var from))
        {
            bool fromPl = this.Kind == "pl" || (this.Kind == "group" && this._groupFromPl);
            this.Book = new LedgerBook(code, fromPl ? from : StatementViewModel.FyStart(to), to);
            return "ledger";
        }
        // On the balance sheet, the profit line switches to P&L.
        if (row.Line == StatementLine.Profit && this.Kind == "bs")
        {
            this.Push();
            this.Kind = "pl";
            this.Side = 0;
            this.Index = 0;
            var od = ImportService.TryDate(this.To, out var o) ? o : await this.TodayAsync();
            // From is overwritten with the FY start of To, falling back to today's date if To does
            // not parse, so the P&L covers the year up to the balance sheet date.
            this.From = FyStart(od).ToString("dd-MM-yyyy");
            await this.RefreshAsync();
            return "drill";
        }
        // Any other row, such as a heading or total, does nothing.
        return null;
    }
}
