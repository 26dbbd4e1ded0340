/*
 * Drives the sale bill screen end to end through the same view model the counter uses. Each test
 * builds a shop in `Shops.NewAsync`, saves items with opening stock, reloads the search index,
 * then opens the bill screen through a signed-in shell. It sets the text boxes directly, as
 * bindings would, and sends every other key through `KeyAsync`. The small helpers carry the common
 * key sequences: taking date and customer, typing a line, paying in cash. Each test then checks
 * the view model's status, prompt and lines, and the saved sale, stock, printer, drawer or party
 * balance read back from `AppServices`.
 */
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>The counter's sale bill, driven as the Desktop's BillingScreen drives its view model:
/// the boxes set as their bindings set them, every other key through <see cref="BillingViewModel.KeyAsync"/>.</summary>
public class SaleBillTests
{
    /// <summary>A set-up shop with its items (saved as the item form saves them, with their opening
    /// stock), and the bill screen built as the shell builds it after sign-in.</summary>
    private static async Task<(AppServices App, Session Owner, BillingViewModel Bill)> CounterAsync(
        params (string Name, decimal Rate, decimal Stock, string Barcode)[] items)
    {
        // Splits set-up in two so that tests needing extra set-up before the screen opens
        // (purchases, policy, other users) can call `ShopAsync` and `BillAsync` separately.
        var (app, owner) = await ShopAsync(items);
        return (app, owner, await BillAsync(app, owner));
    }

    /// <summary>
    /// Each tuple becomes one product priced at its rate, with MRP equal to the rate, 18% tax and a
    /// fixed HSN. An empty barcode string means the item gets no barcode.
    /// </summary>
    private static async Task<(AppServices App, Session Owner)> ShopAsync(
        params (string Name, decimal Rate, decimal Stock, string Barcode)[] items)
    {
        // Returns a fresh application and the owner's session; every test starts from its own
        // shop.
        var (app, owner) = await Shops.NewAsync();
        // With no items passed, the shop starts empty and the test saves its own products.
        foreach (var (name, rate, stock, barcode) in items)
        {
            // As ItemEditViewModel.SaveAsync: the item, then its stock in the shop.
            var id = await app.Catalog.SaveProductAsync(owner, new ProductEdit
            {
                Name = name, BaseUnit = "PCS", SalePrice = rate, Mrp = rate, TaxRate = 18m, Hsn = "3401",
                Barcodes = barcode == "" ? [] : [barcode], NegativeStock = NegativeStock.Shop,
            });
            // Zero stock posts nothing, as for Hair Oil, whose stock comes only from purchases. A
            // new GUID is passed each time as the posting's key, so no two postings share one.
            if (stock > 0) await app.Inventory.PostNewItemStockAsync(owner, Guid.NewGuid().ToString("N"), id, stock);
        }
        // Reloaded after all items are saved so that searches on the bill screen and in the tests
        // find them.
        await app.Index.LoadAsync();
        return (app, owner);
    }

    /// <summary>The bill screen for whoever signed in, as ShellViewModel.NewBilling builds it.</summary>
    internal static async Task<BillingViewModel> BillAsync(AppServices app, Session who)
    {
        // A new shell per call, so each call yields a separate bill screen over the same services,
        // as the change and recovery tests need.
        var shell = new ShellViewModel(app);
        // Signing in comes before `NewBilling`, so the screen is built for that session's user and
        // role, such as the cashier in the approval test.
        await shell.SignedInAsync(who);
        return shell.NewBilling();
    }

    /// <summary>The computer's clock moved on by some days.</summary>
    private sealed class LaterClock(int days) : IClock
    {
        /// <summary>
        /// Shifts real time forward by a fixed count of days, letting a second `AppServices` on the
        /// same paths see the shop as that much later.
        /// </summary>
        public DateTime UtcNow => DateTime.UtcNow.AddDays(days);
    }

    /// <summary>
    /// Wraps a plain key such as Enter, Tab or Up into a `KeyInput`; characters and Ctrl/Alt chords
    /// are built with `KeyInput.Of`, `CtrlOf` and `AltOf` instead.
    /// </summary>
    private static Task<bool> Key(BillingViewModel bill, K key) => bill.KeyAsync(new KeyInput(key));

    /// <summary>Date and customer taken as they stand (Enter, Enter): a cash bill, on the item box.</summary>
    internal static async Task CashBillAsync(BillingViewModel bill)
    {
        // The first Enter takes the date; the Anita test shows a single Enter leaves focus on the
        // party box with its list open.
        await Key(bill, K.Enter);
        // The second Enter takes the party box as it stands, which makes the bill a cash bill.
        await Key(bill, K.Enter);
        // Fails early if either Enter did not land, so later failures point at the line typing,
        // not the header.
        Assert.Equal(BillField.Item, bill.Focus);
    }

    /// <summary>An item typed by name, its quantity typed, the line taken.</summary>
    internal static async Task TypeLineAsync(BillingViewModel bill, string name, string qty)
    {
        // Enter on a name picks the matching item and adds a line at quantity 1, as the
        // stock-refusal test shows, then moves to the quantity box.
        bill.ItemText = name;
        await Key(bill, K.Enter);
        Assert.Equal(BillField.Qty, bill.Focus);
        // The quantity typed replaces that 1; the second Enter takes the line and returns to the
        // item box.
        bill.QtyText = qty;
        await Key(bill, K.Enter);
    }

    /// <summary>Ctrl+W, Enter on the cash box as it is filled, and the save prompt answered
    /// (S: save, no print).</summary>
    private static async Task PayInCashAsync(BillingViewModel bill, char answer = 's')
    {
        // Ctrl+W opens payment with the cash box already holding the bill total, as `"120.00"` in
        // the first test shows, so Enter pays exactly with no change.
        await bill.KeyAsync(KeyInput.CtrlOf('w'));
        await Key(bill, K.Enter);
        // `'s'` saves without printing, `'y'` saves and prints once, `'1'` prints one copy and
        // `'2'` prints an original plus a duplicate, as the printing tests show.
        await bill.KeyAsync(KeyInput.Of(answer));
    }

