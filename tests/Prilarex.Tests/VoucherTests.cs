/*
 * Tests for the voucher-side screens: receipts, payments, expenses, contras, journals, credit and
 * debit notes, GST payment, single entry, standard narrations, day close, shift shortage, bank
 * reconciliation and data freezing. Each test builds its own shop through Shops or ReportTests, so
 * no state is shared between tests. Each one drives a view model the way its screen does: set the
 * text boxes, call Load, Find, Commit or Save, then check the status words and the ledger effect.
 * Effects are read back through the trial balance helper, outstanding bills or a party's balance.
 * Failing asserts pass the screen's Status as their message, so a refusal shows why.
 */
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>Vouchers, notes, GST payment, single entry, narration, day close, shortage, freezing and the bank.</summary>
public class VoucherTests
{
    /// <summary>A shop with a customer who owes one credit bill of ₹118.</summary>
    static async Task<(AppServices App, Session Owner, Guid Party, PostResult Bill)> ShopWithDueAsync()
    {
        // The third item ShopWithBillsAsync returns is discarded here; other tests use it as the
        // item they sell. The fourth is the customer whose name starts "Anil".
        var (app, owner, _, party) = await ReportTests.ShopWithBillsAsync();
        // Takes the first search hit for the oil. The test relies on Sunflower matching the item
        // whose single credit sale leaves ₹118 owing.
        var oil = app.Index.Search("Sunflower", 5, false, false).First().Id;
        // Selling on Credit to the party is what leaves an outstanding bill for the receipt and
        // note tests to settle.
        return (app, owner, party, await ReportTests.SellAsync(app, owner, oil, 1, party, TenderMode.Credit));
    }

    /// <summary>A voucher screen opened as the voucher screen opens it.</summary>
    static async Task<VoucherViewModel> OpenAsync(AppServices app, Session s, VoucherKind kind)
    {
        // LoadLedgersAsync must run before the fields are set, so every test opens the screen
        // through this helper and not through the bare constructor.
        var vm = new VoucherViewModel(app, s, kind);
        await vm.LoadLedgersAsync();
        return vm;
    }

    [Fact]
    public async Task A_receipt_against_a_ticked_bill_takes_its_due_and_clears_the_customers_outstanding()
    {
        // The bill's DocNo is kept so the expected narration can be built from it.
        var (app, owner, party, bill) = await ShopWithDueAsync();
        var vm = await OpenAsync(app, owner, VoucherKind.Receipt);
        vm.PartyText = "Anil";
        await vm.FindPartyAsync();
        Assert.Equal(party, vm.Party?.Id);
        // Assert.Single also checks the customer has exactly one open bill before it is ticked.
        var row = Assert.Single(vm.Bills);
        row.Selected = true;
        vm.UpdateNarration();
        // Ticking a bill and calling UpdateNarration fills Amount with that bill's due, 118.00,
        // and the narration with "Ag." plus the bill number. Nothing here types an amount.
        Assert.Equal(("118.00", "Ag. " + bill.DocNo), (vm.Amount, vm.Narration));

        // A non-null result means the voucher posted. An empty outstanding list afterwards shows
        // the receipt was set against the ticked bill.
        Assert.NotNull(await vm.SaveAsync());
        Assert.Empty(await app.Accounts.OutstandingBillsAsync(party));
        // After a save the party box is cleared, ready for the next voucher.
        Assert.Equal("", vm.PartyText);
    }

    [Fact]
    public async Task A_payment_against_a_ticked_purchase_bill_clears_it_and_leaves_nothing_pending()
    {
        // No ShopWithBillsAsync here, so the supplier's only bill is the purchase keyed in below.
        var (app, owner) = await Shops.NewAsync();
        var supplier = await Goods.SupplierAsync(app, owner, "Agarwal Traders");
        await Goods.ItemAsync(app, owner, "Tata Salt 1kg", 28m, 30m);
        var purchase = await PurchaseTests.ScreenAsync(app, owner);
        await PurchaseTests.HeaderAsync(purchase, "Agar", "AT-101");
        await PurchaseTests.LineAsync(purchase, "Tata", "10", "20");
        // End and then Y finish the purchase screen. After that purchase.Result holds the posted
        // bill whose DocNo the payment narration quotes.
        await purchase.KeyAsync(new KeyInput(K.End)); await purchase.KeyAsync(KeyInput.Of('Y'));

        var vm = await OpenAsync(app, owner, VoucherKind.Payment);
        vm.PartyText = "Agar";
        await vm.FindPartyAsync();
        var row = Assert.Single(vm.Bills);
        row.Selected = true;
        vm.UpdateNarration();
        // The 210.00 is whatever the ticked purchase bill still owes, taken from the bill row
        // rather than worked out from the typed quantity and rate.
        Assert.Equal(("210.00", "Ag. " + purchase.Result!.DocNo), (vm.Amount, vm.Narration));
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        Assert.Empty(await app.Accounts.OutstandingBillsAsync(supplier));
        // The "pending" report being empty shows no unsettled purchase bill is left anywhere once
        // the payment posts.
        Assert.Empty((await ReportTests.ReadAsync(app, owner, "pending")).Rows);
    }

