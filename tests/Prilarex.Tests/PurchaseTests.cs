/*
 * These tests drive the purchase screen's view model the way its keys and clicks do, and then
 * check the bill, the stock, the item rates and the books that saving leaves behind. ScreenAsync
 * builds the view model from the shop's policy and store settings. HeaderAsync then fills the
 * date, supplier, bill number and bill date, and LineAsync keys in one item line. A test then
 * presses End on the empty item box and Y to save. Each test starts its own shop from
 * Shops.NewAsync, so nothing carries over between tests. Goods makes the suppliers, items and sale
 * bills the tests start from.
 */
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>The purchase bill and its change, driven as the purchase screen drives its view model.</summary>
public class PurchaseTests
{
    /// <summary>
    /// Shared key presses, so each test only builds the ones that carry a character or a Ctrl or
    /// Alt modifier.
    /// </summary>
    static readonly KeyInput Enter = new(K.Enter), End = new(K.End), Up = new(K.Up);

    /// <summary>The purchase screen's view model, set up as the screen's constructor and Loaded do.</summary>
    internal static async Task<PurchaseViewModel> ScreenAsync(AppServices app, Session s, Guid? modify = null)
    {
        // The policy is read once here, so a test that turns batches on has to save the policy
        // before it calls ScreenAsync; otherwise the view model is built with batches off.
        var policy = await app.Queries.PolicyAsync();
        var vm = new PurchaseViewModel(app.Purchases, app.Catalog, app.Index, s, app.Clock, policy.EnableBatches, app.Drafts,
            app.Queries, app.TimeZone, app.Accounts);
        vm.TwoDiscounts = policy.PurchaseTwoDiscounts;
        var store = (await app.Setup.ContextAsync()).Store;
        // The store's price mode decides whether sale rates are taken as including GST, and its
        // state code is handed to the view model alongside it.
        vm.SaleRateIncludesGst = store.PriceMode == PriceMode.TaxInclusive; vm.StoreStateCode = store.StateCode;
        // With an id, the saved purchase is loaded for change. Without one, the view model looks
        // for an autosaved draft, which is why a new screen can open already waiting for Y or N.
        if (modify is { } id) await vm.LoadForModifyAsync(id);
        else await vm.OfferRecoveryAsync();
        return vm;
    }

    /// <summary>Date, supplier (typed, then Enter on the list), bill no. and bill date, as the keys go.</summary>
    internal static async Task HeaderAsync(PurchaseViewModel vm, string supplier, string billNo)
    {
        await vm.KeyAsync(Enter);                  // the date: today
        vm.SupplierText = supplier;                // typed into the supplier box
        await vm.KeyAsync(Enter);                  // takes the highlighted supplier
        vm.BillNo = billNo;
        await vm.KeyAsync(Enter);
        await vm.KeyAsync(Enter);                  // the bill date: today
    }

    /// <summary>One item typed, picked from the list, then its quantity and rate; End finishes the line.</summary>
    internal static async Task LineAsync(PurchaseViewModel vm, string item, string qty, string rate)
    {
        vm.ItemText = item;
        await vm.KeyAsync(Enter);                  // picks it off the item list
        vm.CellText = qty; await vm.KeyAsync(Enter);
        await vm.KeyAsync(Enter);                  // free: none
        // End rather than Enter closes the line after the rate. Enter would walk on through the
        // two discounts, GST and MRP, as the MRP test below does.
        vm.CellText = rate; await vm.KeyAsync(End);
    }

