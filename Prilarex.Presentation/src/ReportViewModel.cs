/*
 * Drives one report screen. It holds the report key, the From and To date strings, an argument
 * string, the cursor index, a status line and the table as read, and it filters that table down to
 * the rows the grid shows. The GST, operator and stock key handlers each first check that the key
 * belongs to the current report. They then rewrite the argument, reload through LoadAsync and put
 * the cursor back. A new Table, or a move of the balance-only switch, rebuilds the shown rows
 * through Reshow. The band set, the voucher list and the ticks made this sitting carry over from
 * one load to the next, and the GST and operator reports need Session set before they are read.
 */
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>A report screen: the chosen report, its rows, and the keys that change it.</summary>
public sealed partial class ReportViewModel(AppServices app) : ObservableObject
{
    private AppServices Services { get; } = app;

    /// <summary>
    /// The party the ledger falls back to when the argument names no account, rate or party of its
    /// own.
    /// </summary>
    public Guid? PartyId { get; set; }
    public Guid? ProductId { get; set; }
    /// <summary>
    /// When this is null, the GST and operator reports throw and ask for a sign-in. The stock
    /// reports then treat the viewer as one who sees costs, and the ledger cost checks are skipped.
    /// </summary>
    public Session? Session { get; set; }
    public string AccountCode { get; set; } = "";

    /// <summary>The title of each report key.</summary>
    public static readonly Dictionary<string, string> Titles = new()
    {
        ["stockstatus"] = "Stock status",
        ["stocksales"] = "Stock & sales analysis",
        ["itemdaybook"] = "Item day book",
        ["grossprofit"] = "Today's gross profit",
        ["grossprofit.bill"] = "Gross profit: bill",
        ["grossprofit.item"] = "Gross profit: item",
        ["stockledger.item"] = "Stock ledger",
        ["stockbymrp"] = "Stock by MRP",
        ["oldmrp"] = "Old MRP stock",
        ["daily"] = "Daily sales", ["salereg"] = "Sale register", ["purreg"] = "Purchase register",
        ["returns"] = "Sale returns", ["items"] = "Item-wise sales & margin",
        ["categories"] = "Category-wise", ["stock"] = "Stock position", ["lowstock"] = "Low stock",
        ["expiry"] = "Near expiry", ["slow"] = "Slow moving", ["rack"] = "Rack wise",
        ["custdues"] = "Debtors outstanding", ["supdues"] = "Creditors outstanding",
        ["gst"] = "GST summary", ["paymodes"] = "Mode of payment",
        ["daybook"] = "Day book", ["cashbook"] = "Cash book", ["bankbook"] = "Bank book", ["tb"] = "Trial balance", ["pl"] = "Profit & loss",
        ["ledger"] = "Party ledger", ["stockledger"] = "Stock ledger",
        ["audit"] = "Audit log", ["cutover"] = "Cut-over reconciliation", ["deliveries"] = "Deliveries",
        ["account"] = "Ledger book",
        ["salereg.accounts"] = "Sale register: accounts", ["salereg.rates"] = "Sale register: by GST rate", ["salereg.days"] = "Sale register: days", ["salereg.bills"] = "Sale register: bills",
        ["purreg.accounts"] = "Purchase register: accounts", ["purreg.rates"] = "Purchase register: by GST rate", ["purreg.days"] = "Purchase register: days", ["purreg.bills"] = "Purchase register: bills",
        ["custdues.party"] = "Party wise outstanding", ["supdues.party"] = "Creditors: party wise",
        ["custageing"] = "Ageing", ["supageing"] = "Creditors: ageing", ["dues.bills"] = "Bills due",
        ["ledger.monthly"] = "Ledger: month by month", ["ledger.daily"] = "Ledger: day by day", ["ledger.summary"] = "Ledger: summary",
        ["cashbank"] = "Cash & bank book",
        ["book.day"] = "Day book", ["book.sale"] = "Sale book", ["book.sales"] = "Sales and returns",
        ["book.purchase"] = "Purchase book", ["book.receipt"] = "Receipt book", ["book.payment"] = "Payment book",
        ["book.contra"] = "Contra book", ["book.cn"] = "Credit notes (sale returns)", ["book.dn"] = "Debit notes (purchase returns)",
        ["book.ledgers"] = "Ledger day book", ["book.journal"] = "Journal book", ["book.notes"] = "Debit / Credit note book",
        ["sum.party"] = "Party wise sales", ["sum.company"] = "Company wise sales", ["sum.operator"] = "Operator wise sales", ["sum.item"] = "Item wise sales",
        ["coll.operator"] = "Collection entry summary", ["coll.party"] = "Party collection",
        ["upi"] = "UPI collection", ["pending"] = "Pending C/N, D/N, advances",
        ["cash.above"] = "Cash transaction above", ["cash.party"] = "Party cash receipt", ["cash.supplier"] = "Supplier cash payment",
        ["gst-registers"] = "Tax Registers & Summaries", ["gst-checks"] = "Internal Audit (GST checks)", ["gst-rates"] = "GST Tax Rates", ["gst-hub"] = "GST Register & Returns", ["gst-misc"] = "Misc. GST Returns",
        ["gst-duties"] = "Duties & Taxes",
        ["gst-sales"] = "Sales tax register", ["gst-purchases"] = "Purchase tax register",
        ["gst-rate"] = "Summary by GST rate", ["gst-rate-month"] = "Summary by GST rate and month", ["gst-hsn"] = "HSN summary",
        ["gst-salepur"] = "Sale & purchase summary", ["gst-trading"] = "Tax% wise trading", ["gst-reconcile"] = "GST registers against the returns",
        ["gst-cmp08"] = "CMP-08", ["gst-gstr4"] = "GSTR-4",
        ["logins"] = "Operator login history", ["unchecked"] = "Unchecked vouchers", ["logbook"] = "Operator logbook",
    };

