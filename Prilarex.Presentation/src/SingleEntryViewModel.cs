/*
 * Runs a keyboard-driven cash, bank or UPI entry screen: the user picks an account, then types
 * rows of party or expense name, date, received or paid amount, short and remark into a grid, and
 * posts them all in one request. Keys arrive through KeyAsync, which checks modal prompts and
 * global keys first and then hands the key to a handler for the focused box. Rows live only in
 * memory until SaveAsync sends them with an idempotency key. Recalc rebuilds the running balances
 * from the book figure loaded by LoadPositionAsync whenever the grid or the account changes. A
 * shared sequence counter lets a choice, a clear or a newer search cancel the results of an older
 * live search.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation
{
    /// <summary>
    /// The Single Entry desk for cash, bank or UPI: one row per party or expense, with the date, what was
    /// received or paid, what was let go as short, and a remark. Enter moves across the boxes and only adds
    /// a row after Remark; End (or another save key) saves all rows in one posting.
    /// </summary>
    public sealed partial class SingleEntryViewModel : ObservableObject
    {
        /// <summary>
        /// Shown as the screen heading.
        /// </summary>
        public const string Title = "SINGLE ENTRY (CASH & BANK)";
        /// <summary>
        /// Put into Status by AskSave while KeyAsync waits for a yes or no on saving.
        /// </summary>
        public const string SavePrompt = "Save all rows?   Enter = Save     N / Esc = No";
        /// <summary>
        /// Shown by SaveAsync when the grid is still empty after any typed row has been committed.
        /// </summary>
        public const string NothingToSave = "Nothing to save yet: type a row (party or expense, date, amount) and press Enter after Remark.";

        AppServices app;
        Session session;

        /// <summary>
        /// Code of the cash, bank or UPI account being entered. Space and the arrow keys cycle it
        /// by its position in AccountsService.SingleEntryAccounts, and each change reloads the book
        /// position.
        /// </summary>
        [ObservableProperty][NotifyPropertyChangedFor(nameof(AccountName))] string account = "1000";
        /// <summary>
        /// Opening balance read from the cash book for the account and Today.
        /// </summary>
        [ObservableProperty][NotifyPropertyChangedFor(nameof(OpeningText))] decimal opening;

        // ── the current position ─────────────────────────────────────────────────

        [ObservableProperty] EntryFocus focus;
        /// <summary>
        /// Typed name. Every change that differs from the chosen name drops the choice and starts a
        /// live search.
        /// </summary>
        [ObservableProperty] string partyText = "";
        [ObservableProperty] string dateText = "";   // blank means today.
        [ObservableProperty] string receiptText = "";
        [ObservableProperty] string paymentText = "";
        [ObservableProperty] string shortText = "";
        [ObservableProperty] string remark = "";
        [ObservableProperty] string status = "";
        /// <summary>
        /// Highlighted suggestion in Matches, with -1 meaning none is highlighted.
        /// </summary>
        [ObservableProperty] int matchIndex = -1;                  // the suggestion list
        /// <summary>
        /// Highlighted grid row while Focus is Rows, with -1 meaning none.
        /// </summary>
        [ObservableProperty] int rowIndex = -1;                    // the grid
        /// <summary>
        /// While true, KeyAsync treats every key as an answer to the save prompt.
        /// </summary>
        [ObservableProperty] bool askingSave;
        /// <summary>
        /// Sent with each post. It is replaced only after a save succeeds, so a retry after an
        /// unconfirmed failure reuses the same key and the rows cannot be posted twice.
        /// </summary>
        string key = Guid.NewGuid().ToString("N");       // idempotency key of the next save.
        /// <summary>
        /// Current balance from the books. Current and every row's Balance are built on top of it.
        /// </summary>
        decimal bookCurrent;                             // what the books say, before any of these rows.
        EntryMatch chosen;                               // the chosen name, or null while the name is only typed
        /// <summary>
        /// Grid index a row taken out by ChangeRow goes back to when Commit runs. It is null when
        /// the boxes hold a new row.
        /// </summary>
        int? editAt;                                     // where a row being changed goes back.
        /// <summary>
        /// Raised by every live search, choice, clear and Esc. A search whose captured value no
        /// longer matches discards its results.
        /// </summary>
        int searchSeq;
        string lastRemark = "";                          // F11 copies it.
        /// <summary>
        /// Date of the last committed row, prefilled into Date when a name is chosen.
        /// </summary>
        DateOnly? lastDate;
        IReadOnlyList<string> presets = [];              // standard narrations for F2–F9.

        /// <summary>
        /// Services and session are kept for the queries and the posting. LoadAsync must run before
        /// keys are handled, because Today and the book position come from it.
        /// </summary>
        public SingleEntryViewModel(AppServices app, Session session) { this.app = app; this.session = session; }

        /// <summary>
        /// Only keys flagged InLine in EntryKeys appear in the on-screen hint strip.
        /// </summary>
        public IReadOnlyList<KeyHint> Hints { get; } = [.. EntryKeys.Where(k => k.InLine).Select(k => new KeyHint(k.Key, k.Caption))];
        public IReadOnlyList<string> AccountCodes { get; } = AccountsService.SingleEntryAccounts;
        public ObservableCollection<EntryMatch> Matches { get; } = [];
        public ObservableCollection<SingleEntryGridRow> Rows { get; } = [];
        public ObservableCollection<OutstandingBill> Bills { get; } = [];
        public LeavePrompt Leave { get; } = new();
        public event System.Action ExitAsked;
        public event System.Action ExitNow;
        public event System.Action<string, object> Navigate;
        public event System.Action<string> Saved;

        public DateOnly Today { get; private set; }

        /// <summary>
        /// Looks up the account's display name in Acc.All and falls back to the code itself when
        /// the name found is null.
        /// </summary>
        public static string AccountWords(string code)
            => Acc.All.FirstOrDefault(a => a.Item1 == code).Item2 ?? code;

        public string AccountName => AccountWords(Account);

        public string Chosen => chosen?.Name ?? "";

        /// <summary>
        /// Negative amounts get a Unicode minus before the rupee sign, and the digits are formatted
        /// from the absolute value. For example, -1500 becomes "−₹" followed by Inv.Inr(1500).
        /// </summary>
        public static string Money(decimal v) => (v < 0 ? "−₹" : "₹") + Inv.Inr(Math.Abs(v));

        public string OpeningText => Money(Opening);

        /// <summary>
        /// Short amounts do not move the cash figure. With bookCurrent 5000 and rows of receipt
        /// 1000 and payment 300, Current is 5700.
        /// </summary>
        public decimal Current => bookCurrent + Rows.Sum(r => r.Receipt - r.Payment);

        public string CurrentText => Money(Current);

        public decimal TotalReceipt => Rows.Sum(r => r.Receipt);

        public decimal TotalShort => Rows.Sum(r => r.Short);

        public decimal TotalPayment => Rows.Sum(r => r.Payment);

        /// <summary>
        /// Net cash of the typed rows, with short left out as in Current.
        /// </summary>
        public decimal Total => TotalReceipt - TotalPayment;

        public string TotalsText
            => $"Receipt {Money(TotalReceipt)}   Short {Money(TotalShort)}   Payment {Money(TotalPayment)}   TOTAL {Money(Total)}";

        /// <summary>
        /// DateText is left out because choosing a name fills it in by itself. A row with only a
        /// date therefore does not count as unsaved.
        /// </summary>
        public bool HasEntryInput
            => PartyText.Trim() != "" || ReceiptText.Trim() != "" || PaymentText.Trim() != "" || ShortText.Trim() != "" || Remark.Trim() != "";

        public bool HasUnsavedInput => Rows.Count > 0 || HasEntryInput;

        /// <summary>
        /// Today must be set first, because LoadPositionAsync reads the book up to it. Presets come
        /// last, and their failure is absorbed.
        /// </summary>
        public async Task LoadAsync()
        {
            Today = FinancialYear.Today(app.Clock, await app.TimeZoneAsync());
            lastDate = Today;
            await LoadPositionAsync();
            await ReloadPresetsAsync();
            Status = "A/c Name: Space changes cash, bank or UPI; Enter goes to Party.";
        }

        public async Task ReloadPresetsAsync()
        {
            // If standard narrations cannot be read, the list is emptied, and F2–F9 then report an
            // empty slot instead of failing.
            try { presets = await app.Accounts.StandardNarrationsAsync(); }
            catch (PrilarexException) { presets = []; }
        }

        async Task LoadPositionAsync()
        {
            // Reads the opening and current balance for the selected account up to Today. Recalc
            // then rebases every typed row on the new figure.
            var position = await app.Accounts.CashBookAsync(Account, Today);
            Opening = position.Opening;
            bookCurrent = position.Current;
            Recalc();
        }

        /// <summary>Running balance on every typed row, starting from what the books say.</summary>
        void Recalc()
        {
            // Walks the grid in order, adding each row's receipt and subtracting its payment. From
            // 5000, rows of +1000 and −300 get balances 6000 and 5700.
            var run = bookCurrent;
            foreach (var r in Rows)
            {
                run += r.Receipt - r.Payment;
                r.Balance = run;
            }
            // These properties are computed with no backing field, so their change has to be
            // announced by hand after any row change.
            foreach (var n in new[] { nameof(Current), nameof(CurrentText), nameof(TotalReceipt), nameof(TotalShort),
                                      nameof(TotalPayment), nameof(Total), nameof(TotalsText), nameof(HasUnsavedInput) })
                OnPropertyChanged(n);
        }

        // ── typing ────────────────────────────────────────────────────────────────

        partial void OnPartyTextChanged(string value)
        {
            // ChooseAsync sets PartyText to the chosen name. This early return keeps that
            // assignment from dropping the choice or starting a search.
            if (chosen != null && value == chosen.Name)
                return;
            chosen = null;
            OnPropertyChanged(nameof(Chosen));
            // Runs without being awaited, so several searches can overlap while typing.
            // LiveSearchAsync sorts out which one wins.
            _ = LiveSearchAsync(value);
        }

        async Task LiveSearchAsync(string text)
        {
            // Captures this search's number before awaiting. Any later increment, from a newer
            // keystroke, a choice, Esc or ClearEntry, makes this result stale.
            var seq = ++searchSeq;
            var found = await SearchAsync(text);
            if (seq != searchSeq)
                return;   // a later search or a choice has overtaken this one.
            Matches.Clear();
            foreach (var m in found)
                Matches.Add(m);
            // Highlights the first suggestion when there is any, so Enter picks it.
            MatchIndex = Matches.Count > 0 ? 0 : -1;
            // The generated setter raises only when the value changes, so this explicit notice
            // refreshes the selection when the index stays at 0 for a new list.
            OnPropertyChanged(nameof(MatchIndex));
        }

        async Task<List<EntryMatch>> SearchAsync(string text)
        {
            // Blank text gives an empty list without querying, which also empties the suggestions
            // after ClearEntry.
            var t = text.Trim();
            if (t == "")
                return [];
            var found = new List<EntryMatch>();
            // Customers are listed first, then suppliers, then expense heads. The heads are
            // matched by a case-insensitive substring and carry no Party, which is what marks an
            // expense later on.
            foreach (var p in await app.Catalog.SearchPartiesAsync(PartyKind.Customer, t, 15, false))
                found.Add(new EntryMatch(p.Name, "Customer", p, ""));
            foreach (var p in await app.Catalog.SearchPartiesAsync(PartyKind.Supplier, t, 15, false))
                found.Add(new EntryMatch(p.Name, "Supplier", p, ""));
            foreach (var head in AccountsService.ExpenseHeads.Where(h => h.Contains(t, StringComparison.OrdinalIgnoreCase)))
                found.Add(new EntryMatch(head, "Expense", null, head));
            return found;
        }

        // ── the name screen ─────────────────────────────────────────────────────────

        /// <summary>Enter in Party: keeps the chosen name while the text is untouched, otherwise looks.</summary>
        public async Task FindAsync()
        {
            // Enter on an unchanged chosen name just moves on to Date.
            if (chosen != null && PartyText == chosen.Name)
            {
                Focus = EntryFocus.Date;
                return;
            }
            // A highlighted suggestion is taken as it is.
            if (MatchIndex >= 0 && MatchIndex < Matches.Count)
            {
                await ChooseAsync(Matches[MatchIndex]);
                return;
            }
            // Otherwise it searches now. A single hit is taken at once, and zero or several hits
            // are listed with a hint.
            var found = await SearchAsync(PartyText);
            if (found.Count == 1)
            {
                await ChooseAsync(found[0]);
                return;
            }
            // Makes any live search still in flight stale, so it cannot replace the list shown
            // here.
            ++searchSeq;
            Matches.Clear();
            foreach (var m in found)
                Matches.Add(m);
            MatchIndex = Matches.Count > 0 ? 0 : -1;
            OnPropertyChanged(nameof(MatchIndex));
            Status = PartyText.Trim() == ""
                ? "Type the party's or the expense's name (or a mobile number), then Enter."
                : found.Count == 0
                    ? "No customer, supplier or expense has \"" + PartyText.Trim() + "\". Check the spelling, or add the party in Masters first."
                    : "↑ ↓ to choose, then Enter.";
        }

        /// <summary>Takes the match as the row's name, with the party's latest balance, and moves to Date.</summary>
        public async Task ChooseAsync(EntryMatch m)
        {
            // Stops any pending live search from reopening the suggestion list after the choice.
            ++searchSeq;
            // Fetches the party again so its balance is current, keeping the searched copy if the
            // query returns null. Expenses skip the query.
            var party = m.Party is null ? null : await app.Queries.PartyAsync(m.Party.Id) ?? m.Party;
            chosen = m with { Party = party };
            // Set after chosen, so OnPartyTextChanged sees the matching name and leaves the choice
            // alone.
            PartyText = m.Name;
            OnPropertyChanged(nameof(Chosen));
            Matches.Clear();
            MatchIndex = -1;
            Bills.Clear();
            // A date already in the box, as when changing a row, is kept. Otherwise it is
            // prefilled with the last row's date, or today.
            if (DateText.Trim() == "")
                DateText = Dates.Show(lastDate ?? Today);
            Focus = EntryFocus.Date;
            // The hint names the box that Commit will accept for this kind: Receipt for a
            // customer, Payment for a supplier or an expense.
            Status = party is null
                ? m.Name + ": an expense. Type what was paid under Payment."
                : party.Kind == PartyKind.Customer
                    ? party.Name + ": " + Money(Due(party)) + " to receive. Type what was received under Receipt."
                    : party.Name + ": " + Money(Due(party)) + " to pay. Type what was paid under Payment.";
        }

        /// <summary>The party's balance less what the typed rows already settle for it.</summary>
        decimal Due(Party p)
            => p.Balance - Rows.Where(r => r.Party?.Id == p.Id).Sum(r => r.Receipt + r.Payment + r.Short);

        /// <summary>
        /// Returns true when the key was handled. Checks run in priority order: the leave prompt,
        /// the save prompt, save keys, Esc, global function keys, and then the handler for the
        /// focused box.
        /// </summary>
        public async Task<bool> KeyAsync(KeyInput k)
        {
            // With Num Lock off the key is reported as not handled, and nothing here acts on it.
            if (k.NumLockOff)
                return false;

            // While the leave prompt is open, every key goes to it. A true answer leaves the
            // screen.
            if (Leave.Open)
            {
                if (Leave.Key(k) == true)
                    ExitNow?.Invoke();
                return true;
            }
            // The save prompt swallows every key. Enter, a save key, S or Y saves; Esc, N or n
            // cancels; anything else is ignored.
            if (AskingSave)
            {
                if (k.Key == K.Enter || VoucherViewModel.IsSaveKey(k) || (k.Key == K.Char && k.Ch is 's' or 'S' or 'y' or 'Y'))
                {
                    await SaveAsync();
                    return true;
                }
                if (k.Key == K.Esc || (k.Key == K.Char && k.Ch is 'n' or 'N'))
                {
                    AskingSave = false;
                    Status = "";
                    return true;
                }
                return true;
            }
            // PageDown counts as a save key except when it is paging the suggestion list in Party
            // or paging the grid.
            if ((k.Key != K.PageDown || !(Focus == EntryFocus.Party && Matches.Count > 0 || Focus == EntryFocus.Rows))
                && VoucherViewModel.IsSaveKey(k))
            {
                AskSave();
                return true;
            }
            if (k.Key == K.Esc)
                return Escape();
            if (k.Key == K.F12 && k.Ctrl)
            {
                Navigate?.Invoke("narration", null);
                return true;
            }
            if (Focus == EntryFocus.Remark)
            {
                // F2–F9 in Remark fill in the preset for that slot. An empty or missing slot only
                // shows a message.
                if (NarrationPresets.Slot(k) is { } slot)
                {
                    if (slot < presets.Count && presets[slot] != "")
                        Remark = presets[slot];
                    else
                        Status = NarrationPresets.Empty(slot);
                    return true;
                }
            }
            if (k.Key == K.F11 && k.Mods == Mods.None && Focus == EntryFocus.Remark)
            {
                if (lastRemark != "") Remark = lastRemark;
                else Status = "No earlier remark yet in this sitting.";
                return true;
            }
            if (k.Key == K.F4 && k.Mods == Mods.None)
                return Ledger();
            if (k.Key == K.F5 && k.Mods == Mods.None)
            {
                await OutstandingAsync();
                return true;
            }
            // F3 is handled here before the focus switch, so it also works from inside the grid.
            if (k.Key == K.F3 && k.Mods == Mods.None)
                return ChangeRow();

            switch (Focus)
            {
                case EntryFocus.Account:
                    return await AccountKeyAsync(k);
                case EntryFocus.Party:
                    return await PartyKeyAsync(k);
                case EntryFocus.Rows:
                    return RowsKey(k);
                default:
                    return BoxKey(k);
            }
        }

        /// <summary>
        /// Saving waits for confirmation. KeyAsync routes the next key to the prompt while
        /// AskingSave is true.
        /// </summary>
        void AskSave()
        {
            AskingSave = true;
            Status = SavePrompt;
        }

        // ── Leave-guard ──────────────────────────────────────────────────────────

        /// <summary>Esc closes the suggestion list or the open bills first, then leaves the grid,
        /// and only then leaves the screen — asking first when something is not saved.</summary>
        bool Escape()
        {
            if (Focus == EntryFocus.Party && Matches.Count > 0)
            {
                // Makes any in-flight search stale, so the closed list does not reappear.
                ++searchSeq;
                Matches.Clear();
                MatchIndex = -1;
                return true;
            }
            if (Bills.Count > 0)
            {
                Bills.Clear();
                return true;
            }
            if (Focus == EntryFocus.Rows)
            {
                Focus = EntryFocus.Party;
                RowIndex = -1;
                return true;
            }
            if (HasUnsavedInput)
            {
                Leave.Ask();
                ExitAsked?.Invoke();
            }
            else
                ExitNow?.Invoke();
            return true;
        }

        // ── cash / bank ──────────────────────────────────────────────────────────

        async Task<bool> AccountKeyAsync(KeyInput k)
        {
            // Cycles through SingleEntryAccounts with wrap-around. With 3 accounts at index 2,
            // Right gives (2+1)%3 = 0, and Left gives (2+2)%3 = 1.
            if (k.Key is K.Left or K.Down or K.Right or K.Up or K.Space)
            {
                var at = Array.IndexOf(AccountsService.SingleEntryAccounts, Account);
                var count = AccountsService.SingleEntryAccounts.Length;
                Account = AccountsService.SingleEntryAccounts[(at + (k.Key is K.Up or K.Left ? count - 1 : 1)) % count];
                // The new account's book figures replace the old ones, and the typed rows'
                // balances are rebased on them.
                await LoadPositionAsync();
                return true;
            }
            if (k.Key == K.Enter)
            {
                Focus = EntryFocus.Party;
                Status = "Party: type the customer's, supplier's or expense's name, then Enter.";
                return true;
            }
            return false;
        }

        // ── name screen: PartyText through EntryMatch ─────────────────────────────

        async Task<bool> PartyKeyAsync(KeyInput k)
        {
            // While suggestions are shown, the arrows and page keys move the highlight, clamped to
            // the list, and never change focus.
            if (Matches.Count > 0)
            {
                if (k.Key == K.Down)
                {
                    MatchIndex = Math.Min(Matches.Count - 1, MatchIndex + 1);
                    return true;
                }
                if (k.Key == K.Up)
                {
                    MatchIndex = Math.Max(0, MatchIndex - 1);
                    return true;
                }
                if (k.Key == K.PageDown)
                {
                    MatchIndex = Math.Min(Matches.Count - 1, MatchIndex + 10);
                    return true;
                }
                if (k.Key == K.PageUp)
                {
                    MatchIndex = Math.Max(0, MatchIndex - 10);
                    return true;
                }
            }
            else if (k.Key == K.Up && PartyText.Trim() == "" && Rows.Count > 0)
            {
                Focus = EntryFocus.Rows;
                RowIndex = Rows.Count - 1;
                return true;
            }
            // Checked before plain Enter, so Shift+Enter goes back to the account box instead of
            // searching.
            if (k.Key == K.Enter && k.Shift)
            {
                Focus = EntryFocus.Account;
                return true;
            }
            if (k.Key == K.Enter)
            {
                await FindAsync();
                return true;
            }
            return false;
        }

        // ── the typed rows ───────────────────────────────────────────────────────

        bool RowsKey(KeyInput k)
        {
            // If the grid has emptied, focus returns to Party and the key is left unhandled.
            if (Rows.Count == 0)
            {
                Focus = EntryFocus.Party;
                return false;
            }
            switch (k.Key)
            {
                case K.Up:
                    RowIndex = Math.Max(0, RowIndex - 1);
                    return true;
                case K.Down:
                    // Down past the last row leaves the grid for Party.
                    if (RowIndex >= Rows.Count - 1)
                    {
                        Focus = EntryFocus.Party;
                        RowIndex = -1;
                    }
                    else
                        RowIndex++;
                    return true;
                case K.PageDown:
                    // Starting from no highlight (-1) counts as row 0, so PageDown lands on row
                    // 10, or on the last row if that comes first.
                    RowIndex = Math.Min(Rows.Count - 1, Math.Max(0, RowIndex) + 10);
                    return true;
                case K.PageUp:
                    RowIndex = Math.Max(0, RowIndex - 10);
                    return true;
                case K.Enter:
                    return ChangeRow();
                case K.Delete:
                    // Del with no valid highlight does nothing.
                    if (RowIndex < 0 || RowIndex >= Rows.Count)
                        return true;
                    var removed = Rows[RowIndex];
                    Rows.RemoveAt(RowIndex);
                    // Removing a row changes every later running balance and the totals.
                    Recalc();
                    Status = "Row removed: " + removed.Name + ".";
                    if (Rows.Count == 0)
                    {
                        Focus = EntryFocus.Party;
                        RowIndex = -1;
                    }
                    else
                        RowIndex = Math.Min(RowIndex, Rows.Count - 1);
                    return true;
                default:
                    return false;
            }
        }

        // ── The amounts for a chosen name ──────────────────────────────────────────

        bool BoxKey(KeyInput k)
        {
            // Only Enter moves between the boxes. Other keys are left to the text box.
            if (k.Key != K.Enter)
                return false;
            if (k.Shift)
            {
                Focus = Previous(Focus);
                return true;
            }
            switch (Focus)
            {
                case EntryFocus.Date:
                    // A blank date means Today. Parsing is done relative to Today.
                    var date = Today;
                    if (DateText.Trim() != "" && !Dates.TryParse(DateText, Today, out date))
                    {
                        Status = "Type the date as dd-mm-yyyy (or blank for today).";
                        return true;
                    }
                    // Dates after today are refused here and again in Commit.
                    if (date > Today)
                    {
                        Status = "The date cannot be after today.";
                        return true;
                    }
                    DateText = Dates.Show(date);
                    // Customers go to Receipt. Suppliers and expenses go to Payment.
                    Focus = IsCustomer ? EntryFocus.Receipt : EntryFocus.Payment;
                    return true;
                case EntryFocus.Receipt:
                    // Receipt must parse and be more than zero before moving on.
                    if (!Amount(ReceiptText, "Receipt", out _))
                        return true;
                    Focus = EntryFocus.Short;
                    return true;
                case EntryFocus.Payment:
                    if (!Amount(PaymentText, "Payment", out _))
                        return true;
                    // Expenses skip Short, since Commit refuses a short on them.
                    Focus = IsExpense ? EntryFocus.Remark : EntryFocus.Short;
                    return true;
                case EntryFocus.Short:
                    if (ShortText.Trim() != "")
                    {
                        // Short is optional. When it is typed, it must parse and not be negative.
                        if (!Num.TryD(ShortText, out var shorted) || shorted < 0)
                        {
                            Status = "Short: type the amount let go, or leave it blank.";
                            return true;
                        }
                    }
                    Focus = EntryFocus.Remark;
                    return true;
                case EntryFocus.Remark:
                    // Enter after Remark is the only box step that adds a row to the grid.
                    Commit();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True only for a chosen party of kind Customer.
        /// </summary>
        bool IsCustomer => chosen != null && chosen.Party?.Kind == PartyKind.Customer;

        /// <summary>
        /// An expense is a choice with no Party. A chosen party that is not a customer is handled
        /// as a supplier.
        /// </summary>
        bool IsExpense => chosen != null && chosen.Party is null;

        /// <summary>
        /// Mirrors the forward path of BoxKey, so Shift+Enter retraces the boxes the kind actually
        /// uses.
        /// </summary>
        EntryFocus Previous(EntryFocus f)
        {
            switch (f)
            {
                case EntryFocus.Date:
                    return EntryFocus.Party;
                case EntryFocus.Receipt:
                case EntryFocus.Payment:
                    return EntryFocus.Date;
                case EntryFocus.Short:
                    return IsCustomer ? EntryFocus.Receipt : EntryFocus.Payment;
                case EntryFocus.Remark:
                    return IsExpense ? EntryFocus.Payment : EntryFocus.Short;
                default:
                    return EntryFocus.Party;
            }
        }

        /// <summary>
        /// Sets Status and returns false for text that does not parse or for zero and negative
        /// amounts.
        /// </summary>
        bool Amount(string text, string box, out decimal value)
        {
            if (!Num.TryD(text, out value) || value <= 0)
            {
                Status = box + ": type the amount, more than zero.";
                return false;
            }
            return true;
        }

        /// <summary>Checks the boxes and puts the row into the grid — back where it was when it is being changed.</summary>
        public bool Commit()
        {
            var party = chosen;
            if (party is null)
            {
                Focus = EntryFocus.Party;
                Status = "Choose the party or expense first: type its name in Party, then Enter.";
                return false;
            }
            var date = Today;
            if (DateText.Trim() != "" && !Dates.TryParse(DateText, Today, out date))
            {
                Focus = EntryFocus.Date;
                Status = "Type the date as dd-mm-yyyy (or blank for today).";
                return false;
            }
            if (date > Today)
            {
                Focus = EntryFocus.Date;
                Status = "The date cannot be after today.";
                return false;
            }
            // All three amounts are read even when a box was skipped. The kind checks below decide
            // which ones may be non-zero.
            var receipt = Num.D(ReceiptText);
            var payment = Num.D(PaymentText);
            var shorted = Num.D(ShortText);
            if (receipt < 0 || payment < 0 || shorted < 0)
            {
                Status = "An amount cannot be less than zero.";
                return false;
            }
            // A customer row needs a receipt above zero and no payment.
            if (IsCustomer && (receipt <= 0 || payment != 0))
            {
                Focus = EntryFocus.Receipt;
                Status = party.Name + " is a customer: type what was received under Receipt.";
                return false;
            }
            // A supplier or expense row needs a payment above zero and no receipt.
            if (!IsCustomer && (payment <= 0 || receipt != 0))
            {
                Focus = EntryFocus.Payment;
                Status = party.Name + " " + (IsExpense ? "is an expense" : "is a supplier") + ": type what was paid under Payment.";
                return false;
            }
            if (IsExpense && shorted != 0)
            {
                Focus = EntryFocus.Payment;
                Status = "Short is for a party's bills; an expense has none.";
                return false;
            }
            // The row copies the choice's party, head, name and kind label along with the checked
            // values.
            var row = new SingleEntryGridRow
            {
                Party = party.Party, Head = party.Head, Name = party.Name, What = party.What,
                Date = date, Receipt = receipt, Payment = payment, Short = shorted, Remark = Remark.Trim(),
            };
            // A changed row goes back to its old index. If that index is now past the end, it is
            // appended instead.
            var at = editAt is int e && e <= Rows.Count ? e : Rows.Count;
            Rows.Insert(at, row);
            editAt = null;
            // Only a non-blank remark becomes the one F11 recalls.
            if (row.Remark != "") lastRemark = row.Remark;
            lastDate = date;
            // Clears the boxes first so HasUnsavedInput is right when Recalc announces it.
            ClearEntry();
            Recalc();
            Focus = EntryFocus.Party;
            Status = $"Row {at + 1}: {row.Name} {(receipt > 0 ? "received " + Money(receipt) : "paid " + Money(payment))}"
                + $"{(shorted > 0 ? ", short " + Money(shorted) : "")}. "
                + "Next row, or End to save all rows.";
            return true;
        }

        void ClearEntry()
        {
            // The choice is dropped before PartyText is blanked. The resulting empty search then
            // clears the suggestions.
            chosen = null;
            ++searchSeq;
            PartyText = "";
            ReceiptText = "";
            PaymentText = "";
            ShortText = "";
            Remark = "";
            // Blanking the date lets the next ChooseAsync prefill it from lastDate.
            DateText = "";
            Matches.Clear();
            MatchIndex = -1;
            Bills.Clear();
            OnPropertyChanged(nameof(Chosen));
        }

        // ── editing one typed row ───────────────────────────────────────────────

        /// <summary>F3 outside the grid goes to the last typed row; F3 or Enter on a row takes it back into the boxes.</summary>
        bool ChangeRow()
        {
            // Outside the grid, F3 only enters it at the last row. It refuses while the boxes hold
            // typing, so that typing is not overwritten.
            if (Focus != EntryFocus.Rows)
            {
                if (Rows.Count == 0)
                {
                    Status = "F3 changes a typed row: there is none yet.";
                    return true;
                }
                if (HasEntryInput)
                {
                    Status = "Finish this row first (Enter after Remark), then F3 to change another.";
                    return true;
                }
                Focus = EntryFocus.Rows;
                RowIndex = Rows.Count - 1;
                Status = "↑ ↓ to the row, Enter to change it, Del to remove it.";
                return true;
            }
            // Enter or F3 with no valid highlight does nothing.
            if (RowIndex < 0 || RowIndex >= Rows.Count)
                return true;
            // A row already taken out goes back first, so its boxes and its place are not overwritten.
            if (editAt is not null)
            {
                Status = "Finish this row first (Enter after Remark), then F3 to change another.";
                return true;
            }
            var row = Rows[RowIndex];
            // The row leaves the grid while it is being changed, so totals, balances and Due leave
            // it out until Commit reinserts it at editAt.
            editAt = RowIndex;
            Rows.RemoveAt(RowIndex);
            chosen = new EntryMatch(row.Name, row.What, row.Party, row.Head);
            PartyText = row.Name;
            DateText = row.DateText;
            // Zero amounts are shown as blank boxes, matching how they are typed.
            ReceiptText = row.Receipt == 0 ? "" : Num.S(row.Receipt);
            PaymentText = row.Payment == 0 ? "" : Num.S(row.Payment);
            ShortText = row.Short == 0 ? "" : Num.S(row.Short);
            Remark = row.Remark;
            OnPropertyChanged(nameof(Chosen));
            RowIndex = -1;
            Recalc();
            Focus = EntryFocus.Date;
            // editAt is nullable, so editAt + 1 is also nullable. It holds a value here and prints
            // as the 1-based row number.
            Status = $"Changing row {editAt + 1} ({row.Name}): Enter through the boxes; Enter after Remark puts it back.";
            return true;
        }

        /// <summary>The party on the highlighted grid row, or else the chosen one.</summary>
        Party CurrentParty
            => Focus != EntryFocus.Rows || RowIndex < 0 || RowIndex >= Rows.Count ? chosen?.Party : Rows[RowIndex].Party;

        bool Ledger()
        {
            var p = CurrentParty;
            if (p != null)
                Navigate?.Invoke("report:ledger", p);
            else
                Status = "F4 shows a party's ledger: choose a customer or supplier first.";
            return true;
        }

        /// <summary>F5: the open bills of the current party.</summary>
        public async Task OutstandingAsync()
        {
            var p = CurrentParty;
            if (p is null)
            {
                Status = "F5 shows a party's open bills: choose a customer or supplier first.";
                return;
            }
            // The previous list is replaced, not merged. Esc closes it before any other layer.
            Bills.Clear();
            foreach (var b in await app.Accounts.OutstandingBillsAsync(p.Id))
                Bills.Add(b);
            Status = Bills.Count == 0
                ? p.Name + ": no open bills."
                : $"{p.Name}: {Bills.Count} open bill(s), {Money(Bills.Sum(b => b.Outstanding))} due. Esc closes the list.";
        }

        // ── saving ───────────────────────────────────────────────────────────────

        public async Task<IReadOnlyList<PostResult>> SaveAsync()
        {
            // Clears the prompt first, so a failure below leaves normal key handling in place.
            AskingSave = false;
            // A half-typed row must commit cleanly before saving. If it does not, Commit's message
            // stays and nothing is posted.
            if (HasEntryInput && !Commit())
                return null;
            if (Rows.Count == 0)
            {
                Status = NothingToSave;
                return null;
            }
            try
            {
                // Lines are sent in grid order. Expenses carry a head and no party id.
                var lines = Rows.Select(r => new SingleEntryLine
                {
                    PartyId = r.Party?.Id, Head = r.Head, Date = r.Date,
                    Receipt = r.Receipt, Payment = r.Payment, Short = r.Short, Remark = r.Remark,
                }).ToList();
                var saved = await app.Accounts.PostSingleEntryAsync(session,
                    new SingleEntryRequest { IdempotencyKey = key, Account = Account, Lines = lines });
                // A fresh key is made only after success. The failure paths below keep the old one
                // for a retry.
                key = Guid.NewGuid().ToString("N");
                // The grid is emptied before the position reload, so Current is not counted twice.
                Rows.Clear();
                Bills.Clear();
                // The book balance is read again, now including these rows, before Status shows
                // the new figure; a failed read leaves the figure as it was, as the rows are saved.
                try { await LoadPositionAsync(); }
                catch (Exception ex) when (ex is System.IO.IOException or Microsoft.Data.Sqlite.SqliteException or Microsoft.EntityFrameworkCore.DbUpdateException) { }
                Focus = EntryFocus.Party;
                Status = $"Saved {saved.Count} {(saved.Count == 1 ? "entry" : "entries")}: "
                    + $"{string.Join(", ", saved.Select(x => x.DocNo))} · {AccountName} now {CurrentText}"
                    + (saved.Count > 0 && saved[0].WasDuplicate ? " (already saved earlier — not saved twice)" : "");
                Saved?.Invoke(Status);
                return saved;
            }
            catch (Exception ex) when (ex is System.IO.IOException or Microsoft.Data.Sqlite.SqliteException or Microsoft.EntityFrameworkCore.DbUpdateException)
            {
                // The outcome of these storage errors is unknown. Rows and key are kept, so saving
                // again sends the same key.
                Status = SaveMessages.Unconfirmed(ex);
                return null;
            }
            catch (PrilarexException ex)
            {
                Status = ex.Message;
                // AccountsService.RowOf reads a row number from the error message. A number from 1
                // to Rows.Count moves the grid highlight to that row, counted from 1.
                var at = AccountsService.RowOf(ex.Message);
                if (at is int n && n >= 1 && n <= Rows.Count)
                {
                    Focus = EntryFocus.Rows;
                    RowIndex = n - 1;
                }
                return null;
            }
        }

        /// <summary>
        /// Describes the keys for help and hints: the last argument decides whether a key appears
        /// in Hints. What each key actually does is set in KeyAsync and VoucherViewModel.IsSaveKey.
        /// </summary>
        public static readonly IReadOnlyList<EntryKey> EntryKeys =
        [
            new EntryKey("save", "End", "Save", "", true),
            new EntryKey("save", "Ctrl+W / F10 / PgDn", "Save", "", false),
            new EntryKey("back", "Esc", "Exit", "", true),
            new EntryKey("modify", "F3", "Change row", "", true),
            new EntryKey("ledger", "F4", "Ledger", "", true),
            new EntryKey("outstanding", "F5", "Outstanding", "", true),
            new EntryKey("prev-remark", "F11", "Prev. remark", "in Remark", true),
            new EntryKey("narration", "F2–F9", "Standard narration", "in Remark", true),
            new EntryKey("narration-list", "Ctrl+F12", "Narration list", "", true),
            new EntryKey("remove-row", "Del", "Remove row", "on a typed row", false),
            new EntryKey("account", "Space / ↑ ↓", "Cash, bank or UPI", "in A/c Name", false),
            new EntryKey("back-box", "Shift+Enter", "Back a box", "", false),
        ];
    }
}
