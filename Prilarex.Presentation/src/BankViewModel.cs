/*
 * Loads the bank service's suggested pairings of statement lines and entries into Lines, and acts
 * on one line at a time. A line is confirmed only when it carries a suggested document; otherwise
 * the user is told to record it as a settlement instead. Each successful action reloads the list
 * from the service, and Status holds the latest message.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;


namespace Prilarex.Presentation;

/// <summary>Bank reconciliation: suggested pairings, never a silent match.</summary>
public sealed partial class BankViewModel(AppServices app, Session session) : ObservableObject
{
    AppServices app = app;
    Session session = session;
    public ObservableCollection<BankMatch> Lines { get; } = new();
    [ObservableProperty] private string status = "";
    [ObservableProperty] private int index;

    public async Task LoadAsync()
    {
        Lines.Clear();
        foreach (var m in await app.Bank.SuggestAsync()) Lines.Add(m);
        Status = Lines.Count == 0
            ? "Everything reconciled. Import a new statement in Utilities › Data Import / Export (F4 there until it reads Bank statement)."
            : $"{Counts.Of(Lines.Count, "unreconciled line", null)}. Enter confirms a match; S records an unmatched deposit as UPI settlement.";
    }

    public async Task ConfirmAsync(BankMatch m)
    {
        // With no suggested document, nothing reaches the bank service and the list is not
        // reloaded.
        if (m.DocumentId is not { } doc) { Status = "No matching entry. Press S to record it as a UPI/card settlement."; return; }
        await app.Bank.ConfirmAsync(session, m.StatementLineId, doc);
        await LoadAsync();
    }

    public async Task SettleAsync(BankMatch m, string clearing)
    {
        // A PrilarexException leaves the list as it was and shows the service's message. On
        // success, the reload that follows replaces the "Recorded" status.
        try { Status = $"Recorded {(await app.Bank.RecordSettlementAsync(session, app.Accounts, m.StatementLineId, clearing)).DocNo}."; await LoadAsync(); }
        catch (PrilarexException e) { Status = e.Message; }
    }
}
