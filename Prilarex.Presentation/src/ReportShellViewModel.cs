/*
 * Drives a reports drill-down: a stack of report levels, with at most one prompt box shown over
 * the top level. OpenAsync decides whether a report key first needs a box (ledger dates, an
 * options form from OptionBoxes, or one as-on date) or loads at once. ChooseAsync checks what was
 * typed into the box and pushes the level. PushAsync is where each level is added and Back is
 * where levels are removed; both reset the find text, refresh the row count and raise Changed.
 * KeyAsync sends each key to the box first, then to the stock, GST and operator handlers, then to
 * the shared keys, and last to type-to-find.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilarex.Presentation;

/// <summary>The reports drill-down: a stack of report levels, the boxes that ask
/// their dates and options, and the keys each level answers.</summary>
public sealed partial class ReportShellViewModel : ObservableObject
{
    /// <summary>Opens a voucher by its key.</summary>
    public event Action<Guid>? OpenDocument;

    /// <summary>
    /// Raised by EnterAsync on a GST report row that carries a product id.
    /// </summary>
    public event Action<Guid>? OpenItem;

    /// <summary>
    /// Raised by EnterAsync on a GST report row that has a party id but no product id.
    /// </summary>
    public event Action<Guid>? OpenParty;

    /// <summary>Asks before a period is marked sent; when unset, nothing is asked.</summary>
    public Func<string, bool>? Confirm { get; set; }

    /// <summary>
    /// Reports that show an options form every time OpenAsync opens them. Each field's Name becomes
    /// a "name=value" pair in the new level's Arg, except the Date fields named "from" and "to",
    /// which become the level's From and To. A Date field's Default of "month" or "year" picks its
    /// starting date in OptionsBoxAsync; for any other Default the field starts on today.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ReportOptions> OptionBoxes =
        new Dictionary<string, ReportOptions>
        {
            ["pending"] = new("Pending C/N, D/N, advances",
            [
                ReportOption.To("As on"),
                new("kind", "Show", ReportOptionKind.Choice, "all",
                [
                    new OptionChoice("all", "All"),
                    new OptionChoice("cn", "Credit notes"),
                    new OptionChoice("dn", "Debit notes"),
                    new OptionChoice("ad", "Advances")
                ]),
                new("parties", "Parties", ReportOptionKind.Choice, "both",
                [
                    new OptionChoice("both", "Customers and suppliers"),
                    new OptionChoice("debtors", "Customers (debtors)"),
                    new OptionChoice("creditors", "Suppliers (creditors)")
                ]),
                new("negative", "Party's credit as minus", ReportOptionKind.Choice,
                    "yes", ReportOption.YesNo)
            ]),
            ["coll.party"] = new("Party collection",
            [
                ReportOption.From("From"),
                ReportOption.To("To"),
                new("tender", "Cash, bank or both", ReportOptionKind.Choice, "all",
                [
                    new OptionChoice("all", "Both"),
                    new OptionChoice("cash", "Cash"),
                    new OptionChoice("bank", "Bank, UPI and card")
                ]),
                new("daytotal", "Total for each day", ReportOptionKind.Choice,
                    "no", ReportOption.YesNo)
            ]),
            ["cash.above"] = new("Cash transaction above",
            [
                new("amount", "Cash of at least ₹", ReportOptionKind.Amount, "0", null),
                ReportOption.From("From"),
                ReportOption.To("To")
            ]),
            ["cash.party"] = new("Party cash receipt",
            [
                ReportOption.From("From"),
                ReportOption.To("To"),
                new("net", "Less cash paid back", ReportOptionKind.Choice, "yes",
                    ReportOption.YesNo),
                new("amount", "Received, at least ₹", ReportOptionKind.Amount, "0", null)
            ]),
            ["cash.supplier"] = new("Supplier cash payment",
            [
                ReportOption.From("From"),
                ReportOption.To("To"),
                new("net", "Less cash received back", ReportOptionKind.Choice, "yes",
                    ReportOption.YesNo),
                new("amount", "Paid, at least ₹", ReportOptionKind.Amount, "0", null)
            ]),
            ["logins"] = new("Operator login history",
            [
                ReportOption.From("From"),
                ReportOption.To("To"),
                OperatorReports.Operator("Operator", "All operators")
            ]),
            ["unchecked"] = new("Unchecked vouchers",
            [
                ReportOption.From("From") with { Default = "year" },
                ReportOption.To("To"),
                OperatorReports.Operator("Made by", "All users")
            ]),
            ["logbook"] = new("Operator logbook",
            [
                ReportOption.From("From"),
                ReportOption.To("To"),
                OperatorReports.Operator("Operator", "All operators"),
                new("timefrom", "Time from", ReportOptionKind.Time, "", null),
                new("timeto", "Time to", ReportOptionKind.Time, "", null)
            ])
        };

    /// <summary>
    /// Supplies the clock, the working year and the queries, and is passed to every level this
    /// shell creates.
    /// </summary>
    private AppServices app;

    /// <summary>
    /// When no session is passed, OpenAsync skips the permission check and OptionsBoxAsync never
    /// starts the pending report on the debtors.
    /// </summary>
    public ReportShellViewModel(AppServices app, Data.Session? session = null)
    {
        this.app = app;
        _levels = [];
        Session = session;
        // A single finder serves every level. KeyAsync calls its Seek to move the cursor, and each
        // push, pop or key-driven reload clears its text.
        Find = new ListFind("Type to find:", FindMode.Seek);
    }

    /// <summary>This workstation's user, for the view pruning: a standalone report
    /// never sets it, nobody being logged in.</summary>
    public Data.Session? Session { get; set; }

    public ListFind Find { get; }

    /// <summary>
    /// The drill-down stack, with the newest level last. Levels are added in PushAsync and removed
    /// in Back, and Back never removes the last remaining level.
    /// </summary>
    private readonly List<ReportViewModel> _levels;

    public IReadOnlyList<ReportViewModel> Levels => _levels;

    /// <summary>
    /// Null until the first level is pushed.
    /// </summary>
    public ReportViewModel? Current => _levels.Count == 0 ? null : _levels[^1];

    /// <summary>The Enter/Esc prompt in force, or nothing.</summary>
    [ObservableProperty] private ReportBox? _box;

    /// <summary>
    /// Raised after P in an options box, once the new level has loaded, and by F3 on a register.
    /// </summary>
    public event Action? PrintRequested;

    /// <summary>
    /// Raised after E in an options box, once the new level has loaded.
    /// </summary>
    public event Action? ExportRequested;

    /// <summary>
    /// Raised when Back or the C button leaves nothing open.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Raised after any change to the box, the levels, the cursor or a status line, so the view can
    /// redraw.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Reports that take a single date. The "dues.bills" key is included so that Period reads "As
    /// on", but AsksAsOn leaves it out, so it opens without a date box.
    /// </summary>
    public static bool AsOn(string key) => key is "custdues" or "supdues" or "pending"
        or "custdues.party" or "supdues.party" or "custageing" or "supageing"
        or "dues.bills";

    /// <summary>The registers: Enter opens the accounts, D the days, F6 the bills.</summary>
    public static bool IsRegister(string key) => key is "salereg" or "purreg";

    /// <summary>Cash and bank up to one date.</summary>
    public static bool UpTo(string key) => IsRegister(key) || key is "cashbank";

    /// <summary>A day book sheet: F9 and F11 toggle its users and items.</summary>
    public static bool IsBook(string key) => key.StartsWith("book.", StringComparison.Ordinal)
        && key != "book.ledgers";

    /// <summary>The party F5 asks for: the one carried by the ledger, else the report's own.</summary>
    private static Guid? LedgerParty(ReportViewModel c)
        => Data.Services.LedgerRef.TryParty(c.Arg, out var id) ? id
            : c.PartyId;

    /// <summary>The row's noun for the status line, per report.</summary>
    public static (string Singular, string Plural) RowNoun(string key) => key switch
    {
        "salereg" or "purreg" => ("month", "months"),
        "salereg.days" or "purreg.days" or "ledger.daily" => ("day", "days"),
        "ledger.monthly" => ("month", "months"),
        "salereg.bills" or "purreg.bills" or "dues.bills" or "book.sale"
            or "book.sales" or "book.purchase" => ("bill", "bills"),
        "custdues" or "supdues" or "custdues.party" or "supdues.party"
            or "custageing" or "supageing" or "coll.party" or "cash.party"
            or "sum.party" or "book.ledgers" => ("party", "parties"),
        "cash.supplier" => ("supplier", "suppliers"),
        "sum.item" => ("item", "items"),
        "sum.company" => ("company", "companies"),
        "sum.operator" or "coll.operator" => ("operator", "operators"),
        "cashbank" => ("ledger", "ledgers"),
        "unchecked" => ("voucher", "vouchers"),
        "logbook" or "logins" => ("entry", "entries"),
        _ when key.StartsWith("ledger", StringComparison.Ordinal)
            || key.StartsWith("book.", StringComparison.Ordinal)
            || key is "upi" or "pending" or "cash.above" => ("entry", "entries"),
        _ => ("row", "rows")
    };

    /// <summary>
    /// Decides only the "As on" wording of Period; it adds the trial balance and stock status to
    /// the AsOn set.
    /// </summary>
    public static bool OneDate(string key) => AsOn(key) || key is "tb" or "stockstatus";

    /// <summary>The reports with no date at all.</summary>
    public static bool NoDates(string key) => key is "stock" or "lowstock" or "rack" or "slow"
        or "expiry" or "cutover" or "deliveries" or "gst-rates"
        || Data.Services.StockReports.NoDates(key);

    /// <summary>A report that asks one date first; the bill outstanding does not.</summary>
    private static bool AsksAsOn(string key) => AsOn(key) && key != "dues.bills";

    /// <summary>
    /// Formats a date as text in the day-month-year form that the boxes and level dates use, with
    /// invariant digits. For example, the fifth of March of year y gives "05-03-y".
    /// ImportService.TryDate reads it back.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing date becomes an empty string, so a box whose clock read failed shows a blank
    /// field.
    /// </summary>
    private static string D(DateOnly? d) => d is { } v ? D(v) : "";

    /// <summary>
    /// Uses the end date of the working year when one is set, and otherwise today's date from the
    /// clock in the app's time zone. Callers wrap it in SaidAsync because reading the time zone can
    /// fail.
    /// </summary>
    private async Task<DateOnly> TodayAsync()
    {
        var year = app.WorkingYear;
        return year is not null
            ? year.To
            : Data.FinancialYear.Today(app.Clock, await app.TimeZoneAsync());
    }

    /// <summary>Runs a read and returns its failure's message, or nothing.</summary>
    private static async Task<string> SaidAsync(Func<Task> read)
    {
        try
        {
            await read();
            return "";
        }
        catch (Exception e) when (e is Data.PrilarexException or IOException)
        {
            return e.Message;
        }
    }

    /// <summary>The ledger's caption for its title: the party, the account or the rate.</summary>
    private async Task<string> LedgerNameAsync(string r)
    {
        // Tries the ledger reference as a party, then an account, then a tax rate. A party that
        // cannot be found still gives "Ledger: " with a blank name.
        if (Data.Services.LedgerRef.TryParty(r, out var partyId))
        {
            var party = await app.Queries.PartyAsync(partyId);
            return "Ledger: " + party?.Name;
        }

        if (Data.Services.LedgerRef.TryAccount(r, out var code))
            return Data.Acc.All.FirstOrDefault(a => a.Item1 == code).Item2 ?? code;
        return Data.Services.LedgerRef.TryRate(r, out var type, out var supply, out var rate)
            ? Data.Services.LedgerRef.RateName(type, supply, rate)
            : "Ledger";
    }

    /// <summary>The options box of a report that asks its options each time;
    /// params ride as semicolon pairs.</summary>
    private async Task<ReportBox> OptionsBoxAsync(string key, ReportOptions o, string arg)
    {
        // Today stays null if the clock fails; note then holds the reason and Date fields start
        // blank.
        DateOnly? today = null;
        var note = await SaidAsync(async () => today = await TodayAsync());
        // A user who may not see every party's pending report starts on the debtors.
        var debtorsFirst = key == "pending" && Session is { } session
            && !Data.Services.CostRule.SeesReport(session, "report:pending",
                Data.Services.ReportService.PendingParties("both"));
        // A field's own choices come first and any loaded choices are added after them.
        var fields = new List<OptionField>();
        foreach (var f in o.Fields)
        {
            IReadOnlyList<OptionChoice> choices = f.Choices ?? [];
            if (f.Load is { } load)
            {
                IReadOnlyList<OptionChoice> more = [];
                var said = await SaidAsync(async () => more = await load(app));
                // A failed load still leaves the field its own choices. A later failure replaces
                // an earlier note, so the status line shows only the last message.
                if (said is { Length: > 0 })
                    note = said;
                choices = [.. choices, .. more];
            }

            // Sets the starting value. For Date fields, "month" gives the first of today's month.
            // "year" gives the first of April that opens the financial year: today in February of
            // year Y gives 01-04-(Y-1), and today in May of Y gives 01-04-Y. A Choice whose
            // default is not offered falls back to the first choice. This check comes before the
            // debtors rule, so for "pending" the debtors rule applies because "both" is always
            // offered.
            var seed = f.Kind switch
            {
                ReportOptionKind.Date when today is not null => D(f.Default switch
                {
                    "month" => new DateOnly(today.Value.Year, today.Value.Month, 1),
                    "year" => new DateOnly(today.Value.Month < 4
                        ? today.Value.Year - 1 : today.Value.Year, 4, 1),
                    _ => today.Value
                }),
                ReportOptionKind.Date => "",
                ReportOptionKind.Choice when choices.Count > 0
                    && !choices.Any(c => c.Value == f.Default) => choices[0].Value,
                ReportOptionKind.Choice when debtorsFirst && f.Name == "parties" => "debtors",
                _ => f.Default
            };
            // A value already in arg overrides the starting value, but a preset for a Choice field
            // is kept only if it is one of that field's choices.
            var preset = ReportArgs.Value(arg, f.Name);
            var shown = preset is not null
                && (f.Kind != ReportOptionKind.Choice || choices.Any(c => c.Value == preset))
                    ? preset
                    : seed;
            fields.Add(new OptionField(f) { Choices = choices, Value = shown });
        }

        // The box keeps only the arg pairs that belong to no field, because ReadOptions adds every
        // field again. For example, arg "kind=cn;x=1" on "pending" leaves "x=1".
        return new ReportBox(ReportBoxKind.Options, o.Title, key,
            string.Join(';', arg.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Where(x => !o.Fields.Any(opt => x.StartsWith(opt.Name + "=", StringComparison.Ordinal)))),
            "", "", fields) { Status = note };
    }

    /// <summary>Opens the key's report, or the box that asks for it first.</summary>
    public async Task OpenAsync(string key, string arg = "", Guid? partyId = null, Guid? productId = null,
        string? accountCode = null, string from = "", string to = "")
    {
        // A user the session may not see this report for gets no box at all: a bare level carrying
        // only arg is pushed, and PushAsync hands it the session before it loads.
        if (Session is not null && !Data.Services.CostRule.SeesReport(Session, "report:" + key))
        {
            await PushAsync(new ReportViewModel(app) { Arg = arg }, key);
            return;
        }

        // A ledger opened with a party id or a readable ledger reference asks for its dates first.
        // The party id wins over arg and is turned into a party reference.
        if (key == "ledger" && (partyId.HasValue || Data.Services.LedgerRef.TryParty(arg, out _)
            || Data.Services.LedgerRef.TryAccount(arg, out _)
            || Data.Services.LedgerRef.TryRate(arg, out _, out _, out _)))
        {
            await ShowLedgerBoxAsync(partyId is { } id ? Data.Services.LedgerRef.Party(id) : arg);
            return;
        }

        // The box replaces any box already shown; no level is pushed until ChooseAsync accepts the
        // options.
        if (OptionBoxes.TryGetValue(key, out var options))
        {
            Box = await OptionsBoxAsync(key, options, arg);
            Find.Text = "";
            Changed?.Invoke();
            return;
        }

        // One date for a report as on.
        if (AsksAsOn(key))
        {
            DateOnly? today = null;
            var note = await SaidAsync(async () => today = await TodayAsync());
            // The title falls back to the key itself. From is left blank and To starts on today.
            Box = new ReportBox(ReportBoxKind.AsOn, ReportViewModel.Titles.GetValueOrDefault(key, key),
                key, arg, "", D(today), null) { Status = note };
            Changed?.Invoke();
            return;
        }

        // Any other report loads at once, using the caller's ids and dates as given.
        await PushAsync(new ReportViewModel(app)
        {
            Arg = arg, PartyId = partyId, ProductId = productId, AccountCode = accountCode,
            From = from, To = to
        }, key);
    }

    /// <summary>
    /// Opens the ledger box with no preset dates, so it starts from the first of this month up to
    /// today.
    /// </summary>
    public Task OpenLedgerAsync(string ledgerRef)
        => ShowLedgerBoxAsync(ledgerRef);

    /// <summary>
    /// Dates passed in by a drill override the starting dates.
    /// </summary>
    private async Task ShowLedgerBoxAsync(string ledgerRef, DateOnly? from = null, DateOnly? to = null)
    {
        // A failing clock never poisons the box; the status line says why.
        DateOnly? today = null;
        var name = "Ledger";
        // The date and the name are read separately, so a failing name lookup does not lose the
        // dates and a failing clock does not lose the name. A clock error takes priority on the
        // status line.
        var problem = await SaidAsync(async () => today = await TodayAsync());
        var named = await SaidAsync(async () => name = await LedgerNameAsync(ledgerRef));
        // The first day of today's month: today on the 17th gives day 1 of the same month.
        var first = today is { } d ? new DateOnly(d.Year, d.Month, 1) : (DateOnly?)null;
        Box = new ReportBox(ReportBoxKind.Ledger, name, "ledger", ledgerRef,
                (from ?? first) is { } f ? D(f) : "", D(to ?? today), null)
            { Status = problem is { Length: > 0 } p ? p : named };
        Find.Text = "";
        Changed?.Invoke();
    }

    /// <summary>Checks the asked options; a bad one names itself on the status line
    /// and gives nothing.</summary>
    private static (string From, string To, string Arg)? ReadOptions(ReportBox b)
    {
        // Starts from the box's non-field pairs and appends one pair per field, in field order.
        var args = b.Arg.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
        DateOnly? from = null, to = null;
        foreach (var f in b.Fields)
        {
            var value = f.Value.Trim();
            switch (f.Option.Kind)
            {
                case ReportOptionKind.Date:
                    // The "from" and "to" dates become the returned From and To; any other Date
                    // field is stored again in the standard text form.
                    if (!Data.Services.ImportService.TryDate(value, out var d))
                    {
                        b.Status = "Dates as dd-mm-yyyy.";
                        return null;
                    }

                    if (f.Option.Name == "from") from = d;
                    else if (f.Option.Name == "to") to = d;
                    else args.Add(f.Option.Name + "=" + D(d));
                    break;
                case ReportOptionKind.Amount:
                    // A blank amount counts as zero, and a negative amount is refused.
                    if (!Num.TryD(value == "" ? "0" : value, out var money) || money < 0)
                    {
                        b.Status = "Type the amount in figures, e.g. 50000.";
                        return null;
                    }

                    args.Add(f.Option.Name + "=" + Num.S(money));
                    break;
                case ReportOptionKind.Time:
                    // A blank time is accepted as the whole day and stored as an empty value, such
                    // as "timefrom=".
                    if (!ReportOption.TryTime(value, out var at))
                    {
                        b.Status = "Times as hh:mm, 24-hour (for example 14:30), "
                            + "or leave them blank for the whole day.";
                        return null;
                    }

                    args.Add(f.Option.Name + "=" + (at is { } t
                        ? t.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : ""));
                    break;
                default:
                    // Choice values must be one of the offered choices, matched exactly after
                    // trimming. A field with no choices accepts any text.
                    if (f.Choices.Count > 0 && !f.Choices.Any(c => c.Value == value))
                    {
                        b.Status = f.Option.Caption + ": choose one from the list.";
                        return null;
                    }

                    args.Add(f.Option.Name + "=" + value);
                    break;
            }
        }

        // The order check runs only when both dates were given.
        if (from is { } x && to is { } y && x > y)
        {
            b.Status = "From is after To.";
            return null;
        }

        // Clears any earlier error. A missing "from" field returns an empty From.
        b.Status = "";
        return (D(from), D(to), string.Join(';', args));
    }

    /// <summary>A box's button: M, D or S pick the ledger's cut, P and E print or
    /// export the options' report, C closes the box unchanged.</summary>
    public async Task<bool> ChooseAsync(char button)
    {
        // The key must be one of the box's buttons, compared in upper case; otherwise false is
        // returned and the key is not used.
        if (Box is not { } b || !b.Buttons.Any(x => x.Key == char.ToUpperInvariant(button)))
            return false;
        // C drops the box without reading it. If no level lies beneath, the host is asked to
        // close.
        if (char.ToUpperInvariant(button) is 'C')
        {
            Box = null;
            Changed?.Invoke();
            if (_levels.Count == 0)
                CloseRequested?.Invoke();
            return true;
        }

        if (b.Kind is ReportBoxKind.Options)
        {
            // A bad option keeps the box open with its status set, yet still returns true because
            // the key was used.
            if (ReadOptions(b) is not { } read)
                return true;

            // The box is cleared before the push, and print or export is raised only after the new
            // level has loaded, so the host acts on the new Current.
            Box = null;
            await PushAsync(new ReportViewModel(app) { Arg = read.Arg, From = read.From, To = read.To },
                b.Report);
            if (char.ToUpperInvariant(button) is 'P')
                PrintRequested?.Invoke();
            else if (char.ToUpperInvariant(button) is 'E')
                ExportRequested?.Invoke();

            return true;
        }

        // This branch handles the As-on and Ledger boxes. To must always read as a date, and From
        // must read as one only for the ledger.
        var ledger = b.Kind is ReportBoxKind.Ledger;
        if (!Data.Services.ImportService.TryDate(b.To, out var to)
            || ledger && !Data.Services.ImportService.TryDate(b.From, out var _))
        {
            b.Status = "Dates as dd-mm-yyyy.";
            return true;
        }

        // From is read again here because the earlier read discards its value.
        if (ledger && Data.Services.ImportService.TryDate(b.From, out var pa) && pa > to)
        {
            b.Status = "From is after To.";
            return true;
        }

        // On a ledger box, M, D and S pick the monthly, daily or summary ledger, and any other
        // button opens the plain ledger. An As-on box opens its own report.
        var report = ledger ? char.ToUpperInvariant(button) switch
        {
            'M' => "ledger.monthly",
            'D' => "ledger.daily",
            'S' => "ledger.summary",
            _ => "ledger"
        } : b.Report;
        Box = null;
        // An As-on level gets no From, and its To is written back in the standard form.
        await PushAsync(new ReportViewModel(app)
        {
            Arg = b.Arg, From = ledger ? b.From : "", To = D(to)
        }, report);
        return true;
    }

    /// <summary>The open table's highlighted row, if any.</summary>
    private Data.ReportRow? Row()
    {
        // Null when no level is open or the cursor is outside the shown rows, for example an index
        // of -1 or an empty table.
        var c = Current;
        return c is null || c.Index < 0 || c.Index >= c.Shown.Count ? null : c.Shown[c.Index];
    }

    /// <summary>The status line's count of the current level's rows.</summary>
    private void Recount()
    {
        // Clears the count when no level is open.
        var c = Current;
        if (c is null)
        {
            Find.CountText = "";
            return;
        }

        // Stock and GST reports name their rows themselves; all others use RowNoun. For example,
        // "salereg" counts months.
        var (one, many) = ReportViewModel.IsStock(c.Key) ? ReportViewModel.StockNoun(c.Key, c.Arg)
            : ReportViewModel.IsGst(c.Key) ? GstReports.Noun(c.Key, c.Arg)
            : RowNoun(c.Key);
        Find.CountText = ListFind.Count(c.Counted, one, many);
    }

    /// <summary>
    /// Tries, in order: the box's first button, the row's drill to a deeper level, the row's
    /// voucher, and then, on GST reports, the row's item or party. Returns false when none of these
    /// apply.
    /// </summary>
    public async Task<bool> EnterAsync()
    {
        // Enter in a box is its first button.
        if (Box is { } asked)
            return await ChooseAsync(asked.Buttons[0].Key);

        if (Row() is not { } row)
            return false;
        if (row.Next is { } to)
        {
            await GoAsync(to);
            return true;
        }

        if (row.DrillDocId is { } doc)
        {
            OpenDocument?.Invoke(doc);
            return true;
        }

        // On a GST report Enter opens the row's item or party.
        if (Current is { } c && ReportViewModel.IsGst(c.Key))
        {
            if (row.DrillProductId is { } item)
            {
                OpenItem?.Invoke(item);
                return true;
            }

            if (row.DrillPartyId is { } party)
            {
                OpenParty?.Invoke(party);
                return true;
            }
        }

        return false;
    }

    /// <summary>Drills one level deeper; a drill to the ledger asks its dates first.</summary>
    public async Task GoAsync(Data.DrillTo to)
    {
        // "ledger-box" is not a loadable report; it asks for the ledger's dates, starting from the
        // drill's own dates.
        if (to.Report == "ledger-box")
        {
            await ShowLedgerBoxAsync(to.Arg, to.From, to.To);
            return;
        }

        // Missing drill dates become empty strings.
        await PushAsync(new ReportViewModel(app) { Arg = to.Arg, From = D(to.From), To = D(to.To) },
            to.Report);
    }

    private async Task PushAsync(ReportViewModel level, string key)
    {
        // The session is set before loading so that the load can apply the session's view pruning.
        level.Session = Session;
        await level.LoadAsync(key);
        // A GST report that fails to load while another level lies below is dropped, and its
        // message is moved to that level. With no level below, it is pushed anyway.
        if (level.Table is null && ReportViewModel.IsGst(key) && Current is { } prev)
        {
            // A GST report that cannot open warns on the level below and drills nowhere.
            prev.Status = level.Status;
            Changed?.Invoke();
            return;
        }

        // A ledger with rows opens on its last row; every other report opens on the first.
        level.Index = level.Table is { Rows.Count: > 0 } t
            && key is "ledger"
            ? t.Rows.Count - 1 : 0;
        _levels.Add(level);
        Find.Text = "";
        Find.NotFound = false;
        Recount();
        // Current is computed from the stack, so its change has to be announced by hand.
        OnPropertyChanged(nameof(Current));
        Changed?.Invoke();
    }

    /// <summary>Box, then levels, then exit.</summary>
    public bool Back()
    {
        Find.Text = "";
        Find.NotFound = false;
        // Dropping a box while levels remain returns to the level beneath; with no level beneath,
        // the host is asked to close and false is returned.
        if (Box is not null)
        {
            Box = null;
            Changed?.Invoke();
            if (_levels.Count == 0)
            {
                CloseRequested?.Invoke();
                return false;
            }

            return true;
        }

        // The last level is never removed: Esc on it asks the host to close instead.
        if (_levels.Count > 1)
        {
            _levels.RemoveAt(_levels.Count - 1);
            Recount();
            OnPropertyChanged(nameof(Current));
            Changed?.Invoke();
            return true;
        }

        CloseRequested?.Invoke();
        return false;
    }

    public async Task<bool> KeyAsync(KeyInput k)
    {
        // While a box is shown, only Esc, Enter and the box's letter buttons without Ctrl are
        // used; every other key returns false.
        if (Box is { } b)
        {
            if (k.Key is K.Esc)
            {
                Back();
                return true;
            }

            if (k.Key is K.Enter)
                return await EnterAsync();
            if (k.Key is K.Char && !k.Ctrl && b.Buttons.Any(x => x.Key == char.ToUpperInvariant(k.Ch)))
                return await ChooseAsync(k.Ch);
            return false;
        }

        if (Current is not { } c)
            return false;
        // The report families get the key first, in the order stock, GST, operator. The first one
        // that handles it wins, and the finder and row count are then reset.
        var handled = ReportViewModel.IsStock(c.Key) && await c.StockKeyAsync(k);
        if (!handled)
            handled = ReportViewModel.IsGst(c.Key) && await GstKeyAsync(c, k);
        if (!handled)
            handled = OperatorReports.IsLevel(c.Key) && await c.OperatorKeyAsync(k);
        if (handled)
        {
            Find.Text = "";
            Find.NotFound = false;
            Recount();
            Changed?.Invoke();
            return true;
        }

        var shown = c.Shown.Count;
        var plain = !k.Ctrl && !k.Alt;
        switch (k.Key)
        {
            case K.Enter:
                await EnterAsync();
                return true;
            case K.Esc:
                Back();
                return true;
            case K.Up:
            case K.Down:
            case K.Home:
            case K.End:
            case K.PageUp:
            case K.PageDown:
                // Moving the cursor needs no modifiers, NumLock on, and at least one shown row.
                // Pages step 20 rows and the index is kept in range: index 5 of 12 rows with
                // PageDown gives min(11, 25) = 11. A key that is not used here goes on to the
                // finder.
                if (shown > 0 && plain && !k.NumLockOff)
                {
                    c.Index = k.Key switch
                    {
                        K.Down => Math.Min(shown - 1, c.Index + 1),
                        K.Up => Math.Max(0, c.Index - 1),
                        K.PageDown => Math.Min(shown - 1, c.Index + 20),
                        K.PageUp => Math.Max(0, c.Index - 20),
                        K.Home => 0,
                        _ => shown - 1
                    };
                    Find.Text = "";
                    return true;
                }

                break;
            case K.F6:
                // F6 on a registers row goes to its bills.
                if (IsRegister(c.Key) && plain)
                {
                    // The row's drill carries its month's dates. A row with no drill still uses up
                    // F6.
                    if (Row()?.Next is { } y)
                        await GoAsync(new Data.DrillTo(c.Key + ".bills", "", y.From, y.To));
                    return true;
                }

                break;
            case K.F3:
                // F3 prints registers only; on other reports it goes on to the finder.
                if (IsRegister(c.Key) && plain)
                {
                    PrintRequested?.Invoke();
                    return true;
                }

                break;
            case K.Char when IsRegister(c.Key) && plain && char.ToUpperInvariant(k.Ch) is 'D':
                // D on a registers row goes to that month's days.
                if (Row()?.Next is { } attr)
                    await GoAsync(new Data.DrillTo(c.Key + ".days", "", attr.From, attr.To));
                return true;
            // Applies only when the highlighted row has a Note at all; a blank note gets its own
            // message.
            case K.F4 when plain && Row() is { Note: { } note }:
                c.Status = string.IsNullOrWhiteSpace(note)
                    ? "This entry has no narration."
                    : "Narration: " + note;
                return true;
            // Works on any level whose key starts with "ledger", as long as it has a party and a
            // readable To date. The drill passes the party id as text in Arg.
            case K.F5 when plain && c.Key.StartsWith("ledger", StringComparison.Ordinal) && LedgerParty(c) is { } pid
                && Data.Services.ImportService.TryDate(c.To, out var atDate):
                // F5 on the ledger shows the party's bills outstanding on its last date.
                await GoAsync(new Data.DrillTo("dues.bills", pid.ToString(), null, atDate));
                return true;
            // F7 and F10 need no modifiers at all and are handled by the level itself; the key bar
            // names them "All" and "Balance only". The cursor returns to the top afterwards.
            case K.F7 or K.F10 when k.Mods == 0 && !k.NumLockOff:
                c.HandleKey(k);
                c.Index = 0;
                Find.Text = "";
                Recount();
                Changed?.Invoke();
                return true;
            case K.F9 when plain && IsBook(c.Key):
                // Flips the "users" flag in Arg. The reload keeps the cursor on the same voucher
                // where it can.
                c.Arg = ReportArgs.Toggle(c.Arg, "users");
                await ReloadAsync();
                return true;
            case K.F11 when plain && IsBook(c.Key):
                c.Arg = ReportArgs.Toggle(c.Arg, "detail");
                await ReloadAsync();
                return true;
        }

        // Any other typing seeks the rows.
        if (plain && Find.Type(k))
        {
            // The search starts from the current row.
            c.Index = Find.Seek(FindColumn(c), c.Index);
            return true;
        }

        return false;
    }

    /// <summary>The column typing matches: the first text column, skipping the
    /// type and check columns, and the time on the operator reports.</summary>
    private static IReadOnlyList<string> FindColumn(ReportViewModel c)
    {
        var t = c.Table;
        if (t is null)
            return [];
        // Falls back to the first column when no column qualifies. Cells are formatted the way the
        // table shows them, so the typed text matches what is on screen.
        var col = t.Columns.ToList().FindIndex(x => x.Kind == Data.Services.ColKind.Text
            && x.Name is not ("Type" or "✓")
            && (!OperatorReports.IsLevel(c.Key) || x.Name != "Time"));
        if (col < 0)
            col = 0;
        return c.Shown.Select(r => t.Format(col, r.Cells[col])).ToList();
    }

    /// <summary>Reloads the current level, keeping the cursor on the same voucher
    /// where it still shows.</summary>
    public async Task ReloadAsync()
    {
        if (Current is not { } c)
            return;
        // Before reloading, remembers the voucher under the cursor.
        var keep = c.Index;
        Guid? doc = keep >= 0 && keep < c.Shown.Count ? c.Shown[keep].DrillDocId : null;
        await c.LoadAsync(c.Key);
        var rows = c.Shown;
        var found = -1;
        for (var i = 0; doc.HasValue && i < rows.Count; i++)
        {
            if (rows[i].DrillDocId == doc)
            {
                found = i;
                break;
            }
        }

        // Without a matching voucher, the old index is kept in range: index 9 with 4 rows left
        // gives 3, and an empty table gives 0.
        c.Index = found >= 0 ? found : Math.Clamp(keep, 0, Math.Max(0, rows.Count - 1));
        Recount();
        Changed?.Invoke();
    }

    public string Note => Current is { } c ? OperatorReports.NoteOf(c.Key) : "";

    /// <summary>The key that asks a level's dates again: F2, or Alt+D.</summary>
    public static bool DatesKey(string key, KeyInput k)
        => !NoDates(key) && !k.NumLockOff
            && (k.Key == K.F2 && key != "unchecked"
                || k.Key == K.Char && k.Alt && !k.Ctrl && char.ToUpperInvariant(k.Ch) == 'D');

    /// <summary>
    /// Uses the loaded table's title, then the known title, then the key itself.
    /// </summary>
    public string Trail => string.Join("  ›  ",
        _levels.Select(l => l.Table?.Title ?? ReportViewModel.Titles.GetValueOrDefault(l.Key, l.Key)));

    /// <summary>
    /// The checks run in order, so a one-date report reads "As on" before UpTo or NoDates are
    /// tested. For example, "tb" gives "As on " followed by its To.
    /// </summary>
    public string Period => Current is not { } c ? ""
        : OneDate(c.Key) ? "As on " + c.To
        : UpTo(c.Key) ? "Up to " + c.To
        : NoDates(c.Key) ? ""
        : "Period: " + c.From + " to " + c.To;

    /// <summary>The keys the current box or level answers, for the key bar.</summary>
    public IReadOnlyList<KeyHint> LevelKeys
    {
        get
        {
            // A box shows only its own buttons plus Esc.
            if (Box is { } asked)
                return [.. asked.Buttons.Select(x => new KeyHint(x.Key.ToString(), x.Caption)), new KeyHint("Esc", "Back")];

            var keys = new List<KeyHint>();
            if (Current is { } c)
            {
                // Registers list their own drill keys. The login reports offer no Enter, and the
                // cash and bank report names Enter "Ledger".
                if (IsRegister(c.Key))
                {
                    keys.AddRange(
                    [
                        new KeyHint("Enter", "Accounts"),
                        new KeyHint("D", "Days"),
                        new KeyHint("F6", "Bills"),
                        new KeyHint("F3", "Print")
                    ]);
                }
                else if (c.Key != "logins" && c.Key != "logbook")
                    keys.Add(new KeyHint("Enter", c.Key == "cashbank" ? "Ledger" : "Open"));
                if (c.Key.StartsWith("ledger", StringComparison.Ordinal))
                {
                    keys.Add(new KeyHint("F4", "Narration"));
                    // F5 is listed only when LedgerParty finds a party, matching what KeyAsync
                    // needs.
                    if (LedgerParty(c) is not null)
                        keys.Add(new KeyHint("F5", "Bills due"));
                }

                // Family hints come before the shared ones. The F4 and F7 checks below look at
                // them so that no key is listed twice.
                IReadOnlyList<KeyHint> level = ReportViewModel.IsStock(c.Key) ? c.StockKeys
                    : ReportViewModel.IsGst(c.Key) ? c.GstKeys
                    : OperatorReports.IsLevel(c.Key) ? c.OperatorKeys
                    : [];
                keys.AddRange(level);
                if (IsBook(c.Key))
                    keys.AddRange(
                    [
                        new KeyHint("F4", "Narration"),
                        new KeyHint("F9", "Entered by"),
                        new KeyHint("F11", "Items")
                    ]);
                else if (!c.Key.StartsWith("ledger", StringComparison.Ordinal))
                {
                    // "F4 Ledger" is listed only when no family hint claims F4 and at least one
                    // shown row drills somewhere.
                    if (!level.Any(x => x.Keys == "F4")
                        && c.Shown.Any(r => r.DrillDocId is not null || r.Next is not null))
                        keys.Add(new KeyHint("F4", "Ledger"));
                }

                if (c.HasBalances && !level.Any(x => x.Keys == "F7"))
                    keys.AddRange(
                    [
                        new KeyHint("F10", "Balance only"),
                        new KeyHint("F7", "All")
                    ]);
                // Uses the same key choice as DatesKey. The caption follows the report's date
                // style.
                if (!NoDates(c.Key))
                    keys.Add(new KeyHint(c.Key is "unchecked" ? "Alt+D" : "F2",
                        AsOn(c.Key) || c.Key == "stockstatus" ? "As on date"
                        : UpTo(c.Key) ? "Up to date" : "Dates"));
            }

            // These hints always close the bar.
            keys.AddRange(
            [
                new KeyHint("Type", "Find"),
                new KeyHint("Alt+P", "Print / Excel"),
                new KeyHint("Esc", "Back")
            ]);
            return keys;
        }
    }

    /// <summary>The question before a period is marked sent to the CA.</summary>
    public static string SentQuestion(string period) => $"Mark {period} sent to your CA now?\n\n"
        + "A bill of " + period + " saved or cancelled after this is listed in GST › Internal Audit. "
        + "Nothing is blocked.";

    /// <summary>The GST hub's own keys: F5 marks the period under the cursor sent,
    /// F6 opens its register, F7 runs its checks.</summary>
    private async Task<bool> GstKeyAsync(ReportViewModel c, KeyInput k)
    {
        // Outside the GST hub, or for any other key or modifier, the level's own GST handler
        // decides.
        if (c.Key != "gst-hub" || k.Ctrl || k.Alt || k.Shift || k.NumLockOff
            || k.Key is not (K.F5 or K.F6 or K.F7))
            return await c.GstKeyAsync(k);
        // F5 to F7 need a highlighted row whose drill has both dates. Otherwise F5 and F7 explain
        // why on the status line, F6 leaves it unchanged, and the key is still counted as used.
        if (Row() is not { Next: { From: { } from, To: { } to } } row)
        {
            c.Status = k.Key switch
            {
                K.F5 => "F5 on GST › GST Register & Returns marks a month or quarter sent to your CA: put the cursor on it first.",
                K.F7 => "F7 on GST › GST Register & Returns lists a month's or quarter's problems: put the cursor on it first.",
                _ => c.Status
            };
            return true;
        }

        switch (k.Key)
        {
            case K.F6:
                // F6 opens the sales register in format A for all buyers, over the row's period.
                await GoAsync(GstReports.Drill(
                    Data.Services.GstLevel.Register(Data.Services.GstSide.Sales,
                        Data.Services.TaxRegisterFormat.A, Data.Services.GstBuyers.All,
                        from, to, null)));
                return true;
            case K.F7:
                // F7 lists the period's GST checks.
                await GoAsync(new Data.DrillTo("gst-checks", "", from, to));
                return true;
        }

        // The row's first cell names its period.
        var period = (row.Cells[0] as string) ?? "";
        // Only an explicit false cancels. A null Confirm yields null, so the period is marked
        // without asking.
        if (Confirm?.Invoke(SentQuestion(period)) == false)
            return true;
        await c.MarkSentAsync(from, to, period);
        return true;
    }
}