    [Fact]
    public async Task A_receipt_with_no_customer_is_refused_with_the_screens_words()
    {
        var (app, owner) = await Shops.NewAsync();
        var vm = await OpenAsync(app, owner, VoucherKind.Receipt);
        vm.Amount = "100";
        // A receipt with an amount but no customer is refused before posting. It returns null and
        // leaves the screen's constant message in Status.
        Assert.Null(await vm.SaveAsync());
        Assert.Equal(VoucherViewModel.ChooseCustomer, vm.Status);
    }

    /// <summary>The trial balance's debit (or, negative, credit) on one account.</summary>
    static async Task<decimal> BalanceAsync(AppServices app, Session s, string account)
    {
        var t = await ReportTests.ReadAsync(app, s, "tb");
        // Column 1 of a trial balance row is the account name. Column 2 is the debit and column 3
        // is the credit.
        var row = t.Rows.SingleOrDefault(r => Equals(r.Cells[1], account));
        // An account missing from the trial balance reads as zero, and so does a cell that is not
        // a decimal. For example, Capital credited 300 gives 0 - 300 = -300.
        return row is null ? 0m : (row.Cells[2] as decimal? ?? 0m) - (row.Cells[3] as decimal? ?? 0m);
    }

    [Fact]
    public async Task An_expense_is_paid_out_of_cash_into_shop_expenses()
    {
        var (app, owner, _, _) = await ReportTests.ShopWithBillsAsync();
        var vm = await OpenAsync(app, owner, VoucherKind.Expense);
        vm.Head = "Electricity"; vm.Amount = "100"; vm.Narration = "December bill";
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        // Cash in hand stood at 328 after ShopWithBillsAsync, so paying the ₹100 expense from cash
        // leaves 228. Shop expenses is debited 100.
        Assert.Equal((228m, 100m), (await BalanceAsync(app, owner, "Cash in hand"), await BalanceAsync(app, owner, "Shop expenses")));
    }

    [Fact]
    public async Task A_contra_moves_cash_to_the_bank_and_a_zero_amount_is_refused()
    {
        var (app, owner, _, _) = await ReportTests.ShopWithBillsAsync();
        var vm = await OpenAsync(app, owner, VoucherKind.Contra);
        // Accounts are picked by code here. The balances asserted below show 1000 is Cash in hand
        // and 1010 is Bank account.
        vm.FromAccount = "1000"; vm.ToAccount = "1010"; vm.Amount = "200";
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        // 328 - 200 = 128 stays in cash, and the bank gets 200.
        Assert.Equal((128m, 200m), (await BalanceAsync(app, owner, "Cash in hand"), await BalanceAsync(app, owner, "Bank account")));

        // The same screen is reused. Only the zero amount is refused, with some non-empty message.
        vm.FromAccount = "1000"; vm.ToAccount = "1010"; vm.Amount = "0";
        Assert.Null(await vm.SaveAsync());
        Assert.NotEqual("", vm.Status);
    }

