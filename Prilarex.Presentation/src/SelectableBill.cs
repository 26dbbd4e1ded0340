using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// A selectable bill in an "outstanding" list: the bill, and whether the slip-maker
/// has ticked it.
/// </summary>
public sealed partial class SelectableBill(OutstandingBill bill) : ObservableObject
{
    /// <summary>
    /// Stays the same object for the row's lifetime; only Selected raises change notifications.
    /// </summary>
    public OutstandingBill Bill { get; } = bill;

    [ObservableProperty]
    private bool _selected;
}
