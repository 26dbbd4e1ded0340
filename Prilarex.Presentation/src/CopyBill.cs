namespace Prilarex.Presentation;

using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

/// <summary>One line of a bill that can be copied: the product, its narration, its unit, its qty.</summary>
public sealed record CopiedLine(Guid ProductId, string Name, string Unit, decimal Qty);

/// <summary>
/// What Ctrl+T copies off the bill on screen: the number of the saved bill it came from and its
/// lines, each by the product, the unit and the qty; no rate, discount, batch, tax or approval.
/// <c>DocNo</c> is null while the screen is holding an unsaved bill.
/// </summary>
public sealed record BillCopy(string? DocNo, IReadOnlyList<CopiedLine> Lines);

/// <summary>
/// The bill copied off the screen, kept with the session it was copied under; one put replaces it.
/// <c>For</c> asks for the copy a session holds, and answers nothing for any other.
/// </summary>
public sealed class BillClipboard
{
    /// <summary>
    /// The session is compared by reference, so a copy is handed back only to the very session
    /// object that put it.
    /// </summary>
    Session? _who;
    /// <summary>
    /// Only the last put is held; a second put drops the first copy, whatever session made it.
    /// </summary>
    BillCopy? _copy;

    /// <summary>Holds <paramref name="copy"/> for this session, replacing what held before.</summary>
    public void Put(Session who, BillCopy copy) => (_who, _copy) = (who, copy);

    /// <summary>The copy <paramref name="who"/> holds; nothing for this session yet, or for another.</summary>
    public BillCopy? For(Session who) => ReferenceEquals(_who, who) ? _copy : null;
}

/// <summary>
/// Words of Ctrl+T on the bill screen and of a paste at Ctrl+Z, written once.
/// </summary>
public static class CopyBillText
{
    /// <summary>On the bill screen, nothing on screen and nothing saved to copy.</summary>
    public const string NothingToCopy =
        "Nothing to copy: put items on the bill, or save a bill first, then Ctrl+T.";

    /// <summary>
    /// The one sentence that says what a paste does NOT bring along, written once and reached
    /// through <see cref="Pasted"/>'s message.
    /// </summary>
    public const string NotCarried =
        "no rate change, discount, approval or payment of the copied bill is carried";

    /// <summary>What the batch footer says while the item awaits its Enter, with <see cref="ThenCtrlZ"/>.</summary>
    public const string BatchFirst = "Choose the batch first (Enter), or Esc to leave the item out.";

    /// <summary>The promise that goes with it: the batch step is one item's, Ctrl+Z does the rest.</summary>
    public const string ThenCtrlZ = "Then Ctrl+Z pastes the rest of the copied bill.";

    /// <summary>
    /// How a copy names its bill: "bill P0007", or "the copied bill" until a save has given it a
    /// number.
    /// </summary>
    static string Name(BillCopy c) => c.DocNo == null ? "the copied bill" : "bill " + c.DocNo;

    /// <summary>What Ctrl+T says once the bill is copied: which bill and how many items.</summary>
    public static string Copied(BillCopy c)
        => (c.DocNo is null ? "Bill copied" : "Bill " + c.DocNo + " copied")
           + ": " + Counts.Of(c.Lines.Count, "item") + ". Ctrl+Z on a bill puts them in, at that bill's own rates and stock.";

    /// <summary>The saved bill could not be read, so nothing was copied.</summary>
    public static string NotRead(string docNo) =>
        "Bill " + docNo + " cannot be read just now, so nothing was copied. Try Ctrl+T again.";

    /// <summary>The line's words when its item has been deleted since the bill was saved.</summary>
    public static string Gone(string name) => name + ": no longer in the item master.";

    /// <summary>The line's words when its unit is no longer a pack of the item.</summary>
    public static string PackGone(string name, string unit) =>
        name + ": its " + unit + " pack is no longer on the item.";

    /// <summary>The line's words when no batch was chosen for it.</summary>
    public static string NoBatch(string name) => name + ": no batch chosen.";

    /// <summary>A line the paste stopped at because its batch still wants a choice; Esc leaves it
    /// out, and Ctrl+Z then pastes the rest.</summary>
    public static string WaitBatch(string name) =>
        "Choose the batch of " + name + " (↑↓ Enter). Esc leaves it out; Ctrl+Z then pastes the rest.";

    /// <summary>The message after a paste: how many lines the bill got, from which bill, what is not
    /// carried, and every line left out.</summary>
    public static string Pasted(BillCopy c, int pasted, IReadOnlyList<string> leftOut)
        => $"Pasted {(pasted == c.Lines.Count ? Counts.Of(pasted, "item") : $"{pasted} of {Counts.Of(c.Lines.Count, "item")}")} from {Name(c)}, at this bill's own rates: {NotCarried}."
           + (leftOut.Count == 0 ? "" : " Left out: " + string.Join(" ", leftOut));
}
