using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;

namespace Prilarex.Presentation;

/// <summary>One bill line, editable in the grid.</summary>
public sealed partial class BillLine : ObservableObject
{
    /// <summary>
    /// Identity, name and unit are required and fixed at creation; only the figures below change
    /// while the line is edited.
    /// </summary>
    public required Guid ProductId { get; init; }
    public required string Name { get; init; }
    public required string Unit { get; init; }
    /// <summary>
    /// MasterRate keeps a public setter while the batch and lot figures are init-only, so it is the
    /// one product figure that can be updated after the line is built.
    /// </summary>
    public decimal MasterRate { get; set; }
    public decimal? PackPrice { get; init; }
    [ObservableProperty]
    public partial string RateName { get; set; } = "";
    [ObservableProperty] public partial decimal Qty { get; set; }
    [ObservableProperty] public partial decimal Rate { get; set; }
    [ObservableProperty] public partial decimal Mrp { get; set; }
    [ObservableProperty] public partial decimal DiscPercent { get; set; }
    [ObservableProperty] public partial decimal Amount { get; set; }
    public decimal Factor { get; init; } = 1m;
    public bool IsPack { get; init; }
    public bool IsLoose { get; init; }
    public decimal BatchPrice { get; init; }
    public decimal LotMrp { get; init; }
    public decimal LotStock { get; init; }
    public decimal MaxDisc { get; init; }
    public bool HasMinMargin { get; init; }
    public decimal MasterDisc { get; init; }
    public decimal TaxRate { get; init; }
    public decimal CessRate { get; init; }
    /// <summary>
    /// Changing FreeQty or TypedFree raises a change notice for FreeShown too, so a grid bound to
    /// the shown free units stays current when either part is edited.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FreeShown))]
    public partial decimal FreeQty { get; set; }
    // The free units as shown: the computed share plus the typed extra.
    public decimal FreeShown => FreeQty + TypedFree;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FreeShown))]
    public partial decimal TypedFree { get; set; }
    [ObservableProperty] public partial string BatchNo { get; set; } = "";
    public Guid? BatchId { get; set; }
    public Guid? KeptLineId { get; init; }
    [ObservableProperty] public partial int No { get; set; }

    public string UnitArg => Unit;
}

/// <summary>One choice a prompt offers — the key that picks it and its label.</summary>
public sealed record PromptOption(
    char Key, string Label);

public sealed record RecentBill(string DocNo, decimal Total)
{
    /// <summary>
    /// Total is printed to two decimal places, so 1234.5 shows as "₹1234.50", set two spaces after
    /// the document number.
    /// </summary>
    public override string ToString() => $"{DocNo}  ₹{Total:0.00}";
}

/// <summary>What a prompt should ask — Title/Message for the dialog.</summary>
public sealed record PromptSpec(
    string Title,
    string Message,
    IReadOnlyList<PromptOption> Options,
    bool NeedsApproval = false);

/// <summary>One parked bill, as the pending-list shows it.</summary>
public sealed record HeldBill(Draft Draft, string HeldAt)
{
    /// <summary>
    /// The label comes from the parked draft itself, so the pending list shows the same wording the
    /// draft carries.
    /// </summary>
    public string Label => Draft.Label;
}

/// <summary>One line of a resumable draft.</summary>
public sealed record DraftLine(
    Guid ProductId, string Unit, decimal Qty, decimal Rate, decimal Disc, Guid? BatchId, decimal Free = 0);
