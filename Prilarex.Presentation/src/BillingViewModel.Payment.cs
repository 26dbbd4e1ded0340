using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

public sealed partial class BillingViewModel : ObservableObject
{
    /// <summary>Esc on the entry screen: close on a blank bill, otherwise ask whether to save.</summary>
    private void EscapeBill()
    {
        // A bill is blank only when it has no lines and no return credit. A bill that carries only
        // return credit still asks, because that credit would be lost.
        if (Lines.Count == 0 && ReturnCredit == 0) { Navigate?.Invoke("close"); return; }
        if (ChallanBill is { BringsBackAfterEsc: false } challanOff)
        {
            Prompt = challanOff.Leave;
            Popup = PopupKind.Prompt;
            _promptHandler = c => { ClosePrompt(); if (c == 'Y') OpenPayment(); else if (c == 'N') Navigate?.Invoke("close"); return Task.CompletedTask; };
            return;
        }
        if (Modifying is { } modified)
        {
            // Changing a bill: Y finishes the change, N walks away leaving it exactly as saved.
            Prompt = new PromptSpec("Save the changes?", $"Save the changes to {modified.DocNo}? N = leave; {modified.DocNo} stays as it was saved.", new PromptOption[]
            {
                new('Y', "Yes — payment"), new('N', "No — leave unchanged"), new('\x1b', "Esc — back to bill"),
            });
            Popup = PopupKind.Prompt;
            _promptHandler = async c =>
            {
                ClosePrompt();
                // If the entry row does not commit, the payment dialog is not opened and the bill
                // stays as it is.
                if (c == 'Y') { if (await TakeEntryRowAsync()) OpenPayment(); }
                else if (c == 'N') { _autosaveCts?.Cancel(); Navigate?.Invoke("close"); }
            };
            return;
        }
        // Walking away must not throw the bill away: Ctrl+Z brings back the discarded entry.
        var owed = ReturnCredit > 0 ? " " + RefundSaved(_returnDocNos, ReturnCredit, "if you discard this bill") : "";
        Prompt = new PromptSpec("Save bill?", $"Save this bill?{owed}", new PromptOption[]
        {
            new('Y', "Yes — payment"), new('N', "No — discard"), new('\x1b', "Esc — back to bill"),
        });
        Popup = PopupKind.Prompt;
        _promptHandler = async c =>
        {
            ClosePrompt();
            if (c == 'Y') { if (await TakeEntryRowAsync()) OpenPayment(); }
            else if (c == 'N')
            {
                // The snapshot must be taken before NewBill empties the lines, or Ctrl+Z would
                // bring back an empty bill.
                var bill = Snapshot();
                await StopAutosaveAsync();
                // The autosave is stopped first and only then cleared, so a late autosave cannot
                // write the discarded bill back as a draft.
                await _s.Drafts.ClearAutosaveAsync(_session, "sale-autosave");
                NewBill();
                // NewBill just emptied the bill; the snapshot taken before is kept,
                // so a later Ctrl+Z can bring it back exactly as typed.
                _discarded = bill;
                Say("Bill discarded (" + Counts.Of(bill.Lines.Count, "item") + "). Ctrl+Z brings it back." + owed, Severity.Warn);
            }
        };
    }

    private void AskYesNo(string title, string message, Func<char, Task> then)
    {
        Prompt = new PromptSpec(title, message, new PromptOption[]
        {
            new('Y', "Yes"), new('N', "No"),
        });
        Popup = PopupKind.Prompt;
        _promptHandler = async c =>
        {
            // Esc is passed on as 'N', so the caller only ever gets Y or N.
            if (c is 'Y' or 'N' or '\x1b') { ClosePrompt(); await then(c == '\x1b' ? 'N' : c); }
        };
    }

    /// <summary>Close the prompt, and go back to the payment dialog if there is one open.</summary>
    private void ClosePrompt()
    {
        Prompt = null;
        // The flag is used once and then reset, so the next prompt closes to no popup unless it is
        // set again.
        Popup = _returnToPaymentAfterPrompt ? PopupKind.Payment : PopupKind.None;
        _returnToPaymentAfterPrompt = false;
    }

