/*
 * Holds one row of a label print job, with an editable code and count against a fixed product and
 * optional batch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;


namespace Prilarex.Presentation;

/// <summary>One label print row: product, batch, code and count.</summary>
public sealed partial class LabelJobRow : ObservableObject
{
    [ObservableProperty] private string code = "";
    /// <summary>
    /// Count is held as text for the edit box and starts at one label.
    /// </summary>
    [ObservableProperty] private string count = "1";
    public required IndexedProduct Product { get; init; }
    public Guid? BatchId { get; init; }
    public string Batch { get; init; } = "";
}