    /// <summary>The shop's Control Room set to bill nothing below zero.</summary>
    private static async Task NoNegativeStockAsync(AppServices app, Session owner)
    {
        // Reads the shop's current policy and writes it back with only negative stock turned off,
        // so items saved with `NegativeStock.Shop` follow it and refuse to go below zero.
        var policy = (await app.Queries.ShellAsync()).Policy;
        policy.AllowNegativeStock = false;
        await app.Setup.SavePolicyAsync(owner, policy);
    }

    [Fact]
    public async Task A_typed_cash_bill_saves_prints_opens_the_drawer_and_takes_the_stock()
    {
        // One item at ₹40 with 10 in stock and no barcode.
        var (app, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "bath", "3");
        // 3 × ₹40 gives ₹120.
        Assert.Equal(120m, bill.Total);

        await bill.KeyAsync(KeyInput.CtrlOf('w'));
        // The cash box opens at the bill total.
        Assert.Equal((PopupKind.Payment, "120.00"), (bill.Popup, bill.PayCash));
        bill.PayCash = "200";
        // ₹200 tendered against ₹120 leaves ₹80 change, worked out as soon as the cash box is set.
        Assert.Equal(80m, bill.Change);
        await Key(bill, K.Enter);
        // With change due, the save prompt names the change first.
        Assert.Equal("Return change ₹80.00. Save bill?", bill.Prompt?.Message);
        await bill.KeyAsync(KeyInput.Of('y'));

        // A saved bill clears the lines and reports its number, total and change in
        // `LastBillText`.
        Assert.Equal($"Saved {bill.LastResult!.DocNo} ₹120.00 · change ₹80.00", bill.LastBillText);
        Assert.Empty(bill.Lines);
        // The printer and drawer are the simulated devices, so the test can count what they did.
        var printer = (SimulatedPrinter)app.Printer;
        Assert.Single(printer.Printed);
        Assert.Contains(printer.Printed[0].Lines, l => l.Text.Contains("Bath Soap"));
        // The drawer opened once for this cash bill.
        Assert.Equal(1, ((SimulatedDrawer)app.Drawer).Opened);
        // The index is reloaded before reading stock: 10 on hand less the 3 sold leaves 7.
        await app.Index.LoadAsync();
        Assert.Equal(7m, app.Index.Search("bath", 5).Single().OnHand);
    }

    [Fact]
    public async Task A_scanned_barcode_adds_the_item_at_once_and_an_unknown_one_is_saved_on_the_item_picked_next()
    {
        // Bath Soap carries a barcode and Tooth Paste has none, so the second half can save a
        // scanned code onto it.
        var (app, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, "8901030865271"), ("Tooth Paste", 95m, 10m, ""));
        await CashBillAsync(bill);
        bill.ItemText = "8901030865271";
        await Key(bill, K.Enter);
        // A known barcode adds one unit at once and leaves focus on the item box for the next
        // scan, with no quantity step.
        Assert.Equal(("Bath Soap", 1m, BillField.Item), (bill.Lines[0].Name, bill.Lines[0].Qty, bill.Focus));

        bill.ItemText = "8906012345674";
        // An unknown code adds nothing; the status says how to attach it to an item.
        await Key(bill, K.Enter);
        Assert.Equal("Barcode 8906012345674 not found. Type the item's name and pick it to save this barcode on it, or F2 = new item.", bill.Status);
        bill.ItemText = "tooth";
        // The next item picked by name is offered the pending barcode.
        await Key(bill, K.Enter);
        Assert.Equal("Barcode 8906012345674 was not found. Save it on Tooth Paste so that scanning it adds this item? (Y/N)", bill.Prompt?.Message);
        await bill.KeyAsync(KeyInput.Of('y'));
        Assert.Equal("Barcode 8906012345674 saved on Tooth Paste. Scanning it now adds this item.", bill.Status);
        // Enter takes the Tooth Paste line at its quantity before the saved code is scanned.
        await Key(bill, K.Enter);

