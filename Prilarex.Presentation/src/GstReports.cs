/*
 * Builds the GST menus and links each row of a report table to the report that Enter opens, as a
 * DrillTo with a key, an argument and a date range. The argument strings are read through
 * ReportArgs into side, buyers and rate filter, and With rebuilds them. MenuTable picks a target
 * for each register view. MiscTable takes the CMP-08 and GSTR-4 periods from the To date. Linked
 * and HubRows attach targets to tables that GstRegisterService builds, and Noun gives the words
 * for counting each report's rows.
 */
using Prilarex.Core;
using Prilarex.Data.Services;
using Prilarex.Data;

namespace Prilarex.Presentation;

// The GST reports: the tax registers and summaries, and the quarter and year returns; each row
// opens the report beneath it.
public static class GstReports
{
    /// <summary>
    /// Report keys, each also listed in Keys with the register keys gst-sales, gst-purchases and
    /// gst-duties that are written there as literals.
    /// </summary>
    public const string Registers = "gst-registers";
    public const string Checks = "gst-checks";
    public const string Rates = "gst-rates";
    public const string Hub = "gst-hub";
    public const string Misc = "gst-misc";

    /// <summary>
    /// Keys of the summaries and returns that MenuTable, MiscTable and HubRows drill into.
    /// </summary>
    public const string ByRate = "gst-rate";
    public const string ByRateMonth = "gst-rate-month";
    public const string Hsn = "gst-hsn";
    public const string SalePurchase = "gst-salepur";
    public const string Trading = "gst-trading";
    public const string Reconcile = "gst-reconcile";
    public const string Cmp08 = "gst-cmp08";
    public const string Gstr4 = "gst-gstr4";

    /// <summary>
    /// MenuStatus adds a sentence to this when the side is purchases or the buyers are not All.
    /// </summary>
    public const string MenuWords =
        "Choose a register or summary, then press Enter. F2 changes the dates; F4 all bills, B2B or B2C; F6 sales or purchases.";

    public const string MiscWords =
        "Choose a return, then press Enter. CMP-08 is for the quarter of the To date; GSTR-4 for the GST year of the To date.";

    /// <summary>
    /// Only the exact, case-sensitive value "purchases" gives Purchases; no value or any other
    /// value gives Sales.
    /// </summary>
    public static GstSide SideOf(string arg) =>
        ReportArgs.Value(arg, "side") == "purchases" ? GstSide.Purchases : GstSide.Sales;

    /// <summary>
    /// The parse ignores case. IsDefined turns away numeric text such as "7", which TryParse
    /// accepts as an undefined value, so that also falls back to All, as does a missing value.
    /// </summary>
    public static GstBuyers BuyersOf(string arg) =>
        Enum.TryParse(ReportArgs.Value(arg, "buyers"), true, out GstBuyers b) && Enum.IsDefined(b)
            ? b : GstBuyers.All;

    public static GstRateFilter FilterOf(string arg) =>
        Enum.TryParse(ReportArgs.Value(arg, "filter"), true, out GstRateFilter f) && Enum.IsDefined(f)
            ? f : GstRateFilter.All;

    /// <summary>
    /// Replaces any name= token with name=value, or removes it when value is null; the other tokens
    /// keep their order and the new one goes last, so With("side=sales;x", "side", "purchases")
    /// gives "x;side=purchases".
    /// </summary>
    internal static string With(string? arg, string name, string? value)
    {
        // The prefix includes the '=', so a bare flag spelled like name, or a longer name such as
        // "sides=", is kept; empty tokens from doubled ';' are dropped.
        var tokens = (arg ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !x.StartsWith(name + "=", StringComparison.Ordinal)).ToList();
        if (value != null) tokens.Add(name + "=" + value);
        return string.Join(';', tokens);
    }

    // The next buyers (F4) and the next rate filter, each in turn and round again.
    internal static GstBuyers NextBuyers(GstBuyers b) => b == GstBuyers.All ? GstBuyers.B2b
        : b == GstBuyers.B2b ? GstBuyers.B2c : GstBuyers.All;

