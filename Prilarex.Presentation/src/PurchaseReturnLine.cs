using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// One selectable row of a persisted purchase bill's return picker: the
/// line snap (name/unit/MRP) plus diagnostic per-line qty figures the
/// picker displays.
/// </summary>
public sealed partial class PurchaseReturnLine : ObservableObject
{
    /// <summary>
    /// OriginalLineId keys both the requested return and the earlier-returned figure passed to the
    /// purchase service, so Amount is worked out against exactly this line of the original bill.
    /// </summary>
    public required Guid OriginalLineId { get; init; }
    public required Guid ProductId { get; init; }
    public required string Name { get; init; }
    public required string Unit { get; init; }
    /// <summary>
    /// Mrp defaults to zero when not set, unlike the required snapshot fields above.
    /// </summary>
    public decimal Mrp { get; init; }

    /// <summary>Diagnostic per-line cap: received qty on this line.</summary>
    public decimal Received { get; init; }

    /// <summary>Diagnostic per-line cap: qty already returned against this
    /// line by earlier saved bills.</summary>
    public decimal ReturnedBefore { get; init; }

    /// <summary>The loaded original bill, for computing the tax-inclusive
    /// line amount.</summary>
    public required Document Bill { get; init; }

    /// <summary>The shop's round off step, read from the policy when the bill was opened, so this
    /// line is worked out the same way as the screen's totals.</summary>
    public decimal RoundOffStep { get; init; }

    /// <summary><see cref="Received"/> minus <see cref="ReturnedBefore"/>.</summary>
    public decimal Remaining => Received - ReturnedBefore;

    /// <summary>
    /// Qty is entered by the picker; changing it raises change notification for Amount too, so a
    /// bound refund total recomputes without Amount needing its own backing field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    private decimal _qty;

    /// <summary>The tax-inclusive return total the purchase service
    /// computes for THIS line alone; zero when no qty is entered.</summary>
    public decimal Amount => Qty <= 0
        ? 0m
        : PurchaseService.CalculateReturn(
            Bill,
            new[] { (OriginalLineId, Qty) },
            new Dictionary<Guid, decimal> { [OriginalLineId] = ReturnedBefore },
            RoundOffStep).Lines[0].LineTotal;
}