    [Fact]
    public async Task A_journal_moves_one_ledger_to_another_and_the_same_ledger_on_both_sides_is_refused()
    {
        var (app, owner, _, _) = await ReportTests.ShopWithBillsAsync();
        var vm = await OpenAsync(app, owner, VoucherKind.Journal);
        vm.DebitLedger = "Shop expenses"; vm.CreditLedger = "Shop expenses"; vm.Amount = "300";
        Assert.Null(await vm.SaveAsync());
        // A journal with the same ledger on both sides is refused before anything posts.
        Assert.Equal("Choose two different ledgers: one to debit, one to credit.", vm.Status);

        // Only the credit side changes, so Shop expenses stays as the debit ledger for the second
        // save.
        vm.CreditLedger = "Capital"; vm.Narration = "Rent paid from the owner's pocket";
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        // A 300 debit on Shop expenses and a 300 credit on Capital read as +300 and -300.
        Assert.Equal((300m, -300m), (await BalanceAsync(app, owner, "Shop expenses"), await BalanceAsync(app, owner, "Capital")));
    }

    [Fact]
    public async Task A_credit_note_lowers_what_the_customer_owes_and_a_note_without_a_ledger_is_refused()
    {
        var (app, owner, party, _) = await ShopWithDueAsync();
        // debit: false opens the credit-note form.
        var vm = new NoteViewModel(app, owner, debit: false);
        await vm.LoadAsync();
        vm.PartyText = "Anil";
        Assert.True(await vm.FindPartyAsync(), vm.Status);
        vm.Amount = "18";
        // The party and amount alone are not enough. The note is refused until a ledger is chosen.
        Assert.Null(await vm.SaveAsync());
        Assert.Equal(NoteViewModel.ChooseLedger, vm.Status);
        // NextLedger(1) steps the ledger choice forward one place, which is enough for the save to
        // go through.
        vm.NextLedger(1);
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        // The customer owed 118, and the ₹18 credit note brings the balance down to 100.
        Assert.Equal(100m, (await app.Queries.PartyAsync(party))!.Balance);
    }

    [Fact]
    public async Task A_gst_payment_clears_the_output_tax_owed_and_a_period_not_as_mm_yyyy_is_refused()
    {
        var (app, owner, _, _) = await ReportTests.ShopWithBillsAsync();
        var vm = new GstVoucherViewModel(app, owner, refund: false);
        await vm.LoadAsync();
        // The dues come from the output tax on the bills ShopWithBillsAsync posted: CGST 14, and
        // SGST 14 as paid below.
        Assert.Contains("CGST ₹14.00", vm.DuesText);
        vm.PeriodText = "December"; vm.Cgst = "14"; vm.Sgst = "14"; vm.Challan = "CPIN-123";
        Assert.Null(await vm.SaveAsync());
        // A period typed as a month name is refused with the TypePeriod message. The form wants
        // MM-yyyy.
        Assert.Equal(GstVoucherViewModel.TypePeriod, vm.Status);

        // Today is worked out from the app's clock in the shop's time zone, the same way the other
        // date tests in this class do it.
        var today = FinancialYear.Today(app.Clock, await app.TimeZoneAsync());
        vm.PeriodText = today.ToString("MM-yyyy");
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        // Paying 14 + 14 clears both output tax ledgers. The 28 comes out of the bank, which held
        // nothing in this shop, so it reads -28.
        Assert.Equal((0m, 0m, -28m), (await BalanceAsync(app, owner, "Output CGST"), await BalanceAsync(app, owner, "Output SGST"),
            await BalanceAsync(app, owner, "Bank account")));
    }

    [Fact]
    public async Task Single_entry_takes_a_customers_receipt_into_cash_and_refuses_a_payment_on_a_customer_row()
    {
        var (app, owner, party, _) = await ShopWithDueAsync();
        var vm = new SingleEntryViewModel(app, owner);
        await vm.LoadAsync();
        // Current is the cash book balance, 328 after ShopWithBillsAsync.
        Assert.Equal(328m, vm.Current);
        vm.PartyText = "Anil";
        await vm.FindAsync();
        Assert.Equal("Anil Traders", vm.Chosen);
        vm.PaymentText = "118";
        // Commit checks the row before anything is saved. It refuses a payment typed against a
        // customer, and a future date below.
        Assert.False(vm.Commit());
        Assert.Equal("Anil Traders is a customer: type what was received under Receipt.", vm.Status);

        vm.PaymentText = ""; vm.ReceiptText = "118"; vm.Remark = "Paid in full";
        // Tomorrow typed in the Date box and committed without Enter there is refused all the same.
        vm.DateText = Dates.Show(vm.Today.AddDays(1));
        Assert.False(vm.Commit());
        Assert.Equal("The date cannot be after today.", vm.Status);

        vm.DateText = Dates.Show(vm.Today);
        Assert.True(vm.Commit(), vm.Status);
        var saved = await vm.SaveAsync();
        // SaveAsync returns the saved rows; exactly one row was committed.
        Assert.True(saved is { Count: 1 }, vm.Status);
        // The cash book rises by the 118 received: 328 + 118 = 446.
        Assert.Equal(446m, vm.Current);
        Assert.Empty(await app.Accounts.OutstandingBillsAsync(party));
    }