        bill.ItemText = "8906012345674";
        await Key(bill, K.Enter);
        // The saved code now adds Tooth Paste directly, giving a second Tooth Paste line instead
        // of raising the first line's quantity.
        Assert.Equal(["Bath Soap", "Tooth Paste", "Tooth Paste"], bill.Lines.Select(l => l.Name));
    }

    [Fact]
    public async Task A_weighed_item_takes_its_weight_from_the_scale()
    {
        var (app, owner) = await ShopAsync();
        // A loose item sold by KG, saved here directly because the shared helper only makes PCS
        // items.
        var rice = await app.Catalog.SaveProductAsync(owner, new ProductEdit
        {
            Name = "Basmati Rice", BaseUnit = "KG", IsLoose = true, SalePrice = 90m, Mrp = 90m, TaxRate = 5m, Hsn = "1006",
        });
        await app.Inventory.PostNewItemStockAsync(owner, Guid.NewGuid().ToString("N"), rice, 20m);
        await app.Index.LoadAsync();
        var bill = await BillAsync(app, owner);
        // The simulated scale has no weight until `NextKg` is set.
        var scale = (SimulatedScale)app.Scale;
        await CashBillAsync(bill);
        bill.ItemText = "basmati";
        await Key(bill, K.Enter);
        Assert.EndsWith("Type the weight, or Alt+W reads the scale; Enter takes it.", bill.Status);
        // Alt+W with nothing on the scale is refused with a message, and the quantity is left to
        // be typed.
        await bill.KeyAsync(KeyInput.AltOf('w'));
        Assert.Equal("Scale not ready or weight not stable. Type the weight instead.", bill.Status);
        scale.NextKg = 1.25m;
        // With 1.25 kg on the scale, Alt+W fills the quantity box to three decimals.
        await bill.KeyAsync(KeyInput.AltOf('w'));
        Assert.Equal("1.250", bill.QtyText);
        await Key(bill, K.Enter);
        // 1.25 kg × ₹90 gives ₹112.50.
        Assert.Equal((1.25m, 112.5m), (bill.Lines.Single().Qty, bill.Lines.Single().Amount));
    }

    [Fact]
    public async Task An_item_bought_at_two_mrps_asks_which_is_on_the_packet_and_bills_within_it()
    {
        // Hair Oil starts with no stock, so all of its stock comes from the two purchases below,
        // each at a different MRP.
        var (app, owner) = await ShopAsync(("Hair Oil", 120m, 0m, ""));
        var supplier = await app.Catalog.SavePartyAsync(owner, new PartyEdit(null, PartyKind.Supplier, "Gupta Traders", "9811100000"));
        // Found through the index loaded in `ShopAsync`.
        var oil = app.Index.Search("hair", 5).Single().Id;
        // As PurchaseViewModel posts a supplier's bill: each line at the MRP printed on it.
        foreach (var (no, mrp) in new[] { ("G-101", 110m), ("G-102", 120m) })
            await app.Purchases.PostPurchaseAsync(owner, new PurchaseRequest
            {
                IdempotencyKey = Guid.NewGuid().ToString("N"), SupplierId = supplier, SupplierInvoiceNo = no,
                Lines = [new PurchaseLineRequest { ProductId = oil, Unit = "PCS", Qty = 5, Rate = 80m, TaxRate = 18m, Mrp = mrp }],
            });
        // Reloaded so that the bill screen sees the purchased stock and its MRPs.
        await app.Index.LoadAsync();
        var bill = await BillAsync(app, owner);
        await CashBillAsync(bill);
        bill.ItemText = "hair";
        await Key(bill, K.Enter);
        // With stock at two MRPs, picking the item opens a list asking which MRP is on the packet,
        // instead of adding a line.
        Assert.Equal((PopupKind.BatchList, "Hair Oil: Which MRP is printed on the packet?"), (bill.Popup, bill.LotTitle));
        // The MRPs are listed low to high, followed by a last choice for a packet whose MRP is not
        // listed.
        Assert.Equal(["₹110", "₹120", "MRP on the packet is not here"], bill.PopupItems.Cast<LotChoice>().Select(c => c.Mrp));
        await Key(bill, K.Enter);
        // Enter takes the first choice, ₹110; the line's rate comes down to that MRP even though
        // the item's sale price is ₹120.
        Assert.Equal((110m, 110m), (bill.Lines.Single().Mrp, bill.Lines.Single().Rate));

        // Tab moves into the rate cell.
        await Key(bill, K.Tab);
        bill.RateText = "115";
        await Key(bill, K.Enter);
        // ₹115 is above the chosen ₹110 MRP, so it is refused and the rate stays at ₹110.
        Assert.Equal(("Rate is above MRP ₹110.00.", 110m), (bill.Status, bill.Lines.Single().Rate));
    }

    [Fact]
    public async Task A_typed_rate_line_discount_and_bill_discount_are_what_the_bill_saves()
    {
        var (app, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        await CashBillAsync(bill);
        bill.ItemText = "bath";
        await Key(bill, K.Enter);
        bill.QtyText = "2";
        // Tab from quantity goes on to rate, taking quantity 2 on the way.
        await Key(bill, K.Tab);
        Assert.Equal(BillField.Rate, bill.Focus);
        bill.RateText = "35";
        await Key(bill, K.Tab);
        bill.DiscText = "10";
        await Key(bill, K.Enter);
        // 2 × ₹35 = ₹70, less 10% = ₹63.
        Assert.Equal(63m, bill.Lines[0].Amount);

        // F4 opens the whole-bill discount, entered as an amount in rupees rather than a percent.
        await Key(bill, K.F4);
        bill.BillDiscText = "3";
        await Key(bill, K.Enter);
        Assert.Equal("Bill discount ₹3.00. End = payment.", bill.Status);
        // ₹63 less the ₹3 bill discount gives ₹60.
        Assert.Equal(60m, bill.Total);

        // Saved with `'s'`, so nothing is printed; the final assert checks that.
        await PayInCashAsync(bill);
        var saved = await app.Sales.FindAsync(bill.LastResult!.DocumentId);
        var line = saved.Lines.Single();
        // The saved sale keeps the typed rate, the line's percent discount and the bill discount
        // apart, along with the ₹60 total.
        Assert.Equal((2m, 35m, 10m, 3m, 60m), (line.Qty, line.UnitPrice, line.DiscountPercent, saved.BillDiscount, saved.Total));
        Assert.Empty(((SimulatedPrinter)app.Printer).Printed);
    }

    [Fact]
    public async Task A_customer_picked_by_name_pays_part_in_cash_and_the_rest_goes_to_their_khata()
    {
        var (app, owner, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        // The customer is saved after the screen opens, yet the party search still finds her.
        var anita = await app.Catalog.SavePartyAsync(owner, new PartyEdit(null, PartyKind.Customer, "Anita Rao", "9822012345"));
        // Only the date is taken, so focus rests on the party box with its list open.
        await Key(bill, K.Enter);
        Assert.Equal((BillField.Party, PopupKind.PartyList), (bill.Focus, bill.Popup));
        bill.PartyText = "Anita";
        // Enter on a typed part of the name picks the saved customer.
        await Key(bill, K.Enter);
        Assert.Equal(anita, bill.Party?.Id);
        await TypeLineAsync(bill, "bath", "3");

        await bill.KeyAsync(KeyInput.CtrlOf('w'));
        // ₹50 cash on a ₹120 bill leaves ₹70, which the prompt puts on the customer's credit
        // account.
        bill.PayCash = "50";
        await Key(bill, K.Enter);
        Assert.Equal("₹70.00 goes to Anita Rao's khata (udhaar). Save bill?", bill.Prompt?.Message);
        await bill.KeyAsync(KeyInput.Of('s'));

        var saved = await app.Sales.FindAsync(bill.LastResult!.DocumentId);
        Assert.Equal(anita, saved.PartyId);
        // The customer's balance shows the ₹70 left unpaid.
        Assert.Equal(70m, (await app.Queries.PartyAsync(anita))!.Balance);
    }

    [Fact]
    public async Task Enter_on_an_empty_upi_box_fills_the_rest_and_the_bill_saves_cash_and_upi_tenders()
    {
        var (app, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "bath", "3");
        await bill.KeyAsync(KeyInput.CtrlOf('w'));
        // ₹20 cash on a ₹120 bill.
        bill.PayCash = "20";
        // Down moves from cash to the UPI box.
        await Key(bill, K.Down);
        // Enter on the empty UPI box fills the rest, ₹100, and moves to the UPI reference.
        await Key(bill, K.Enter);
        Assert.Equal(("100.00", BillField.PayUpiRef), (bill.PayUpi, bill.Focus));
        bill.PayUpiRef = "UTR4471";
        // End goes to saving; with the amount matched, the prompt is a plain "Save bill?".
        await Key(bill, K.End);
        Assert.Equal("Save bill?", bill.Prompt?.Message);
        await bill.KeyAsync(KeyInput.Of('s'));

        var saved = await app.Sales.FindAsync(bill.LastResult!.DocumentId);
        // Tenders are sorted by amount so the check does not depend on the order they are stored
        // in.
        Assert.Equal([(TenderMode.Upi, 100m, "UTR4471"), (TenderMode.Cash, 20m, "")],
            saved.Tenders.OrderByDescending(t => t.Amount).Select(t => (t.Mode, t.Amount, t.Reference)));
    }

    [Fact]
    public async Task A_held_bill_leaves_the_counter_and_comes_back_from_the_held_list()
    {
        var (app, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "bath", "3");
        // Alt+H moves the bill out of the counter, labelled by party, item count and total, and
        // clears the lines.
        await bill.KeyAsync(KeyInput.AltOf('h'));
        Assert.Equal("Bill held (Cash · 1 item · ₹120.00). Alt+R to resume.", bill.Status);
        Assert.Empty(bill.Lines);

        // Alt+R on an empty counter lists the held bills.
        await bill.KeyAsync(KeyInput.AltOf('r'));
        Assert.Equal(PopupKind.HeldList, bill.Popup);
        Assert.Equal("Cash · 1 item · ₹120.00", ((HeldBill)bill.PopupItems.Single()).Label);
        // Enter resumes the only held bill with its line and total.
        await Key(bill, K.Enter);
        Assert.Equal(("Bath Soap", 3m, 120m), (bill.Lines.Single().Name, bill.Lines.Single().Qty, bill.Total));
        // Resuming takes the bill off the held list, so it cannot be resumed twice.
        Assert.Empty(await app.Drafts.HeldAsync("sale-held"));

        // The resumed bill is held again and a new line typed, so that Alt+R now meets a bill in
        // progress.
        await bill.KeyAsync(KeyInput.AltOf('h'));
        await TypeLineAsync(bill, "bath", "1");
        await bill.KeyAsync(KeyInput.AltOf('r'));
        // Resuming is refused while the counter has lines, so a held bill never mixes into the
        // current one.
        Assert.Equal("Hold or save the current bill first (Alt+H).", bill.Status);
    }

    [Fact]
    public async Task The_bill_just_saved_is_copied_with_ctrl_t_and_pasted_on_the_next_with_ctrl_z()
    {
        var (_, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""), ("Tooth Paste", 95m, 10m, ""));
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "bath", "3");
        await TypeLineAsync(bill, "tooth", "2");
        await PayInCashAsync(bill);
        // Kept to check the copy message against the saved bill's number.
        var first = bill.LastResult!;

        // Ctrl+T right after a save copies the bill just saved.
        await bill.KeyAsync(KeyInput.CtrlOf('t'));
        Assert.Equal($"Bill {first.DocNo} copied: 2 items. Ctrl+Z on a bill puts them in, at that bill's own rates and stock.", bill.Status);
        await CashBillAsync(bill);
        // Ctrl+Z on the new cash bill pastes the copied lines.
        await bill.KeyAsync(KeyInput.CtrlOf('z'));
        Assert.Equal([("Bath Soap", 3m), ("Tooth Paste", 2m)], bill.Lines.Select(l => (l.Name, l.Qty)));
        // 3 × ₹40 + 2 × ₹95 = ₹120 + ₹190 = ₹310.
        Assert.Equal(310m, bill.Total);
    }

    [Fact]
    public async Task A_removed_line_and_a_discarded_bill_come_back_with_ctrl_z()
    {
        var (_, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""), ("Tooth Paste", 95m, 10m, ""));
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "bath", "3");
        await TypeLineAsync(bill, "tooth", "2");
        // Up selects the last line, Tooth Paste, for the removal that follows.
        await Key(bill, K.Up);
        // Ctrl+D asks first, naming the line's item, quantity and unit.
        await bill.KeyAsync(KeyInput.CtrlOf('d'));
        Assert.Equal("Remove Tooth Paste × 2 PCS from the bill? (Y/N)", bill.Prompt?.Message);
        await bill.KeyAsync(KeyInput.Of('y'));
        // Removing the ₹190 line leaves ₹120.
        Assert.Equal(("Tooth Paste removed. Ctrl+Z puts it back.", 120m), (bill.Status, bill.Total));
        // Ctrl+Z right after the removal puts the line back, giving ₹310 again.
        await bill.KeyAsync(KeyInput.CtrlOf('z'));
        Assert.Equal(310m, bill.Total);

        // Esc on a bill with lines asks whether to save it.
        await Key(bill, K.Esc);
        Assert.Equal("Save bill?", bill.Prompt?.Title);
        // `'n'` discards the bill, and the status counts the lines it dropped.
        await bill.KeyAsync(KeyInput.Of('n'));
        Assert.Equal(("Bill discarded (2 items). Ctrl+Z brings it back.", 0m), (bill.Status, bill.Total));
        // Ctrl+Z right after the discard brings the whole bill back.
        await bill.KeyAsync(KeyInput.CtrlOf('z'));
        Assert.Equal(("Bill restored with 2 items.", 310m), (bill.Status, bill.Total));
    }

    [Fact]
    public async Task A_bill_left_unsaved_is_offered_back_when_the_screen_opens_again()
    {
        var (app, owner, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "bath", "3");
        // Waits for the background save of the unsaved bill, so the second screen can find it.
        await bill.PendingAutosave;

        // A second screen on the same app and user stands for the screen opening again.
        var again = await BillAsync(app, owner);
        // Recovery is offered only when asked for, as a Y/N prompt counting the lines found.
        await again.OfferRecoveryAsync();
        Assert.Equal("A bill with 1 item was not saved. Restore it?", again.Prompt?.Message);
        // `'y'` loads the lines back at their total, 3 × ₹40 = ₹120.
        await again.KeyAsync(KeyInput.Of('y'));
        Assert.Equal(("Bill restored with 1 item.", 120m), (again.Status, again.Total));
    }

    [Fact]
    public async Task A_saved_bill_opened_for_change_is_replaced_by_the_changed_bill()
    {
        var (app, owner, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "bath", "3");
        await PayInCashAsync(bill);
        // This saved sale's id is what the change screen opens.
        var first = bill.LastResult!;

        var change = await BillAsync(app, owner);
        // Loads the saved bill into the new screen under the same bill number and quantity.
        await change.LoadForModifyAsync(first.DocumentId);
        Assert.Equal((first.DocNo, 3m), (change.BillNoText, change.Lines.Single().Qty));
        // Up selects the line so the quantity box edits it.
        await Key(change, K.Up);
        change.QtyText = "2";
        await Key(change, K.Enter);
        await change.KeyAsync(KeyInput.CtrlOf('w'));
        // The payment box opens at the new total, 2 × ₹40 = ₹80.
        Assert.Equal("80.00", change.PayCash);
        await Key(change, K.Enter);
        // The prompt compares the old and new totals before saving.
        Assert.StartsWith("Bill changed: was ₹120.00, now ₹80.00.", change.Prompt?.Message);
        string? went = null;
        // Subscribed before answering so that the navigation raised by the save is captured.
        change.Navigate += n => went = n;
        await change.KeyAsync(KeyInput.Of('s'));
        Assert.Equal("modified", went);   // the screen closes as on Esc

        // A GST shop's bill is not rewritten: the changed bill stands in its place, linked to it.
        var changed = await app.Sales.FindAsync(change.LastResult!.DocumentId);
        // The change is saved as a new sale whose `OriginalDocId` points at the first one, at ₹80.
        Assert.Equal((first.DocumentId, 80m), (changed.OriginalDocId, changed.Total));
        await app.Index.LoadAsync();
        // Stock counts the changed bill only: 10 − 2 = 8, not 10 − 3 − 2.
        Assert.Equal(8m, app.Index.Search("bath", 5).Single().OnHand);
    }

    [Fact]
    public async Task Two_copies_print_an_original_and_a_duplicate_and_a_failed_or_cancelled_print_leaves_the_bill_saved()
    {
        var (app, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        var printer = (SimulatedPrinter)app.Printer;
        // Each round is a fresh one-item ₹40 cash bill, saved with the given answer.
        async Task SaveAsync(char answer)
        {
            await CashBillAsync(bill);
            await TypeLineAsync(bill, "bath", "1");
            await PayInCashAsync(bill, answer);
        }
        // `'2'` prints two copies.
        await SaveAsync('2');
        Assert.Equal(2, printer.Printed.Count);
        // Only the second copy carries the DUPLICATE mark.
        Assert.DoesNotContain(printer.Printed[0].Lines, l => l.Text.Contains("DUPLICATE"));
        Assert.Contains(printer.Printed[1].Lines, l => l.Text.Contains("DUPLICATE"));

        // A failing printer still leaves the bill saved; the status says how to print it later.
        printer.Fail = true;
        await SaveAsync('y');
        Assert.Equal($"Saved {bill.LastResult!.DocNo} ₹40.00. Printer not responding — bill is saved. Fix the printer, then Alt+M › select bill › F10 to print.", bill.Status);
        (printer.Fail, printer.Cancel) = (false, true);
        await SaveAsync('y');
        Assert.Equal($"Saved {bill.LastResult!.DocNo} ₹40.00. Print cancelled — nothing was printed. The next print is the original, not a duplicate. Alt+M › select bill › F10 to print it.", bill.Status);
        // Neither the failed nor the cancelled round added a printout.
        Assert.Equal(2, printer.Printed.Count);
        // All three bills were saved.
        Assert.Equal(3, (await app.Queries.RecentSalesAsync(8)).Count);
    }

    [Fact]
    public async Task The_drawer_opens_only_for_cash_and_a_jammed_drawer_leaves_the_bill_saved()
    {
        var (app, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        var drawer = (SimulatedDrawer)app.Drawer;
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "bath", "1");
        // Payment all by UPI: Down to the UPI box, Enter fills the whole ₹40, End goes to saving.
        await bill.KeyAsync(KeyInput.CtrlOf('w'));
        await Key(bill, K.Down);
        await Key(bill, K.Enter);
        await Key(bill, K.End);
        await bill.KeyAsync(KeyInput.Of('s'));
        Assert.NotNull(bill.LastResult);
        // No cash tendered, so the drawer stayed shut.
        Assert.Equal(0, drawer.Opened);

        // A drawer that fails to open does not stop the cash bill saving.
        drawer.Fail = true;
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "bath", "1");
        await PayInCashAsync(bill);
        // The status shows only the saved bill; the jammed drawer adds no wording.
        Assert.Equal($"Saved {bill.LastResult!.DocNo} ₹40.00.", bill.Status);
        Assert.Equal(2, (await app.Queries.RecentSalesAsync(8)).Count);
    }

    [Fact]
    public async Task A_touch_sale_adds_by_tile_sets_the_quantity_on_the_pad_and_pays()
    {
        // The only item is found by searching with an empty string, which the touch test relies on
        // returning every item.
        var (app, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        // As TouchScreen: no date or customer asked, a tile adds its item, the pad types the
        // quantity of the line chosen in the grid, and PAY is Ctrl+W.
        bill.Profile.AskDate = false; bill.Profile.AskParty = false;
        // With both header questions off, `NewBill` starts straight on the items.
        bill.NewBill();
        await bill.AddItemAsync(app.Index.Search("", 5000).Single());
        // Chooses the first line, so the pad edits its quantity.
        bill.ClickedLine(0);
        // Drops the last character, as the pad's back key would, before typing 4, so quantity 1
        // becomes 4.
        bill.QtyText = bill.QtyText[..^1];
        bill.QtyText += "4";
        await Key(bill, K.Enter);
        // 4 × ₹40 = ₹160.
        Assert.Equal((4m, 160m), (bill.Lines[0].Qty, bill.Total));
        await PayInCashAsync(bill);
        Assert.Equal(160m, bill.LastResult?.Total);
    }

    [Fact]
    public async Task The_payment_and_prompt_buttons_save_as_the_keys_do()
    {
        var (app, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "bath", "2");
        await bill.KeyAsync(KeyInput.CtrlOf('w'));
        // The payment screen's back button closes payment and returns focus to the item box.
        await bill.PayBackAsync();
        Assert.Equal((PopupKind.None, BillField.Item), (bill.Popup, bill.Focus));
        await bill.KeyAsync(KeyInput.CtrlOf('w'));
        // Clicking the UPI box focuses it, as a mouse click would.
        bill.ClickedInto(BillField.PayUpi);
        // ₹80 by UPI covers 2 × ₹40 exactly.
        bill.PayUpi = "80";
        await bill.PaySaveAsync();
        // `'N'` on the save prompt leaves the payment open and saves nothing.
        await bill.AnswerPromptAsync('N');
        Assert.Equal((PopupKind.Payment, null), (bill.Popup, bill.LastResult));
        await bill.PaySaveAsync();
        // `'1'` saves and prints one copy.
        await bill.AnswerPromptAsync('1');
        Assert.Equal(80m, bill.LastResult?.Total);
        Assert.Single(((SimulatedPrinter)app.Printer).Printed);
    }

    [Fact]
    public async Task The_item_box_and_the_line_cells_refuse_what_cannot_be_billed_in_the_programs_words()
    {
        var (_, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        await CashBillAsync(bill);
        // A short number is read as an item code, not a name, so no line is added.
        bill.ItemText = "12";
        await Key(bill, K.Enter);
        Assert.Equal("No item has the code 12. Nothing was added: scan the item or type its name first, then type the quantity in Qty.", bill.Status);
        // A name that matches nothing suggests F2 to create the item.
        bill.ItemText = "shampoo";
        await Key(bill, K.Enter);
        Assert.Equal("No item matches 'shampoo'. Press F2 to create it as a new item (you can scan its barcode there).", bill.Status);
        Assert.Empty(bill.Lines);

        bill.ItemText = "bath";
        await Key(bill, K.Enter);
        // Zero is not a quantity; the line stays open for one.
        bill.QtyText = "0";
        await Key(bill, K.Enter);
        Assert.Equal("Enter quantity for Bath Soap.", bill.Status);
        // Half a unit is refused for an item sold in whole PCS.
        bill.QtyText = "1.5";
        await Key(bill, K.Enter);
        Assert.Equal("Bath Soap is sold in whole PCS. Enter a whole quantity.", bill.Status);
        bill.QtyText = "2";
        // Tab takes quantity 2 and moves to rate.
        await Key(bill, K.Tab);
        bill.RateText = "-5";
        await Key(bill, K.Enter);
        // A negative rate is refused and focus stays on the rate cell.
        Assert.Equal(("Rate is a figure of zero or more.", BillField.Rate), (bill.Status, bill.Focus));
        // The line keeps the quantity 2 taken on Tab and the ₹40 rate, giving ₹80.
        Assert.Equal((2m, 40m, 80m), (bill.Lines[0].Qty, bill.Lines[0].Rate, bill.Total));
    }

    [Fact]
    public async Task Ctrl_w_takes_the_cell_being_typed_before_payment_and_refuses_a_figure_that_cannot_stand()
    {
        var (_, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        await CashBillAsync(bill);
        bill.ItemText = "bath";
        await Key(bill, K.Enter);
        // Two Tabs, from quantity through rate, reach the discount cell without changing either.
        await Key(bill, K.Tab);
        await Key(bill, K.Tab);
        Assert.Equal(BillField.Disc, bill.Focus);
        // The discount cell is left untaken; Ctrl+W has to take it before opening payment.
        bill.DiscText = "120";
        await bill.KeyAsync(KeyInput.CtrlOf('w'));
        // 120% is refused, so payment does not open.
        Assert.Equal(("Discount is a percent from 0 to 100.", PopupKind.None), (bill.Status, bill.Popup));
        bill.DiscText = "10";
        await bill.KeyAsync(KeyInput.CtrlOf('w'));
        // With 10% taken, payment opens at ₹40 less 10% = ₹36.
        Assert.Equal((PopupKind.Payment, "36.00"), (bill.Popup, bill.PayCash));
    }

    [Fact]
    public async Task A_quantity_beyond_the_shelf_is_refused_where_the_shop_bills_nothing_below_zero()
    {
        // Only 2 in stock.
        var (app, owner) = await ShopAsync(("Bath Soap", 40m, 2m, ""));
        // Set before the screen opens, so the new screen sees the policy.
        await NoNegativeStockAsync(app, owner);
        var bill = await BillAsync(app, owner);
        await CashBillAsync(bill);
        // 5 is beyond the 2 on hand.
        await TypeLineAsync(bill, "bath", "5");
        Assert.Equal("Bath Soap: only 2 PCS in stock, and this item is set not to be billed below zero " +
            "(Item Master › Negative stock: Refuse). Check the quantity, or enter the purchase first.", bill.Status);
        // The refused quantity leaves the line at the 1 it was added with and keeps focus on
        // quantity.
        Assert.Equal((1m, BillField.Qty), (bill.Lines[0].Qty, bill.Focus));
        // 2, which exactly empties the shelf, is taken.
        bill.QtyText = "2";
        await Key(bill, K.Enter);
        Assert.Equal((2m, BillField.Item), (bill.Lines[0].Qty, bill.Focus));
    }

    [Fact]
    public async Task A_pasted_line_the_shelf_cannot_hold_is_left_out_and_said()
    {
        // Tooth Paste has only 3 in stock, so the 3 typed below use all of it.
        var (app, owner) = await ShopAsync(("Bath Soap", 40m, 10m, ""), ("Tooth Paste", 95m, 3m, ""));
        await NoNegativeStockAsync(app, owner);
        var bill = await BillAsync(app, owner);
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "tooth", "3");
        await TypeLineAsync(bill, "bath", "3");
        // Ctrl+T here copies the bill on the counter, which has not been saved.
        await bill.KeyAsync(KeyInput.CtrlOf('t'));
        await bill.KeyAsync(KeyInput.CtrlOf('z'));
        // Pasting adds another Bath Soap × 3 (6 of 10), but a second Tooth Paste × 3 would need 6
        // of 3, so it is left out.
        Assert.Equal([("Tooth Paste", 3m), ("Bath Soap", 3m), ("Bath Soap", 3m)], bill.Lines.Select(l => (l.Name, l.Qty)));
        Assert.Equal("Pasted 1 of 2 items from the copied bill, at this bill's own rates: " + CopyBillText.NotCarried
            + ". Left out: Tooth Paste: only 3 PCS in stock, and this item is set not to be billed below zero "
            + "(Item Master › Negative stock: Refuse). Check the quantity, or enter the purchase first.", bill.Status);
    }

    [Fact]
    public async Task A_rate_under_cost_plus_margin_and_gst_on_a_gst_bill_is_warned_of()
    {
        var (app, owner) = await ShopAsync();
        // The item is made through the master form's helper with a cost of ₹80 and a 10% minimum
        // margin.
        await MastersTests.NewItemAsync(app, owner, "Basmati Rice", "100", "10", cost: "80", minMargin: "10");
        var bill = await BillAsync(app, owner);
        await CashBillAsync(bill);
        bill.ItemText = "basmati";
        await Key(bill, K.Enter);
        await Key(bill, K.Tab);
        bill.RateText = "90";
        await Key(bill, K.Enter);
        // The lower rate is still taken; the margin check only warns.
        Assert.Equal(90m, bill.Lines.Single().Rate);

        // The margin check reads the cost after the line is taken, so its warning follows the line's.
        await MastersTests.WaitForAsync(() => !bill.Status.StartsWith("Basmati Rice"));
        // ₹80 raised by 10% is ₹88, and a further 5% gives ₹92.40, above the ₹90 typed.
        Assert.Equal("₹90.00 is below cost + 10% margin (₹92.40)", bill.Status);
    }

    [Fact]
    public async Task A_cashiers_rate_change_waits_on_a_manager_whose_pin_lets_it_save()
    {
        var (app, owner) = await ShopAsync(("Bath Soap", 40m, 10m, ""), ("Tooth Paste", 95m, 10m, ""));
        // A cashier user for the approval flow.
        await app.Setup.AddUserAsync(owner, "Kiran", "kiran", "Counter#Kiran2026", UserRole.Cashier);
        // The screen is built for the cashier's session, not the owner's.
        var bill = await BillAsync(app, await app.Setup.SignInAsync("kiran", "Counter#Kiran2026"));
        await CashBillAsync(bill);
        bill.ItemText = "bath";
        await Key(bill, K.Enter);
        bill.QtyText = "2";
        await Key(bill, K.Tab);
        bill.RateText = "35";
        await Key(bill, K.Enter);
        // A cashier's rate change opens a prompt for a manager's user and PIN instead of taking
        // the rate.
        Assert.Equal("Bath Soap: rate/discount change needs manager approval." + ManagerApproval.HowTo, bill.Prompt?.Message);
        (bill.ApproverUser, bill.ApproverPin) = (Shops.Owner, "wrong");
        await Key(bill, K.Enter);
        // A wrong PIN is refused and the prompt stays for another try.
        Assert.Equal(ManagerApproval.Wrong, bill.Status);
        // The owner's real PIN approves the change, and the status names the approver.
        bill.ApproverPin = Shops.Secret;
        await Key(bill, K.Enter);
        // 2 × ₹35 = ₹70.
        Assert.Equal("Approved by owner. Bath Soap × 2 PCS = ₹70.00. Next item, or End = payment.", bill.Status);

        bill.ItemText = "tooth";
        await Key(bill, K.Enter);
        await Key(bill, K.Tab);
        bill.RateText = "80";
        await Key(bill, K.Enter);
        // Esc on the approval prompt undoes the change, restoring the ₹95 rate.
        await Key(bill, K.Esc);
        Assert.Equal((95m, "Change undone. Tooth Paste × 1 PCS = ₹95.00. Next item, or End = payment."), (bill.Lines[1].Rate, bill.Status));

        await PayInCashAsync(bill);
        var saved = await app.Sales.FindAsync(bill.LastResult!.DocumentId);
        // Sorted by line number: the approved ₹35 was saved, the refused ₹80 was not.
        Assert.Equal([35m, 95m], saved.Lines.OrderBy(l => l.LineNo).Select(l => l.UnitPrice));
    }

    [Fact]
    public async Task A_name_or_mobile_no_customer_has_is_kept_for_the_bill_only_and_a_date_is_refused()
    {
        var (app, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        // Only the date is taken; focus moves to the party box.
        await Key(bill, K.Enter);
        bill.PartyText = "15-02-2026";
        await Key(bill, K.Enter);
        // A date typed as a customer is refused, and the box goes back to Cash.
        Assert.StartsWith("15-02-2026 looks like a date, not a customer: not kept.", bill.Status);
        Assert.Equal((BillField.Party, "Cash"), (bill.Focus, bill.PartyText));

        // A mobile number unknown to the shop is kept on this bill without saving a customer.
        bill.PartyText = "98220 99887";
        await Key(bill, K.Enter);
        Assert.Equal("Mobile kept for this bill only. F2 on the customer field saves a new customer.", bill.Status);
        // Ctrl+L is pressed before typing a name in place of the mobile.
        await bill.KeyAsync(KeyInput.CtrlOf('l'));
        bill.PartyText = "Ravi Kumar";
        await Key(bill, K.Enter);
        // A typed name is kept too, without a saved customer, and focus moves on to the item box.
        Assert.Equal(("Name kept for this bill only.", BillField.Item, null), (bill.Status, bill.Focus, bill.Party));
        await TypeLineAsync(bill, "bath", "1");
        await PayInCashAsync(bill);
        var saved = await app.Sales.FindAsync(bill.LastResult!.DocumentId);
        // The sale keeps the typed name with no party id.
        Assert.Equal(("Ravi Kumar", null), (saved.PartyName, saved.PartyId));
    }

    [Fact]
    public async Task Payment_refuses_credit_without_a_customer_short_cash_a_scanned_cash_figure_and_too_much_card()
    {
        var (_, _, bill) = await CounterAsync(("Bath Soap", 40m, 10m, ""));
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "bath", "3");
        await bill.KeyAsync(KeyInput.CtrlOf('w'));
        // Four Downs from the cash box reach the credit box.
        for (int i = 0; i < 4; i++) await Key(bill, K.Down);
        Assert.Equal(BillField.PayCredit, bill.Focus);
        await Key(bill, K.Enter);
        // Credit with no customer is refused, and focus goes to the party box, closing payment.
        Assert.Equal((BillingViewModel.CreditNeedsCustomer, BillField.Party), (bill.Status, bill.Focus));

        // Ctrl+W reopens payment after the customer step.
        await bill.KeyAsync(KeyInput.CtrlOf('w'));
        bill.PayCash = "100";
        await Key(bill, K.Enter);
        // ₹100 against ₹120 is ₹20 short.
        Assert.Equal("₹20.00 short. Enter more cash, or use UPI/card/credit.", bill.Status);
        bill.PayCash = "8901030865";
        await Key(bill, K.End);
        // A cash figure this large is treated as a scanned barcode, refused, and the cash box is
        // cleared.
        Assert.Equal(("Cash received ₹8901030865.00 looks wrong (a barcode scanned into the cash box?). Type the cash the customer gave.", ""),
            (bill.Status, bill.PayCash));
        // ₹500 by card on a ₹120 bill exceeds the total and is refused.
        bill.PayCard = "500";
        await Key(bill, K.End);
        Assert.Equal("UPI/card/credit is more than the bill.", bill.Status);
        // After all four refusals, payment is still open and nothing is saved.
        Assert.Equal((PopupKind.Payment, null), (bill.Popup, bill.LastResult));
    }

    [Fact]
    public async Task A_cash_bill_of_fifty_thousand_asks_the_buyers_name_and_address_before_it_saves()
    {
        // One coin at ₹70,000 takes the cash bill over the ₹50,000 mark.
        var (app, _, bill) = await CounterAsync(("Gold Coin", 70000m, 2m, ""));
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "gold", "1");
        await bill.KeyAsync(KeyInput.CtrlOf('w'));
        // Enter in payment opens the buyer details instead of the save prompt.
        await Key(bill, K.Enter);
        Assert.Equal((PopupKind.Buyer, BillField.BuyerName), (bill.Popup, bill.Focus));
        // End with no name is refused with the rule's wording.
        await Key(bill, K.End);
        Assert.Equal("Type the customer's name. A bill of ₹50,000 or more to a customer with no GSTIN carries their name, address and state (GST rule: CGST Rule 46).", bill.Status);
        bill.BuyerName = "Meera Joshi";
        await Key(bill, K.End);
        // With the name typed, End moves on to the address.
        Assert.Equal(BillField.BuyerAddress, bill.Focus);
        bill.BuyerAddress = "4 Lake View, Pune";
        // With name and address both filled, End goes to the save prompt.
        await Key(bill, K.End);
        await bill.KeyAsync(KeyInput.Of('s'));

        var saved = await app.Sales.FindAsync(bill.LastResult!.DocumentId);
        // The buyer's name and address are saved on the sale with no party record.
        Assert.Equal(("Meera Joshi", "4 Lake View, Pune"), (saved.PartyName, saved.WalkInAddress));
    }

    [Fact]
    public async Task An_unlicensed_shop_past_its_seven_days_is_refused_a_new_bills_save_in_the_licences_words_but_may_change_a_saved_one()
    {
        var (first, owner) = await ShopAsync(("Bath Soap", 40m, 10m, ""));
        // The first look at the licence starts the unlicensed shop's days; a bill saved in them.
        var before = await BillAsync(first, owner);
        await CashBillAsync(before);
        await TypeLineAsync(before, "bath", "3");
        await PayInCashAsync(before);
        // A second `AppServices` on the same data paths with a clock 10 days ahead, beyond the
        // seven-day window.
        var app = new AppServices(first.Paths, new LaterClock(10));
        await app.StartAsync();
        // Signs in again on the later app using the shop owner's credentials.
        var later = await app.Setup.SignInAsync(Shops.Owner, Shops.Secret);
        var bill = await BillAsync(app, later);
        await CashBillAsync(bill);
        await TypeLineAsync(bill, "bath", "1");
        await PayInCashAsync(bill, 'y');

        // Saving a new bill is refused in the licence's words, and payment stays open.
        Assert.Equal((LicenceWords.NoLicencePaused, PopupKind.Payment), (bill.Status, bill.Popup));
        // Nothing is saved and the line stays on the counter.
        Assert.Equal((null, 1), (bill.LastResult, bill.Lines.Count));
        // Only the bill saved within the first days exists.
        Assert.Single(await app.Queries.RecentSalesAsync(8));

        // A bill already saved is not a new bill: changing it is not asked of the licence.
        var change = await BillAsync(app, later);
        // Opens the bill saved earlier for change.
        await change.LoadForModifyAsync(before.LastResult!.DocumentId);
        await Key(change, K.Up);
        change.QtyText = "2";
        await Key(change, K.Enter);
        await PayInCashAsync(change);
        // Changing a saved bill is allowed past the window: 2 × ₹40 = ₹80.
        Assert.Equal(80m, change.LastResult?.Total);
    }
}