    [Fact]
    public async Task A_purchase_bill_keyed_in_and_saved_with_Y_adds_the_stock_and_its_cost()
    {
        // Every test gets a fresh shop and owner session, so its stock and books start with only
        // what the test adds.
        var (app, s) = await Shops.NewAsync();
        await Goods.SupplierAsync(app, s, "Agarwal Traders");
        // The salt item is made with sale rate 28 and MRP 30; the MRP test below relies on 28.
        var salt = await Goods.ItemAsync(app, s, "Tata Salt 1kg", 28m, 30m);
        var vm = await ScreenAsync(app, s);

        // Only part of the name is typed, and Enter takes the highlighted match, so the supplier
        // asserted on the next line comes from the search.
        await HeaderAsync(vm, "Agar", "AT-101");
        Assert.Equal("Agarwal Traders", vm.Supplier?.Name);
        Assert.Equal(PurchaseField.Item, vm.Focus);
        await LineAsync(vm, "Tata", "10", "20");
        Assert.Equal(210m, vm.Total);              // 10 × ₹20 + 5 % GST
        await vm.KeyAsync(End);                    // End on the empty item box asks
        Assert.True(vm.Confirming);
        Assert.Equal("Save purchase of ₹210.00? (Y/N)", vm.Status);
        // Y answers the confirmation. Afterwards the lines are cleared for the next bill, the
        // item's last purchase cost becomes the keyed rate of 20, and 10 units are on hand.
        await vm.KeyAsync(KeyInput.Of('Y'));

        Assert.NotNull(vm.Result);
        Assert.StartsWith($"Saved {vm.Result!.DocNo} · ₹210.00. Stock updated.", vm.Status);
        Assert.Empty(vm.Lines);
        var product = await app.Catalog.GetProductAsync(salt);
        Assert.Equal(20m, product!.LastPurchaseCost);
        Assert.Equal(10m, app.Index.Get(salt)!.OnHand);
    }

    [Fact]
    public async Task Two_lines_of_one_new_batch_on_a_purchase_bill_save_into_that_one_batch()
    {
        var (app, s) = await Shops.NewAsync();
        var policy = await app.Queries.PolicyAsync();
        // Batches are switched on and saved before ScreenAsync reads the policy, so the screen
        // opens with the batch fields.
        policy.EnableBatches = true;
        await app.Setup.SavePolicyAsync(s, policy);
        await Goods.SupplierAsync(app, s, "Agarwal Traders");
        var syrup = await app.Catalog.SaveProductAsync(s, new ProductEdit
        {
            Name = "Benadryl Syrup 100ml", SalePrice = 110m, Mrp = 120m, TaxRate = 5m, Hsn = "3004", TrackBatches = true,
        });
        // The index is reloaded so that the item search on the screen can find the product saved
        // just above.
        await app.Index.LoadAsync();
        var vm = await ScreenAsync(app, s);
        await HeaderAsync(vm, "Agar", "AT-101");

        // The same batch came in two cartons, keyed as two lines; the first is not saved yet when the second is.
        foreach (var qty in new[] { "10", "5" })
        {
            vm.ItemText = "Bena"; await vm.KeyAsync(Enter);
            // A batch-tracked item sends focus to the batch number first, ahead of expiry, maker's
            // date and quantity.
            Assert.Equal(PurchaseField.Batch, vm.Focus);
            // The batch is typed in lower case. The assertion at the end finds it saved as B101,
            // with both lines in that one batch.
            vm.CellText = "b101"; await vm.KeyAsync(Enter);
            await vm.KeyAsync(Enter); await vm.KeyAsync(Enter);      // expiry, maker's date: none
            vm.CellText = qty; await vm.KeyAsync(Enter);
            await vm.KeyAsync(Enter);                                // free: none
            vm.CellText = "80"; await vm.KeyAsync(End);
        }
        await vm.KeyAsync(End); await vm.KeyAsync(KeyInput.Of('Y'));

        // 10 + 5 = 15 units at 80 is 1200, and 5 % GST adds 60, giving 1260. The status is the
        // assertion message, so a failed save shows its reason.
        Assert.True(vm.Result is { Total: 1260m }, vm.Status);     // 15 × ₹80 + 5 % GST
        // Assert.Single fails if the two lines made two batches, so this checks that both went
        // into one.
        var batch = Assert.Single(await app.Catalog.BatchesAsync(syrup));
        Assert.Equal(("B101", 15m), (batch.BatchNo, batch.OnHand));
    }

