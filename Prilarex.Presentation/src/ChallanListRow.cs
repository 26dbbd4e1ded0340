using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// A row in the challan list — wraps the service row with the local "marked" checkbox
/// and the display values (state text, bill reference).
/// </summary>
public sealed partial class ChallanListRow : ObservableObject
{
    public ChallanListRow(ChallanRow row) { Row = row; }

    public ChallanRow Row { get; }
    public Guid Id => Row.Id;
    public string DocNo => Row.DocNo;
    public DateOnly Date => Row.Date;
    public string PartyName => Row.PartyName;
    public int Items => Row.Items;
    public string Value => "₹ " + Inv.Inr(Row.Total);
    public int AgeDays => Row.AgeDays;
    /// <summary>
    /// Any type other than CounterChallan, including values added later, shows as "Sale".
    /// </summary>
    public string Kind => Row.Type == DocType.CounterChallan ? "Counter" : "Sale";

    /// <summary>
    /// Any state other than Billed or Cancelled shows as "Open"; the Billed text embeds BilledIn as
    /// is.
    /// </summary>
    public string StateText => Row.State switch
    {
        ChallanState.Billed    => $"Billed in {Row.BilledIn}",
        ChallanState.Cancelled => "Cancelled",
        _                      => "Open",
    };

    /// <summary>
    /// Marked is local to this row and is not written back to Row; changing it also raises a change
    /// for Mark.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Mark))]
    private bool _marked;

    public string Mark => Marked ? "✓" : "";
}
