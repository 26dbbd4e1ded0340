/*
 * Drives the return, debit-note, challan, delivery, bill-list and saved-bill view models the way
 * their screens do, by setting text properties and sending KeyInput presses, then checks status
 * text, totals and stock. Most tests start from StockedAsync, which makes a shop and posts one
 * purchase of 10 units at ₹20, so stock and cost are known from the start. OnHandAsync reloads the
 * item index before each stock check so it reflects the postings made since. Results pass from one
 * screen to the next: a purchase's PostResult feeds the debit note, the challan list's
 * BillRequested ids feed the challan bill, and a saved bill's id feeds DocumentViewModel.
 */
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>Returns, challans, deliveries, the bill list and a saved bill's actions, status and profit, driven as
/// their screens drive the view models.</summary>
public class DocumentTests
{
    /// <summary>
    /// Key presses shared by every test; letter and digit keys are made where they are used with
    /// KeyInput.Of.
    /// </summary>
    static readonly KeyInput Enter = new(K.Enter), End = new(K.End), Space = new(K.Space);

    /// <summary>A shop with a supplier, an item bought in (10 at ₹20) and so in stock.</summary>
    static async Task<(AppServices App, Session S, Guid Item, PostResult Purchase)> StockedAsync()
    {
        var (app, s) = await Shops.NewAsync();
        await Goods.SupplierAsync(app, s, "Agarwal Traders");
        var item = await Goods.ItemAsync(app, s, "Tata Salt 1kg", 28m, 30m);
        // The purchase goes through the purchase screen itself: the header picks the supplier by a
        // typed prefix with bill ref AT-101, one line of 10 at ₹20 follows, and End then Y save it
        // so vm.Result holds the posted bill.
        var vm = await PurchaseTests.ScreenAsync(app, s);
        await PurchaseTests.HeaderAsync(vm, "Agar", "AT-101");
        await PurchaseTests.LineAsync(vm, "Tata", "10", "20");
        await vm.KeyAsync(End); await vm.KeyAsync(KeyInput.Of('Y'));
        return (app, s, item, vm.Result!);
    }

    /// <summary>
    /// Reloads the item index before reading so the count includes postings made since the last
    /// load; Get's result is dereferenced, so an item missing from the index fails the test.
    /// </summary>
    static async Task<decimal> OnHandAsync(AppServices app, Guid item)
    {
        await app.Index.LoadAsync();
        return app.Index.Get(item)!.OnHand;
    }

    [Fact]
    public async Task A_debit_note_picked_from_the_supplier_s_bills_sends_the_typed_quantity_back()
    {
        var (app, s, item, bought) = await StockedAsync();
        var vm = new PurchaseReturnViewModel(app.Purchases, app.Catalog, app.Queries, app.Index, s);
        PostResult? done = null;
        // Completed hands over the posted result; done stays null if the note is never saved,
        // which the later NotNull catches.
        vm.Completed += r => done = r;

        await vm.KeyAsync(Enter);                  // no supplier typed: every supplier's bills
        await vm.KeyAsync(Enter);                  // the list
        Assert.True(vm.BillListOpen);
        await vm.KeyAsync(Enter);                  // opens the highlighted bill
        Assert.Equal(bought.DocumentId, vm.Bill?.Id);
        Assert.Equal("Agarwal Traders", vm.Supplier?.Name);
        // Typing a digit on the opened bill's line sets how many of the 10 bought go back.
        await vm.KeyAsync(KeyInput.Of('4'));
        await vm.KeyAsync(Enter);                  // to the reason
        Assert.Equal(PurchaseReturnField.Reason, vm.Focus);
        vm.Reason = "damaged";
        await vm.KeyAsync(Enter);

        Assert.NotNull(done);
        Assert.Equal(84m, done!.Total);            // 4 × ₹20 + 5 % GST
        Assert.StartsWith($"Debit note {done.DocNo} saved · ₹84.00 off Agarwal Traders's balance.", vm.Status);
        // Stock falls from the 10 bought to 10 − 4 = 6.
        Assert.Equal(6m, await OnHandAsync(app, item));
    }