    /// <summary>The prompt's own keys.</summary>
    public Task AnswerPromptAsync(char key)
    {
        if (Popup != PopupKind.Prompt) return Task.CompletedTask;
        if (key == '\x1b') return PromptKeyAsync(new KeyInput(K.Esc));
        // An approval prompt takes no letter keys, so a stray Y cannot approve it.
        if (Prompt?.NeedsApproval != true) return PromptKeyAsync(KeyInput.Of(key));
        // A prompt that needs approval answers only to Enter.
        return key != '\r' ? Task.CompletedTask : PromptKeyAsync(new KeyInput(K.Enter));
    }

    /// <summary>
    /// A row clicked in the list: the cell being edited is committed first, then the clicked row is
    /// opened for editing.
    /// </summary>
    public void ClickedLine(int i)
    {
        if (ChallanBill is not null)
        {
            Say("This bill is made from challans: its items, quantities and rates are the challans' and do not change here. Ctrl+W or End = payment, Esc = leave.", Severity.Warn);
            return;
        }
        // A click on the row already being edited, or a click while a popup is open, changes
        // nothing.
        if (Popup != PopupKind.None || i < 0 || i >= Lines.Count || i == Row) return;
        // If the cell being left does not commit, focus stays on it and the click is ignored.
        if (CurrentLine is { } onLeave && OnLine(Focus) && !CommitCell(onLeave)) return;
        EditRow(i);
    }

    /// <summary>
    /// A region clicked: the buyer fields only while the buyer dialog is open, the payment fields only
    /// while the payment dialog is open, the bill's own fields otherwise. A line field opens the
    /// current row for editing; the item field goes to the entry row.
    /// </summary>
    public void ClickedInto(BillField f)
    {
        if (Popup == PopupKind.Prompt) return;
        bool isBuyer = f is BillField.BuyerName or BillField.BuyerAddress or BillField.BuyerState;
        // A click outside the region that the open popup owns is ignored, so a click on the bill
        // behind cannot move focus out of a dialog.
        if (isBuyer != (Popup == PopupKind.Buyer)) return;
        if (isBuyer) { Focus = f; return; }
        bool isDelivery = Array.IndexOf(DeliveryFields, f) >= 0;
        if (isDelivery != (Popup == PopupKind.Delivery)) return;
        if (isDelivery) { Focus = f; return; }
        bool payment = f is BillField.PayCash or BillField.PayUpi or BillField.PayUpiRef
            or BillField.PayCard or BillField.PayCredit or BillField.PayPoints;
        if (payment != (Popup == PopupKind.Payment)) return;
        if (!payment && ChallanBill is not null)
        {
            Say("This bill is made from challans: its items, quantities and rates are the challans' and do not change here. Ctrl+W or End = payment, Esc = leave.", Severity.Warn);
            return;
        }
        if (f != Focus && OnLine(Focus) && CurrentLine is { } onLeave && !CommitCell(onLeave)) return;
        if (OnLine(f))
        {
            // A line field with no current line falls back to the item field of the entry row.
            if (CurrentLine is null) f = BillField.Item;
            else if (!OnLine(Focus)) EditRow(Row);
        }
        if (f == BillField.Item && !IsNewRow) Row = Lines.Count;
        if (Focus == f) return;
        Focus = f;
        // Going back to an item field that already has text reruns the lookup, so the suggestions
        // match the text.
        if (f == BillField.Item && ItemText.Trim() != "") OnItemTextChanged();
    }

    /// <summary>Opens the payment dialog once every line has a quantity, with the amount due filled in.</summary>
    public void OpenPayment()
    {
        if (Lines.Count == 0) { Say("Add items first.", Severity.Info); return; }
        if (Party is null && PartyPicker.DateShaped(PartyText)) { RefuseDate(PartyText.Trim()); return; }
        // A line with a quantity of zero or less blocks payment; the first one found is opened for
        // editing.
        var noQty = Lines.FirstOrDefault(l => l.Qty <= 0);
        if (noQty is not null)
        {
            EditRow(Lines.IndexOf(noQty));
            Say("Enter quantity for " + noQty.Name + ".", Severity.Error);
            return;
        }
        Recalculate();
        if (Totals is null) return;
        if (Modifying is not null && _modifyMode is { } mode)
        {
            // A changed bill is paid the way it was paid before.
            if (TenderedOthers == 0)
            {
                // A return credit larger than the bill makes NetDue negative; it is clamped at
                // zero so a payment field never starts with a negative figure.
                string due = Math.Max(0, NetDue).ToString("0.00", CultureInfo.InvariantCulture);
                if (mode == TenderMode.Credit) PayCredit = due;
                else if (mode == TenderMode.Upi) PayUpi = due;
                else if (mode == TenderMode.Card) PayCard = due;
                // The old mode takes the whole amount, so the cash prefill is cleared to avoid
                // counting it twice.
                PayCash = "";
            }
        }
        // The amount due is put back in only while the cash box is empty or still holds our own
        // prefill, so cash the operator typed survives reopening the dialog.
        if (TenderedOthers == 0 && (PayCash == "" || PayCash == _cashPrefill))
            PayCash = _cashPrefill = Math.Max(0, NetDue).ToString("0.00", CultureInfo.InvariantCulture);
        Popup = PopupKind.Payment;
        Focus = BillField.PayCash;
        SayPayment();
    }