    [Fact]
    public async Task A_single_entry_row_taken_back_to_change_stays_in_the_boxes_while_another_row_is_chosen()
    {
        var (app, owner, _, _) = await ShopWithDueAsync();
        var vm = new SingleEntryViewModel(app, owner);
        await vm.LoadAsync();
        // Two rows are committed for the same customer: ₹18 and then ₹100.
        foreach (var received in new[] { "18", "100" })
        {
            vm.PartyText = "Anil";
            await vm.FindAsync();
            vm.ReceiptText = received;
            Assert.True(vm.Commit(), vm.Status);
        }
        // F3 and Enter take the last row into the boxes; the name cleared, Up reaches the grid's other row.
        await vm.KeyAsync(new KeyInput(K.F3));
        await vm.KeyAsync(new KeyInput(K.Enter));
        await vm.KeyAsync(new KeyInput(K.Enter, Mods.Shift));
        vm.PartyText = "";
        await vm.KeyAsync(new KeyInput(K.Up));
        Assert.Equal((EntryFocus.Rows, 0), (vm.Focus, vm.RowIndex));
        await vm.KeyAsync(new KeyInput(K.Enter));
        // Rows.Count of 1 shows the taken-back row is out of the grid while it sits in the boxes.
        // Its 100 stays in ReceiptText, and Enter on the other row is refused instead of
        // overwriting it.
        Assert.Equal(("Finish this row first (Enter after Remark), then F3 to change another.", 1, "100"), (vm.Status, vm.Rows.Count, vm.ReceiptText));
    }

    [Fact]
    public async Task A_standard_narration_saved_by_the_owner_is_put_in_by_its_key_on_a_voucher()
    {
        var (app, owner) = await Shops.NewAsync();
        var vm = new NarrationViewModel(app, owner);
        await vm.LoadAsync();
        // The narration screen always offers eight slots. The test fills only index 1.
        Assert.Equal(8, vm.Slots.Count);
        vm.Slots[1].Text = "Received by cheque";
        Assert.True(await vm.SaveAsync(), vm.Status);

        var voucher = await OpenAsync(app, owner, VoucherKind.Receipt);
        // F3 puts in the text saved in slot index 1.
        Assert.True(await voucher.PickNarrationAsync(new KeyInput(K.F3), app));
        Assert.Equal("Received by cheque", voucher.Narration);
        Assert.True(await voucher.PickNarrationAsync(new KeyInput(K.F4), app));
        // F4 points at slot 2, which is empty. The narration keeps its earlier text and the status
        // names the empty slot.
        Assert.Equal(("Received by cheque", NarrationPresets.Empty(2)), (voucher.Narration, voucher.Status));
    }

    [Fact]
    public async Task Closing_the_day_records_the_short_cash_stops_bills_on_it_and_reopening_needs_a_reason()
    {
        var (app, owner, rice, _) = await ReportTests.ShopWithBillsAsync();
        var vm = new DayCloseViewModel(app, owner);
        await vm.LoadAsync();
        // ExpectedCash is the cash book's 328. Closing without a count is refused with CountFirst.
        Assert.Equal(328m, vm.Summary!.ExpectedCash);
        Assert.False(await vm.CloseAsync());
        Assert.Equal(DayCloseViewModel.CountFirst, vm.Status);

        vm.Denominations.Single(d => d.Note == 100).Count = "3";
        vm.Denominations.Single(d => d.Note == 20).Count = "1";
        // Counted totals the denominations: 3 × 100 + 1 × 20 = 320.
        Assert.Equal("320", vm.Counted);
        Assert.True(await vm.CloseAsync(), vm.Status);
        // 328 expected minus 320 counted gives the ₹8 short recorded on close.
        Assert.Equal("Day closed. Short ₹8.00 recorded.", vm.Status);
        Assert.True(vm.IsClosed);
        Assert.Contains(vm.Date, vm.ClosedDays);
        // Once the day is closed, a sale dated on it throws PrilarexException.
        await Assert.ThrowsAsync<PrilarexException>(() => ReportTests.SellAsync(app, owner, rice, 1, null));

        // Reopening without a reason is refused. The reason is required because it is written to
        // the audit log.
        Assert.False(await vm.ReopenAsync());
        Assert.Equal("Type why the day is reopened: it goes in the audit log.", vm.Status);
        vm.ReopenReason = "A bill was missed";
        Assert.True(await vm.ReopenAsync(), vm.Status);
        Assert.False(vm.IsClosed);
        // After reopening, the same sale goes through without throwing.
        await ReportTests.SellAsync(app, owner, rice, 1, null);
    }

