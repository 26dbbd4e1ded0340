using Prilarex.Core;

namespace Prilarex.Presentation;

/// <summary>
/// What a counter asks of the sale it fills, in one place. Every knob here is a question
/// the counter wants less of or more of.
/// </summary>
public sealed class BillingProfile {
    /// <summary>Whether the bill date is asked; on by default.</summary>
    public bool AskDate { get; set; } = true;
    /// <summary>Whether the party is asked; on by default.</summary>
    public bool AskParty { get; set; } = true;
    /// <summary>Add to an existing line when the item is scanned again.</summary>
    public bool MergeSameItem { get; set; }
    /// <summary>The qty a scan writes into a new line; 1 by default.</summary>
    public decimal DefaultQty { get; set; } = 1;
    /// <summary>Whether saving a bill asks for confirmation; on by default.</summary>
    public bool ConfirmSave { get; set; } = true;
}
