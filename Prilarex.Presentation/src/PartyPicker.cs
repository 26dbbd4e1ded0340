using System.Text.RegularExpressions;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>What a key asks of the picker window.</summary>
public enum PickerAction
{
    None,
    New,
    Edit,
    Ledger,
    Sort,
    All,
    Bills,
    BalanceOnly,
    Area,
}

/// <summary>A key and what it does, one line in the row the window shows at the bottom.</summary>
public sealed record PickerKey(string Keys, string Action, PickerAction Does, Func<KeyInput, bool> Matches);

/// <summary>
/// The Party (and Agent) Selection window's behaviour, without the widget: which action a key
/// asks for, the help line, what of the typed text filters the list, the window's title, and the
/// text shown for a party's details and its unpaid bills.
/// </summary>
public static class PartyPicker
{
    /// <summary>
    /// The window's keys, in the order its strip shows them. The help line is built from the rows
    /// of this table. F2 is New, F3 is Edit, F4 is Ledger.
    /// </summary>
    public static readonly IReadOnlyList<PickerKey> KeyTable =
    [
        new PickerKey("Enter", "Choose", PickerAction.None, _ => false),
        new PickerKey("F2", "New", PickerAction.New, k => Plain(k, K.F2)),
        new PickerKey("F3", "Edit", PickerAction.Edit, k => Plain(k, K.F3)),
        new PickerKey("F4", "Ledger", PickerAction.Ledger, k => Plain(k, K.F4)),
        new PickerKey("F5", "Sort", PickerAction.Sort, k => Plain(k, K.F5)),
        new PickerKey("F7", "All", PickerAction.All, k => Plain(k, K.F7)),
        new PickerKey("F8", "O/S", PickerAction.Bills, k => Plain(k, K.F8)),
        new PickerKey("F10", "Balance Only", PickerAction.BalanceOnly, k => Plain(k, K.F10)),
        new PickerKey("Alt+S", "Area", PickerAction.Area, k => k.Key == K.Char && k.Alt && !k.Ctrl && char.ToUpperInvariant(k.Ch) == 'S'),
        // The type's own rules, shown at the end of the line but never matched by a key
        new PickerKey("Type", "Jump to name", PickerAction.None, _ => false),
        new PickerKey("?", "Search", PickerAction.None, _ => false),
        new PickerKey("3+ digits", "Mobile", PickerAction.None, _ => false),
        new PickerKey("Esc", "Close", PickerAction.None, _ => false),
    ];

    /// <summary>
    /// Ctrl or Alt held with a function key is not that key's action, so F2 with Alt pressed asks
    /// nothing of the table.
    /// </summary>
    static bool Plain(KeyInput k, K key) => k.Key == key && (k.Mods & (Mods.Ctrl | Mods.Alt)) == 0;

    /// <summary>What this key asks of the window. The table's, once; None for a key the window owns.</summary>
    public static PickerAction Action(KeyInput k) => KeyTable.FirstOrDefault(x => x.Matches(k))?.Does ?? PickerAction.None;

    /// <summary>The line at the window's foot, one two-part entry per key, ending with the type's own words.</summary>
    public static string Help { get; } = string.Join("  ", KeyTable.Select(k => k.Keys + "-" + k.Action));

    /// <summary>
    /// All the digits and at least three of them: a mobile, looked at as such. Two digits are not,
    /// for <c>P78</c> must stay a partial code and not be taken for the tenth customer's mobile.
    /// </summary>
    public static bool MobileDigits(string text)
    {
        // Spaces around the digits are let through, so " 98765 " still counts as a mobile.
        var t = text.Trim();
        return t.Length >= 3 && t.All(char.IsDigit);
    }

    /// <summary>A GST buyer's QR code: a long run of digits, which no mobile is.</summary>
    public static bool LongCode(string text)
    {
        var t = text.Trim();
        // Thirteen digits or more; anything from three to twelve digits is left to MobileDigits.
        return t.Length >= 13 && t.All(char.IsDigit);
    }

    /// <summary>
    /// Typed the way a date is: day, month and year (or year, month and day) split by the same
    /// dash, slash or dot.
    /// </summary>
    public static bool DateShaped(string text)
    {
        return DateLike.IsMatch(text.Trim());
    }

    /// <summary>
    /// What of what is typed goes to the list as its filter: a search that starts with '?', or a
    /// mobile. Anything else is a name to jump to, not a filter, and gives nothing.
    /// </summary>
    public static string FilterText(string text)
    {
        // A trimmed text that starts with '?' goes through whole, the '?' with it. Text such as
        // "P78" or "12" gives "", so the list is not filtered.
        var t = text.Trim();
        return t.StartsWith('?') || MobileDigits(t) ? t : "";
    }

    /// <summary>What a row shows as its name, whichever of the two a list's rows are (and nothing else is)</summary>
    public static string Name(object? row) => row switch { CashLedger c => c.Name, Party p => p.Name, _ => null };