    /// <summary>Whether the key is one of the GST reports.</summary>
    public static bool IsGst(string key) => GstReports.Keys.Contains(key);

    /// <summary>
    /// Signed() is evaluated as an argument before each service call, so a missing session stops
    /// the GST report before any query runs.
    /// </summary>
    private Session Signed() => Session ?? throw new PrilarexException("Sign in first: the GST reports are read for the person signed in.");

    /// <summary>The status words a GST report leaves beside its table.</summary>
    private string? _gstWords;

    /// <summary>Reads a GST report for the dates; the hub and GSTR-4 set the dates they cover.</summary>
    private async Task<ReportTable?> GstTableAsync(string key, DateOnly from, DateOnly to)
    {
        // Cleared first so that status words from an earlier GST report never stay beside a report
        // that sets none of its own.
        _gstWords = null;
        var service = GstRegisters.Service(Services);
        // The side is read from the argument for every key, even for the cases that do not use it.
        var side = GstReports.SideOf(Arg);
        switch (key)
        {
            // The registers menu is built here without a service query, and its status words come
            // from the same side and buyers.
            case "gst-registers":
                var buyers = GstReports.BuyersOf(Arg);
                _gstWords = GstReports.MenuStatus(side, buyers);
                return GstReports.MenuTable(side, buyers, from, to);
            case "gst-misc":
                _gstWords = "Choose a return, then press Enter. CMP-08 is for the quarter of the To date; GSTR-4 for the GST year of the To date.";
                // The misc returns menu depends only on the To date.
                return GstReports.MiscTable(to);
            case "gst-purchases":
            case "gst-sales":
            {
                // The level takes its side, format, buyers and party from the key and the
                // argument, and the register is read at exactly that level before being linked to
                // it.
                var level = new GstLevel(key, Arg, from, to);
                var register = await service.TaxRegisterAsync(level.Side, level.Format, level.Buyers, from, to, level.Party);
                return GstReports.Linked(level, register);
            }
            case "gst-duties":
            {
                var level = new GstLevel(key, Arg, from, to);
                var duties = await service.DutiesAndTaxesAsync(from, to);
                return GstReports.Linked(level, duties);
            }
            case "gst-rate":
                // The last flag is false here and true for the month-wise key, and that is the
                // only difference between the two summaries.
                return await service.RateSummaryAsync(side, from, to, false);
            case "gst-rate-month":
                return await service.RateSummaryAsync(side, from, to, true);
            case "gst-hsn":
                return await service.HsnSummaryAsync(side, from, to);
            case "gst-salepur":
                return await service.SalePurchaseSummaryAsync(from, to);
            case "gst-trading":
                return await service.TaxTradingAsync(from, to);
            case "gst-reconcile":
                // The reconciliation is read for the signed-in person and then laid out as a match
                // table over the same dates.
                return GstRegisterService.MatchTable(await service.ReconcileAsync(Signed(), from, to), from, to);
            case "gst-rates":
                return await service.TaxRatesAsync(GstReports.FilterOf(Arg));
            case "gst-checks":
            {
                var audit = await service.ChecksAsync(Signed(), from, to);
                // The checks return their own words, and those words become the status shown
                // beside the table.
                _gstWords = audit.Words;
                return audit.Table();
            }
            case "gst-hub":
            {
                // The hub covers the GST year that holds the From date, and From is then moved
                // back to that year's first day so the screen names the dates it actually covers.
                var hub = await service.HubAsync(Signed(), GstRegisters.FyStart(from));
                From = GstRegisters.Day(hub.FyStart);
                return GstReports.HubRows(hub);
            }
            case "gst-cmp08":
                return GstRegisterService.Cmp08Table(await service.Cmp08Async(Signed(), from, to));
            case "gst-gstr4":
            {
                // GSTR-4 is read for the GST year of the From date. From then becomes the year's
                // start and To becomes one year later less a day, so the range is exactly that
                // year.
                var fy = GstRegisters.FyStart(from);
                var table = GstRegisterService.Gstr4Table(await service.Gstr4Async(Signed(), fy));
                From = GstRegisters.Day(fy);
                To = GstRegisters.Day(fy.AddYears(1).AddDays(-1));
                return table;
            }
            default:
                // Keys this method does not know give no table.
                return null;
        }
    }