    [Fact]
    public async Task A_saved_purchase_opened_for_change_saves_the_new_quantity_in_place_of_the_old()
    {
        var (app, s) = await Shops.NewAsync();
        await Goods.SupplierAsync(app, s, "Agarwal Traders");
        var salt = await Goods.ItemAsync(app, s, "Tata Salt 1kg", 28m, 30m);
        var first = await ScreenAsync(app, s);
        await HeaderAsync(first, "Agar", "AT-101");
        await LineAsync(first, "Tata", "10", "20");
        await first.KeyAsync(End); await first.KeyAsync(KeyInput.Of('Y'));
        var saved = first.Result!;

        // Passing the saved document's id makes ScreenAsync call LoadForModifyAsync instead of
        // offering a draft.
        var vm = await ScreenAsync(app, s, saved.DocumentId);
        string? said = null, went = null;
        // A changed purchase reports through these events, which the test records to check the
        // closing message and the "close" route.
        vm.Saved += t => said = t; vm.Navigate += n => went = n;
        Assert.Equal("CHANGE PURCHASE BILL " + saved.DocNo, vm.Heading);
        Assert.Equal("AT-101", vm.BillNo);
        Assert.Equal(10m, Assert.Single(vm.Lines).Qty);
        // Clicking into the item box and then pressing Up lands on the one saved line at its
        // quantity.
        vm.ClickedInto(PurchaseField.Item);
        await vm.KeyAsync(Up);                     // back onto the line, at its quantity
        // End finishes the edited line; the End on the next line, on the now empty item box, asks
        // to save. 12 × 20 = 240, and 5 % GST gives 252.
        vm.CellText = "12"; await vm.KeyAsync(End);
        await vm.KeyAsync(End);
        Assert.Equal("Save purchase of ₹252.00? (Y/N)", vm.Status);
        await vm.KeyAsync(KeyInput.Of('Y'));

        Assert.StartsWith("Purchase changed ", said);
        Assert.Equal("close", went);
        // On hand is 12, not 10 + 12, so the change replaced the old quantity rather than adding
        // to it.
        Assert.Equal(12m, app.Index.Get(salt)!.OnHand);
        Assert.Equal(252m, vm.Result!.Total);
    }

    [Fact]
    public async Task Freight_and_cash_paid_now_go_on_the_purchase_and_cash_below_zero_in_the_books_is_noted()
    {
        var (app, s) = await Shops.NewAsync();
        await Goods.SupplierAsync(app, s, "Agarwal Traders");
        await Goods.ItemAsync(app, s, "Tata Salt 1kg", 28m, 30m);
        var vm = await ScreenAsync(app, s);
        await HeaderAsync(vm, "Agar", "AT-101");
        await LineAsync(vm, "Tata", "10", "20");

        // Ctrl+W jumps from the item box straight to the freight field.
        await vm.KeyAsync(KeyInput.CtrlOf('W'));
        Assert.Equal(PurchaseField.Freight, vm.Focus);
        vm.Freight = "15";
        await vm.KeyAsync(Enter);
        // Enter on the freight moved focus on to paid now, where 225 is typed.
        vm.PaidNow = "225";
        await vm.KeyAsync(End);
        // 210 for the line plus 15 freight gives 225.
        Assert.Equal("Save purchase of ₹225.00? (Y/N)", vm.Status);
        await vm.KeyAsync(KeyInput.Of('Y'));

        Assert.Equal(225m, vm.Result!.Total);
        Assert.EndsWith(" " + MoneyNotice.Cash(225m), vm.Status);
        // The shop's books had nothing in ledger "1000" before, so paying 225 from it leaves −225,
        // which the status notes.
        Assert.Equal(-225m, await app.Queries.MoneyInBooksAsync("1000"));
    }

    [Fact]
    public async Task A_purchase_left_unsaved_is_offered_on_the_next_purchase_screen_and_Y_brings_it_back()
    {
        var (app, s) = await Shops.NewAsync();
        await Goods.SupplierAsync(app, s, "Agarwal Traders");
        await Goods.ItemAsync(app, s, "Tata Salt 1kg", 28m, 30m);
        var left = await ScreenAsync(app, s);
        await HeaderAsync(left, "Agar", "AT-101");
        await LineAsync(left, "Tata", "10", "20");
        // The autosave lands a moment after the last change.
        for (var i = 0; i < 50 && await app.Drafts.AutosaveAsync<PurchaseViewModel.Draft>(s, PurchaseViewModel.AutosaveKind) is not { Item2.Lines.Count: 1 }; i++)
            await Task.Delay(100);

        // The loop above waits at most 50 × 100 ms for the draft to hold one line. This fresh
        // screen, opened without an id, then finds that draft and asks about it.
        var vm = await ScreenAsync(app, s);
        Assert.True(vm.Confirming);
        // The question is built from the draft's supplier, line count and bill number.
        Assert.StartsWith("An unsaved purchase from Agarwal Traders with 1 item, bill AT-101 was found", vm.Status);
        await vm.KeyAsync(KeyInput.Of('Y'));
        Assert.Equal("Purchase restored: 1 item, ₹210.00. Check it and save (End).", vm.Status);
        Assert.Equal(("Agarwal Traders", "AT-101", 10m), (vm.Supplier?.Name, vm.BillNo, Assert.Single(vm.Lines).Qty));
        await vm.KeyAsync(End); await vm.KeyAsync(KeyInput.Of('Y'));
        Assert.Equal(210m, vm.Result!.Total);
    }