    private void SayPayment()
    {
        if (ModifyDifference() is { } diff)
        {
            string kept = ReturnCredit > 0
                ? $" Return {string.Join(", ", _returnDocNos)} ₹{ReturnCredit:0.00} stays adjusted on this bill."
                : "";
            Say(diff + kept + " Payment below is for the whole bill; End = save.", Severity.Warn);
            return;
        }
        Say(NetDue < 0 ? $"Return credit is more than this bill: give ₹{-NetDue:0.00} back to the customer."
            : ReturnCredit > 0 ? $"Return ₹{ReturnCredit:0.00} adjusted. Collect ₹{NetDue:0.00}."
            : $"Collect ₹{NetDue:0.00}. Type cash received for change.", Severity.Info);
    }

    private string? ModifyDrawerWords() =>
        Modifying is { } original ? ChangeWords.Drawer(original.Total, Total) : null;

    private string? ModifyDifference()
    {
        string? drawer = ModifyDrawerWords();
        if (drawer is null) return null;
        return $"Bill changed: was ₹{Modifying!.Total:0.00}, now ₹{Total:0.00}. {drawer}.";
    }

    /// <summary>
    /// The points field appears only when loyalty is on and the chosen party has points, so Tab
    /// cycles through five or six fields.
    /// </summary>
    private BillField[] PayFields =>
        _policy.EnableLoyalty && Party is { LoyaltyPoints: > 0m }
            ? new[] { BillField.PayCash, BillField.PayUpi, BillField.PayUpiRef, BillField.PayCard, BillField.PayCredit, BillField.PayPoints }
            : new[] { BillField.PayCash, BillField.PayUpi, BillField.PayUpiRef, BillField.PayCard, BillField.PayCredit };

    /// <summary>The payment dialog's keys.</summary>
    private async Task<bool> PaymentKeyAsync(KeyInput k)
    {
        var fields = PayFields;
        int ci = Array.IndexOf(fields, Focus);

        if (k.Key == K.Esc) { Popup = PopupKind.None; Focus = BillField.Item; Row = Lines.Count; Say("Back to bill. Ctrl+W to pay.", Severity.Info); return true; }

        // Save — whichever key the payment screen hands on (Ctrl+W or F10; End is caught by the shell).
        if (k.Key == K.End || (k.Key == K.Char && k.Ctrl && k.Ch == 'W') || k.Key == K.F10)
        {
            await ConfirmAndSaveAsync();
            return true;
        }

        // Ctrl+L — pick a customer for this bill from the payment screen.
        if (k.Key == K.Char && k.Ctrl && !k.Alt && k.Ch == 'L')
        {
            ToCustomerBox();
            await OpenPickerAsync(false);
            return true;
        }

        // Down and Tab wrap from the last field to the first. Enter at line 272 stops at the last
        // field instead.
        if (k.Key == K.Down || (k.Key == K.Tab && !k.Shift)) { Focus = fields[(ci + 1) % fields.Length]; return true; }
        if (k.Key == K.Up || (k.Key == K.Tab && k.Shift)) { Focus = fields[(ci - 1 + fields.Length) % fields.Length]; return true; }
        if (k.Key == K.Enter)
        {
            // An untouched prefill counts as nothing typed, so filling UPI or card still gets the
            // whole amount due and not the amount less the prefilled cash.
            decimal typed = PayCash == _cashPrefill ? 0 : N(PayCash);
            // Filling one way gives it the whole rest of the bill; less anything the cash box holds.
            decimal fill() => Math.Max(0, NetDue - TenderedOthers - (Focus == BillField.PayCash ? 0 : typed));
            switch (Focus)
            {
                case BillField.PayUpi when PayUpi == "":
                    PayUpi = fill().ToString("0.00", CultureInfo.InvariantCulture);
                    PayCash = "";
                    Focus = BillField.PayUpiRef;
                    return true;
                case BillField.PayCard when PayCard == "":
                    PayCard = fill().ToString("0.00", CultureInfo.InvariantCulture);
                    PayCash = "";
                    return true;
                case BillField.PayCredit when PayCredit == "":
                    // Credit needs someone whose balance can carry it, so focus moves to the
                    // customer box first.
                    if (Party is null)
                    {
                        ToCustomerBox();
                        Say(CreditNeedsCustomer, Severity.Error);
                        return true;
                    }

                    PayCredit = fill().ToString("0.00", CultureInfo.InvariantCulture);
                    PayCash = "";
                    if (CreditNotice() is { Length: > 0 } warn) Say(warn, Severity.Warn);
                    return true;
                case BillField.PayCash:
                    ClearedCashIsExact();
                    // A named party's shortfall goes to save, where it becomes credit; a cash bill must be covered.
                    if (Party is not null && N(PayCash) < CashDue) { await ConfirmAndSaveAsync(); return true; }
                    if (N(PayCash) < CashDue) { Say($"₹{CashDue - N(PayCash):0.00} short. Enter more cash, or use UPI/card/credit.", Severity.Error); return true; }
                    await ConfirmAndSaveAsync();
                    return true;
            }

            // Cash covers what is due and another way is filled: save. Otherwise Enter moves on.
            if (N(PayCash) >= CashDue && TenderedOthers > 0) { await ConfirmAndSaveAsync(); return true; }
            Focus = fields[Math.Min(fields.Length - 1, ci + 1)];
            return true;
        }
        return false;
    }

