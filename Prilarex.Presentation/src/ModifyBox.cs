using Prilarex.Core;

namespace Prilarex.Presentation;

/// <summary>One choice in a fixed list: the value, and the text shown for it.</summary>
public sealed record BoxChoice<T>(T Value, string Text)
{
    /// <summary>
    /// Lists and boxes show the choice by its text.
    /// </summary>
    public override string ToString() => Text;
}

public static class ModifyBox
{
    public static readonly IReadOnlyList<BoxChoice<BillKind>> Kinds =
    [
        new BoxChoice<BillKind>(BillKind.Sale, "Sale bill"),
        new BoxChoice<BillKind>(BillKind.Purchase, "Purchase bill"),
        new BoxChoice<BillKind>(BillKind.All, "All entries"),
    ];

    public static readonly IReadOnlyList<BoxChoice<ModifyFor>> Purposes =
    [
        new BoxChoice<ModifyFor>(ModifyFor.Edit, "Edit"),
        new BoxChoice<ModifyFor>(ModifyFor.Reprint, "Reprint"),
        new BoxChoice<ModifyFor>(ModifyFor.Return, "Return"),
    ];

    public static readonly IReadOnlyList<BoxChoice<BillPeriod>> Periods =
    [
        new BoxChoice<BillPeriod>(BillPeriod.Today, "Today"),
        new BoxChoice<BillPeriod>(BillPeriod.Yesterday, "Yesterday"),
        new BoxChoice<BillPeriod>(BillPeriod.ThisMonth, "This month"),
        new BoxChoice<BillPeriod>(BillPeriod.AllDays, "All days"),
        new BoxChoice<BillPeriod>(BillPeriod.Custom, "From – To"),
    ];

    /// <summary>The box Tab/Enter moves to from this one, or null when there is none after it.</summary>
    public static ModifyField? Next(ModifyField field) => field switch
    {
        ModifyField.Type => ModifyField.No,
        ModifyField.No or ModifyField.For => ModifyField.Period,
        ModifyField.Period => ModifyField.From,
        ModifyField.From => ModifyField.To,
        ModifyField.To => ModifyField.Filter,
        _ => null,
    };

    /// <summary>One step along a fixed list of choices, wrapping round either way.</summary>
    public static T Cycle<T>(IReadOnlyList<BoxChoice<T>> choices, T now, int step)
    {
        // A value not in the list counts as the first choice, so a step starts from position 0.
        int at = Math.Max(0, choices.ToList().FindIndex(c => EqualityComparer<T>.Default.Equals(c.Value, now)));

        // Adding Count after the modulo keeps the index positive for negative steps: with 3
        // choices, at 0 and step -1, (-1 % 3 + 3) % 3 = 2, the last choice. An empty list throws
        // here.
        return choices[(((at + step) % choices.Count) + choices.Count) % choices.Count].Value;
    }
}

/// <summary>
/// Notices shown when cash in hand or the bank account stands below zero in the books.
/// </summary>
public static class MoneyNotice
{
    /// <summary>
    /// The amount passed in is how far below zero, a positive number: a balance of -250 is passed
    /// as 250.
    /// </summary>
    public static string Cash(decimal below) =>
        $"Note: cash in hand in the books is now ₹{Inv.Inr(below)} below zero, and a drawer cannot hold less than nothing. Check that the opening cash is entered (Masters › Opening stock & balances) and that every cash sale and receipt is saved (Books › Cash book).";

    // The bank can stand below zero on an overdraft account, so this one only asks to check.
    public static string Bank(decimal below) =>
        $"Note: the bank account in the books is now ₹{Inv.Inr(below)} below zero. Unless it is an overdraft account, check Books › Bank book for money into the bank that is not entered yet (cash put in the bank is Accounts › Cash / bank transfer).";

    /// <summary>The account a bill paid by this tender goes into, when it is one that is checked:
    /// cash to the cash account, bank and cheque to the bank; otherwise null.</summary>
    public static string? From(Prilarex.Data.TenderMode mode) => mode switch
    {
        Data.TenderMode.Cash => "1000",
        Data.TenderMode.Bank or Data.TenderMode.Cheque => "1010",
        _ => null,
    };

    /// <summary>The notice to show after a bill has been saved into <paramref name="account"/>, or
    /// nothing when the account is neither cash nor bank, or stands at zero or above.</summary>
    public static async Task<string?> AfterSaveAsync(Prilarex.Data.Services.QueryService? queries, string? account)
    {
        // Only the cash account "1000" and bank account "1010" are checked; any other account or
        // no query service shows nothing.
        if (queries is null || account is not ("1000" or "1010"))
        {
            return null;
        }

        try
        {
            decimal on = await queries.MoneyInBooksAsync(account);
            // Zero or above shows nothing; a negative balance is negated so the notice reads as a
            // positive shortfall.
            return on >= 0 ? null : account == "1000" ? Cash(-on) : Bank(-on);
        }
        catch (Exception)
        {
            // The bill is already saved; a failed check shows nothing.
            return null;
        }
    }
}

/// <summary>
/// F1's voucher menu: one key for each voucher kind.
/// </summary>
public static class VoucherMenu
{
    /// <summary>The keys on the menu, with the screen each one opens.</summary>
    public static readonly IReadOnlyList<EntryKey> Keys =
    [
        new EntryKey("payment", "F2", "Payment"),
        new EntryKey("receipt", "F3", "Receipt"),
        new EntryKey("journal", "F4", "Journal"),
        new EntryKey("debit-note", "F5", "Debit note"),
        new EntryKey("credit-note", "F6", "Credit note"),
        new EntryKey("contra", "F7", "Contra (cash/bank transfer)"),
        new EntryKey("expense", "F8", "Expense"),
    ];

    /// <summary>Where Expense, Debit note and Credit note now are on the menu.</summary>
    public const string Moved = "Expense is now on F8. F5 is Debit note and F6 Credit note.";

    /// <summary>The screen a key on the menu opens, or null to open none (no key, "keys" or "back").</summary>
    public static string? Target(KeyInput k) => ScreenKeys.VoucherMenu.Find(k) switch
    {
        null or "keys" or "back" => null,
        { } key => key,
    };
}