    [Fact]
    public async Task A_debit_note_on_a_bill_from_another_state_takes_its_IGST_back_off_the_input_credit()
    {
        var (app, s) = await Shops.NewAsync();
        // The supplier carries state code 29, which the test treats as another state, so the
        // purchase is taxed as IGST and the note must reverse that tax.
        await app.Catalog.SavePartyAsync(s, new PartyEdit(null, PartyKind.Supplier, "Mysore Agencies", "9845012345", StateCode: "29"));
        await Goods.ItemAsync(app, s, "Tata Salt 1kg", 28m, 30m);
        var buy = await PurchaseTests.ScreenAsync(app, s);
        await PurchaseTests.HeaderAsync(buy, "Myso", "MA-7");
        await PurchaseTests.LineAsync(buy, "Tata", "10", "20");
        await buy.KeyAsync(End); await buy.KeyAsync(KeyInput.Of('Y'));
        var vm = new PurchaseReturnViewModel(app.Purchases, app.Catalog, app.Queries, app.Index, s);
        // LoadBillAsync opens the bill by id, skipping the supplier and bill-list steps the first
        // test keys through.
        await vm.LoadBillAsync(buy.Result!.DocumentId);
        await vm.KeyAsync(Space);                  // the whole bill goes back
        await vm.KeyAsync(Enter);
        vm.Reason = "damaged"; await vm.KeyAsync(Enter);

        Assert.Equal(210m, vm.Result?.Total);      // 10 × ₹20 + 5 % IGST
        // The ₹10 IGST the bill claimed as input credit is taken back with the goods.
        var tb = await ReportTests.ReadAsync(app, s, "tb");
        // The input-credit row may be absent and then counts as zero; otherwise cell 2 minus cell
        // 3 must net to zero, e.g. ₹10 claimed on the purchase less ₹10 taken back.
        var input = tb.Rows.SingleOrDefault(r => Equals(r.Cells[1], "GST input credit"));
        Assert.Equal(0m, input is null ? 0m : (input.Cells[2] as decimal? ?? 0m) - (input.Cells[3] as decimal? ?? 0m));
    }

    [Fact]
    public async Task A_debit_note_counts_what_went_back_before_and_refuses_more_than_is_left()
    {
        var (app, s, _, bought) = await StockedAsync();
        var first = new PurchaseReturnViewModel(app.Purchases, app.Catalog, app.Queries, app.Index, s);
        // A first note returns 4 of the 10, so the second screen must count them as already gone.
        await first.LoadBillAsync(bought.DocumentId);
        await first.KeyAsync(KeyInput.Of('4')); await first.KeyAsync(Enter);
        first.Reason = "expired"; await first.KeyAsync(Enter);

        var vm = new PurchaseReturnViewModel(app.Purchases, app.Catalog, app.Queries, app.Index, s);
        await vm.LoadBillAsync(bought.DocumentId);
        var line = Assert.Single(vm.Lines);
        // The bill's single line reports 4 returned before and 10 − 4 = 6 still returnable.
        Assert.Equal((4m, 6m), (line.ReturnedBefore, line.Remaining));
        await vm.KeyAsync(Enter);
        // Enter with no line marked and no quantity typed is refused and nothing is saved.
        Assert.Equal("Mark at least one item (Space) or type a quantity.", vm.Status);
        // 7 is more than the 6 left, so it is refused on Enter and the line's Qty stays 0.
        await vm.KeyAsync(KeyInput.Of('7'));
        await vm.KeyAsync(Enter);
        Assert.Equal("Tata Salt 1kg: only 6 can be returned.", vm.Status);
        Assert.Equal(0m, line.Qty);
        await vm.KeyAsync(Space);                  // all that is left
        Assert.Equal(6m, line.Qty);
    }

    [Fact]
    public async Task A_sale_return_found_by_bill_no_refunds_in_cash_and_puts_the_goods_back()
    {
        var (app, s, item, _) = await StockedAsync();
        // A sale of 3 units with no customer is the bill to be returned.
        var sale = await Goods.SaleAsync(app, s, item, 3m, 100m);
        var vm = new ReturnViewModel(app.Sales, app.Catalog, app.Queries, s);
        PostResult? done = null;
        vm.Completed += r => done = r;

        await vm.KeyAsync(Enter);                  // no customer
        // The number is typed in lower case, so finding the bill shows the lookup ignores case.
        vm.BillNoText = sale.DocNo.ToLowerInvariant();
        await vm.KeyAsync(Enter);
        Assert.Equal(sale.DocumentId, vm.Bill?.Id);
        await vm.KeyAsync(KeyInput.Of('2'));
        await vm.KeyAsync(Enter);                  // to the reason
        vm.Reason = "wrong item";
        await vm.KeyAsync(Enter);                  // to the refund
        // A is refused on a cash bill, as the status shows; C then picks cash and End saves.
        await vm.KeyAsync(KeyInput.Of('A'));
        Assert.Equal("Cash bill: refund in cash, UPI or card.", vm.Status);
        await vm.KeyAsync(KeyInput.Of('C'));
        await vm.KeyAsync(End);

        Assert.NotNull(done);
        // Two of the three units come back, so the refund is two thirds of the bill total.
        Assert.Equal(sale.Total / 3m * 2m, done!.Total);
        Assert.StartsWith($"Saved {done.DocNo} · refund ₹{done.Total:0.00} by ", vm.Status);
        // 10 bought − 3 sold + 2 returned = 9 on hand.
        Assert.Equal(9m, await OnHandAsync(app, item));
        // Returned lists what has come back against the bill: one line of 2.
        Assert.Equal(2m, Assert.Single(vm.Returned).ReturnedQty);
    }