    /// <summary>The GST reports' own keys, beyond the report's.</summary>
    public IReadOnlyList<KeyHint> GstKeys => Key switch
    {
        "gst-registers" => [new KeyHint("F4", "All / B2B / B2C"), new KeyHint("F6", "Sales / purchases")],
        "gst-purchases" or "gst-sales" =>
            [new KeyHint("F4", "All / B2B / B2C"), .. new GstLevel(Key, Arg, default, default).Party is not null ? [] : new[] { new KeyHint("F6", "Sales / purchases") }],
        "gst-rate" or "gst-rate-month" or "gst-hsn" => [new KeyHint("F6", "Sales / purchases")],
        "gst-rates" => [new KeyHint("F4", "Filter")],
        "gst-hub" => [new KeyHint("F5", "Sent to CA"), new KeyHint("F6", "Register"), new KeyHint("F7", "Problems")],
        _ => [],
    };

    /// <summary>
    /// Handles F4 and F6 on the GST reports. It returns false to leave the key to other handlers,
    /// and true once the key is used, even when all it does is set a status message.
    /// </summary>
    public async Task<bool> GstKeyAsync(KeyInput k)
    {
        // Because && binds tighter than ||, any modifier, Num Lock being off, or a key other than
        // F4 or F6 rejects the input.
        if (k.Ctrl || k.Alt || k.Shift || k.NumLockOff || k.Key != K.F4 && k.Key != K.F6) return false;
        if (!IsGst(Key)) return false;
        // On a tax register the side, format, buyers and party are read from the argument.
        var level = Key is "gst-sales" or "gst-purchases" ? new GstLevel(Key, Arg, default, default) : null;
        // Both start as the current key and argument. Each branch below changes one of them: words
        // for an argument change, shown for a switch to the other register.
        var (shown, words) = (Key, Arg);
        if (k.Key == K.F4)
        {
            if (level is not null)
            {
                // On a register, F4 steps the buyers to the next choice and keeps the side, format
                // and party. The dates are left as default because only the resulting argument is
                // used.
                words = GstLevel.Register(level.Side, level.Format,
                    GstReports.NextBuyers(level.Buyers), default, default, level.Party).Arg;
            }
            else if (Key == "gst-registers")
            {
                var buyers = GstReports.NextBuyers(GstReports.BuyersOf(Arg));
                // Choosing All passes null instead of a word, and any other choice is written in
                // lower case.
                words = GstReports.With(Arg, "buyers",
                    buyers == GstBuyers.All ? null : buyers.ToString().ToLowerInvariant());
            }
            else if (Key == "gst-rates")
            {
                var filter = GstReports.NextFilter(GstReports.FilterOf(Arg));
                words = GstReports.With(Arg, "filter", filter == GstRateFilter.All ? null : filter.ToString());
            }
            else
            {
                return false;
            }
        }
        else if (level is not null)
        {
            // A register narrowed to one party has no counterpart on the other side, so F6 only
            // explains how to go back, and the key still counts as handled.
            if (level.Party is not null) { Status = "This register is for one party. Esc back to the parties, then F6."; return true; }
            // On a register, F6 swaps the report key between the sales and purchases registers and
            // keeps the argument.
            shown = level.Side == GstSide.Sales ? "gst-purchases" : "gst-sales";
        }
        else if (Key is "gst-registers" or "gst-rate" or "gst-rate-month" or "gst-hsn")
        {
            // On the menu and the summaries, F6 flips the side inside the argument: sales becomes
            // "purchases", and purchases goes back to null.
            words = GstReports.With(Arg, "side", GstReports.SideOf(Arg) == GstSide.Sales ? "purchases" : null);
        }
        else if (Key == "gst-hub") return false;
        else
        {
            // Any other GST report takes F6 only to explain where the key works.
            Status = "F6 switches between sales and purchases on a tax register or summary.";
            return true;
        }
        // The cursor stays on the row it was on where the new table still holds it.
        var was = Index >= 0 && Index < Shown.Count ? Shown[Index] : null;
        var (shownWas, tableWas, argWas, indexWas) = (Key, Table, Arg, Index);
        // The argument is set before loading so that LoadAsync reads the new choice.
        Arg = words;
        await LoadAsync(shown);
        // If the same table object is still in place after the load, no new view was read. The key
        // and argument are then put back and the cursor is left where it was.
        if (ReferenceEquals(Table, tableWas))
        {
            (Key, Arg) = (shownWas, argWas);
            return true;
        }
        // The cursor moves to the same row in the new table where it can be found there.
        Index = SameRow(Shown, was, indexWas);
        return true;
    }

