using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;

namespace Prilarex.Presentation;

public sealed record EntryKey(string Id, string Key, string Caption, string Where = "", bool InLine = true);

/// <summary>Asks whether to leave the screen without saving what is typed.</summary>
/// <remarks>
/// <c>Ask</c> opens it and forgets the last answer, <c>Key</c> maps a key to Yes (true, Leave) or No (false, Stay).
/// Esc is No, and <see cref="YesChosen"/> - No by default - is never remembered between openings.
/// </remarks>
public sealed partial class LeavePrompt : ObservableObject {

    public const string Question = "Leave without saving?";

    public const string Detail = "What is typed here is not saved yet. No stays on this screen; Yes leaves it and the typing is lost.";

    [ObservableProperty]
    private bool _open;

    [ObservableProperty]
    private bool _yesChosen; // No is the default for every opening, so reaching for Leave means reaching for Yes

    /// <summary>Open the prompt, forgetting the previous answer.</summary>
    public void Ask() { YesChosen = false; Open = true; }

    /// <summary><c>true</c> means leave, <c>false</c> stay; <c>null</c> when the key gives no answer.</summary>
    public bool? Key(KeyInput k) {
        // A closed prompt takes no keys, so they reach the screen as usual.
        if (!Open) return null;
        switch (k.Key) {
            case K.Tab:
            case K.Up:
            case K.Down:
            case K.Left:
            case K.Right:
                // Every arrow and Tab flips the choice, since there are only two; none of them
                // answers.
                YesChosen = !YesChosen; return null;
            case K.Enter:
            case K.Space:
                // Enter and Space confirm whichever side is highlighted, which is No unless it was
                // flipped.
                return Answer(YesChosen);
            case K.Esc:
                return Answer(false);
            case K.Char when k.Ch is 'Y' or 'y':
                return Answer(true);
            case K.Char when k.Ch is 'N' or 'n':
                return Answer(false);
            default:
                return null;
        }
    }

    /// <summary>
    /// Every answer closes the prompt and drops back to No, so the next opening starts on Stay.
    /// </summary>
    private bool Answer(bool leave) { Open = false; YesChosen = false; return leave; }
}

/// <summary>One line the screen shows: the party's name, what for, the party itself and its head.</summary>
public sealed record EntryMatch(string Name, string What, Party? Party, string Head) {
    /// <summary>
    /// With no party the balance shows blank rather than zero.
    /// </summary>
    public string Balance => Party?.BalanceDrCr ?? "";
}

public sealed partial class SingleEntryGridRow : ObservableObject {

    public Party? Party { get; init; }

    public string Name { get; init; } = "";

    public string What { get; init; } = "";

    public DateOnly Date { get; init; }

    public string DateText => Dates.Show(Date);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BalanceText))]
    private decimal _balance;

    /// <summary>
    /// Only the balance can change after the row is made, so only its text is notified.
    /// </summary>
    public string BalanceText => SingleEntryViewModel.Money(Balance);

    public decimal Receipt { get; init; }

    public decimal Payment { get; init; }

    public decimal Short { get; init; }

    /// <summary>
    /// A zero amount is left blank, so a row shows only the column it moves.
    /// </summary>
    public string ReceiptText => Receipt == 0 ? "" : Inv.Inr(Receipt);

    public string PaymentText => Payment == 0 ? "" : Inv.Inr(Payment);

    public string ShortText => Short == 0 ? "" : Inv.Inr(Short);

    public string Remark { get; init; } = "";

    public string Head { get; init; } = "";
}

public static class NarrationPresets {

    /// <summary>The slot an unmodified F2-F9 stands for, or nothing for any other key.</summary>
    public static int? Slot(KeyInput k) {
        // Any modifier, or NumLock off, gives no slot, so only a bare F2-F9 picks a narration.
        if (k.Mods != Mods.None || k.NumLockOff) return null;
        // F2 is slot 0 through F9 slot 7; Empty reverses this, so slot 3 reads as F5.
        return k.Key switch {
            K.F2 => 0, K.F3 => 1, K.F4 => 2, K.F5 => 3,
            K.F6 => 4, K.F7 => 5, K.F8 => 6, K.F9 => 7,
            _ => null,
        };
    }

    /// <summary>What the status line says when the slot has nothing in it yet: a signpost to where it is set, not an empty value.</summary>
    public static string Empty(int slot) => $"F{slot + 2} has no standard narration yet. The owner sets them in Accounts › Standard narration (Ctrl+F12).";
}