    [Fact]
    public async Task A_cash_bill_opened_after_a_customers_bill_is_refunded_without_that_customers_account()
    {
        var (app, s, item, _) = await StockedAsync();
        // The first sale is billed to a customer and the second is a cash sale, so one screen can
        // move from a customer's bill to a cash bill.
        var theirs = await Goods.SaleAsync(app, s, item, 1m, 100m, await Goods.CustomerAsync(app, s, "Ramesh Kumar"));
        var cash = await Goods.SaleAsync(app, s, item, 1m, 100m);
        var vm = new ReturnViewModel(app.Sales, app.Catalog, app.Queries, s);
        await vm.KeyAsync(Enter);                  // no customer
        vm.BillNoText = theirs.DocNo; await vm.KeyAsync(Enter);
        // Opening a customer's bill fills the party and sets the refund mode to Credit.
        Assert.Equal(("Ramesh Kumar", TenderMode.Credit), (vm.Party?.Name, vm.RefundMode));

        // Clicking back into the bill-number box lets a second bill be looked up on the same
        // screen.
        vm.ClickedInto(ReturnField.BillNo);
        vm.BillNoText = cash.DocNo; await vm.KeyAsync(Enter);
        // Loading the cash bill clears both the party and its text, so the earlier customer's
        // account is not carried over.
        Assert.Equal((null, ""), (vm.Party, vm.PartyText));
        // Space marks the whole line and Enter moves on to the reason.
        await vm.KeyAsync(Space);
        await vm.KeyAsync(Enter);
        vm.Reason = "wrong item";
        await vm.KeyAsync(End);
        Assert.StartsWith("Saved ", vm.Status);
        // With no party left on the screen, the refund is made in cash.
        Assert.EndsWith(" by Cash.", vm.Status);
    }

    [Fact]
    public async Task A_sale_return_refuses_more_than_was_sold_and_a_save_without_a_bill()
    {
        var (app, s, item, _) = await StockedAsync();
        var sale = await Goods.SaleAsync(app, s, item, 3m, 100m);
        var vm = new ReturnViewModel(app.Sales, app.Catalog, app.Queries, s);
        // Saving before any bill is chosen is refused.
        await vm.SaveAsync();
        Assert.Equal("Choose the bill first.", vm.Status);
        await vm.KeyAsync(Enter);
        // An unknown number is refused, and the status points to the list of recent bills.
        vm.BillNoText = "S-NONE"; await vm.KeyAsync(Enter);
        Assert.Equal("Bill S-NONE not found. ↓ shows recent bills.", vm.Status);
        await vm.LoadBillAsync(sale.DocumentId);
        // Typing 5 against a bill that sold 3 is refused at once, without Enter, and the line
        // stays at 0.
        await vm.KeyAsync(KeyInput.Of('5'));
        Assert.Equal("Tata Salt 1kg: only 3 can be returned.", vm.Status);
        Assert.Equal(0m, vm.Lines[0].Qty);
        // End with nothing marked is refused with the shared NothingMarked message.
        await vm.KeyAsync(End);
        Assert.Equal(ReturnViewModel.NothingMarked, vm.Status);
    }

    /// <summary>A sale challan for the party, one item of the quantity, saved with End and Y.</summary>
    static async Task<(ChallanViewModel Vm, PostResult? Saved)> ChallanAsync(AppServices app, Session s, string party, string qty)
    {
        var vm = new ChallanViewModel(app, s, false, await app.Queries.PolicyAsync());
        PostResult? saved = null;
        // saved stays null when End and Y do not post, so callers can assert on it.
        vm.Completed += r => saved = r;
        await vm.LoadAsync();
        // The party is chosen by the typed prefix and Enter, which is why callers pass short
        // prefixes.
        vm.PartyText = party;
        await vm.KeyAsync(Enter);
        vm.ItemText = "Tata";
        await vm.KeyAsync(Enter);                  // the item off the list
        vm.QtyText = qty;
        // The Enters after the quantity take the line past its remaining boxes so it is added; End
        // and Y then save the challan.
        await vm.KeyAsync(Enter); await vm.KeyAsync(Enter); await vm.KeyAsync(Enter);
        await vm.KeyAsync(End);
        await vm.KeyAsync(KeyInput.Of('Y'));
        return (vm, saved);
    }

