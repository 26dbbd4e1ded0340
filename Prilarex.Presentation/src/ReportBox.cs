using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilarex.Presentation;

/// <summary>The kind of a Custom Report Options screen, which decides its buttons.</summary>
public enum ReportBoxKind
{
    /// <summary>A ledger, monthly, daily or summary report.</summary>
    Ledger,
    /// <summary>A consolidated (as on) stock report.</summary>
    AsOn,
    /// <summary>Any other stock report.</summary>
    Options,
}
// Another version of BoxButton: ReportMenu.cs holds the one the report screen reads (Caption).
#if false
/// <summary>One button of a Custom Report Options screen.</summary>
/// <param name="Key">The button's key letter.</param>
/// <param name="Label">E.g. <c>"Ledger"</c>, <c>"Ok"</c>.</param>
public sealed record BoxButton(char Key, string Label);
#endif
/// <summary>A Report Parameters screen: its entries, its
/// <see cref="From"/>/<see cref="To"/> pair and the buttons for its kind.</summary>
public sealed partial class ReportBox(
    ReportBoxKind kind, string title, string report, string arg,
    string from, string to, IReadOnlyList<OptionField>? fields = null) : ObservableObject
{
    /// <summary>Ledger: "Ledger", "Monthly", "Daily", "Summary" and "Cancel".</summary>
    public static readonly IReadOnlyList<BoxButton> LedgerButtons =
    [new('L', "Ledger"), new('M', "Monthly"), new('D', "Daily"), new('S', "Summary"),
     new('C', "Cancel")];

    /// <summary>Consolidated (As On) stock: "Ok" and "Cancel".</summary>
    public static readonly IReadOnlyList<BoxButton> AsOnButtons =
    [new('O', "Ok"), new('C', "Cancel")];

    /// <summary>Stock and Report: "View", "Print", "Excel" and "Cancel".</summary>
    public static readonly IReadOnlyList<BoxButton> OptionButtons =
    [new('V', "View"), new('P', "Print"), new('E', "Excel"), new('C', "Cancel")];

    /// <summary>The From entry of the From--To pair.</summary>
    [ObservableProperty]
    private string _from = from;

    /// <summary>The To entry of the From--To pair.</summary>
    [ObservableProperty]
    private string _to = to;

    /// <summary>The result of the last button press.</summary>
    [ObservableProperty]
    private string _status = "";

    /// <summary>
    /// Fixed at construction, so Buttons always gives the same set for the life of the screen.
    /// </summary>
    public ReportBoxKind Kind { get; } = kind;

    public string Title { get; } = title;

    /// <summary>
    /// Held as given beside Title; From, To and Status are the only values here that change and
    /// notify the view.
    /// </summary>
    public string Report { get; } = report;

    /// <summary>
    /// Passed through unchanged from the constructor; nothing in this class reads it.
    /// </summary>
    public string Arg { get; } = arg;

    /// <summary>The screen's buttons, by report kind: the ledger set, the as-on set,
    /// or the stock and report set for the rest.</summary>
    public IReadOnlyList<BoxButton> Buttons => Kind switch
    {
        ReportBoxKind.Ledger => LedgerButtons,
        ReportBoxKind.AsOn => AsOnButtons,
        _ => OptionButtons,
    };

    /// <summary>The entries on offer, in declaration order.</summary>
    public IReadOnlyList<OptionField> Fields { get; } = fields ?? Array.Empty<OptionField>();
}
/// <summary>One entry of a Report Options screen: its option, its pick list and
/// the entry being edited.</summary>
public sealed partial class OptionField : ObservableObject
{
    /// <summary>The entry currently in the box.</summary>
    [ObservableProperty]
    private string _value;

    /// <summary>
    /// Each field wraps one ReportOption; the option itself is kept as given.
    /// </summary>
    public OptionField(ReportOption option)
    {
        Option = option;
        // A null pick list becomes an empty one, so the view can bind to Choices without a null
        // check.
        Choices = option.Choices ?? Array.Empty<OptionChoice>();
        // The box starts empty rather than holding a choice; a pick only suggests entries.
        _value = "";
    }

    public ReportOption Option { get; }

    /// <summary>
    /// The init accessor lets a caller supply a pick list other than the option's own when the
    /// field is created.
    /// </summary>
    public IReadOnlyList<OptionChoice> Choices { get; init; }
}