    /// <summary>
    /// Cycles All, NoHsn, RateNotOnList, DiffersFromGroup and back to All (the checks the rates
    /// report knows); an unknown value restarts at All.
    /// </summary>
    internal static GstRateFilter NextFilter(GstRateFilter f) => f == GstRateFilter.All ? GstRateFilter.NoHsn
        : f == GstRateFilter.NoHsn ? GstRateFilter.RateNotOnList
        : f == GstRateFilter.RateNotOnList ? GstRateFilter.DiffersFromGroup : GstRateFilter.All;

    private static string BuyersWords(GstBuyers b) => b switch
    {
        GstBuyers.B2b => "B2B bills only (a GSTIN on the bill)",
        GstBuyers.B2c => "B2C bills only (no GSTIN on the bill)",
        _ => "all bills",
    };

    /// <summary>
    /// Purchases with B2b gives MenuWords plus " The registers show purchases, B2B bills only (a
    /// GSTIN on the bill)."; Sales with B2c leaves out "purchases, "; Purchases with All ends " The
    /// registers show purchases."
    /// </summary>
    internal static string MenuStatus(GstSide side, GstBuyers buyers) =>
        side == GstSide.Sales && buyers == GstBuyers.All ? MenuWords
        : MenuWords + " The registers show " +
          (side == GstSide.Purchases ? "purchases" : "") +
          (side == GstSide.Purchases && buyers != GstBuyers.All ? ", " : "") +
          (buyers == GstBuyers.All ? "." : BuyersWords(buyers) + ".");

    /// <summary>
    /// Keys A to F reach MenuTable's default arm and are parsed as TaxRegisterFormat names, so any
    /// new key needs its own arm there or a matching enum name, or Enum.Parse throws.
    /// </summary>
    public static readonly IReadOnlyList<GstView> RegisterViews =
    [
        new("A", "Tax register A", "Bill-wise: each bill and credit note with its GST"),
        new("B", "Tax register B", "Bill-wise by GST rate: a line for each rate of a bill"),
        new("C", "Tax register C", "Day-wise totals; Enter shows the day's bills"),
        new("D", "Tax register D", "Month-wise totals; Enter shows the month's bills"),
        new("E", "Tax register E", "Party-wise: each party's bills, then its total"),
        new("F", "Tax register F", "Party-wise summary; Enter shows the party's bills"),
        new("rate", "Summary by GST rate", "Taxable value and GST at each rate"),
        new("rate-month", "Summary by GST rate and month", "The same, month by month"),
        new("hsn", "HSN summary", "Quantity, taxable value and GST for each HSN"),
        new("salepur", "Sale & purchase summary", "Sales against purchases at each GST rate"),
        new("trading", "Tax% wise trading", "Purchases, sales and margin at each GST rate"),
        new("reconcile", "Check against the returns", "The registers' totals against GSTR-1, GSTR-3B and GSTR-2, for a whole month or quarter"),
    ];

    /// <summary>
    /// MiscTable tests only for "cmp08"; every other key here drills to GSTR-4.
    /// </summary>
    public static readonly IReadOnlyList<GstView> MiscViews =
    [
        new("cmp08", "CMP-08 (every quarter)", "Composition tax on the quarter's taxable turnover"),
        new("gstr4", "GSTR-4 (every year)", "The year's purchases by supplier GSTIN, and each quarter's tax"),
    ];

    public static readonly IReadOnlySet<string> Keys = new HashSet<string>
    {
        Registers, Checks, Rates, Hub, Misc,
        "gst-sales", "gst-purchases", "gst-duties",
        ByRate, ByRateMonth, Hsn, SalePurchase, Trading, Reconcile, Cmp08, Gstr4,
    };