    [Fact]
    public async Task A_sale_challan_for_a_party_saves_and_takes_the_goods_out_of_stock()
    {
        var (app, s, item, _) = await StockedAsync();
        await Goods.CustomerAsync(app, s, "Ramesh Kirana");
        var (vm, saved) = await ChallanAsync(app, s, "Rame", "3");

        Assert.NotNull(saved);
        Assert.Equal("Ramesh Kirana", vm.Party?.Name);
        Assert.Equal(84m, saved!.Total);           // 3 × ₹28
        Assert.StartsWith("Saved " + saved.DocNo, vm.Status);
        // 10 bought − 3 on the challan = 7: a saved challan takes the goods out of stock at once.
        Assert.Equal(7m, await OnHandAsync(app, item));
    }

    [Fact]
    public async Task A_sale_challan_needs_a_party_and_an_item_before_it_saves()
    {
        var (app, s, item, _) = await StockedAsync();
        // The item's MRP goes up to ₹32; the 10 in hand stay apart as a lot at ₹30.
        await app.Catalog.SaveProductAsync(s, new ProductEdit
        {
            Id = item, Name = "Tata Salt 1kg", SalePrice = 28m, Mrp = 32m, TaxRate = 5m, Hsn = "2501",
        });
        // The item index is reloaded after the product edit, before the challan screen reads
        // items.
        await app.Index.LoadAsync();
        var vm = new ChallanViewModel(app, s, false, await app.Queries.PolicyAsync());
        await vm.LoadAsync();
        // Enter on the empty party box is refused with NoParty.
        await vm.KeyAsync(Enter);
        Assert.Equal(ChallanViewModel.NoParty, vm.Status);
        // With neither a party nor a line, End reports the empty line list before the missing
        // party.
        await vm.KeyAsync(End);
        Assert.Equal(ChallanViewModel.NothingToSave, vm.Status);
        vm.ClickedInto(ChallanField.Item);
        vm.ItemText = "Tata"; await vm.KeyAsync(Enter);
        // A quantity of 0 is refused; it must be above 0.
        vm.QtyText = "0"; await vm.KeyAsync(Enter);
        Assert.Equal("Type the quantity (more than 0), then Enter.", vm.Status);
        // A quantity of 1 goes through the remaining Enters and the line is added.
        vm.QtyText = "1"; await vm.KeyAsync(Enter); await vm.KeyAsync(Enter); await vm.KeyAsync(Enter);
        await vm.KeyAsync(End);
        // With a line but no party, End refuses, moves focus back to the party box and posts
        // nothing.
        Assert.Equal(ChallanViewModel.NoParty, vm.Status);
        Assert.Equal(ChallanField.Party, vm.Focus);
        Assert.Null(vm.Result);

        // A rate above the lot's ₹30 MRP (though below the item's new ₹32), reached by clicking past the
        // rate's own Enter, is refused when the line is added.
        vm.ClickedInto(ChallanField.Item);
        vm.ItemText = "Tata"; await vm.KeyAsync(Enter);
        // Clicking into Rate, typing 31, then clicking into Disc skips the check that Enter on
        // Rate would make; the Enter on Disc adds the line.
        vm.ClickedInto(ChallanField.Rate); vm.RateText = "31";
        vm.ClickedInto(ChallanField.Disc); await vm.KeyAsync(Enter);
        // The message is MrpLots.RateAboveMrp of the lot's ₹30, not the item's new ₹32, and focus
        // goes back to Rate.
        Assert.Equal((MrpLots.RateAboveMrp(30m), ChallanField.Rate), (vm.Status, vm.Focus));
        // Only the earlier line of 1 remains; the refused line was not added.
        Assert.Single(vm.Lines);
    }