    /// <summary>
    /// Finds the old row in the new rows by the first drill id the old row carries, in the order
    /// document, product, party. A row with no drill id falls back to its first cell. When nothing
    /// matches, the old index is clamped: index 7 in a table of 5 rows gives 4, and an empty table
    /// gives 0.
    /// </summary>
    private static int SameRow(IReadOnlyList<ReportRow> rows, ReportRow? was, int index)
    {
        if (rows.Count == 0) return 0;
        int IndexOf(Func<ReportRow, bool> match)
        {
            for (var i = 0; i < rows.Count; i++)
                if (match(rows[i])) return i;
            return -1;
        }
        // Only the first id the old row has is tried. A row with a document id is never matched by
        // its product or party.
        int? found = was?.DrillDocId is { } docId
            ? IndexOf(r => r.DrillDocId == docId)
            : was?.DrillProductId is { } itemId
                ? IndexOf(r => r.DrillProductId == itemId)
                : was?.DrillPartyId is { } partyId
                    ? IndexOf(r => r.DrillPartyId == partyId)
                    // A row that drills nowhere (a GST label) is marked by its own first cell.
                    : was?.Cells.Length > 0 && was.Cells[0] is { } first
                        ? IndexOf(r => r.Cells.Length > 0 && Equals(r.Cells[0], first)) : -1;
        return found is { } at && at >= 0 ? at : Math.Clamp(index, 0, rows.Count - 1);
    }

    /// <summary>Marks the dates as sent to the CA and reads the report again.</summary>
    public async Task<bool> MarkSentAsync(DateOnly from, DateOnly to, string name)
    {
        // Only the application's own exception is caught here. Its message becomes the status, the
        // method returns false, and the report is not read again.
        try
        {
            await GstRegisters.Service(Services).MarkSentToCaAsync(Signed(), from, to);
        }
        catch (PrilarexException ex) { Status = ex.Message; return false; }
        var at = Index;
        await LoadAsync(Key);
        // The cursor keeps its position, clamped into the reloaded rows, and an empty result gives
        // 0.
        Index = Math.Clamp(at, 0, Math.Max(0, Shown.Count - 1));
        Status = $"{name} marked sent to your CA. A bill of {name} saved or cancelled from now on is listed in GST › Internal Audit, and counted here under Changed since.";
        return true;
    }

    private Session OperatorSession() => Session
        ?? throw new PrilarexException("Sign in first: the operator reports are the owner's.");

    /// <summary>The hint line above everything a per-operator report said.</summary>
    private string? _operatorWords;

    /// <summary>The rows bands separate, so the grid can ring them in its own colour.</summary>
    private readonly HashSet<ReportRow> _bands = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The set compares by reference, so only the row objects that Banded created count as bands,
    /// never other rows with equal cells.
    /// </summary>
    public IReadOnlySet<ReportRow> Bands => _bands;

    /// <summary>The rows shown after the last band.</summary>
    public int Counted
    {
        // Counts the shown rows after the last band. With 10 rows and the last band at index 4,
        // that is 10 − 4 − 1 = 5. With no band the result is every row.
        get
        {
            var last = -1;
            for (var i = 0; i < Shown.Count; i++)
                if (_bands.Contains(Shown[i])) last = i;
            return Shown.Count - last - 1;
        }
    }

    /// <summary>
    /// An empty string stands for all operators throughout the operator reports.
    /// </summary>
    private string OperatorOf() => ReportArgs.Value(Arg, "operator") ?? "";

    /// <summary>The unchecked vouchers as read, with the ticks of this sitting kept among them.</summary>
    private List<ReportRow> _vouchers = [];
    /// <summary>
    /// The table as last read by the unchecked report. Ticked copies its title, columns and basis,
    /// so an unchecked read has to happen before Ticked runs.
    /// </summary>
    private ReportTable _voucherList = null!;

    /// <summary>Who made each voucher ticked this sitting.</summary>
    private readonly Dictionary<Guid, (ReportRow Row, string Who)> _ticks = [];

    /// <summary>The operators F9 steps through, the first being all of them.</summary>
    private List<string>? _operators;

    /// <summary>
    /// The hints appear only on the unchecked voucher list, the one report whose keys
    /// OperatorKeyAsync handles.
    /// </summary>
    public IReadOnlyList<KeyHint> OperatorKeys => Key == "unchecked"
        ? [new KeyHint("F2 / +", "Tick / untick"), new KeyHint("F4", "Narration"), new KeyHint("F9", "Next user")]
        : [];

    /// <summary>
    /// Shift is not rejected up front because typing '+' can need it, while F2 and F9 each check
    /// for it themselves.
    /// </summary>
    public async Task<bool> OperatorKeyAsync(KeyInput k)
    {
        if (Key != "unchecked" || k.Ctrl || k.Alt || k.NumLockOff) return false;
        // && binds tighter than ||, so the check reads: the plus key, or a '+' character, or F2
        // without Shift.
        if (k.Key == K.Plus || k.Key == K.Char && k.Ch == '+' || k.Key == K.F2 && !k.Shift)
        {
            await TickAsync();
            return true;
        }
        if (k.Key == K.F9 && !k.Shift)
        {
            await NextOperatorAsync();
            return true;
        }
        return false;
    }