    /// <summary>The payment zone's save button: straight to the save prompt.</summary>
    public Task PaySaveAsync() => Popup == PopupKind.Payment ? ConfirmAndSaveAsync() : Task.CompletedTask;

    /// <summary>The payment zone's back button: the same as Esc.</summary>
    public Task PayBackAsync() => Popup == PopupKind.Payment
        ? KeyAsync(new KeyInput(K.Esc)).ContinueWith(_ => { })
        : Task.CompletedTask;

    /// <summary>
    /// A shortfall against a named party is not a failure: it becomes udhaar, posted as credit.
    /// Cash-only sales are untouched: there is no one whose balance it could be.
    /// </summary>
    private bool ShortToCredit()
    {
        if (Party is null || N(PayCash) >= CashDue) return false;
        decimal gap = CashDue - N(PayCash);
        PayCredit = (N(PayCredit) + gap).ToString("0.00", CultureInfo.InvariantCulture);
        // The prefill no longer matches the amount now due, so forgetting it lets OpenPayment
        // refill the box later instead of keeping a stale figure.
        if (PayCash == _cashPrefill) _cashPrefill = null;
        return true;
    }

    /// <summary>
    /// A cash figure more than ten times the amount due and more than ₹5,000 over it is most likely a
    /// barcode scanned into the cash field. Rejected rather than taken: saving it would settle cash
    /// that was never received.
    /// </summary>
    private bool CashLooksWrong()
    {
        decimal got = N(PayCash);
        // The threshold is the larger of the two. Example: due 200 gives max(2000, 5200) = 5200,
        // so 5000 passes and 6000 is refused. At due 0 anything above 5000 is refused.
        if (got <= Math.Max(CashDue * 10m, CashDue + 5000m)) return false;
        PayCash = "";
        _cashPrefill = null;
        _cashRefused = true;
        Focus = BillField.PayCash;
        Say($"Cash received ₹{got:0.00} looks wrong (a barcode scanned into the cash box?). Type the cash the customer gave.", Severity.Error);
        return true;
    }