    [Fact]
    public async Task Challans_to_bill_keep_one_party_to_a_bill_and_a_challan_cancelled_with_a_reason_puts_its_goods_back()
    {
        var (app, s, item, _) = await StockedAsync();
        await Goods.CustomerAsync(app, s, "Ramesh Kirana");
        await Goods.CustomerAsync(app, s, "Suresh Stores", "9822011111");
        // Two challans for two different customers: 2 units and 1 unit.
        var (_, one) = await ChallanAsync(app, s, "Rame", "2");
        var (_, two) = await ChallanAsync(app, s, "Sure", "1");
        var vm = new ChallanListViewModel(app, s);
        await vm.LoadAsync();
        Assert.Equal(2, vm.Rows.Count);

        // Rows are found by document id, so the test does not depend on the list's order.
        vm.Index = vm.Rows.ToList().FindIndex(r => r.Id == one!.DocumentId);
        await vm.KeyAsync(Space);
        vm.Index = vm.Rows.ToList().FindIndex(r => r.Id == two!.DocumentId);
        await vm.KeyAsync(Space);
        // Marking the second party's challan while the first party's is marked is refused, naming
        // the party already marked, and the row stays unmarked.
        Assert.Equal(ChallanListViewModel.OnePartyOnly("Ramesh Kirana"), vm.Status);
        Assert.False(vm.Selected!.Marked);

        // Delete on the selected row, the second challan, opens the reason box; an empty reason is
        // then refused.
        await vm.KeyAsync(new KeyInput(K.Delete));
        Assert.True(vm.ReasonOpen);
        await vm.KeyAsync(Enter);
        Assert.Equal(ChallanListViewModel.TypeTheReason, vm.Status);
        vm.ReasonText = "party refused";
        await vm.KeyAsync(Enter);
        Assert.Equal($"Cancelled {two!.DocNo}: the goods are back in stock.", vm.Status);
        // Only the first challan stays open.
        Assert.Equal(one!.DocumentId, Assert.Single(vm.Rows).Id);
        // Cancelling the 1-unit challan puts it back: 10 − 2 − 1 + 1 = 8 on hand.
        Assert.Equal(8m, await OnHandAsync(app, item));
    }

    [Fact]
    public async Task Two_challans_of_a_party_billed_together_make_one_sale_bill_and_are_then_shut_to_marking_and_cancelling()
    {
        var (app, s, item, _) = await StockedAsync();
        await Goods.CustomerAsync(app, s, "Ramesh Kirana");
        var (_, one) = await ChallanAsync(app, s, "Rame", "2");
        var (_, two) = await ChallanAsync(app, s, "Rame", "1");
        var vm = new ChallanListViewModel(app, s);
        IReadOnlyList<Guid>? ids = null;
        vm.BillRequested += x => ids = x;
        await vm.LoadAsync();
        // Both challans of the same customer are marked: 2 + 1 units at ₹28 make ₹84.
        vm.Index = 0; await vm.KeyAsync(Space);
        await vm.KeyAsync(new KeyInput(K.Down)); await vm.KeyAsync(Space);
        Assert.StartsWith("2 challans of Ramesh Kirana marked · ₹84.00.", vm.Status);
        await vm.KeyAsync(Enter);
        // Enter raises BillRequested with the two marked challan ids for the billing screen.
        Assert.Equal(2, ids!.Count);

        // The billing screen opens the challans as one bill and saves it through the challan billing.
        var (mode, lines) = await ChallanBillMode.LoadAsync(app.Sales, app.Queries, app.Index, s, ids);
        Assert.Equal($"From challans {one!.DocNo}, {two!.DocNo}", mode.BillNo);
        Assert.Equal([2m, 1m], lines.Select(l => l.Qty));
        Assert.Equal(84m, mode.Total);
        // The request itself has no lines and one cash tender of the full ₹84; mode.Request shapes
        // it before BillChallansAsync posts it.
        var bill = await app.Sales.BillChallansAsync(s, mode.Request(new SaleRequest
        {
            IdempotencyKey = Guid.NewGuid().ToString("N"), Lines = [], Tenders = [new TenderRequest(TenderMode.Cash, 84m)],
        }));
        Assert.Equal(84m, bill.Total);
        Assert.Equal(7m, await OnHandAsync(app, item));      // the challans took the goods; the bill takes none again

        await vm.LoadAsync();
        Assert.Empty(vm.Rows);                               // no open challans left
        // F5 brings the billed challans back into the list, so the first can be found and tried.
        await vm.KeyAsync(new KeyInput(K.F5));
        vm.Index = vm.Rows.ToList().FindIndex(r => r.Id == one.DocumentId);
        await vm.KeyAsync(Space);
        // A billed challan can be neither marked nor cancelled, and Delete does not open the
        // reason box.
        Assert.Equal($"{one.DocNo} is already billed in {bill.DocNo}.", vm.Status);
        await vm.KeyAsync(new KeyInput(K.Delete));
        Assert.False(vm.ReasonOpen);
        Assert.StartsWith($"{one.DocNo} is billed in {bill.DocNo}. Cancel that bill first", vm.Status);

        // The bill is not modified but cancelled, and its challans open again.
        var doc = new DocumentViewModel(app, s);
        await doc.LoadAsync(bill.DocumentId);
        // A bill made from challans refuses modify, and the status is
        // SalesService.MadeFromChallans for its number.
        Assert.False(await doc.OpenModifyAsync());
        Assert.Equal(SalesService.MadeFromChallans(bill.DocNo), doc.Status);
        // Cancelling needs a reason and the owner's PIN from Shops.
        doc.CancelReason = "billed wrong"; doc.ApproverPin = Shops.Secret;
        Assert.True(await doc.CancelAsync());
        await vm.KeyAsync(new KeyInput(K.F5));
        // Once the bill is cancelled, both challans are open again.
        Assert.Equal(2, vm.Rows.Count);
    }

