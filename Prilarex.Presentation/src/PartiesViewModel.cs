using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>Party list with search, the F7 answer chain, and the focus strip's live "at a glance".</summary>
public sealed partial class PartiesViewModel(AppServices app, PartyKind? kind, Session? session = null, CatalogService? catalog = null) : ObservableObject
{
    AppServices _app = app;
    Session? _session = session;
    readonly CatalogService _catalog = catalog ?? app.Catalog;
    [ObservableProperty] string _search = "";
    [ObservableProperty] int _index;
    [ObservableProperty] bool _showRemoved;
    readonly LastSearch _last = new();
    /// <summary>The selected party's panel in the right strip: mobile, balance, limit, last bill and payment, and unpaid bills — the screens' "position at a glance".</summary>
    [ObservableProperty] string _statusPanel = "";
    int _statusSeq;
    public PartyKind? Kind { get; } = kind;
    public ObservableCollection<Party> Items { get; } = [];

    /// <summary>Whole working set, name order. Removed parties (F9) show only when asked for.</summary>
    public Task RefreshAsync() => _last.Ask(ListAsync);
    async Task ListAsync(Func<bool> last)
    {
        // All at once, so a second list sitting underneath the first can't change an F7 answer.
        var world = Kind is { } k ? await _catalog.SearchPartiesAsync(k, Search, 300, ShowRemoved)
            : (await _catalog.SearchPartiesAsync(PartyKind.Customer, Search, 300, ShowRemoved)).Concat(await _catalog.SearchPartiesAsync(PartyKind.Supplier, Search, 300, ShowRemoved)).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Take(300).ToList();
        // Only the latest ask may fill the list; an older search that finishes late stops here.
        if (!last()) return;
        Items.Clear();
        foreach (var p in world) Items.Add(_session is null ? p : CostRule.ForViewer(p, _session));
        Index = Items.Count > 0 ? 0 : -1;
        // Raised by hand because the setter stays silent when Index keeps its old value, such as 0
        // after a new search, and the view still has to re-read Selected.
        OnPropertyChanged(nameof(Index));
        await LoadStatusAsync();                      // the focus strip first needs the final pick
    }
    public Task AnsweredAsync() => _last.AnsweredAsync();

    public Party? Selected => Index >= 0 && Index < Items.Count ? Items[Index] : null;

    /// <summary>Asking before a remove or a restore; null when nothing is selected.</summary>
    public string? RemoveQuestion()
    {
        var p = Selected;
        return p is null ? null
            : ShowRemoved ? $"Bring back {p.Name}?\n\nThey will show in the lists and searches again."
            : $"Remove {p.Name} from the list?\n\nThey will no longer show in the lists or searches. Old bills and the ledger keep the name, and F9 here brings them back.";
    }

    public async Task<(bool Done, string Msg)> RemoveOrRestoreAsync(Session s)
    {
        var p = Selected;
        // An empty message means nothing was selected, not that the call failed.
        if (p is null) return (false, "");
        try
        {
            // ShowRemoved serves as the new active flag: true restores a removed party, false
            // removes an active one.
            await _app.Catalog.SetPartyActiveAsync(s, p.Id, ShowRemoved);
            await RefreshAsync();
            return (true, ShowRemoved ? $"{p.Name} is back in the list." : $"{p.Name} removed from the list (F9 shows removed ones).");
        }
        catch (PrilarexException x) { return (false, x.Message); }
    }

    /// <summary>The selected party's at-a-glance text for the focus strip. Re-entrant guard: typing fast must not let a slow older query paint over a newer one.</summary>
    public async Task LoadStatusAsync()
    {
        // Taken before any await, so line 80 can tell whether a newer call started meanwhile and
        // drop this older answer instead of painting over the newer one.
        var seq = ++_statusSeq;
        var p = Selected;
        if (p is null) { StatusPanel = ""; return; }
        var act = await _app.Queries.PartyActivityAsync(p.Id);
        if (_session is not null) act = CostRule.ForViewer(act, _session);
        IReadOnlyList<OutstandingBill> open = [];
        // A viewer who is not allowed to see the ledger never runs the unpaid-bills query; the
        // reason is shown in its place.
        string? shut = _session is not null && !CostRule.SeesReport(_session, "ledger", p.Kind) ? "Only the owner or a manager sees purchase costs." : null;
        if (shut is null) try { open = await _app.Accounts.OutstandingBillsAsync(p.Id); } catch (PrilarexException x) { shut = x.Message; }
        if (seq != _statusSeq) return;
        var sb = new StringBuilder();
        sb.AppendLine(p.Kind == PartyKind.Customer ? "Customer at a glance" : "Supplier at a glance");
        sb.AppendLine(p.Name);
        if (p.Phone != "") sb.AppendLine($"Mobile   {p.Phone}");
        sb.AppendLine($"Balance  {p.BalanceDrCr}");
        // A limit of zero or less is left out. Indian grouping shows 1234567 as 12,34,567.00.
        if (p.CreditLimit > 0) sb.AppendLine($"Limit    {p.CreditLimit:#,##,##0.00}");
        // LeftOut prints the label with no value, which keeps the strip's layout the same.
        sb.AppendLine(act.LeftOut ? "Last bill  " : act.LastBillNo is null ? "Last bill  —" : $"Last bill  {act.LastBillNo}  {act.LastBillDate:dd-MM-yyyy}  ₹{act.LastBillTotal:0.00}");
        sb.AppendLine(act.LeftOut ? "Last paid  " : act.LastPaymentDate is null ? "Last paid  —" : $"Last paid  {act.LastPaymentDate:dd-MM-yyyy}  ₹{act.LastPaymentTotal:0.00}");
        sb.AppendLine();
        sb.AppendLine(shut is not null ? "Unpaid bills: " + shut : open.Count == 0 ? "No unpaid bills" : "Unpaid bills      Date        Due     Days");
        foreach (var o in open.Take(12)) sb.AppendLine($"{o.DocNo,-16}  {o.Date:dd-MM-yy}  {o.Outstanding,8:0.00}  {o.AgeDays,4}");
        // For example, 15 unpaid bills show 12 rows and then "… 3 more".
        if (open.Count > 12) sb.AppendLine($"… {open.Count - 12} more");
        StatusPanel = sb.ToString();
    }
    /// <summary>
    /// Fire and forget; LastSearch and _statusSeq stop overlapping calls from painting stale
    /// results.
    /// </summary>
    partial void OnSearchChanged(string value) => RefreshAsync();
    partial void OnIndexChanged(int value) => LoadStatusAsync();
    partial void OnShowRemovedChanged(bool value) => RefreshAsync();
}
