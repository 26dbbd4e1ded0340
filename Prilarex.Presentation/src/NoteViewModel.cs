using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

// The debit note and the credit note screens. The two papers are one document with a sign: who we
// notify, and whether the shop is owed more or less.
// A note never moves stock and never takes GST off. A note about goods back goes through the
// sale return or the purchase return.
public sealed partial class NoteViewModel: ObservableObject
{
    public const string ChooseParty = "Choose the party first: type the customer's or supplier's name in Party, then Enter.";
    public const string ChooseLedger = "Choose the ledger: ↑ ↓ in Ledger.";

    readonly AppServices app;
    readonly Session session;
    string key;
    int searchSeq;

    public NoteViewModel(AppServices app, Session session, bool debit)
    {
        this.app = app;
        this.session = session;
        Debit = debit;
        PartyMatches = [];
        Ledgers = [];
        Leave = new();
        key = Guid.NewGuid().ToString("N");
    }

    // The sign: false prints credit note, true prints debit note. Only these two strings and
    // what the paper says the effect is differ.
    public bool Debit { get; }
    public string Title => Debit ? "DEBIT NOTE" : "CREDIT NOTE";
    public string What => Debit ? "Debit note" : "Credit note";

    // ---- the form ----
    // Party: typed to search. The ledger: ↑ ↓ through the income/expense ledgers the shop has.
    // Amount: strictly more than zero. Reference and narration stay free text.
    [ObservableProperty]
    public partial string PartyText { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Effect))]
    public partial Party? Party { get; set; }

    [ObservableProperty]
    public partial NoteLedger? Ledger { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Effect))]
    public partial string Amount { get; set; } = "";

    [ObservableProperty]
    public partial string Reference { get; set; } = "";

    [ObservableProperty]
    public partial string Narration { get; set; } = "";

    [ObservableProperty]
    public partial string Status { get; set; } = "";

    [ObservableProperty]
    public partial int PartyIndex { get; set; } = -1;

    public ObservableCollection<Party> PartyMatches { get; }
    public ObservableCollection<NoteLedger> Ledgers { get; }

    public LeavePrompt Leave { get; }

    // A half-typed note is unsaved work.
    public bool HasUnsavedInput => PartyText.Trim() != "" || Amount.Trim() != "" || Reference.Trim() != "" || Narration.Trim() != "";

    // What saving will do: who and how much, and which way.
    public string Effect
    {
        get
        {
            var p = Party;
            if (p == null) return "";
            // An amount that is not a number above zero shows as "the amount", so the sentence
            // still reads while typing.
            var amount = Num.TryD(Amount, out var a) && a > 0 ? SingleEntryViewModel.Money(a) : "the amount";
            // Any kind other than C is worded as a supplier.
            var party = p.Kind == PartyKind.Customer;
            if (Debit)
                return party ? $"{p.Name} will owe {amount} more (now {p.BalanceDrCr})."
                             : $"The shop will owe {p.Name} {amount} less (now {p.BalanceDrCr}).";
            return party ? $"{p.Name} will owe {amount} less (now {p.BalanceDrCr})."
                         : $"The shop will owe {p.Name} {amount} more (now {p.BalanceDrCr}).";
        }
    }

    public async Task LoadAsync()
    {
        Ledgers.Clear();
        foreach (var l in await app.Accounts.NoteLedgersAsync()) Ledgers.Add(l);
        Status = $"{What}: no goods and no GST. A return of goods is a sale return or a purchase return.";
    }

    // Typing a name lists who matches; a seq number means a slow search finishing behind a
    // newer keystroke can never overwrite the newer list.
    async Task LiveSearchAsync(string text)
    {
        var seq = ++searchSeq;
        var matches = await SearchAsync(text);
        // A newer keystroke or a choice has bumped searchSeq since this search began, so these
        // results are stale.
        if (seq != searchSeq) return;
        PartyMatches.Clear();
        foreach (var p in matches) PartyMatches.Add(p);
        PartyIndex = PartyMatches.Count > 0 ? 0 : -1;
        OnPropertyChanged(nameof(PartyIndex));
    }

    // Customers first, then suppliers.
    async Task<List<Party>> SearchAsync(string text)
    {
        // Blank text lists nobody rather than every party.
        if (text.Trim() == "") return [];
        // Up to 15 of each kind, so at most 30 rows, customers first.
        var customers = await app.Catalog.SearchPartiesAsync(PartyKind.Customer, text.Trim(), 15, false);
        var suppliers = await app.Catalog.SearchPartiesAsync(PartyKind.Supplier, text.Trim(), 15, false);
        var all = new List<Party>(customers.Count + suppliers.Count);
        all.AddRange(customers);
        all.AddRange(suppliers);
        return all;
    }

    // Choosing happens on Enter: the highlighted match when there are several, the only one when
    // there is one. Re-typing after a choice makes the choice stale and looks again.
    public async Task<bool> FindPartyAsync()
    {
        // Enter again on an already chosen, unchanged name confirms it without searching.
        if (Party != null && PartyText == Party.Name) return true;

        // A highlighted row wins over a fresh search, even if the text was typed after the list
        // appeared.
        if (PartyIndex >= 0 && PartyIndex < PartyMatches.Count)
        {
            await SelectPartyAsync(PartyMatches[PartyIndex]);
            return true;
        }
        var matches = await SearchAsync(PartyText);
        // This search replaces the list itself, so any live search still in flight must not land
        // on top of it.
        searchSeq++;
        PartyMatches.Clear();
        foreach (var p in matches) PartyMatches.Add(p);
        PartyIndex = PartyMatches.Count > 0 ? 0 : -1;
        OnPropertyChanged(nameof(PartyIndex));
        if (matches.Count == 1) { await SelectPartyAsync(matches[0]); return true; }

        Status = matches.Count == 0
            ? $"No customer or supplier has \"{PartyText.Trim()}\". Check the spelling, or add the party in Masters first."
            : "↑ ↓ to choose, then Enter.";
        return false;
    }

    public async Task SelectPartyAsync(Party p)
    {
        // Invalidates pending live searches so the match list stays empty after the choice.
        searchSeq++;
        // Falls back to the search row when the party cannot be re-read, so a choice is never
        // lost.
        var fresh = await app.Queries.PartyAsync(p.Id) ?? p; // balances moved since the search
        Party = fresh;
        PartyText = fresh.Name;
        PartyMatches.Clear();
        PartyIndex = -1;
        Status = $"{fresh.Name} ({(fresh.Kind == PartyKind.Customer ? "customer" : "supplier")}): balance {fresh.BalanceDrCr}. Now the ledger (↑ ↓).";
    }

    // The ledger slot cycles in both directions and wraps at the ends.
    public void NextLedger(int step)
    {
        if (Ledgers.Count == 0)
        {
            Status = "No ledger to choose: the shop has no income or expense ledger for notes.";
            return;
        }
        var i = Ledger == null ? (step > 0 ? 0 : Ledgers.Count - 1)
                               : (Ledgers.IndexOf(Ledger) + step + Ledgers.Count) % Ledgers.Count;
        Ledger = Ledgers[i];
    }

    // A narration key fills that slot's standard text.
    public async Task<bool> PickNarrationAsync(KeyInput k)
    {
        var slot = NarrationPresets.Slot(k);
        if (slot == null) return false;
        var all = await app.Accounts.StandardNarrationsAsync();
        // A slot beyond the stored list, or one holding empty text, leaves the narration as it is
        // and says so.
        if (slot.Value < all.Count && all[slot.Value] != "") Narration = all[slot.Value];
        else Status = NarrationPresets.Empty(slot.Value);
        return true;
    }

    // The key is fresh per posting so saving a second note is not "answering the first", and a
    // failed save keeps it so retrying the same screen cannot post twice.
    public async Task<PostResult?> SaveAsync()
    {
        if (Party == null)      { Status = ChooseParty; return null; }
        if (Ledger == null)     { Status = ChooseLedger; return null; }
        // Zero and negative amounts are refused here, before anything is posted.
        if (!Num.TryD(Amount, out var amount) || amount <= 0)
                                { Status = "Amount: type the amount, more than zero."; return null; }
        try
        {
            var r = await app.Accounts.PostNoteAsync(session, new NoteRequest
            {
                IdempotencyKey = key,
                Debit = Debit,
                PartyId = Party.Id,
                Ledger = Ledger.Code,
                Amount = amount,
                Reference = Reference.Trim(),
                Narration = Narration.Trim()
            });
            // A new key only after the post returns; if it throws, the old key stays so a retry of
            // the same note is answered as a duplicate instead of posted again.
            key = Guid.NewGuid().ToString("N");
            // Re-read after posting so the status shows the balance the note produced; a null here
            // only drops the balance from the message.
            Party? p = null;
            try { p = await app.Queries.PartyAsync(Party.Id); }
            catch (Exception e) when (e is IOException or DbUpdateException or SqliteException) { }
            Amount = "";
            Reference = "";
            Narration = "";
            // Bumping the sequence discards any search still running, so its results cannot refill
            // the list after the form is cleared.
            searchSeq++;
            Party = null;
            PartyText = "";
            PartyMatches.Clear();
            PartyIndex = -1;
            Status = $"Saved {r.DocNo} · ₹{Inv.Inr(r.Total)}{(p == null ? "" : $" · {p.Name} now {p.BalanceDrCr}")}"
                   + (r.WasDuplicate ? " (already saved earlier — not saved twice)" : "");
            return r;
        }
        catch (Exception e) when (e is IOException or DbUpdateException or SqliteException)
        {
            Status = SaveMessages.Unconfirmed(e);
            return null;
        }
        catch (PrilarexException e)
        {
            Status = e.Message;
            return null;
        }
    }

    /// <summary>
    /// Setting PartyText to the chosen name in SelectPartyAsync comes back through here; the early
    /// return keeps that party instead of clearing it.
    /// </summary>
    partial void OnPartyTextChanged(string value)
    {
        if (Party != null && value == Party.Name) return; // the chosen party keeps its balance
        Party = null;
        _ = LiveSearchAsync(value);
    }
}
