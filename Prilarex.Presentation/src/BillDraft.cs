using System.Text.Json.Serialization;

namespace Prilarex.Presentation;

/// <summary>
/// What the bills pane holds: one line per rate. Everything else is read
/// off this when it needs buying or printing.
/// </summary>
/// <param name="PartyId">
/// Who the bill is for. Null while nothing has been chosen.
/// </param>
/// <param name="ReturnCredit">
/// What the lines were reduced by, for the status line to show.
/// </param>
/// <param name="ReturnDocNos">
/// Which return bills those lines came from.
/// </param>
/// <param name="Returned">
/// Negative lines, one per returned item. Null on a bill that never
/// returned anything.
/// </param>
/// <param name="ExchangeLink">
/// The return this bill was attached to as an exchange. Null on an
/// ordinary bill.
/// </param>
/// <param name="Key">
/// The search text exactly as left in the draft boxes.
/// </param>
public sealed record BillDraft(
    string Date,
    Guid? PartyId,
    string PartyText,
    List<DraftLine> Lines,
    string BillDisc,
    string Key,
    decimal ReturnCredit = 0m,
    List<string>? ReturnDocNos = null,
    List<ReturnedRow>? Returned = null,
    Guid? ExchangeLink = null);

/// <summary>
/// One returned row, shown among a bill's lines with a negative quantity
/// and amount. Unit is stored so saving does not look it up twice.
/// </summary>
public sealed record ReturnedRow(string DocNo, string Item,
    decimal ReturnedQty, string Unit, decimal Rate, decimal Refund)
{
    /// <summary>
    /// JsonIgnore keeps these view-only members out of the saved draft; only the constructor fields
    /// round-trip, and each is derived again when the draft is read back.
    /// </summary>
    [JsonIgnore]
    public string No => "";

    /// <summary>
    /// Built on every read from Item and DocNo, so which return the row came from stays visible
    /// among ordinary lines.
    /// </summary>
    [JsonIgnore]
    public string Name => $"Returned: {Item} ({DocNo})";

    [JsonIgnore]
    public string BatchNo => "";

    /// <summary>
    /// Negated so the row lists as a minus line: 2 returned shows as -2.
    /// </summary>
    [JsonIgnore]
    public decimal Qty => -ReturnedQty;

    [JsonIgnore]
    public decimal? Mrp => null;

    [JsonIgnore]
    public decimal? DiscPercent => null;

    /// <summary>
    /// Refund is stored positive and shown negative, so a 150 refund adds -150 to the bill's lines.
    /// </summary>
    [JsonIgnore]
    public decimal Amount => -Refund;
}