    private async Task TickAsync()
    {
        // Nothing happens when the cursor is outside the voucher list or the row has no document
        // id. Index lines up with _vouchers because Ticked builds one row for each voucher, in
        // order.
        if (Index < 0 || Index >= _vouchers.Count || _vouchers[Index] is not { DrillDocId: { } id } row) return;
        // Ticking is a toggle: a voucher already ticked this sitting is unticked.
        var tick = !_ticks.ContainsKey(id);
        try
        {
            // The tick is stored through the query service first, and local state changes only
            // after that call returns.
            var done = await Services.Queries.TickVoucherAsync(OperatorSession(), id, tick);
            if (tick)
            {
                // The operator stored is the filter in force at the time, so "" when all operators
                // are listed. KeepTicks shows the row again only under that same filter or under
                // all.
                _ticks[id] = (row, OperatorOf());
                // The time of the check is turned into shop time and written in invariant
                // day-month-year and 24-hour form.
                var local = ShopTime.Local(done.At, await Services.TimeZoneAsync());
                Status = $"Ticked {done.DocNo}: checked by {done.By} on {local.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)} at {local.ToString("HH:mm", CultureInfo.InvariantCulture)}.";
            }
            else
            {
                _ticks.Remove(id);
                Status = $"Tick taken off {done.DocNo}.";
            }
            var at = Index;
            // The table is rebuilt from the kept list rather than read again, so a ticked row
            // stays where it was with its check mark.
            Table = Ticked();
            // After a tick the cursor steps down one row but stops at the last one, so ticks can
            // be made in a run. After an untick it stays put.
            Index = tick ? Math.Min(at + 1, _vouchers.Count - 1) : at;
        }
        catch (Exception ex) when (ex is PrilarexException or IOException) { Status = ex.Message; }
    }

    private async Task NextOperatorAsync()
    {
        try
        {
            // The operator list is read once and kept. Its first entry, "", stands for all
            // operators.
            _operators ??= ["", .. (await OperatorNames.ChoicesAsync(Services)).Select(c => c.Value)];
            var at = _operators.IndexOf(OperatorOf());
            // An operator not in the list gives index −1 and wraps to all. With the list ["", A,
            // B] and B chosen, (2 + 1) % 3 = 0, which is all again.
            Arg = OperatorReports.With(Arg, "operator", _operators[(at + 1) % _operators.Count]);
            await LoadAsync(Key);
            Index = 0;
        }
        catch (Exception ex) when (ex is PrilarexException or IOException) { Status = ex.Message; }
    }

    /// <summary>The unchecked vouchers as read, with the vouchers ticked this sitting put back among them where they fall within the dates.</summary>
    private List<ReportRow> KeepTicks(List<ReportRow> read, DateOnly from, DateOnly to, string who)
    {
        // A ticked voucher that the fresh read still lists as unticked loses its local tick, so it
        // appears only once.
        foreach (var r in read)
            if (r.DrillDocId is { } id) _ticks.Remove(id);
        // The dates are put in order first, so a reversed range still selects the ticked rows.
        var (first, last) = from <= to ? (from, to) : (to, from);
        var rows = new List<ReportRow>(read);
        // In day order among the unticked ones, after the last of their day.
        foreach (var r in _ticks.Values.Where(x => x.Row.Cells[0] is DateOnly d && d >= first && d <= last && (who == "" || x.Who == who))
                                .Select(x => x.Row).OrderBy(r => (DateOnly)r.Cells[0]!).ToList())
        {
            var day = (DateOnly)r.Cells[0]!;
            // Each ticked row goes after the last row dated on or before its day, including ticked
            // rows placed earlier. When no such row exists, FindLastIndex returns −1 and the row
            // goes first.
            rows.Insert(rows.FindLastIndex(x => x.Cells[0] is DateOnly d && d <= day) + 1, r);
        }
        return rows;
    }

    /// <summary>A signed-in-now band above the work done.</summary>
    private ReportTable Banded(ReportTable now, ReportTable work)
    {
        // A band row is its words followed by nulls out to the width of the work table, so it
        // lines up with the columns.
        var width = work.Columns.Count;
        ReportRow Band(string words)
        {
            var row = new ReportRow([words, .. new object[width - 1]]);
            _bands.Add(row);
            return row;
        }
        var banded = new ReportTable { Title = work.Title, Columns = work.Columns, Basis = work.Basis };
        banded.Rows.Add(Band("Signed in now"));
        // Each signed-in row is written as four cells: a blank, the third and first cells of the
        // signed-in row, and then a sentence built from its second and fourth.
        foreach (var w in now.Rows)
            banded.Rows.Add(new ReportRow([
                null, w.Cells[2], w.Cells[0],
                $"Signed in on {w.Cells[1]}, {(w.Cells[3] is string last && last.Length > 0 ? "last entry " + last : "nothing entered since")}",
            ]));
        // An empty signed-in list still gets one line, so the first band never sits directly on
        // the second.
        if (now.Rows.Count == 0)
            banded.Rows.Add(new ReportRow([null, null, null, "No one is signed in now."]));
        banded.Rows.Add(Band("Work done"));
        banded.Rows.AddRange(work.Rows);
        return banded;
    }

    /// <summary>The voucher list as shown: the check column in front.</summary>
    private ReportTable Ticked()
    {
        var listed = _voucherList;
        // The check column goes in front, which moves every read cell one place to the right.
        var table = new ReportTable { Title = listed.Title, Columns = [new("✓", ColKind.Text), .. listed.Columns], Basis = listed.Basis };
        foreach (var r in _vouchers)
            table.Rows.Add(new ReportRow(
                [r.DrillDocId is { } id && _ticks.ContainsKey(id) ? "✓" : "", .. r.Cells],
                r.DrillDocId, DrillPartyId: r.DrillDocId is null ? r.DrillPartyId : null,
                Note: r.Cells.Length > 3 ? r.Cells[3] as string ?? "" : ""));
        return table;
    }

