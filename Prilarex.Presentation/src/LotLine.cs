using System.Globalization;
using Prilarex.Data;

namespace Prilarex.Presentation;

/// <summary>One MRP lot as a grid row: its MRP, the rate it sells at, its stock and when it was
/// made.</summary>
public sealed class LotLine(LotRow lot)
{
    /// <summary>The lot as read.</summary>
    public LotRow Lot { get; } = lot;

    /// <summary>The lot's batch, which an adjustment or a sale line is carried against.</summary>
    public Guid Id => Lot.Id;

    public decimal Mrp => Lot.Mrp;

    public decimal Rate => Lot.Rate;

    public decimal OnHand => Lot.OnHand;

    /// <summary>The manufactured date as dd-mm-yyyy, blank where the lot has none.</summary>
    public string Mfg => Lot.MfgDate is { } d ? d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : "";
}