    [Fact]
    public async Task A_shift_shortage_books_the_cash_short_against_the_cash_book()
    {
        var (app, owner, _, _) = await ReportTests.ShopWithBillsAsync();
        var vm = new ShiftShortageViewModel(app, owner);
        await vm.LoadAsync();
        // Book starts at the cash book's 328, and saving before a count is refused.
        Assert.Equal(328m, vm.Book);
        Assert.Null(await vm.SaveAsync());
        Assert.Equal(ShiftShortageViewModel.CountFirst, vm.Status);
        vm.Counted = "320";
        Assert.Equal("Short ₹8.00", vm.DifferenceText);
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        // Booking the 8 short brings both the screen's Book and the trial balance's cash to the
        // counted 320.
        Assert.Equal(320m, vm.Book);
        Assert.Equal(320m, await BalanceAsync(app, owner, "Cash in hand"));
    }

    [Fact]
    public async Task A_bank_statement_imported_is_matched_to_the_contra_and_an_unmatched_deposit_is_recorded_as_a_settlement()
    {
        var (app, owner, _, _) = await ReportTests.ShopWithBillsAsync();
        var contra = await OpenAsync(app, owner, VoucherKind.Contra);
        contra.FromAccount = "1000"; contra.ToAccount = "1010"; contra.Amount = "200";
        var moved = await contra.SaveAsync();
        var today = Dates.Show(FinancialYear.Today(app.Clock, await app.TimeZoneAsync()));
        var file = Path.Combine(app.Paths.DataDir, "statement.csv");
        // The CSV has a Date, Narration, Withdrawal, Deposit header and two deposit rows dated
        // today, one for 200 and one for 57.
        File.WriteAllText(file, $"Date,Narration,Withdrawal,Deposit\n{today},CASH DEPOSIT,,200\n{today},UPI SETTLEMENT,,57\n");
        var import = new DataImportExportViewModel(app, owner);
        await import.LoadAsync();
        await import.AddFilesAsync([file]);
        await import.CheckAsync();
        // The import screen must recognise the file as a single bank statement table before
        // ImportAsync is called.
        Assert.Equal(ImportKind.BankStatement, Assert.Single(import.Tables).Kind);
        Assert.True(await import.ImportAsync(), import.Status);

        var vm = new BankViewModel(app, owner);
        await vm.LoadAsync();
        Assert.Equal(2, vm.Lines.Count);
        var deposit = vm.Lines.Single(l => l.Amount == 200m);
        // The 200 deposit is matched to the contra voucher saved above, by its DocumentId.
        Assert.Equal(moved!.DocumentId, deposit.DocumentId);
        await vm.ConfirmAsync(deposit);
        // Confirming the match takes that line off the list, leaving only the 57.
        var upi = Assert.Single(vm.Lines);
        await vm.ConfirmAsync(upi);
        // The 57 has no matching entry, so confirming it only sets the hint to record it as a
        // settlement.
        Assert.Equal("No matching entry. Press S to record it as a UPI/card settlement.", vm.Status);
        // SettleAsync records the line against account 1020. With both lines settled, the screen
        // reports everything reconciled.
        await vm.SettleAsync(upi, "1020");
        Assert.Empty(vm.Lines);
        Assert.StartsWith("Everything reconciled.", vm.Status);
        // The bank holds the contra's 200 plus the settled 57, which is 257.
        Assert.Equal(257m, await BalanceAsync(app, owner, "Bank account"));
    }