    internal static ReportTable MenuTable(GstSide side, GstBuyers buyers, DateOnly from, DateOnly to)
    {
        var t = new ReportTable
        {
            Title = "Tax Registers & Summaries",
            Columns = [new("Register"), new("Shows")],
        };
        // Only the rate, rate-month and HSN summaries receive the side; sale & purchase, trading
        // and reconcile get an empty argument.
        var p = side == GstSide.Purchases ? "side=purchases" : "";
        foreach (var v in RegisterViews)
        {
            // Only the lettered registers carry the buyers choice, through GstLevel.Register; the
            // summaries get the side alone, or nothing.
            var next = v.Key switch
            {
                "rate" => new DrillTo(ByRate, p, from, to),
                "rate-month" => new DrillTo(ByRateMonth, p, from, to),
                "hsn" => new DrillTo(Hsn, p, from, to),
                "salepur" => new DrillTo(SalePurchase, "", from, to),
                "trading" => new DrillTo(Trading, "", from, to),
                "reconcile" => new DrillTo(Reconcile, "", from, to),
                _ => Drill(GstLevel.Register(side, Enum.Parse<TaxRegisterFormat>(v.Key), buyers, from, to)),
            };
            t.Rows.Add(new ReportRow([v.Name, v.Shows], Next: next));
        }
        return t;
    }

    // The misc. returns: Enter opens each on the quarter or GST year the To date falls in.
    internal static ReportTable MiscTable(DateOnly to)
    {
        var t = new ReportTable { Title = "Misc. GST Returns", Columns = [new("Return"), new("Shows")] };
        // The quarter runs from its start to three months later less a day, so the range ends on
        // the quarter's last day.
        var quarter = GstRegisters.QuarterStart(to);
        // Likewise the GST year runs from its start to one year later less a day.
        var y = GstRegisters.FyStart(to);
        foreach (var v in MiscViews)
            t.Rows.Add(new ReportRow(
            [
                v.Name, v.Shows,
            ],
                Next: v.Key == "cmp08"
                    ? new DrillTo(Cmp08, "", quarter, quarter.AddMonths(3).AddDays(-1))
                    : new DrillTo(Gstr4, "", y, y.AddYears(1).AddDays(-1))));
        return t;
    }

    /// <summary>
    /// The table is changed in place and returned. Rows for which the service gives no next level
    /// keep whatever Next they already had.
    /// </summary>
    internal static ReportTable Linked(GstLevel level, ReportTable t)
    {
        for (var i = 0; i < t.Rows.Count; i++)
        {
            var next = GstRegisterService.Next(level, t.Rows[i]);
            if (next != null) t.Rows[i] = t.Rows[i] with { Next = Drill(next) };
        }
        return t;
    }

    /// <summary>
    /// A ledger level opens the report keyed "account"; any other level keeps its own report name.
    /// </summary>
    internal static DrillTo Drill(GstLevel l) => new(l.Report == "ledger" ? "account" : l.Report, l.Arg, l.From, l.To);

    // A period's summary, each row into the check for its period: CMP-08 under composition,
    // else the check against the returns.
    internal static ReportTable HubRows(GstHub hub)
    {
        var t = GstRegisterService.HubTable(hub);
        // Under the composition regime each period opens its CMP-08; under any other regime it
        // opens the check against the returns.
        var recon = hub.Regime == TaxRegime.Composition ? Cmp08 : Reconcile;
        // The loop stops at the shorter of rows and periods, so rows beyond the periods keep their
        // Next.
        for (var i = 0; i < t.Rows.Count && i < hub.Periods.Count; i++)
            t.Rows[i] = t.Rows[i] with { Next = new DrillTo(recon, "", hub.Periods[i].From, hub.Periods[i].To) };
        return t;
    }

    /// <summary>
    /// Gives the singular and plural for a count of rows. For sales and purchases a GstLevel is
    /// built with default dates only to read the format from the argument; formats B and E and
    /// unknown keys count "rows".
    /// </summary>
    public static (string One, string Many) Noun(string key, string arg) => key switch
    {
        Registers => ("register or summary", "registers and summaries"),
        Misc => ("return", "returns"),
        Checks => ("problem", "problems"),
        Rates => ("item", "items"),
        Hub => ("period", "periods"),
        "gst-duties" => ("ledger", "ledgers"),
        "gst-sales" or "gst-purchases" => new GstLevel(key, arg, default, default).Format switch
        {
            TaxRegisterFormat.A => ("bill", "bills"),
            TaxRegisterFormat.C => ("day", "days"),
            TaxRegisterFormat.D => ("month", "months"),
            TaxRegisterFormat.F => ("party", "parties"),
            _ => ("row", "rows"),
        },
        _ => ("row", "rows"),
    };
}
