using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;

namespace Prilarex.Presentation;

/// <summary>
/// One line of the original voucher as the return sees it: what
/// it sold, what earlier return notes already took back, what
/// is left to return here, and the quantities this note records.
/// </summary>
public sealed partial class ReturnLine : ObservableObject
{
    public required Guid OriginalLineId { get; init; }
    public required string Name { get; init; }
    public required string Unit { get; init; }
    public decimal Sold { get; init; }
    public decimal ReturnedBefore { get; init; }
    /// <summary>
    /// Sold minus earlier returns. This can be zero when everything has already been taken back.
    /// </summary>
    public decimal Remaining => Sold - ReturnedBefore;
    public decimal Mrp { get; init; }
    public decimal Rate { get; init; }

    /// <summary>
    /// The billed subtotal of this line, which the refund spreads
    /// over the units it sold.
    /// </summary>
    public decimal LineTotal { get; init; }

    public decimal FreeSold { get; init; }
    public decimal FreeReturnedBefore { get; init; }

    /// <summary>Free units not yet taken back by earlier return notes.</summary>
    public decimal FreeRemaining => FreeSold - FreeReturnedBefore;

    /// <summary>
    /// The line counts as part of the note when either paid or free units are being returned.
    /// </summary>
    public bool Marked => Qty > 0 || Free > 0;

    /// <summary>
    /// The refund this line contributes: the subtotal spread
    /// over every unit sold, times the units being returned,
    /// rounded to money. Zero for a line that sold nothing.
    /// </summary>
    public decimal Amount => Sold == 0 ? 0m : Rounding.Money(LineTotal * Qty / Sold);

    [ObservableProperty]
    private decimal _qty;

    /// <summary>
    /// Amount is computed from Qty, so bindings to it are refreshed whenever Qty changes.
    /// </summary>
    partial void OnQtyChanged(decimal value) => OnPropertyChanged(nameof(Amount));

    [ObservableProperty]
    private decimal _free;

    [ObservableProperty]
    private ReturnDisposition _disposition;
}