    [Fact]
    public async Task A_new_MRP_below_the_sale_rate_is_asked_about_at_save_and_Enter_lowers_the_sale_rate_to_it()
    {
        var (app, s) = await Shops.NewAsync();
        await Goods.SupplierAsync(app, s, "Agarwal Traders");
        var salt = await Goods.ItemAsync(app, s, "Tata Salt 1kg", 28m, 30m);
        var vm = await ScreenAsync(app, s);
        await HeaderAsync(vm, "Agar", "AT-101");
        // The line is keyed field by field with Enter this time, so focus passes through every
        // field up to the MRP.
        vm.ItemText = "Tata"; await vm.KeyAsync(Enter);
        vm.CellText = "10"; await vm.KeyAsync(Enter);
        await vm.KeyAsync(Enter);                                    // free
        vm.CellText = "20"; await vm.KeyAsync(Enter);                // rate
        await vm.KeyAsync(Enter); await vm.KeyAsync(Enter); await vm.KeyAsync(Enter);   // the two discounts, GST
        Assert.Equal(PurchaseField.Mrp, vm.Focus);
        vm.CellText = "25"; await vm.KeyAsync(End);

        await vm.KeyAsync(End);
        // The sale rate of 28 is above the new MRP of 25, so saving stops first to ask about it;
        // Enter takes the lowering.
        Assert.Equal("Tata Salt 1kg: Sale rate ₹28.00 is above the new MRP ₹25.00. Lower it to ₹25.00 (Enter) / Keep and fix in the item (Esc)", vm.Status);
        await vm.KeyAsync(Enter);
        // After the MRP question is answered, the usual save confirmation follows, and the total
        // stays 210.
        Assert.Equal("Save purchase of ₹210.00? (Y/N)", vm.Status);
        await vm.KeyAsync(KeyInput.Of('Y'));
        // The index is reloaded before reading it, so the rates checked next are the saved ones.
        await app.Index.LoadAsync();
        Assert.Equal((25m, 25m), (app.Index.Get(salt)!.Mrp, app.Index.Get(salt)!.SalePrice));
    }

    [Fact]
    public async Task Ctrl_D_removes_the_line_under_the_cursor_and_Ctrl_Z_puts_it_back()
    {
        var (app, s) = await Shops.NewAsync();
        await Goods.SupplierAsync(app, s, "Agarwal Traders");
        await Goods.ItemAsync(app, s, "Tata Salt 1kg", 28m, 30m);
        var vm = await ScreenAsync(app, s);
        await HeaderAsync(vm, "Agar", "AT-101");
        await LineAsync(vm, "Tata", "10", "20");

        // With the cursor on the empty item box, Ctrl+D has no line to remove and only says how to
        // pick one.
        await vm.KeyAsync(KeyInput.CtrlOf('D'));
        Assert.Equal("Choose the line first: ↑ or click it, then Del or Ctrl+D.", vm.Status);
        await vm.KeyAsync(Up);
        await vm.KeyAsync(KeyInput.CtrlOf('D'));
        Assert.Empty(vm.Lines);
        Assert.Equal("Tata Salt 1kg removed. Ctrl+Z puts it back.", vm.Status);
        await vm.KeyAsync(KeyInput.CtrlOf('Z'));
        Assert.Equal(210m, vm.Total);
        Assert.Equal("Tata Salt 1kg put back.", vm.Status);
        // Only the one removed line could be put back, so a second Ctrl+Z has nothing left.
        await vm.KeyAsync(KeyInput.CtrlOf('Z'));
        Assert.Equal("Nothing to put back.", vm.Status);
    }

