using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>Bill / invoice on one screen. Enter reveals the  action bar - no dead ends.</summary>
public sealed partial class DocumentViewModel : ObservableObject
{
    /// <summary>
    /// Holds the shared services and the signed-in session; nothing loads until LoadAsync is
    /// called.
    /// </summary>
    public DocumentViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
        // Never empty: a binding reads these properties before anything loads them.
        Preview = [];
        Status = "";
        CancelReason = "";
        ApproverUser = "";
        ApproverPin = "";
        SharePhone = "";
        DetailLines = [];
    }

    /// <summary>Bill detail panel: the bill's history first, then the rows.</summary>
    [ObservableProperty] private IReadOnlyList<string> _detailLines;

    /// <summary>The shown revision.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Actions))]
    private Document _doc;

    /// <summary>Receipt shape: key header, detail lines, totals, footer.</summary>
    [ObservableProperty] private IReadOnlyList<ReceiptLine> _preview;

    /// <summary>
    /// The one line of feedback under the bill; an empty string means no message, and LoadAsync
    /// only writes its GST note when this is empty.
    /// </summary>
    [ObservableProperty] private string _status;

    /// <summary>
    /// Typed in the cancel prompt and cleared when stepping to another bill.
    /// </summary>
    [ObservableProperty] private string _cancelReason;

    [ObservableProperty] private string _approverUser;

    [ObservableProperty] private string _approverPin;

    /// <summary>
    /// Filled from the bill's party on load; a share needs at least ten digits here.
    /// </summary>
    [ObservableProperty] private string _sharePhone;

    /// <summary>The change this bill was replaced by, or null.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Actions))]
    private BillChange? _replacedBy;

    /// <summary>The change this credit note was made by, or null.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Actions))]
    private ChangeCreditNote? _changeNoteOf;

    /// <summary>
    /// While false the detail panel stays empty and no history is queried.
    /// </summary>
    [ObservableProperty] private bool _showDetail;

    /// <summary>
    /// True while the one-off print layout question is open.
    /// </summary>
    [ObservableProperty] private bool _choosingLayout;
}