    private async Task<ReportTable?> OperatorTableAsync(string key, DateOnly from, DateOnly to)
    {
        // The words and bands are reset on every read, so nothing from an earlier operator report
        // carries over.
        _operatorWords = null;
        _bands.Clear();
        var who = OperatorOf();
        try
        {
            switch (key)
            {
                // The unticked vouchers, with the ones ticked this sitting kept in their place.
                case "unchecked":
                {
                    var read = await Services.Queries.UncheckedVouchersAsync(OperatorSession(), from, to, who);
                    _vouchers = KeepTicks(read.Rows, from, to, who);
                    _voucherList = read;
                    // The count covers only the vouchers the server still lists as unticked, not
                    // the ticked rows kept among them.
                    var count = read.Rows.Count;
                    _operatorWords = count != 0
                        ? $"{count} unticked voucher{(count == 1 ? "" : "s")}{(who == "" ? "." : $" made by {who}.")}"
                        : who == "" ? "No unticked vouchers in these dates." : $"No unticked vouchers made by {who} in these dates.";
                    return Ticked();
                }
                case "logins":
                {
                    var rows = await Services.Setup.LoginHistoryAsync(OperatorSession(), from, to, who);
                    // When there are rows, only a chosen operator gets a note. When there are
                    // none, the words name the operator if one is chosen.
                    _operatorWords = rows.Rows.Count > 0 ? who == "" ? "" : $"Operator: {who}." :
                        who == "" ? "No sign-ins in these dates." : $"No sign-ins by {who} in these dates.";
                    return rows;
                }
                // What each operator did, with the times narrowed, and who is signed in now above it.
                case "logbook":
                {
                    var text = ReportArgs.Value(Arg, "timefrom") ?? "";
                    var until = ReportArgs.Value(Arg, "timeto") ?? "";
                    // A time that does not parse gives no table, just the words explaining the
                    // format.
                    if (!ReportOption.TryTime(text, out var fromTime) || !ReportOption.TryTime(until, out var toTime))
                    {
                        _operatorWords = "Times as hh:mm, 24-hour (for example 14:30), or leave them blank for the whole day.";
                        return null;
                    }
                    var session = OperatorSession();
                    // Who is signed in now stands above what the dates read.
                    var now = await Services.Setup.SignedInNowAsync(session);
                    var work = await Services.Setup.OperatorLogbookAsync(session,
                        new LogbookQuery(from, to, who, fromTime, toTime));
                    // The work table's own basis text takes precedence over the entry count.
                    var words = work.Basis != "" ? work.Basis
                        : work.Rows.Count > 0 ? $"{work.Rows.Count} entr{(work.Rows.Count == 1 ? "y" : "ies")}." : "Nothing in these dates and times.";
                    var person = who == "" ? "" : $" Operator: {who}.";
                    // Blank times stand for the day's ends. An empty from time with "18:00" reads
                    // " Time 00:00 to 18:00."
                    var times = text == "" && until == "" ? "" : $" Time {(text == "" ? "00:00" : text)} to {(until == "" ? "23:59" : until)}.";
                    _operatorWords = words + person + times;
                    return Banded(now, work);
                }
            }
            // Keys that are not operator reports give no table.
            return null;
        }
        catch (IOException ex)
        {
            _operatorWords = ex.Message;
            return null;
        }
    }

    public static bool IsStock(string key) => StockReports.Keys.Contains(key);

    /// <summary>Reads a stock report; cost figures only for a viewer who sees costs.</summary>
    private static async Task<ReportTable?> StockTableAsync(AppServices services, string key, string arg, DateOnly from, DateOnly to, Session? viewer)
    {
        var reports = services.Reports;
        var a = StockArgs.Parse(arg);
        // A null viewer sees costs. Otherwise CostRule decides, and the cost-aware reports pass
        // that answer to ToTable.
        var sees = viewer is null || CostRule.Sees(viewer);
        return key switch
        {
            "stockstatus" => (await reports.StockStatusAsync(to, a.Rate, a.By, a.Group, a.Company, a.All)).ToTable(sees),
            "stocksales" => (await reports.StockSalesAnalysisAsync(from, to, a.Rate, a.By, a.Group, a.Company, a.All)).ToTable(sees),
            "itemdaybook" => (await reports.ItemDayBookAsync(from, to, a.Item)).ToTable(sees),
            "grossprofit" => (await reports.GrossProfitAsync(from, to, a.ByItem, null, null)).ToTable(),
            "grossprofit.bill" => a.Bill is { } bill ? (await reports.GrossProfitAsync(from, to, false, bill, null)).ToTable() : null,
            "grossprofit.item" => a.Item is { } item ? (await reports.GrossProfitAsync(from, to, false, null, item)).ToTable() : null,
            "stockledger.item" => a.Item is { } product ? await reports.StockLedgerAsync(product, from, to) : null,
            "stockbymrp" => (await reports.StockByMrpAsync(to, false)).ToTable(sees),
            "oldmrp" => (await reports.StockByMrpAsync(to, true)).ToTable(sees),
            _ => null,
        };
    }