    /// <summary>
    /// The window's own heading: what is being chosen, the order being shown (By Name or Top
    /// Ordering), Balance Only when it is on, and the area when one is narrowed to.
    /// </summary>
    public static string Title(string what, bool byName, bool balanceOnly, string area)
        => what + " · " + (byName ? "By Name" : "Top Ordering") + (balanceOnly ? " · Balance Only" : "") +
           (area != "" ? " · Area: " + area : "");

    /// <summary>The kind of GST registration, in brackets</summary>
    public static string RegLabel(GstRegistration r) => $"[{r}]";

    /// <summary>
    /// The whole of a party: the name, the address, the mobile number(s), area and route, the GST
    /// number with the registration kind and state, the balance, the credit limit and days, the
    /// limit's note and the e-mail.
    /// </summary>
    public static string Detail(Party p)
    {
        var s = new System.Text.StringBuilder();
        s.AppendLine(p.Name);
        if (p.Address.Trim() != "") s.AppendLine(p.Address.Trim());
        // Blank numbers are dropped, so one number prints without a trailing comma and none prints
        // no line at all.
        var phones = string.Join(", ", new[] { p.Phone, p.Phone2 }.Where(x => x != ""));
        if (phones != "") s.AppendLine($"Mobile  {phones}");
        var reach = string.Join("   ",
            new[] { p.Area == "" ? "" : "Area  " + p.Area, p.Route == "" ? "" : "Route  " + p.Route }.Where(x => x != ""));
        if (reach != "") s.AppendLine(reach);
        // Without a GSTIN the line still shows the registration kind, so every party's detail has
        // a GST line.
        s.AppendLine(p.Gstin != "" ? $"GSTIN  {p.Gstin}  {RegLabel(p.RegType)}  {GstStates.Label(p.StateCode)}" : "GST  " + RegLabel(p.RegType));
        // A party whose balance is left out shows no balance line, not a zero one.
        if (!p.BalanceLeftOut) s.AppendLine($"Balance  {p.BalanceDrCr}");
        if (p.CreditLimit > 0) s.AppendLine($"Credit limit  ₹{Inv.Inr(p.CreditLimit)}");
        if (p.CreditDays > 0) s.AppendLine($"Credit days  {p.CreditDays} days");
        if (p.LimitNote != "") s.AppendLine(p.LimitNote);
        if (p.Email != "") s.AppendLine($"E-mail  {p.Email}");
        // TrimEnd removes the last AppendLine's line break so the text ends on its last entry.
        return s.ToString().TrimEnd();
    }

    /// <summary>The whole of a cash ledger, the same way (it has no GST or contact of its own)</summary>
    public static string CashDetail(CashLedger c)
        => "Cash\n" +
           (c.Balance == null ? "" : "Cash in hand  " + c.BalanceDrCr + "\n") +
           "A cash bill. A name typed here is printed on this bill only, not saved as a customer.\n" +
           "A GST bill with ₹50,000 or more of taxable value asks for the buyer's name, address and state, and prints them.";

    /// <summary>
    /// The party's unpaid bills, the first fifteen: bill number, date, open amount (when amounts
    /// are shown) and days, then how many more there are and the total.
    /// </summary>
    public static string Bills(Party p, IReadOnlyList<OutstandingBill> bills, bool amounts = true)
    {
        var s = new System.Text.StringBuilder();
        s.AppendLine($"Unpaid bills of {p.Name}");
        // With no bills the text is "None." followed by the F8 line, and no total line.
        if (bills.Count == 0) s.AppendLine("None.");
        foreach (var b in bills.Take(15))
            s.AppendLine(amounts
                ? $"{b.DocNo,-16}  {b.Date:dd-MM-yyyy}  {Inv.Inr(b.Outstanding),12}  {b.AgeDays,4} days"
                : $"{b.DocNo,-16}  {b.Date:dd-MM-yyyy}  {b.AgeDays,4} days");
        // Only the first fifteen are listed; for 22 bills this prints "and 7 more", and the total
        // below still sums all 22.
        if (bills.Count > 15) s.AppendLine($"and {bills.Count - 15} more");
        // The non-short-circuit & evaluates both sides, which has no effect here since both are
        // plain bools.
        if (bills.Count > 0 & amounts) s.AppendLine($"Total  ₹{Inv.Inr(bills.Sum(b => b.Outstanding))}");
        s.AppendLine("F8 again: the details.");
        return s.ToString().TrimEnd();
    }

    /// <summary>
    /// The back-references make the second separator match the first, so "12-05/2024" is not
    /// date-shaped while "12-05-2024" and "2024.5.12" are.
    /// </summary>
    private static readonly Regex DateLike = new(
        @"^(?:\d{1,2}([-/.])\d{1,2}\1\d{2,4}|\d{4}([-/.])\d{1,2}\2\d{1,2})$",
        RegexOptions.CultureInvariant);
}
