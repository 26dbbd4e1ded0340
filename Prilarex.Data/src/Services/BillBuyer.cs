using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// The buyer for the bill print: the account name, its address and the customer state.
/// </summary>
public sealed record BillBuyer(string Name, string Address, string StateCode)
{
    /// <summary>What the document recorded: the party's name (not "Cash"); a walk-in
    /// bill also carries its address and a known state from the walk-in box.</summary>
    public static BillBuyer Of(Document d) => new(
        d.PartyName is { Length: > 0 } n and not "Cash" ? n : "",
        d.PartyId is null ? d.WalkInAddress.Trim() : "",
        d.PartyId is null && GstStates.Name(d.WalkInStateCode) != "" ? d.WalkInStateCode.Trim() : "");

    /// <summary>The buyer block as text: the name first, then the address wrapped under
    /// its own label, then the state.</summary>
    public IEnumerable<string> TextLines(int width)
    {
        if (Name != "") yield return "Customer: " + Name;
        // Only the address wraps to the width; the name and state lines can run longer.
        if (Address != "") foreach (var l in ReceiptService.Wrap("Address: " + Address, width)) yield return l;
        if (StateCode != "") yield return "State: " + GstStates.WithCode(StateCode);
    }
}
