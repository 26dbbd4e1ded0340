using System.Globalization;
using Prilarex.Core;
using Prilarex.Data.Services.Exports;

namespace Prilarex.Data.Services;

/// <summary>
/// The GST rules every return and register shares: return periods and their names, the place of
/// supply of a saved document, GSTIN and state code checks, the HSN digits a shop must give, and
/// the unit codes of the HSN summary. Every answer is read from what the document froze at
/// posting, so a return never recomputes a bill's tax.
/// </summary>
public static class GstCommon
{
    /// <summary>
    /// The first and last day of a calendar month, e.g. (2026, 4) gives 01-04-2026 to 30-04-2026.
    /// </summary>
    public static (DateOnly From, DateOnly To) Month(int year, int month)
    {
        var from = new DateOnly(year, month, 1);
        return (from, from.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// The GST quarter a day falls in. GST quarters are the calendar quarters (April–June,
    /// July–September, October–December, January–March), so 10-08-2026 gives 01-07-2026 to 30-09-2026.
    /// </summary>
    public static (DateOnly From, DateOnly To) Quarter(DateOnly day)
    {
        var from = new DateOnly(day.Year, (day.Month - 1) / 3 * 3 + 1, 1);
        return (from, from.AddMonths(3).AddDays(-1));
    }

    /// <summary>
    /// The return period as the GST portal writes it (MMYYYY), taken from the period's last day:
    /// a quarterly return is filed under its last month, e.g. 30-06-2026 gives "062026".
    /// </summary>
    public static string ReturnPeriod(DateOnly to) => to.ToString("MMyyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null when from and to make a whole month or a whole quarter, the only periods a GST return
    /// is filed for; otherwise what is wrong, in words.
    /// </summary>
    public static string? PeriodProblem(DateOnly from, DateOnly to)
    {
        if (to < from) return $"The To date {Day(to)} is before the From date {Day(from)}. Change the dates.";
        if ((from, to) == Month(from.Year, from.Month) || (from, to) == Quarter(from)) return null;
        var month = Month(from.Year, from.Month);
        var quarter = Quarter(from);
        return $"A GST return is for a whole month ({Day(month.From)} to {Day(month.To)}) or a whole quarter " +
               $"({Day(quarter.From)} to {Day(quarter.To)}); {Day(from)} to {Day(to)} is neither. Change the dates.";
    }

    /// <summary>
    /// A period's name for titles: "April 2026" for a whole month, "April–June 2026" for a whole
    /// quarter (the year of its last month), and the two dates for any other range.
    /// </summary>
    public static string PeriodName(DateOnly from, DateOnly to)
    {
        var en = CultureInfo.InvariantCulture.DateTimeFormat;
        if ((from, to) == Month(from.Year, from.Month))
            return $"{en.GetMonthName(from.Month)} {from.Year}";
        if ((from, to) == Quarter(from))
            return $"{en.GetMonthName(from.Month)}–{en.GetMonthName(to.Month)} {to.Year}";
        return $"{Day(from)} to {Day(to)}";
    }

    /// <summary>
    /// The invoice value above which an inter-state bill to an unregistered buyer is reported
    /// invoice by invoice (B2C large, Table 5) rather than in the B2C summary. The limit fell
    /// from ₹2,50,000 to ₹1,00,000 for bills from 1 August 2024, so the bill's own date decides.
    /// </summary>
    public static decimal B2clLimit(DateOnly billDate) => billDate < new DateOnly(2024, 8, 1) ? 250000m : 100000m;

    /// <summary>True when the GSTIN has the right shape and check character.</summary>
    public static bool GstinValid(string? gstin) => Gst.Valid(gstin?.Trim());

    /// <summary>True when the code is one of the GST state codes.</summary>
    public static bool IsStateCode(string? code) => GstStates.Valid(code);

    /// <summary>A state with its code for the returns and checks, e.g. "Maharashtra (27)", as the portal
    /// lists a place of supply by both.</summary>
    public static string StateLabel(string? code) => GstStates.WithCode(code);

    /// <summary>
    /// True when the document was made to a registered buyer, that is with the buyer's GSTIN on it.
    /// Whether that GSTIN is valid is a separate check.
    /// </summary>
    public static bool IsRegistered(Document d) => d.PartyGstin.Trim() != "";

    /// <summary>
    /// True when the document is an inter-state supply. The tax frozen on it decides: IGST or an
    /// inter-state supply type means inter-state, CGST or SGST means within the state. Only a
    /// document that carries no tax at all is judged from its buyer's GSTIN against the shop's
    /// state, since a zero-tax bill may have been saved as within the state by default.
    /// </summary>
    public static bool IsInterState(string shopState, Document d)
    {
        if (d.Igst != 0 || d.Supply == SupplyType.InterState) return true;
        if (d.Cgst != 0 || d.Sgst != 0) return false;
        var gstin = d.PartyGstin.Trim();
        return gstin.Length >= 2 && shopState != "" && gstin[..2] != shopState;
    }

    /// <summary>True when a place of supply lies outside the shop's state.</summary>
    public static bool IsInterStatePlace(string shopState, string pos) => pos != shopState;

    /// <summary>
    /// The state code a document is supplied to, or null when it cannot be told. A supply within
    /// the state is placed in the shop's own state; an inter-state one in the buyer's state: the
    /// party's own state code, else the state of the GSTIN on the bill or of the party's GSTIN,
    /// else the walk-in state typed on the bill.
    /// </summary>
    public static string? PlaceOfSupply(string shopState, Document d, Party? party)
    {
        if (!IsInterState(shopState, d)) return shopState.Trim() is { Length: > 0 } s ? s : null;
        string[] found = [party?.StateCode ?? "", GstStates.OfGstin(d.PartyGstin), GstStates.OfGstin(party?.Gstin), d.WalkInStateCode];
        return found.Select(x => x.Trim()).FirstOrDefault(x => x != "");
    }

    /// <summary>True when a place of supply was found.</summary>
    public static bool IsKnown(string? pos) => pos is { Length: > 0 };

    /// <summary>
    /// Why the place of supply of a document cannot be told, and where to put that right: the
    /// shop's state for a sale within the state, the buyer's state for an inter-state one.
    /// </summary>
    public static string UnknownStateProblem(string shopState, Document d, Party? party)
    {
        var who = d.PartyName.Trim() == "" ? d.DocNo : $"{d.DocNo} ({d.PartyName.Trim()})";
        if (!IsInterState(shopState, d))
            return $"{who}: the shop has no state code, so the place of supply is not known. Type it in Masters › Shop details & GST.";
        return party is null
            ? $"{who} is an inter-state bill, but the customer's state is not on it, so the place of supply is not known. Ask your CA how to report it."
            : $"{who} is an inter-state bill, but {party.Name} has no state code or GSTIN, so the place of supply is not known. Type the state in the party's details.";
    }

    /// <summary>
    /// True when the line was charged GST. A 0% line (nil rated, exempt or non-GST) was not; it
    /// goes to the nil and exempt tables instead of the tax tables.
    /// </summary>
    public static bool Charged(DocumentLine l) => l.TaxRate > 0;

    /// <summary>
    /// The least HSN digits a shop must give on its bills and returns, from last financial year's
    /// turnover: 4 up to ₹5 crore, 6 above it.
    /// </summary>
    public static int HsnMinDigits(decimal turnoverLastYear) => turnoverLastYear > 50000000m ? 6 : 4;

    /// <summary>
    /// Null when the HSN can be reported; otherwise what is wrong with it, worded to follow an
    /// item's name ("Sugar has no HSN code"). A code is 4, 6 or 8 digits and at least
    /// <paramref name="digits"/> long.
    /// </summary>
    public static string? HsnProblem(string? hsn, int digits)
    {
        var code = (hsn ?? "").Trim();
        if (code == "") return "has no HSN code";
        if (!code.All(char.IsAsciiDigit)) return $"has HSN \"{code}\", which is not all digits";
        if (code.Length is not (4 or 6 or 8)) return $"has HSN {code}, which is not 4, 6 or 8 digits";
        if (code.Length < digits) return $"has HSN {code} of {code.Length} digits; this shop's turnover needs at least {digits}";
        return null;
    }

    /// <summary>True when the code is a service code (SAC): they all fall in chapter 99.</summary>
    public static bool IsService(string hsn) => hsn.Trim().StartsWith("99", StringComparison.Ordinal);

    /// <summary>
    /// The GST unit quantity code (UQC) for a bill line's unit, e.g. "KG" gives "KGS"; null when
    /// the unit maps to none. The unit list is the one the Tally export uses, whose names start
    /// with the code ("KGS-KILOGRAMS"), so both exports read a unit alike.
    /// </summary>
    public static string? Uqc(string unit)
        => TallyBooks.Uqc(unit.Trim()) is { } name ? name.Split('-')[0] : null;

    private static string Day(DateOnly d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
}