    [Fact]
    public async Task Freezing_data_stops_a_bill_dated_on_or_before_the_date_and_today_cannot_be_frozen()
    {
        var (app, owner, rice, _) = await ReportTests.ShopWithBillsAsync();
        var today = FinancialYear.Today(app.Clock, await app.TimeZoneAsync());
        var vm = new FreezeDataViewModel(app, owner);
        await vm.LoadAsync();
        Assert.Equal("Nothing is frozen.", vm.Status);
        vm.UpTo = Dates.Show(today);
        // Today cannot be the freeze date; the status names today's date.
        Assert.False(await vm.SaveAsync());
        Assert.StartsWith($"Freeze Data must be before today ({Dates.Show(today)})", vm.Status);

        vm.UpTo = Dates.Show(today.AddDays(-1));
        Assert.True(await vm.SaveAsync(), vm.Status);
        // A successful save clears Changed.
        Assert.False(vm.Changed);
        // A sale dated on the freeze date itself is refused, so the freeze covers dates up to and
        // including that day.
        var refused = await Assert.ThrowsAsync<PrilarexException>(() => ReportTests.SellAsync(app, owner, rice, 1, null, on: today.AddDays(-1)));
        Assert.StartsWith($"Data is frozen up to {Dates.Show(today.AddDays(-1))}, so nothing dated", refused.Message);
        // A sale dated today, after the freeze date, still posts.
        await ReportTests.SellAsync(app, owner, rice, 1, null, on: today);
        var again = new FreezeDataViewModel(app, owner);
        await again.LoadAsync();
        // A freshly loaded screen reads the saved freeze date back into its status.
        Assert.Equal("Data is frozen up to " + Dates.Show(today.AddDays(-1)) + ".", again.Status);
    }

    /// <summary>A supplier the shop owes ₹1,500 from the opening, saved through the party form.</summary>
    static async Task<Guid> SupplierOwedAsync(AppServices app, Session owner)
    {
        var vm = new PartyEditViewModel(app, owner, PartyKind.Supplier);
        await vm.LoadAsync(null);
        // An opening balance of 1500 marked Cr is what makes the shop owe this supplier.
        vm.Name = "Wholesale Rice Co"; vm.OpeningBalance = "1500"; vm.OpeningDrCr = "Cr";
        Assert.True(await vm.SaveAsync() is not null, vm.Error);
        // Id is filled in by the save, so it is read only after SaveAsync succeeds.
        return vm.Id!.Value;
    }

    [Fact]
    public async Task A_payment_to_a_supplier_lowers_what_the_shop_owes_and_one_with_no_supplier_is_refused()
    {
        var (app, owner, _, _) = await ReportTests.ShopWithBillsAsync();
        var supplier = await SupplierOwedAsync(app, owner);
        var vm = await OpenAsync(app, owner, VoucherKind.Payment);
        vm.Amount = "500";
        Assert.Null(await vm.SaveAsync());
        // The payment type without a supplier is refused with ChooseSupplier, which is a different
        // message from the receipt's ChooseCustomer.
        Assert.Equal(VoucherViewModel.ChooseSupplier, vm.Status);

        vm.PartyText = "Wholesale";
        await vm.FindPartyAsync();
        Assert.Equal(supplier, vm.Party?.Id);
        vm.Amount = "500";
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        // Paying 500 against the 1500 owed leaves 1000.
        Assert.Equal(1000m, (await app.Queries.PartyAsync(supplier))!.Balance);
    }

    [Fact]
    public async Task A_debit_note_lowers_what_the_shop_owes_a_supplier()
    {
        var (app, owner) = await Shops.NewAsync();
        var supplier = await SupplierOwedAsync(app, owner);
        var vm = new NoteViewModel(app, owner, debit: true);
        await vm.LoadAsync();
        vm.PartyText = "Wholesale";
        Assert.True(await vm.FindPartyAsync(), vm.Status);
        vm.Amount = "200";
        // Effect describes the note in words as soon as the party and amount are set, before
        // anything is saved.
        Assert.StartsWith("The shop will owe Wholesale Rice Co ₹200.00 less", vm.Effect);
        vm.NextLedger(1);
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        // The ₹200 debit note lowers the 1500 owed to 1300.
        Assert.Equal(1300m, (await app.Queries.PartyAsync(supplier))!.Balance);
    }
}
