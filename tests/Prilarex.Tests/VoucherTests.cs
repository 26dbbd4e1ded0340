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
        var (app, owner, _, party) = await ReportTests.ShopWithBillsAsync();
        var oil = app.Index.Search("Sunflower", 5, false, false).First().Id;
        return (app, owner, party, await ReportTests.SellAsync(app, owner, oil, 1, party, TenderMode.Credit));
    }

    /// <summary>A voucher screen opened as the voucher screen opens it.</summary>
    static async Task<VoucherViewModel> OpenAsync(AppServices app, Session s, VoucherKind kind)
    {
        var vm = new VoucherViewModel(app, s, kind);
        await vm.LoadLedgersAsync();
        return vm;
    }

    [Fact]
    public async Task A_receipt_against_a_ticked_bill_takes_its_due_and_clears_the_customers_outstanding()
    {
        var (app, owner, party, bill) = await ShopWithDueAsync();
        var vm = await OpenAsync(app, owner, VoucherKind.Receipt);
        vm.PartyText = "Anil";
        await vm.FindPartyAsync();
        Assert.Equal(party, vm.Party?.Id);
        var row = Assert.Single(vm.Bills);
        row.Selected = true;
        vm.UpdateNarration();
        Assert.Equal(("118.00", "Ag. " + bill.DocNo), (vm.Amount, vm.Narration));

        Assert.NotNull(await vm.SaveAsync());
        Assert.Empty(await app.Accounts.OutstandingBillsAsync(party));
        Assert.Equal("", vm.PartyText);
    }

    [Fact]
    public async Task A_receipt_with_no_customer_is_refused_with_the_screens_words()
    {
        var (app, owner) = await Shops.NewAsync();
        var vm = await OpenAsync(app, owner, VoucherKind.Receipt);
        vm.Amount = "100";
        Assert.Null(await vm.SaveAsync());
        Assert.Equal(VoucherViewModel.ChooseCustomer, vm.Status);
    }

    /// <summary>The trial balance's debit (or, negative, credit) on one account.</summary>
    static async Task<decimal> BalanceAsync(AppServices app, Session s, string account)
    {
        var t = await ReportTests.ReadAsync(app, s, "tb");
        var row = t.Rows.SingleOrDefault(r => Equals(r.Cells[1], account));
        return row is null ? 0m : (row.Cells[2] as decimal? ?? 0m) - (row.Cells[3] as decimal? ?? 0m);
    }

    [Fact]
    public async Task An_expense_is_paid_out_of_cash_into_shop_expenses()
    {
        var (app, owner, _, _) = await ReportTests.ShopWithBillsAsync();
        var vm = await OpenAsync(app, owner, VoucherKind.Expense);
        vm.Head = "Electricity"; vm.Amount = "100"; vm.Narration = "December bill";
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        Assert.Equal((228m, 100m), (await BalanceAsync(app, owner, "Cash in hand"), await BalanceAsync(app, owner, "Shop expenses")));
    }

    [Fact]
    public async Task A_contra_moves_cash_to_the_bank_and_a_zero_amount_is_refused()
    {
        var (app, owner, _, _) = await ReportTests.ShopWithBillsAsync();
        var vm = await OpenAsync(app, owner, VoucherKind.Contra);
        vm.FromAccount = "1000"; vm.ToAccount = "1010"; vm.Amount = "200";
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        Assert.Equal((128m, 200m), (await BalanceAsync(app, owner, "Cash in hand"), await BalanceAsync(app, owner, "Bank account")));

        vm.FromAccount = "1000"; vm.ToAccount = "1010"; vm.Amount = "0";
        Assert.Null(await vm.SaveAsync());
        Assert.NotEqual("", vm.Status);
    }

    [Fact]
    public async Task A_credit_note_lowers_what_the_customer_owes_and_a_note_without_a_ledger_is_refused()
    {
        var (app, owner, party, _) = await ShopWithDueAsync();
        var vm = new NoteViewModel(app, owner, debit: false);
        await vm.LoadAsync();
        vm.PartyText = "Anil";
        Assert.True(await vm.FindPartyAsync(), vm.Status);
        vm.Amount = "18";
        Assert.Null(await vm.SaveAsync());
        Assert.Equal(NoteViewModel.ChooseLedger, vm.Status);
        vm.NextLedger(1);
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        Assert.Equal(100m, (await app.Queries.PartyAsync(party))!.Balance);
    }

    [Fact]
    public async Task A_gst_payment_clears_the_output_tax_owed_and_a_period_not_as_mm_yyyy_is_refused()
    {
        var (app, owner, _, _) = await ReportTests.ShopWithBillsAsync();
        var vm = new GstVoucherViewModel(app, owner, refund: false);
        await vm.LoadAsync();
        Assert.Contains("CGST ₹14.00", vm.DuesText);
        vm.PeriodText = "December"; vm.Cgst = "14"; vm.Sgst = "14"; vm.Challan = "CPIN-123";
        Assert.Null(await vm.SaveAsync());
        Assert.Equal(GstVoucherViewModel.TypePeriod, vm.Status);

        var today = FinancialYear.Today(app.Clock, await app.TimeZoneAsync());
        vm.PeriodText = today.ToString("MM-yyyy");
        Assert.True(await vm.SaveAsync() is not null, vm.Status);
        Assert.Equal((0m, 0m, -28m), (await BalanceAsync(app, owner, "Output CGST"), await BalanceAsync(app, owner, "Output SGST"),
            await BalanceAsync(app, owner, "Bank account")));
    }
}