    /// <summary>The stock keys' own keys: the rate the amounts are valued at, and for the two sales reports the shape and the lines.</summary>
    public IReadOnlyList<KeyHint> StockKeys
    {
        get
        {
            // The hints are worked out from the parsed argument, so each label names the next
            // choice rather than the current one.
            var a = StockArgs.Parse(Arg);
            return Key switch
            {
                "stockstatus" or "stocksales" => [new KeyHint("F4", "Value at " + StockReports.RateWord(NextRate(a.Rate))),
                    .. Narrowed(a) ? [] : new[] { new KeyHint("F5", "By " + StockReports.ByWord(NextBy(a.By))) },
                    new KeyHint("F7", a.All ? "Leave out discontinued" : "Show all items")],
                "grossprofit" => [new KeyHint("F5", a.ByItem ? "By bill" : "By item")],
                _ => [],
            };
        }
    }

    /// <summary>
    /// The rate cycles through four values and wraps, so the fourth value is followed by the first.
    /// </summary>
    private static StockRate NextRate(StockRate r) => (StockRate)(((int)r + 1) % 4);
    /// <summary>
    /// Likewise, the shape cycles through three values.
    /// </summary>
    private static StockBy NextBy(StockBy b) => (StockBy)(((int)b + 1) % 3);

    /// <summary>Naming a group or a manufacturer already answers the question the shape asks, so the key steps out of the way there.</summary>
    private static bool Narrowed(StockArgs a) => a.Group is not null || a.Company is not null;

    public async Task<bool> StockKeyAsync(KeyInput k)
    {
        // Any modifier, or a report that is not a stock report, leaves the key to other handlers.
        if (k.Ctrl || k.Alt || k.Shift || !IsStock(Key)) return false;
        var a = StockArgs.Parse(Arg);
        var next = (Key, k.Key) switch
        {
            ("stockstatus" or "stocksales", K.F4) => a with { Rate = NextRate(a.Rate) },
            ("stockstatus" or "stocksales", K.F5) => Narrowed(a) ? null : a with { By = NextBy(a.By) },
            ("stockstatus" or "stocksales", K.F7) => a with { All = !a.All },
            ("grossprofit", K.F5) => a with { ByItem = !a.ByItem },
            _ => null,
        };
        if (next is null) return false;
        // The new choices are written back into the argument, the report is read again, and the
        // cursor goes to the top.
        Arg = next.ToArg();
        await LoadAsync(Key);
        Index = 0;
        return true;
    }

    /// <summary>The heading's noun for what a row of a stock report is.</summary>
    public static (string Singular, string Plural) StockNoun(string key, string arg) => key switch
    {
        "stockstatus" or "stocksales" => StockArgs.Parse(arg).By switch
        {
            StockBy.Group => ("group", "groups"),
            StockBy.Company => ("company", "companies"),
            _ => ("item", "items"),
        },
        "grossprofit" => StockArgs.Parse(arg).ByItem ? ("item", "items") : ("bill", "bills"),
        "grossprofit.bill" => ("item", "items"),
        "grossprofit.item" => ("bill", "bills"),
        "stockbymrp" or "oldmrp" => ("item", "items"),
        _ => ("entry", "entries"),
    };

    /// <summary>Whether the report has balance columns the balance-only switch can act on.</summary>
    public bool HasBalances => Table is not null && BalanceColumns.ContainsKey(Key);

    /// <summary>Shows only the rows with a balance, or all rows.</summary>
    public void ShowBalanceOnly(bool on)
    {
        // Turning the switch on for a report with no balance columns forces it off and explains
        // why.
        if (on && !HasBalances)
        {
            BalanceOnly = false;
            Status = "This report has no balances to leave out. F10 works in outstanding, stock and trial balance reports.";
            return;
        }
        BalanceOnly = on;
        if (Table is not null)
            Status = on ? $"Balance only: {Shown.Count} of {Table.Rows.Count} rows. F7 shows all." : $"All rows: {Table.Rows.Count}.";
    }

    /// <summary>The balance columns of each report key, by column name.</summary>
    private static readonly Dictionary<string, string[]> BalanceColumns = new()
    {
        ["custdues"] = new[] { "Due" }, ["supdues"] = new[] { "Due" },
        ["stock"] = new[] { "In stock" }, ["lowstock"] = new[] { "In stock" }, ["rack"] = new[] { "In stock" }, ["slow"] = new[] { "In stock" },
        ["tb"] = new[] { "Debit", "Credit" },
    };