    [Fact]
    public async Task A_home_delivery_order_goes_out_is_delivered_and_then_refuses_another_status()
    {
        var (app, s, _, _) = await StockedAsync();
        // The policy is saved with delivery enabled before the bill screen is made.
        var policy = await app.Queries.PolicyAsync();
        policy.EnableDelivery = true;
        await app.Setup.SavePolicyAsync(s, policy);
        // The bill's payment step asks where it goes; Ctrl+W, Enter on the cash, then the boxes.
        var bill = await SaleBillTests.BillAsync(app, s);
        await SaleBillTests.CashBillAsync(bill);
        await SaleBillTests.TypeLineAsync(bill, "tata", "1");
        await bill.KeyAsync(KeyInput.CtrlOf('w')); await bill.KeyAsync(Enter);
        // The delivery popup opens with focus in the address box.
        Assert.Equal((PopupKind.Delivery, BillField.DeliveryAddress), (bill.Popup, bill.Focus));
        bill.DeliveryAddress = "4 Shivaji Nagar"; bill.DeliveryPhone = "9822033333";
        // End then s saves the bill with its delivery details.
        await bill.KeyAsync(End); await bill.KeyAsync(KeyInput.Of('s'));
        Assert.NotNull(bill.LastResult);
        var vm = new DeliveriesViewModel(app, s);
        await vm.LoadAsync();
        // The saved bill appears as the only delivery order, carrying the typed address.
        var order = Assert.Single(vm.Orders);
        Assert.Equal("4 Shivaji Nagar", order.Address);

        // SetAsync moves the order on and records who is taking it.
        await vm.SetAsync(order, DeliveryStatus.OutForDelivery, "Raju");
        Assert.Equal((DeliveryStatus.OutForDelivery, "Raju"), (vm.Orders[0].Status, vm.Orders[0].AssignedTo));
        await vm.SetAsync(order, DeliveryStatus.Delivered);
        // A delivered order drops out of the list.
        Assert.Empty(vm.Orders);
        // The order object fetched earlier is still held, and a further status change on it is
        // refused.
        await vm.SetAsync(order, DeliveryStatus.Pending);
        Assert.Equal("Order is already Delivered.", vm.Status);
    }

    [Fact]
    public async Task The_bill_list_lists_today_s_sales_finds_one_by_its_number_and_opens_it_for_its_purpose()
    {
        var (app, s, item, _) = await StockedAsync();
        var first = await Goods.SaleAsync(app, s, item, 1m, 100m);
        var second = await Goods.SaleAsync(app, s, item, 2m, 100m);
        // ModifyOnly makes the list used to pick a bill to change.
        var vm = new BillListViewModel(app, null!, s) { ModifyOnly = true };
        await vm.StartAsync();
        Assert.Equal(BillPeriod.Today, vm.Period);
        Assert.Equal([first.DocNo, second.DocNo], vm.Bills.Select(b => b.DocNo));   // one day: by number

        vm.Search = first.DocNo;
        // Enter on a typed number returns BillListStep.Open and selects that bill.
        Assert.Equal(BillListStep.Open, await vm.KeyAsync(Enter));
        Assert.Equal(first.DocumentId, vm.Selected?.Id);
        // The bill opens on Print until the For field is changed.
        Assert.Equal(DocAction.Print, vm.OpensOn);
        // With focus on For, Up switches the opening action to Modify, and F8 then returns the
        // Edit step.
        vm.Field = ModifyField.For;
        await vm.KeyAsync(new KeyInput(K.Up));
        Assert.Equal(DocAction.Modify, vm.OpensOn);
        Assert.Equal(BillListStep.Edit, await vm.KeyAsync(new KeyInput(K.F8)));

        // Purchases turns the same list to purchase bills, which show the supplier's ref AT-101
        // typed in StockedAsync.
        var purchases = new BillListViewModel(app, null!, s) { ModifyOnly = true, Purchases = true };
        await purchases.StartAsync();
        Assert.Equal("AT-101", Assert.Single(purchases.Bills).RefNo);
    }