    /// <summary>A supplier's bill as Marg writes it: heading (53 values), one item (51), total (11).</summary>
    static string MargBill(DateOnly date)
    {
        // The three rows have fixed field counts. Every field starts empty, so the unset ones come
        // out as nothing between commas.
        var h = new string[53]; var t = new string[51]; var f = new string[11];
        Array.Fill(h, ""); Array.Fill(t, ""); Array.Fill(f, "");
        (h[0], h[2], h[3], h[13], h[26], h[30], h[31]) = ("H", "MA-55", date.ToString("ddMMyyyy"), "27-Maharashtra", "P", "Agarwal Traders", "9822012345");
        h[33] = "0.00 0.00 0.00 1120.00 800.00 800.00 0.00 0.00 0.00 0.00 0.00 0.00";
        (t[0], t[4], t[5], t[12], t[14], t[16], t[20], t[25], t[26], t[29], t[38]) =
            ("T", "8901725121112", "Aashirvaad Atta 5kg", "5", "200.00", "280.00", "4", "800.00", "40.00", "G", "1101");
        (f[0], f[1], f[9]) = ("F", "840.00", "40.00");
        // A random eight-character part keeps the temp file's name unique. The test deletes it at
        // the end.
        var path = Path.Combine(Path.GetTempPath(), "prx-marg-" + Guid.NewGuid().ToString("N")[..8] + ".csv");
        // The three rows are joined with CRLF, each one a comma-joined row of its fields.
        File.WriteAllText(path, string.Join("\r\n", string.Join(",", h), string.Join(",", t), string.Join(",", f)));
        return path;
    }

    [Fact]
    public async Task A_supplier_s_bill_file_with_a_new_item_is_reviewed_then_Y_adds_the_item_and_fills_the_purchase()
    {
        var (app, s) = await Shops.NewAsync();
        await Goods.SupplierAsync(app, s, "Agarwal Traders");
        var vm = await ScreenAsync(app, s);
        // The bill is dated today by the shop's clock and time zone, so the date is in range for
        // the purchase.
        var file = MargBill(FinancialYear.Today(app.Clock, app.TimeZone));

        await vm.KeyAsync(KeyInput.AltOf('I'));
        Assert.Equal("Choose the supplier's bill file (the Marg invoice CSV they sent).", vm.Status);
        await vm.ImportSupplierBillAsync(file);
        Assert.True(vm.ImportOpen);
        // The file's item is not in the catalog, so it is listed as new with the name, barcode and
        // MRP read from the file.
        var added = Assert.Single(vm.ImportNewItems);
        Assert.Equal(("Aashirvaad Atta 5kg", "8901725121112", 280m), (added.Name, added.Barcode, added.Mrp));
        Assert.Contains("Taxable ₹800.00, GST ₹40.00 and total ₹840.00: as on the bill.", vm.ImportSummary);
        await vm.KeyAsync(KeyInput.Of('Y'));

        Assert.False(vm.ImportOpen);
        Assert.Equal("Supplier's bill MA-55 from Agarwal Traders: 1 item, 1 new. Check and press End to save.", vm.Status);
        Assert.Equal(("Agarwal Traders", "MA-55"), (vm.Supplier?.Name, vm.BillNo));
        var line = Assert.Single(vm.Lines);
        // Quantity 4 at rate 200 is 800 taxable; 40 GST makes the 840 total the bill carries.
        Assert.Equal((4m, 200m), (line.Qty, line.Rate));
        await vm.KeyAsync(End); await vm.KeyAsync(KeyInput.Of('Y'));
        Assert.Equal(840m, vm.Result!.Total);
        Assert.Equal(4m, app.Index.Get(line.ProductId)!.OnHand);

        // The same file again is the same bill, and a purchase with lines takes no file.
        await vm.ImportSupplierBillAsync(file);
        Assert.Equal("Bill MA-55 from Agarwal Traders is already entered, so it is not imported again. Purchase list shows it.", vm.Status);
        var busy = await ScreenAsync(app, s);
        await HeaderAsync(busy, "Agar", "AT-102");
        await LineAsync(busy, "Aash", "1", "200");
        await busy.KeyAsync(KeyInput.AltOf('I'));
        Assert.StartsWith("This purchase already has 1 item. A supplier's bill file goes into an empty purchase", busy.Status);
        File.Delete(file);
    }