    /// <summary>
    /// An empty cash box means the exact cash due, unless a figure typed there was refused as wrong.
    /// </summary>
    private void ClearedCashIsExact()
    {
        // This does nothing when the due is zero or less, so a bill that the return fully pays
        // never gets a cash prefill.
        if (PayCash.Trim() != "" || _cashRefused || CashDue <= 0) return;
        PayCash = _cashPrefill = CashDue.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>One deliberate Enter commits: validate, optionally confirm, save, print per setting.</summary>
    private async Task ConfirmAndSaveAsync()
    {
        ClearedCashIsExact();
        // The refusal sets _cashRefused, which keeps ClearedCashIsExact from filling the emptied
        // box with the exact amount on the next Enter.
        if (CashLooksWrong()) return;
        // This must run before the shortfall check below: for a named party it moves the gap into
        // PayCredit and so lowers CashDue. Without it, every short cash sale to a customer would
        // be refused.
        bool credited = ShortToCredit();        // a billed party's shortfall becomes udhaar before it can trip Cash below
        if (N(PayCash) < CashDue)
        {
            Focus = BillField.PayCash;
            Say($"₹{CashDue - N(PayCash):0.00} short. Enter more cash, or use UPI/card/credit.", Severity.Error);
            return;
        }
        // Other payments may not exceed what the bill needs once cash is covered.
        if (TenderedOthers > Math.Max(0, NetDue))
        {
            Say(ReturnCredit > 0 && NetDue <= 0
                ? "The return already pays for this bill: leave UPI, card and credit empty." + (NetDue < 0 ? $" Give ₹{-NetDue:0.00} back to the customer in cash." : "")
                : "UPI/card/credit is more than the bill.", Severity.Error);
            return;
        }

        // The buyer dialog returns to this method through BuyerDoneAsync, so every check above
        // runs again once the details are in.
        if (NeedsBuyerDetails) { OpenBuyer(); return; }
        // A shop with home delivery asks where the bill goes, once a bill; the delivery dialog
        // returns here through DeliveryDoneAsync.
        if (_policy.EnableDelivery && !_deliveryAsked) { OpenDelivery(); return; }

        string notice = CreditNotice();
        if (notice != "") Say(notice, Severity.Warn);

        if (!Profile.ConfirmSave) { await SaveAsync(); return; }

        // The flag makes ClosePrompt return to the payment dialog when the answer is N or Esc; a
        // save clears it first, so the screen closes fully.
        _returnToPaymentAfterPrompt = true;             // 'No' returns to the payment dialog
        // Whether a printer is set up decides how the save-and-print answer reads.
        bool layoutOnly = BillPrinting.NotPrintedWhy(_policy,
            BillPrinting.LayoutFor(_policy, Party?.Gstin, DocType.Sale, null, _s.Printer),
            _s.Printer.WindowsDefault, _session, _s.Printer) is not null;
        string title = "Save", msg = (notice != "" ? notice + " " : "") +
            (!credited ? ModifyDifference() is { } diff ? diff + " Save bill?"
                : Change > 0 ? $"Return change ₹{Change:0.00}. Save bill?" : "Save bill?"
            : $"₹{N(PayCredit):0.00} goes to {Party!.Name}'s khata (udhaar). Save bill?");
        PromptOption[] options = _policy.PrintAfterSave
            ? new[] { new PromptOption('Y', layoutOnly ? "Save (no printer set)" : "Save + print"), new PromptOption('S', "Save, no print"), new PromptOption('2', "2 copies"), new PromptOption('N', "No") }
            : new[] { new PromptOption('Y', "Save (no print)"), new PromptOption('1', "Save + print"), new PromptOption('2', "2 copies"), new PromptOption('N', "No") };
        Prompt = new PromptSpec(title, msg, options);
        Popup = PopupKind.Prompt;
        _promptHandler = async c =>
        {
            // '1' to '3' give that many copies and 'S' gives zero. A 'Y' leaves copies null, so
            // SaveAsync uses the print-after-save setting. Any other key leaves the prompt open.
            int? copies = c is >= '1' and <= '3' ? c - '0' : c == 'S' ? 0 : null;
            if (c == 'Y' || copies is not null)
            {
                _returnToPaymentAfterPrompt = false; Prompt = null; Popup = PopupKind.None;
                await SaveAsync(copies);
            }
            else if (c is '\x1b' or 'N') ClosePrompt();
        };
    }

    /// <summary>Warnings for credit on this bill: over the customer's limit, or past the credit period.</summary>
    private string CreditNotice()
    {
        // Only a party of kind Customer with credit on this bill is checked; other parties and
        // cash-only bills get no notice.
        if (Party is not ({ Kind: PartyKind.Customer } p) || N(PayCredit) <= 0) return "";
        var warnings = new List<string>();
        decimal projected = p.Balance + N(PayCredit);
        if (p.CreditLimit > 0 && projected > p.CreditLimit) warnings.Add(LimitWords(p, projected));
        if (p.CreditDays > 0 && p.OldestUnpaidDays > p.CreditDays)
            warnings.Add($"{p.Name} has a bill unpaid for {p.OldestUnpaidDays} days; the credit period is {p.CreditDays} days.");
        if (warnings.Count == 0) return "";
        // Below manager, the notice says that saving needs a manager's or the owner's approval.
        return string.Join(" ", warnings) +
            (_session.IsAtLeast(UserRole.Manager) ? "" : " Saving asks a manager or the owner to approve it.");
    }

    /// <summary>GST: taxable ₹50,000 or more with no party chosen and the buyer's name or address still missing.</summary>
    private bool NeedsBuyerDetails => _store.Regime == TaxRegime.Regular && Party is null && (Totals?.Taxable ?? 0) >= 50000m
        && (BuyerName.Trim() == "" || BuyerAddress.Trim() == "");

    /// <summary>Why the name/address are being asked for — shown when a buyer field is refused.</summary>
    private static string BuyerWords(string what) =>
        $"Type the customer's {what}. A bill of ₹50,000 or more to a customer with no GSTIN carries their name, address and state (GST rule: CGST Rule 46).";

    /// <summary>Ask for the buyer's name, address and state before the bill is saved.</summary>
    private void OpenBuyer()
    {
        // Whatever was typed in the customer box is the buyer's name, unless it is all digits (a mobile number).
        if (BuyerName.Trim() == "")
        {
            string typed = PartyText.Trim();
            // The literal placeholder "Cash" and an all-digit entry (a mobile number) are not
            // taken as a name.
            if (typed is { Length: > 0 } && typed != "Cash" && !typed.All(char.IsDigit)) BuyerName = typed;
        }
        // An empty state falls back to the shop's own state code; the operator can overwrite it
        // before saving.
        if (BuyerState.Trim() == "") BuyerState = _store.StateCode;     // a local bill is presumed intra-state
        _returnToPaymentAfterPrompt = false;
        Popup = PopupKind.Buyer; Focus = BuyerName.Trim() == "" ? BillField.BuyerName : BillField.BuyerAddress;
        Say($"Taxable value ₹{Inv.Inr(Totals?.Taxable ?? 0)} and no customer chosen: GST rule CGST Rule 46 puts the customer's name, address and state on this bill. Type them; End saves. F2 = save as a new customer · Esc = back to payment.", Severity.Warn);
    }

    /// <summary>Ask where a home delivery goes before the bill is saved; boxes left blank are a counter sale.</summary>
    private void OpenDelivery()
    {
        _returnToPaymentAfterPrompt = false;
        Popup = PopupKind.Delivery; Focus = BillField.DeliveryAddress;
        Say("Home delivery? Type the delivery address, phone and notes; leave them blank for a counter sale. End saves · Esc = back to payment.", Severity.Info);
    }

    /// <summary>The buyer dialog's keys, and the delivery dialog's: F2 = a new customer (buyer only), End = save.</summary>
    private async Task<bool> BuyerKeyAsync(KeyInput k)
    {
        bool delivery = Popup == PopupKind.Delivery;
        var fields = delivery ? DeliveryFields : BuyerFields;
        int bi = Array.IndexOf(fields, Focus);
        // Focus may still be on a payment field when this dialog opens, so it is moved to the
        // first buyer field.
        if (bi < 0) { Focus = fields[0]; bi = 0; }
        if (k.Key == K.Esc) { Popup = PopupKind.Payment; Focus = BillField.PayCash; Say("Back to payment. The bill is not saved yet.", Severity.Info); return true; }
        if (k.Key == K.F2 && !k.Ctrl && !k.Alt && !delivery) { NewParty(BuyerName, BuyerAddress, BuyerState); return true; }
        if (k.Key == K.Up || (k.Key == K.Tab && k.Shift)) { Focus = fields[Math.Max(0, bi - 1)]; return true; }
        // Enter or Tab on the last field finishes the dialog the same as End; on any earlier field
        // it moves down.
        if (k.Key == K.End || (k.Key == K.Char && k.Ctrl && k.Ch == 'W') || (k.Key is K.Enter or K.Tab && bi == fields.Length - 1))
        { await (delivery ? DeliveryDoneAsync() : BuyerDoneAsync()); return true; }
        if (k.Key is K.Enter or K.Tab or K.Down) { Focus = fields[Math.Min(fields.Length - 1, bi + 1)]; return true; }
        return false;
    }

    private async Task BuyerDoneAsync()
    {
        if (BuyerName.Trim() == "") { Focus = BillField.BuyerName; Say(BuyerWords("name"), Severity.Error); return; }
        if (BuyerAddress.Trim() == "") { Focus = BillField.BuyerAddress; Say(BuyerWords("address"), Severity.Error); return; }
        if (BuyerState.Trim() == "") BuyerState = _store.StateCode;
        // Checked here, where the operator is looking at the field, not at the end of the save:
        // a refusal there reads as a broken machine.
        if (!GstStates.Valid(BuyerState.Trim()))
        {
            Focus = BillField.BuyerState;
            Say(BuyerState.Trim() + " is not a GST state code. Type the customer's 2-digit state code (Maharashtra 27, Karnataka 29).", Severity.Error);
            return;
        }
        // Clearing Party keeps NeedsBuyerDetails true on the way back, but the name and address
        // are now filled, so the save goes ahead.
        Party = null; SetPartyText(BuyerName.Trim());   // typed customer: PartyId stays null, sent as loose fields
        Popup = PopupKind.Payment; Focus = BillField.PayCash;
        SayPayment();
        await ConfirmAndSaveAsync();
    }

    /// <summary>The delivery dialog done: a typed address makes the bill a home delivery, blank boxes a counter sale.</summary>
    private async Task DeliveryDoneAsync()
    {
        if (DeliveryAddress.Trim() == "" && (DeliveryPhone.Trim() != "" || DeliveryNotes.Trim() != ""))
        {
            Focus = BillField.DeliveryAddress;
            Say("Type the delivery address, or clear the boxes for a counter sale.", Severity.Error);
            return;
        }
        _deliveryAsked = true;
        Popup = PopupKind.Payment; Focus = BillField.PayCash;
        SayPayment();
        await ConfirmAndSaveAsync();
    }

    /// <summary>The sale as typed, with its payments, ready to post.</summary>
    public SaleRequest BuildRequest()
    {
        var (itemPct, itemAmt) = BillDiscount();

        var tenders = new List<TenderRequest>();
        if (N(PayUpi) > 0) tenders.Add(new(TenderMode.Upi, N(PayUpi), PayUpiRef.Trim()));
        if (N(PayCard) > 0) tenders.Add(new(TenderMode.Card, N(PayCard)));
        if (N(PayCredit) > 0) tenders.Add(new(TenderMode.Credit, N(PayCredit)));
        // The return credit is posted as cash, so the tenders add up to the bill total even though
        // the customer handed over less.
        decimal cash = N(PayCash) + ReturnCredit;
        // A bill with no tender at all still carries one zero cash tender, so the request is never
        // sent with an empty payment list.
        if (cash > 0 || tenders.Count == 0) tenders.Add(new(TenderMode.Cash, cash));
        DateOnly businessDate = Dates.ForSaving(DateText, Today);

        return new SaleRequest
        {
            IdempotencyKey = _idempotencyKey,
            BusinessDate = businessDate,
            PartyId = Party?.Id,
            WalkInName = Party is null && PartyText != "Cash" ? PartyText : "",
            WalkInMobile = _walkInMobile,                      // the customer's own mobile kept with the bill
            // The delivery address is part of the bill, not of the party card.
            WalkInAddress = Party is null ? BuyerAddress.Trim() : "",
            WalkInStateCode = Party is null && BuyerAddress.Trim() != "" ? BuyerState.Trim() : "",
            Lines = Lines.Select(l => new SaleLineRequest
            {
                ProductId = l.ProductId,
                Unit = l.Unit,
                Qty = l.Qty,
                UnitPrice = l.Rate,
                DiscountPercent = l.DiscPercent,
                BatchId = l.BatchId,
                TypedFreeQty = l.TypedFree,
            }).ToList(),
            BillDiscountPercent = itemPct,
            BillDiscountAmount = itemAmt,
            Tenders = tenders,
            RedeemPoints = N(PayPoints),
            // Only a typed delivery address makes the bill a home delivery.
            Delivery = DeliveryAddress.Trim() == "" ? null
                : new DeliveryRequest(DeliveryAddress.Trim(), DeliveryPhone.Trim(), DeliveryNotes.Trim()),
            Approval = Approval,
            // The returns adjusted on this bill go in its narration.
            Narration = ReturnCredit > 0 ? SalesService.ReturnsAdjustedNarration(_returnDocNos) : "",
            ExchangeLinkId = ExchangeLink,
        };
    }

    public PostResult? LastResult { get; private set; }

    /// <summary>Raised when a bill is saved.</summary>
    public event Action<string>? Saved;

    /// <summary>Raised when an entry is refused.</summary>
    public event Action? ItemRefused;

    public async Task<bool> PrintAsync(Guid docId, bool duplicate) =>
        await TryPrintAsync(docId, duplicate) == Printing.Printed;

    /// <summary>Prints a saved bill and records how it was printed; a cancelled or failed print leaves the bill saved.</summary>
    private async Task<Printing> TryPrintAsync(Guid docId, bool duplicate)
    {
        try
        {
            var printed = await BillPrinting.PrintBillAsync(_s.Printer, _s.Receipts, _policy, docId, duplicate, null);
            // The print is recorded only after it succeeds; a cancelled or failed print is not
            // recorded, so the next print is still the original.
            await _s.Sales.MarkPrintedAsync(_session, docId, BillPrinting.PrintedAs(_policy, printed, _s.Printer));
            return Printing.Printed;
        }
        catch (PrintCancelledException)
        {
            Say(LastBillText + ". Print cancelled — nothing was printed. The next print is the original, not a duplicate. Alt+M › select bill › F10 to print it.", Severity.Warn);
            return Printing.Cancelled;
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException or TimeoutException)
        {
            Say(LastBillText + ". Printer not responding — bill is saved. Fix the printer, then Alt+M › select bill › F10 to print.", Severity.Warn);
            return Printing.Failed;
        }
    }

    /// <summary>Opens the cash drawer and records the opening, whether it opened or not.</summary>
    private async Task OpenDrawerAsync(string reason, Guid? docId)
    {
        bool opened;
        try
        {
            // No cancellation token is passed, so the opening cannot be cut short from here.
            opened = await _s.Drawer.OpenAsync(CancellationToken.None);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            // Only I/O and invalid-operation errors are treated as a failed opening; any other
            // exception escapes and the opening is not recorded.
            opened = false;
        }
        // The opening is recorded even when the drawer failed to open, with the result as a flag.
        await _s.Queries.RecordDrawerAsync(_session, reason, docId, opened);
    }

    public Task OpenDrawerNoSaleAsync() => OpenDrawerAsync("no-sale", null);

    private BillDraft Snapshot() => new(DateText, Party?.Id, PartyText,
        Lines.Select(l => new DraftLine(l.ProductId, l.Unit, l.Qty, l.Rate, l.DiscPercent, l.BatchId, l.TypedFree)).ToList(),
        BillDiscText, _idempotencyKey, ReturnCredit, _returnDocNos.ToList(), Returned.ToList(), ExchangeLink);

    public Task PendingAutosave => _autosave;

    /// <summary>Saves the bill being typed shortly after the last change; a changed bill is not autosaved.</summary>
    private void QueueAutosave()
    {
        // Any pending autosave is cancelled before the early return, so a bill that has just
        // switched to modify or to a non-autosaving challan bill cannot have an older snapshot
        // written after the switch.
        _autosaveCts?.Cancel();
        if (Modifying is not null || ChallanBill is { Autosaves: false }) return;
        var cts = _autosaveCts = new CancellationTokenSource();
        // The snapshot is taken now on the UI thread; the background task saves this copy, so
        // later edits to Lines during the delay never reach this save.
        var snap = Snapshot();
        _autosave = Task.Run(async () =>
        {
            try
            {
                // Each new change cancels the previous token, so only the last change within 400
                // ms is written; a test or host can swap in its own delay through AutosaveDelay.
                await (_s.AutosaveDelay?.Invoke(cts.Token) ?? Task.Delay(400, cts.Token));
                await _s.Drafts.SaveAsync(_session, "sale-autosave", "autosave", snap, false, null);
            }
            catch (Exception)
            {
                // a cancelled or failed autosave is dropped; the next change queues another
            }
        });
    }

    private async Task StopAutosaveAsync()
    {
        _autosaveCts?.Cancel();
        // Waiting for the cancelled task means no autosave can land after the draft is cleared;
        // the task swallows every exception, so this await does not throw. A bill that never
        // queued one (a bill being changed) has none to wait for.
        if (_autosave is { } running) await running;
    }
}