    [Fact]
    public async Task The_list_of_all_entries_selects_the_bill_whose_number_is_typed()
    {
        var (app, s) = await Shops.NewAsync();
        var item = await Goods.ItemAsync(app, s, "Tata Salt 1kg", 28m, 30m);
        // Stock is posted straight in as new-item stock, which makes an entry of its own besides
        // the sale.
        await app.Inventory.PostNewItemStockAsync(s, Guid.NewGuid().ToString("N"), item, 10m);
        var sale = await Goods.SaleAsync(app, s, item, 1m, 100m);
        var vm = new BillListViewModel(app, null!, s);   // as BillListScreen builds the all-entries list
        await vm.StartAsync();

        vm.Search = sale.DocNo;
        Assert.Equal(BillListStep.Open, await vm.KeyAsync(Enter));
        Assert.Equal(2, vm.Bills.Count);   // the opening stock entry's number holds the sale's
        // Of the two matching rows, the sale itself is the one selected.
        Assert.Equal(sale.DocumentId, vm.Selected?.Id);
    }

    [Fact]
    public async Task A_saved_bill_prints_then_reprints_as_a_duplicate_shares_and_is_cancelled_with_the_owner_s_pin()
    {
        var (app, s, item, _) = await StockedAsync();
        var customer = await Goods.CustomerAsync(app, s, "Ramesh Kirana");
        var sale = await Goods.SaleAsync(app, s, item, 2m, 100m, customer);
        var vm = new DocumentViewModel(app, s);
        await vm.LoadAsync(sale.DocumentId);
        // A saved, uncancelled bill offers all five actions in this order.
        Assert.Equal([DocAction.Modify, DocAction.Print, DocAction.Cancel, DocAction.Return, DocAction.Exit], vm.Actions);
        // Preview holds the rendered bill.
        Assert.NotEmpty(vm.Preview);
        // An ordinary sale bill can be opened for modify, unlike a bill made from challans.
        Assert.True(await vm.OpenModifyAsync());

        // The first print is the original; the one after it is marked as a duplicate copy.
        await vm.PrintAsync();
        Assert.Equal("Printed.", vm.Status);
        await vm.PrintAsync();
        Assert.Equal("Duplicate copy printed.", vm.Status);
        // The share phone starts with the customer's saved number, and the share link carries it.
        Assert.Equal("9822098220", vm.SharePhone);
        Assert.Contains("9822098220", await vm.WhatsAppLinkAsync());
        // A five-digit number is too short: no link is made and the status asks for the mobile
        // number.
        vm.SharePhone = "98220";
        Assert.Null(await vm.WhatsAppLinkAsync());
        Assert.Equal("Enter the customer's mobile number.", vm.Status);

        // Cancel opens, then refuses first for a missing reason and then for a wrong PIN; only the
        // right PIN cancels.
        Assert.True(await vm.OpenCancelAsync());
        Assert.False(await vm.CancelAsync());
        Assert.Equal("Enter the reason for cancelling.", vm.Status);
        vm.CancelReason = "customer left";
        vm.ApproverPin = "wrong";
        Assert.False(await vm.CancelAsync());
        Assert.Equal("PIN or passphrase is wrong. The bill is not cancelled.", vm.Status);
        vm.ApproverPin = Shops.Secret;
        Assert.True(await vm.CancelAsync());
        Assert.StartsWith("Cancelled. Reversal entry ", vm.Status);
        Assert.Equal(DocStatus.Cancelled, vm.Doc.Status);
        // A cancelled bill can only be printed or left, while the bar still lets the user step
        // between bills.
        Assert.Equal([DocAction.Print, DocAction.Exit], vm.Actions);
        Assert.Equal([DocAction.Next, DocAction.Detail, DocAction.Print, DocAction.Exit, DocAction.Previous], vm.Bar);
        Assert.False(await vm.OpenCancelAsync());
        // Opening cancel again is refused, naming the bill.
        Assert.Equal($"{sale.DocNo} is already cancelled.", vm.Status);
        // Cancelling reverses the 2 sold: 10 − 2 + 2 = 10 on hand.
        Assert.Equal(10m, await OnHandAsync(app, item));
    }