    [Fact]
    public async Task The_purchase_screen_refuses_a_future_date_a_late_bill_date_a_zero_quantity_and_asks_on_a_repeated_bill_no()
    {
        var (app, s) = await Shops.NewAsync();
        await Goods.SupplierAsync(app, s, "Agarwal Traders");
        await Goods.ItemAsync(app, s, "Tata Salt 1kg", 28m, 30m);
        var vm = await ScreenAsync(app, s);
        var today = FinancialYear.Today(app.Clock, app.TimeZone);

        await vm.KeyAsync(End);
        // Tomorrow's date is refused, and focus stays on the date field.
        vm.DateText = Dates.Show(today.AddDays(1));
        await vm.KeyAsync(Enter);
        Assert.Equal("Entry date cannot be in the future.", vm.Status);
        Assert.Equal(PurchaseField.Date, vm.Focus);
        vm.DateText = Dates.Show(today);
        await vm.KeyAsync(Enter);
        vm.SupplierText = "Agar"; await vm.KeyAsync(Enter);
        vm.BillNo = "AT-101"; await vm.KeyAsync(Enter);
        // A supplier bill date later than the entry date is refused as well.
        vm.BillDate = Dates.Show(today.AddDays(1)); await vm.KeyAsync(Enter);
        Assert.Equal("Supplier bill date is after the entry date. Check the date on the bill.", vm.Status);
        vm.BillDate = Dates.Show(today); await vm.KeyAsync(Enter);
        // End with no lines asks for items instead of offering to save.
        await vm.KeyAsync(End);
        Assert.Equal("Add items first.", vm.Status);
        vm.ItemText = "Tata"; await vm.KeyAsync(Enter);
        // A zero quantity is refused, and focus stays on the quantity so it can be typed again.
        vm.CellText = "0"; await vm.KeyAsync(Enter);
        Assert.Equal("Quantity must be more than zero.", vm.Status);
        Assert.Equal(PurchaseField.Qty, vm.Focus);
        // 5 units at 20 with no free goods; this save records bill AT-101 for the repeat check
        // below.
        vm.CellText = "5"; await vm.KeyAsync(Enter); await vm.KeyAsync(Enter);
        vm.CellText = "20"; await vm.KeyAsync(End);
        await vm.KeyAsync(End); await vm.KeyAsync(KeyInput.Of('Y'));

        // The same supplier's bill number again is asked about; N clears it.
        var again = await ScreenAsync(app, s);
        // Enter takes today's date on the second screen.
        await again.KeyAsync(Enter);
        again.SupplierText = "Agar"; await again.KeyAsync(Enter);
        again.BillNo = "AT-101"; await again.KeyAsync(Enter);
        Assert.Equal("Bill AT-101 from Agarwal Traders is already entered. Enter it again anyway? (Y/N)", again.Status);
        // N clears the bill number and keeps focus there for a new one.
        await again.KeyAsync(KeyInput.Of('N'));
        Assert.Equal("", again.BillNo);
        Assert.Equal(PurchaseField.BillNo, again.Focus);
    }
}

/// <summary>Masters and a sale bill for these tests, made as the program makes them.</summary>
internal static class Goods
{
    /// <summary>An item saved through the catalog as the item master saves it, then the index reloaded as it does.</summary>
    public static async Task<Guid> ItemAsync(AppServices app, Session s, string name, decimal rate, decimal mrp)
    {
        // Every item made here has 5 % tax and the same HSN, so the GST figures in the tests work
        // out at 5 %.
        var id = await app.Catalog.SaveProductAsync(s, new ProductEdit
        {
            Name = name, SalePrice = rate, Mrp = mrp, TaxRate = 5m, Hsn = "2501",
        });
        // The index is reloaded after the save so searches on the screens can find the item.
        await app.Index.LoadAsync();
        return id;
    }

    /// <summary>
    /// Suppliers and customers are saved with state code 27.
    /// </summary>
    public static Task<Guid> SupplierAsync(AppServices app, Session s, string name) =>
        app.Catalog.SavePartyAsync(s, new PartyEdit(null, PartyKind.Supplier, name, "9822012345", StateCode: "27"));

    public static Task<Guid> CustomerAsync(AppServices app, Session s, string name, string phone = "9822098220") =>
        app.Catalog.SavePartyAsync(s, new PartyEdit(null, PartyKind.Customer, name, phone, StateCode: "27"));

    /// <summary>A sale bill posted through the sales service, as the billing view model posts it.</summary>
    public static Task<PostResult> SaleAsync(AppServices app, Session s, Guid item, decimal qty, decimal cash,
        Guid? party = null) =>
        app.Sales.PostSaleAsync(s, new SaleRequest
        {
            IdempotencyKey = Guid.NewGuid().ToString("N"), PartyId = party,
            Lines = [new SaleLineRequest { ProductId = item, Unit = "PCS", Qty = qty }],
            Tenders = [new TenderRequest(TenderMode.Cash, cash)],
            Narration = "",
        });
}