    /// <summary>The report as read; <see cref="Shown"/> holds the rows the grid shows.</summary>
    [ObservableProperty] private ReportTable? _table;
    // Re-shown the moment a new table arrives, and the moment the balance-only switch moves.
    partial void OnTableChanged(ReportTable? value) => Reshow();
    /// <summary>
    /// Reshow reads Key when it runs, so the balance columns are those of the key current at that
    /// moment.
    /// </summary>
    partial void OnBalanceOnlyChanged(bool value) => Reshow();
    public IReadOnlyList<ReportRow> Shown { get; private set; } = [];
    private void Reshow()
    {
        if (Table is null) { Shown = []; return; }
        // Balance columns are matched by name, and names missing from the table are dropped.
        var columns = BalanceColumns.GetValueOrDefault(Key)?
            .Select(n => Table.Columns.ToList().FindIndex(c => c.Name == n)).Where(i => i >= 0).ToList() ?? [];
        // A row stays if any balance column holds a non-zero decimal, and cells that are not
        // decimals count as zero. A trial balance row with Debit 0 and Credit 250 stays. When no
        // balance column is found, every row shows even with the switch on.
        Shown = BalanceOnly && columns.Count > 0
            ? Table.Rows.Where(r => columns.Any(i => r.Cells[i] is decimal d && d != 0)).ToList()
            : Table.Rows;
    }

    /// <summary>Applies the report's own switches: balance only, or all rows. The action is returned for the window.</summary>
    public string HandleKey(KeyInput k)
    {
        // The action is returned whatever it is, so the window can act on the keys this screen
        // does not handle.
        var action = ScreenKeys.Report.Find(k);
        if (action == "balance-only") ShowBalanceOnly(!BalanceOnly);
        else if (action == "all") ShowBalanceOnly(false);
        return action;
    }

    [ObservableProperty] private string _key = "", _from = "", _to = "", _arg = "", _status = "";
    [ObservableProperty] private int _index;
    [ObservableProperty] private bool _balanceOnly;

    /// <summary>Shows one way of dividing the ledger for this account and dates; blank shows the transactions themselves.</summary>
    private Task<ReportTable> LedgerViewAsync((string Code, Guid? PartyId, string Rate) lg, string view, DateOnly f, DateOnly t)
    {
        // Any view other than the three divided ones gives the plain transaction ledger.
        var option = view switch
        {
            "ledger.monthly" => LedgerView.Monthly,
            "ledger.daily" => LedgerView.Daily,
            "ledger.summary" => LedgerView.Summary,
            _ => LedgerView.Ledger,
        };
        // An argument that parses as a rate reads the rate ledger. Otherwise the account code and
        // party are used.
        return LedgerRef.TryRate(lg.Rate, out var type, out var supply, out var margin)
            ? Services.Reports.RateLedgerViewAsync(type, supply, margin, f, t, option)
            : Services.Reports.LedgerViewAsync(lg.Code, f, t, lg.PartyId, option);
    }

    /// <summary>Saves the report as a CSV file in the folder and returns its path.</summary>
    public async Task<string> ExportCsvAsync(string folder)
    {
        // With no table, nothing is written and the returned path is empty.
        if (Table is null) return "";
        Directory.CreateDirectory(folder);
        // The name is the report title, or the key if there is no title, plus the time to the
        // minute, with '/' and ':' replaced so the name is usable. A second export of the same
        // report within a minute gets the same name and replaces the first file.
        var file = Path.Combine(folder, $"{Titles.GetValueOrDefault(Key, Key)} {DateTime.Now:yyyy-MM-dd HHmm}.csv".Replace('/', '-').Replace(':', '-'));
        // The file is UTF-8 with a byte-order mark, which covers non-ASCII text such as the check
        // mark.
        await File.WriteAllTextAsync(file, Table.ToCsv(), new UTF8Encoding(true));
        Status = "Saved " + file;
        return file;
    }

    private Task<Party?> PartyAsync(Guid id) => Services.Queries.PartyAsync(id);

    /// <summary>The ledger the argument names: an account, a rate, or a party; null where it names none.</summary>
    private async Task<(string Code, Guid? PartyId, string Rate)?> LedgerAsync()
    {
        // The argument is tried in a fixed order: account, then rate, then party. Only after all
        // three is the screen's own PartyId used.
        if (LedgerRef.TryAccount(Arg, out var code)) return (code, null, "");
        if (LedgerRef.TryRate(Arg, out var type, out _, out _))
        {
            // A purchase rate ledger needs the purchase register right. The table is cleared
            // before throwing so the earlier figures are not left on screen.
            if (type == DocType.Purchase && Session is { } viewer && !CostRule.SeesReport(viewer, "purreg"))
            {
                Table = null;
                throw new PrilarexException("Only the owner or a manager sees purchase costs.");
            }
            return ("", null, Arg);
        }
        var party = LedgerRef.TryParty(Arg, out var id) ? id : PartyId;
        if (party is null) return null;
        var p = await PartyAsync(party.Value);
        if (p is null) return null;
        // The party's kind decides whether its ledger shows costs to this viewer.
        if (Session is { } session && !CostRule.SeesReport(session, "ledger", p.Kind))
        {
            Table = null;
            throw new PrilarexException("Only the owner or a manager sees purchase costs.");
        }
        // Customers are read under code "1100" and every other party kind under "2000", with the
        // party id narrowing the ledger.
        return (p.Kind == PartyKind.Customer ? "1100" : "2000", party.Value, "");
    }
}
