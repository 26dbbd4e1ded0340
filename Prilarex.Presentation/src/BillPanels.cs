namespace Prilarex.Presentation;

using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

/// <summary>
/// The bill screen's panels — customer, item, bill and GST — as the lines each one shows; the
/// customer's panel is read from the party's ledger in the background.
/// </summary>
public sealed partial class BillPanels : ObservableObject
{
    /// <summary>
    /// Held for the ledger reads that ShowCustomer starts.
    /// </summary>
    QueryService queries;
    /// <summary>
    /// Asked anew on each ledger read, not once at creation.
    /// </summary>
    Func<AccountsService> accounts;

    [ObservableProperty]
    IReadOnlyList<(string Label, string Value)> _customer;

    [ObservableProperty]
    IReadOnlyList<(string Label, string Value)> _item;

    [ObservableProperty]
    IReadOnlyList<(string Label, string Value)> _bill;

    [ObservableProperty]
    IReadOnlyList<(string Label, string Value)> _tax;

    /// <summary>
    /// Raised on every ShowCustomer; a read writes its result only if no later ShowCustomer has
    /// raised it since.
    /// </summary>
    int customerSeq;

    /// <summary>Wires the helpers the panels ask; creation runs no ledger read, until ShowCustomer asks.</summary>
    public BillPanels(QueryService queries, Func<AccountsService> accounts)
    {
        this.queries = queries;
        this.accounts = accounts;
        // The panels start with their empty-state lines, so a screen can bind them before anything
        // is shown.
        _customer = CustomerStatus.Lines(null, null, []);
        _item = BillInfo.ItemLines(null, null);
        _bill = [];
        _tax = [];
        // Starts complete, so awaiting it before any customer is shown returns at once.
        PendingCustomer = Task.CompletedTask;
    }

    /// <summary>The read of the party's ledger into the CUSTOMER panel; complete when none is pending.</summary>
    public Task PendingCustomer { get; private set; }

    /// <summary>Shows the customer's words now and reads the ledger behind them (<see cref="PendingCustomer"/>).</summary>
    public void ShowCustomer(Party? party)
    {
        // Taken before any await, so this call's read knows which request it answers.
        var seq = ++customerSeq;
        // The name shows at once; the ledger lines replace it when the read ends.
        Customer = party == null ? CustomerStatus.Lines(null, null, []) : [(party.Name, "")];
        // A null party still raises the sequence, so a read still running for an earlier party is
        // discarded.
        PendingCustomer = party == null ? Task.CompletedTask : LoadCustomerAsync(party, seq);
    }

    /// <summary>
    /// Reads the ledger behind a party and swaps it in unless another party was asked meanwhile:
    /// <paramref name="seq"/> is the panel's own guard.
    /// </summary>
    async Task LoadCustomerAsync(Party party, int seq)
    {
        IReadOnlyList<(string Label, string Value)> lines;
        // The accounts service is fetched here, at the time of the read.
        try { lines = await CustomerStatus.LoadAsync(queries, accounts(), party); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            lines = [(party.Name, ""), ("The customer's ledger cannot be read just now.", "")];
        }
        // A stale read, overtaken by a later ShowCustomer, drops its lines here.
        if (seq == customerSeq) Customer = lines;
    }

    /// <summary>Replaces the bill panel; ITEM and GST follow the line on the grid's cursor.</summary>
    public void ShowBill(IReadOnlyList<BillLine> lines, BillLine? current, BillResult totals,
        Party? party, TaxRegime regime, Func<Guid, IndexedProduct?> item)
    {
        // The product lookup runs only when the cursor is on a line.
        Item = BillInfo.ItemLines(current, current is null ? null : item(current.ProductId));
        Bill = BillInfo.BillLines(lines, totals, party);
        Tax = BillInfo.TaxLines(lines, totals, regime);
    }
}