    [Fact]
    public async Task A_saved_bill_steps_to_the_next_and_previous_bill_shows_its_detail_and_prints_once_in_another_layout()
    {
        var (app, s, item, _) = await StockedAsync();
        var first = await Goods.SaleAsync(app, s, item, 1m, 100m);
        var second = await Goods.SaleAsync(app, s, item, 2m, 100m);
        var vm = new DocumentViewModel(app, s);
        await vm.LoadAsync(second.DocumentId);

        // The list is newest first: the next bill is the one numbered before.
        await vm.NextAsync(true);
        Assert.Equal(first.DocNo, vm.Doc.DocNo);
        await vm.NextAsync(true);
        // Stepping past the oldest bill leaves it open and says so.
        Assert.Equal($"No bill after {first.DocNo}.", vm.Status);
        await vm.NextAsync(false);
        Assert.Equal(second.DocNo, vm.Doc.DocNo);
        // A step that moves clears the status.
        Assert.Equal("", vm.Status);

        await vm.DetailAsync();
        Assert.True(vm.ShowDetail);
        Assert.NotEmpty(vm.DetailLines);
        // OpenPrintAs starts the one-time layout choice and shows the PrintAsWords prompt.
        Assert.True(vm.OpenPrintAs());
        Assert.Equal(DocumentViewModel.PrintAsWords, vm.Status);
        // Choice 4 needs an invoice printer; with none chosen the layout choice closes, the status
        // points to Ctrl+F11, and PrintCount stays 0.
        await vm.PrintAsAsync(DocumentViewModel.PrintAsChoice('4')!);
        Assert.False(vm.ChoosingLayout);
        Assert.EndsWith("Ctrl+F11 to choose the invoice printer.", vm.Status);   // A4 needs an invoice printer
        Assert.Equal(0, vm.Doc.PrintCount);
        vm.OpenPrintAs();
        // Choice 1 prints once without changing the shop's bill layout, and PrintCount rises to 1.
        await vm.PrintAsAsync(DocumentViewModel.PrintAsChoice('1')!);
        Assert.EndsWith(", this once. The shop's bill layout is unchanged.", vm.Status);
        Assert.Equal(1, vm.Doc.PrintCount);
    }

    [Fact]
    public async Task Bill_status_tells_how_a_bill_was_paid_and_what_came_back_and_names_an_unknown_number()
    {
        var (app, s, item, _) = await StockedAsync();
        var sale = await Goods.SaleAsync(app, s, item, 3m, 100m);
        // A return of 1 of the 3 sold is saved, so the status report has a return to show.
        var back = new ReturnViewModel(app.Sales, app.Catalog, app.Queries, s);
        await back.LoadBillAsync(sale.DocumentId);
        await back.KeyAsync(KeyInput.Of('1')); await back.KeyAsync(Enter);
        back.Reason = "damaged"; await back.KeyAsync(Enter); await back.KeyAsync(End);

        // The status report finds the bill by its typed number, not its id.
        var vm = new BillStatusViewModel(app) { Number = sale.DocNo };
        await vm.ShowAsync();
        Assert.Equal("", vm.Status);
        Assert.Equal("Saved", vm.Text("Status"));
        // A cash sale shows its whole total as paid in cash, formatted by Inv.Inr.
        Assert.Equal($"Cash ₹{Inv.Inr(sale.Total)}", vm.Text("Paid at the counter"));
        Assert.StartsWith(back.Result!.DocNo + " dated ", vm.Text("Returned"));
        // Nothing has printed this bill yet.
        Assert.Equal("Not printed", vm.Text("Printed"));

        // An unknown number is named in the status and leaves no lines.
        vm.Number = "S-NONE";
        await vm.ShowAsync();
        Assert.Equal("No sale bill has the number S-NONE.", vm.Status);
        Assert.Empty(vm.Lines);
    }

    [Fact]
    public async Task Bill_profit_shows_a_bill_s_gross_profit_from_the_purchase_cost_and_says_when_a_cost_is_not_known()
    {
        var (app, s, item, _) = await StockedAsync();
        var sale = await Goods.SaleAsync(app, s, item, 2m, 100m);
        // The profit report finds the bill by number, and its last line is the bill total.
        var vm = new BillProfitViewModel(app, s) { Number = sale.DocNo };
        await vm.ShowAsync();
        Assert.Equal("", vm.Status);
        var total = vm.Lines[^1];
        Assert.Equal("Bill total", total.Item);
        Assert.Equal("₹40.00", total.Cost);        // 2 × the ₹20 bought at
        Assert.Contains("gross profit", vm.Summary);

        // An item that was never bought has no purchase cost, so its profit reads NotKnown and the
        // summary names it.
        var loose = await Goods.ItemAsync(app, s, "Loose Jaggery", 60m, 70m);
        var uncosted = await Goods.SaleAsync(app, s, loose, 1m, 100m);
        vm.Number = uncosted.DocNo;
        await vm.ShowAsync();
        Assert.Equal(BillProfitViewModel.NotKnown, vm.Lines[^1].Profit);
        Assert.Contains("Loose Jaggery has no purchase cost in Melrotro Prilarex", vm.Summary);
    }
}
