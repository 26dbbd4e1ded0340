/*
 * Drives the item, party, ledger, group, stock, label, opening and import view models as their
 * windows do, then checks each save or refusal through status and error text, the item index and
 * the trial balance. NewItemAsync and NewPartyAsync save through the forms and fail the test with
 * the form's own message on any refusal. WaitForAsync polls for work a view model starts without
 * being awaited. StockStopsAtSecondChunk stands in for the inventory service in one test, so an
 * import fails partway and is then run again.
 */
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>Masters: items and their stock, stock adjustment and count, labels, parties, ledgers and groups, openings.</summary>
public class MastersTests
{
    /// <summary>A new item saved through the item form, as the item window does, with stock in hand.</summary>
    internal static async Task<Guid> NewItemAsync(AppServices app, Session s, string name, string rate, string stock = "", string gst = "5", string cost = "", string minMargin = "")
    {
        // Each item is saved with its sale rate also as its MRP and a fixed HSN; empty stock, cost
        // or margin strings leave those boxes blank.
        var vm = new ItemEditViewModel(app, s);
        await vm.LoadAsync(null);
        vm.Name = name; vm.Rate = rate; vm.Mrp = rate; vm.Gst = gst; vm.Hsn = "1006"; vm.StockNow = stock; vm.Cost = cost; vm.MinMargin = minMargin;
        var id = await vm.SaveAsync();
        // The form's Error is the assertion message, so a refused save shows why.
        Assert.True(id.HasValue, vm.Error);
        return id.Value;
    }

    [Fact]
    public async Task A_new_item_saved_with_stock_is_found_in_the_item_list_with_that_stock()
    {
        var (app, owner) = await Shops.NewAsync();
        var id = await NewItemAsync(app, owner, "Basmati Rice 1kg", "120", "25");

        var list = new ItemsViewModel(app) { Session = owner };
        // Setting Search filters Items straight away; the assertions follow with no await.
        list.Search = "basmati";
        var row = Assert.Single(list.Items);
        // 25 on hand and a sale rate of 120, as typed.
        Assert.Equal((id, 25m, 120m), (row.Id, row.OnHand, row.SalePrice));
    }

    [Fact]
    public async Task The_item_form_refuses_a_missing_name_text_in_a_number_box_and_a_missing_rate_and_asks_once_about_a_same_name()
    {
        var (app, owner) = await Shops.NewAsync();
        await NewItemAsync(app, owner, "Basmati Rice 1kg", "120");
        var vm = new ItemEditViewModel(app, owner);
        await vm.LoadAsync(null);
        // An empty form is refused first for the name, with ErrorField naming the box.
        Assert.Null(await vm.SaveAsync());
        Assert.Equal(("Enter the item name.", nameof(vm.Name)), (vm.Error, vm.ErrorField));
        // 12o is text in the rate box and is refused as not a number.
        vm.Name = "Basmati rice 1KG"; vm.Rate = "12o";
        Assert.Null(await vm.SaveAsync());
        Assert.Equal(("Sale rate: '12o' is not a number.", nameof(vm.Rate)), (vm.Error, vm.ErrorField));
        // With neither a rate nor an MRP, the rate is asked for.
        vm.Rate = "";
        Assert.Null(await vm.SaveAsync());
        Assert.Equal("Enter the sale rate (the price on the bill), or the MRP to sell at MRP.", vm.Error);

        // The name differs from the saved item's only in case, so the save with MRP 125 is refused
        // once with a warning naming the saved item; the next save goes through, and the empty
        // rate is filled from the MRP.
        vm.Mrp = "125";
        Assert.Null(await vm.SaveAsync());
        Assert.StartsWith("Basmati Rice 1kg (code I00001) is already saved.", vm.Error);
        Assert.NotNull(await vm.SaveAsync());
        Assert.Equal("125", vm.Rate);
        // Both items now come up in the search.
        Assert.Equal(2, app.Index.Search("basmati", 10, false, false).Count);
    }

    [Fact]
    public async Task Removing_an_item_takes_it_off_the_list_and_the_removed_view_brings_it_back()
    {
        var (app, owner) = await Shops.NewAsync();
        await NewItemAsync(app, owner, "Basmati Rice 1kg", "120");
        var list = new ItemsViewModel(app) { Session = owner };
        list.Search = "basmati";
        // RemoveQuestion gives the confirmation text before the removal.
        Assert.StartsWith("Remove Basmati Rice 1kg from the item list?", list.RemoveQuestion());
        Assert.Equal((true, "Basmati Rice 1kg removed from the item list (F9 shows removed items)."), await list.RemoveOrRestoreAsync(owner));
        Assert.Empty(list.Items);

        // F9 switches to removed items and fills the list without being awaited, so the test waits
        // for it.
        await list.HandleKeyAsync(new KeyInput(K.F9));
        await WaitForAsync(() => list.Items.Count == 1);
        Assert.Equal((true, "Basmati Rice 1kg is back in the item list."), await list.RemoveOrRestoreAsync(owner));
        // Leaving the removed view shows the restored item in the normal list.
        list.ShowRemoved = false;
        Assert.Single(list.Items);
    }

    /// <summary>Waits for what the view model does without being awaited, such as filling a list.</summary>
    internal static async Task WaitForAsync(Func<bool> done)
    {
        // Polls up to 100 times, 20 ms apart, about two seconds in all, then asserts so a timeout
        // fails the test.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    [Fact]
    public async Task A_stock_adjustment_lowers_the_stock_and_one_with_no_quantity_is_refused()
    {
        var (app, owner) = await Shops.NewAsync();
        await NewItemAsync(app, owner, "Basmati Rice 1kg", "120", "25");
        // The product comes from the index search, and its lots are loaded before any save.
        var vm = new StockAdjustViewModel(app, owner) { Product = app.Index.Search("basmati", 5, false, false)[0] };
        await vm.LoadLotsAsync(app.Catalog);
        // A save with no change is refused, with Missing naming the Change box.
        Assert.False(await vm.SaveAsync());
        Assert.Equal(("Enter + / − quantity, or the counted quantity.", "Change"), (vm.Status, vm.Missing));

        // A change of −3 for damage takes 25 down to 22.
        vm.Change = "-3"; vm.Reason = AdjustmentReason.Damaged; vm.Narration = "Torn bags";
        Assert.True(await vm.SaveAsync(), vm.Status);
        Assert.Equal(22m, app.Index.Search("basmati", 5, false, false)[0].OnHand);
    }

    [Fact]
    public async Task A_physical_count_of_a_rack_sets_the_counted_stock_and_values_the_difference()
    {
        var (app, owner) = await Shops.NewAsync();
        var vm0 = new ItemEditViewModel(app, owner);
        await vm0.LoadAsync(null);
        // Only this item is on rack A1, at cost ₹80; the second item has no rack, so the count
        // sees one row.
        vm0.Name = "Basmati Rice 1kg"; vm0.Rate = "120"; vm0.Cost = "80"; vm0.Rack = "A1"; vm0.StockNow = "25"; vm0.Hsn = "1006";
        Assert.NotNull(await vm0.SaveAsync());
        await NewItemAsync(app, owner, "Sunflower Oil 1L", "118", "10");

        var vm = new CountViewModel(app, owner) { Rack = "A1" };
        vm.Load();
        var row = Assert.Single(vm.Rows);
        // Posting before any count is typed is refused.
        Assert.False(await vm.PostAsync());
        Assert.Equal("Type counted quantities first.", vm.Status);
        // Counting 23 against 25 loses 2 units at ₹80: 2 × 80 = ₹160, reported as −160.
        row.Counted = "23";
        Assert.True(await vm.PostAsync(), vm.Status);
        Assert.EndsWith("net stock value change ₹-160.00.", vm.Status);
        Assert.Equal(23m, app.Index.Search("basmati", 5, false, false)[0].OnHand);
        // The item off the rack keeps its 10.
        Assert.Equal(10m, app.Index.Search("sunflower", 5, false, false)[0].OnHand);
    }

    /// <summary>A new party saved through the party form, as the party window does.</summary>
    static async Task<PartyEditViewModel> NewPartyAsync(AppServices app, Session s, PartyKind kind, string name, string gstin = "", string opening = "", string drCr = "Dr")
    {
        // Every party is saved with the same fixed phone; the opening side defaults to Dr.
        var vm = new PartyEditViewModel(app, s, kind);
        await vm.LoadAsync(null);
        vm.Name = name; vm.Phone = "9811100000"; vm.Gstin = gstin; vm.OpeningBalance = opening; vm.OpeningDrCr = drCr;
        Assert.True(await vm.SaveAsync() is not null, vm.Error);
        return vm;
    }

    [Fact]
    public async Task A_new_customer_with_a_gstin_takes_its_state_and_opening_due_and_shows_in_the_customer_list()
    {
        var (app, owner) = await Shops.NewAsync();
        // The GSTIN from ReportTests.Gstin starts with 29, and the form takes state 29, Karnataka
        // and Registered from it; the ₹500 opening is Dr.
        var party = await NewPartyAsync(app, owner, PartyKind.Customer, "Anil Traders", ReportTests.Gstin("29AAACA1234A1Z"), "500");
        Assert.Equal(("29", "Registered"), (party.StateCode, party.RegType));
        Assert.Equal("Karnataka", party.StateName);

        var list = new PartiesViewModel(app, PartyKind.Customer, owner);
        list.Search = "anil";
        // AnsweredAsync is awaited after Search is set, before the rows are read.
        await list.AnsweredAsync();
        var row = Assert.Single(list.Items);
        // The Dr opening shows as a balance of 500.
        Assert.Equal(500m, row.Balance);
        Assert.Contains("Anil Traders", list.StatusPanel);
    }

    [Fact]
    public async Task The_party_form_refuses_bad_credit_days_and_asks_once_about_a_name_already_saved()
    {
        var (app, owner) = await Shops.NewAsync();
        await NewPartyAsync(app, owner, PartyKind.Supplier, "Wholesale Rice Co");
        var vm = new PartyEditViewModel(app, owner, PartyKind.Supplier);
        await vm.LoadAsync(null);
        // Negative credit days are refused, with the allowed range 0 to 999.
        vm.Name = "Wholesale Rice Co"; vm.CreditDays = "-5";
        Assert.Null(await vm.SaveAsync());
        Assert.Equal(("Credit days: type a number of days from 0 (no limit) to 999.", nameof(vm.CreditDays)), (vm.Error, vm.ErrorField));
        vm.CreditDays = "30";
        // The name of an already saved supplier is refused once with a prompt to save again; the
        // next save goes through.
        Assert.Null(await vm.SaveAsync());
        Assert.EndsWith("Press PgDn or Ctrl+W again to save this one as well, or change the name.", vm.Error);
        Assert.NotNull(await vm.SaveAsync());
    }

    [Fact]
    public async Task The_party_gst_screen_saves_a_typed_gstin_with_its_state_and_names_the_party_on_a_wrong_one()
    {
        var (app, owner) = await Shops.NewAsync();
        var party = await NewPartyAsync(app, owner, PartyKind.Customer, "Anil Traders");
        var vm = new PartyGstViewModel(app, owner);
        await vm.LoadAsync();
        var line = Assert.Single(vm.Lines);
        // With nothing changed, SaveAsync must fail with NothingChanged; a success maps to the
        // empty string and fails the check.
        Assert.Equal(PartyGstViewModel.NothingChanged, await vm.SaveAsync() ? "" : vm.Status);

        // This GSTIN, typed as it stands rather than built by ReportTests.Gstin, is refused, and
        // the status starts with the party's name.
        line.Gstin = "27AAACA1234A1Z0"; line.GstType = "R";
        Assert.False(await vm.SaveAsync());
        Assert.StartsWith("Anil Traders:", vm.Status);

        // A GSTIN built by ReportTests.Gstin with prefix 27 saves, and the party takes state code
        // 27 from it.
        line.Gstin = ReportTests.Gstin("27AAACA1234A1Z");
        Assert.True(await vm.SaveAsync(), vm.Status);
        Assert.Equal("Saved 1 party. Each change is in the audit log.", vm.Status);
        var saved = (await app.Queries.PartyAsync(party.Id!.Value))!;
        Assert.Equal((ReportTests.Gstin("27AAACA1234A1Z"), "27"), (saved.Gstin, saved.StateCode));
    }

    [Fact]
    public async Task Labels_for_an_item_are_counted_previewed_and_printed_and_a_count_over_500_is_refused()
    {
        var (app, owner) = await Shops.NewAsync();
        await NewItemAsync(app, owner, "Basmati Rice 1kg", "120", "25");
        var vm = new LabelsViewModel(app, owner);
        await vm.LoadAsync();
        vm.Search = "basmati";
        // Enter on the search adds the found item to the label job.
        Assert.True(await vm.KeyAsync(new KeyInput(K.Enter)));
        var row = Assert.Single(vm.Job);
        // 501 labels is above the limit of 500 and is refused.
        row.Count = "501";
        await vm.KeyAsync(new KeyInput(K.Enter));
        Assert.Equal("Number of labels: 1 to 500.", vm.Status);

        // 3 labels give 3 preview entries, and the row gets a code.
        row.Count = "3";
        await vm.KeyAsync(new KeyInput(K.Enter));
        Assert.Equal(3, vm.Preview.Count);
        Assert.NotEqual("", row.Code);
        // F10 sends the three labels, each with the row's code; LastPrinted keeps them for
        // printing again.
        await vm.KeyAsync(new KeyInput(K.F10));
        Assert.Equal("Sent 3 labels to the printer. Check the labels; F10 prints again.", vm.Status);
        Assert.Equal(3, vm.LastPrinted!.Count);
        Assert.All(vm.LastPrinted, l => Assert.Equal(row.Code, l.Code));
    }

    [Fact]
    public async Task A_bank_ledger_saved_under_its_group_carries_its_opening_and_bank_details_and_needs_a_group()
    {
        var (app, owner) = await Shops.NewAsync();
        var vm = new LedgerEditViewModel(app, owner);
        await vm.LoadAsync(null);
        vm.Name = "HDFC Current A/c"; vm.Opening = "10000"; vm.Side = "Dr";
        // zzz matches no group, so the save is refused and focus goes to the group box.
        vm.Under.Text = "zzz";
        Assert.Null(await vm.SaveAsync());
        Assert.Equal(("Choose the group it is under: type in Under group, then press Enter on the group.", "Group"), (vm.Error, vm.FocusField));

        // Typing part of the bank accounts group and picking it marks the ledger as a bank, so the
        // account number and IFSC can be set.
        vm.Under.Text = "bank acc";
        Assert.True(vm.Under.Pick());
        Assert.True(vm.IsBank);
        vm.BankAccountNo = "50100012345678"; vm.Ifsc = "HDFC0001234";
        var saved = await vm.SaveAsync();
        Assert.True(saved is not null, vm.Error);

        var list = new LedgersViewModel(app) { Search = "hdfc" };
        await list.RefreshAsync();
        var row = Assert.Single(list.Items);
        // The list shows the ₹10,000 opening and the account number.
        Assert.Equal((10000m, "50100012345678"), (row.Opening, row.BankAccountNo));
        // The list of all entries shows the opening at its amount.
        var entries = new BillListViewModel(app, null!, owner);
        await entries.StartAsync();
        Assert.Equal(10000m, entries.Bills.Single(b => b.PartyName == "HDFC Current A/c").Total);
        // DeleteQuestion gives the confirmation for the listed ledger.
        Assert.StartsWith("Delete the ledger HDFC Current A/c?", list.DeleteQuestion());
    }

    [Fact]
    public async Task Opening_stock_at_two_mrps_shows_as_two_lots_and_opening_balances_and_cash_reach_the_books()
    {
        var (app, owner) = await Shops.NewAsync();
        // The item's MRP is 105, the rate passed to NewItemAsync.
        await NewItemAsync(app, owner, "Basmati Rice 1kg", "105", cost: "80");
        var supplier = await NewPartyAsync(app, owner, PartyKind.Supplier, "Wholesale Rice Co");
        var vm = new OpeningViewModel(app, owner);
        await vm.StockAsync();
        // Saving opening stock with no product chosen is refused.
        Assert.Equal(("Product", "Choose the item from the list first."), (vm.Missing, vm.Status));

        vm.Product = app.Index.Search("basmati", 5, false, false)[0];
        // A sale rate of 100 on this lot is refused with Missing set to SaleRate; once it is
        // cleared the lot saves.
        vm.Qty = "10"; vm.Cost = "80"; vm.SaleRate = "100";
        await vm.StockAsync();
        Assert.Equal("SaleRate", vm.Missing);
        vm.SaleRate = "";
        await vm.StockAsync();
        Assert.StartsWith("Opening stock of Basmati Rice 1kg saved", vm.Status);
        // A second lot, 5 units at cost 75 with MRP 99, is kept apart from the first.
        vm.Qty = "5"; vm.Cost = "75"; vm.Mrp = "99"; vm.SaleRate = "95";
        await vm.StockAsync();
        Assert.StartsWith("Opening stock of Basmati Rice 1kg saved", vm.Status);

        // The supplier is read back by id, so the opening balance goes to the saved party.
        vm.Party = (await app.Queries.PartyAsync(supplier.Id!.Value))!;
        vm.Balance = "1500";
        await vm.PartyAsync();
        Assert.StartsWith("Opening balance of Wholesale Rice Co saved", vm.Status);
        vm.Cash = "2000";
        await vm.CashAsync();
        Assert.StartsWith("Opening cash saved", vm.Status);
        // The list of all entries shows the opening cash at its amount.
        var entries = new BillListViewModel(app, null!, owner);
        await entries.StartAsync();
        // The opening cash appears in the all-entries list under Cash in hand.
        Assert.Equal(2000m, entries.Bills.Single(b => b.PartyName == "Cash in hand").Total);

        // The index is reloaded before the lots screen reads the item.
        await app.Index.LoadAsync();
        var lots = new StockLotsViewModel(app.Catalog);
        await lots.ShowAsync(app.Index.Search("basmati", 5, false, false)[0], false);
        Assert.Equal("Basmati Rice 1kg: stock by MRP, 2 lots", lots.Heading);
        // Lots are compared highest MRP first, so the order of Lines does not matter: 10 at 105
        // and 5 at 99.
        Assert.Equal([(105m, 10m), (99m, 5m)], lots.Lines.Select(l => (l.Mrp, l.OnHand)).OrderByDescending(l => l.Mrp).ToList());
        Assert.Equal(1500m, (await app.Queries.PartyAsync(supplier.Id!.Value))!.Balance);
        var tb = await ReportTests.ReadAsync(app, owner, "tb");
        // Stock in trade is valued at cost: 10 × 80 + 5 × 75 = 800 + 375 = 1175; cash in hand
        // holds the 2000.
        Assert.Equal((2000m, 1175m), ((decimal)tb.Rows.Single(r => Equals(r.Cells[1], "Cash in hand")).Cells[2]!,
            (decimal)tb.Rows.Single(r => Equals(r.Cells[1], "Stock in trade")).Cells[2]!));
    }

    [Fact]
    public async Task Customer_dues_from_marg_are_checked_against_the_grand_total_marg_prints_under_the_date()
    {
        var (app, owner) = await Shops.NewAsync();
        // Marg's outstanding list prints its grand total under the Date column; this copy is one bill short of it.
        var file = Path.Combine(app.Paths.DataDir, "outstanding.csv");
        File.WriteAllText(file, "Outstanding Report - Sundry Debtors\nParty Name,Bill No,Date,Balance\n"
            + "Anil Traders,A-101,15-01-2026,1000.00\nMohan Stores,A-102,20-01-2026,500.00\n,,Grand Total,2000.00\n");
        var vm = new DataImportExportViewModel(app, owner);
        await vm.LoadAsync();
        await vm.AddFilesAsync([file]);
        // Checking, before any import, reports the mismatch as the only error of the only table.
        await vm.CheckAsync();
        Assert.Equal("Row 5: Marg's own total of Balance is 2000, but the rows above it add up to 1500. A row may be missing from the file: export it again from Marg.",
            Assert.Single(Assert.Single(vm.Tables).ErrorLines));
    }

    /// <summary>
    /// Inventory service that throws once, on the first opening-stock post whose idempotency key
    /// ends in :1; any other key, and that key's next call, goes to the base service.
    /// </summary>
    private sealed class StockStopsAtSecondChunk(DbFactory dbs, IClock clock) : InventoryService(dbs, clock)
    {
        /// <summary>
        /// Set by the one throw so that the rerun posts normally.
        /// </summary>
        private bool stopped;

        public override Task<PostResult> PostOpeningStockAsync(Session s, string idempotencyKey, IReadOnlyList<OpeningStockLine> lines, DateOnly? asOf = null)
        {
            if (stopped || !idempotencyKey.EndsWith(":1")) return base.PostOpeningStockAsync(s, idempotencyKey, lines, asOf);
            stopped = true;
            throw new IOException("The computer went off.");
        }
    }

    [Fact]
    public async Task An_items_import_stopped_after_its_first_500_stock_lines_posts_the_rest_when_run_again()
    {
        var (app, owner) = await Shops.NewAsync();
        // The importer is built over the failing inventory service, so the first import stops
        // partway.
        app.OldSoftwareImporter = new ImportServiceImporter(new ImportService(app.Dbs, app.Clock, new StockStopsAtSecondChunk(app.Dbs, app.Clock), app.Accounts));
        var file = Path.Combine(app.Paths.DataDir, "items.csv");
        // 501 items, Soap 001 to Soap 501, each with stock equal to its number, so the stock lines
        // run past the first 500.
        File.WriteAllText(file, "Item name,GST,Stock,Cost\n" + string.Concat(Enumerable.Range(1, 501).Select(i => $"Soap {i:000},18,{i},10\n")));
        // The first run must throw the IOException; the rerun, from a fresh screen over the same
        // file, must succeed.
        foreach (var rerun in new[] { false, true })
        {
            var vm = new DataImportExportViewModel(app, owner);
            await vm.LoadAsync();
            await vm.AddFilesAsync([file]);
            await vm.CheckAsync();
            if (rerun) Assert.True(await vm.ImportAsync(), vm.Status);
            else await Assert.ThrowsAsync<IOException>(vm.ImportAsync);
        }
        await app.Index.LoadAsync();
        var stock = app.Index.Search("Soap", 600, false, true).ToDictionary(r => r.Name, r => r.OnHand);
        // All 501 items are in stock once: Soap 001 holds 1, not 2, so the rerun did not post the
        // first chunk again, and Soap 501 holds 501 from the chunk that failed.
        Assert.Equal((501, 1m, 501m), (stock.Count, stock["Soap 001"], stock["Soap 501"]));
    }

    [Fact]
    public async Task Editing_an_item_changes_its_rate_and_mrp_and_notes_the_mrp_change()
    {
        var (app, owner) = await Shops.NewAsync();
        var id = await NewItemAsync(app, owner, "Basmati Rice 1kg", "120", "25", cost: "80");
        var vm = new ItemEditViewModel(app, owner);
        await vm.LoadAsync(id);
        Assert.Equal(("Basmati Rice 1kg", "120"), (vm.Name, vm.Mrp));
        // −10% of 120 is 12 off, so the rate becomes 108.
        vm.RateChange = "-10%";
        Assert.True(vm.ApplyRateChange(), vm.Error);
        Assert.Equal("108", vm.Rate);
        // Changing the MRP from 120 to 125 leaves a note of the change.
        vm.Mrp = "125";
        Assert.Equal(id, await vm.SaveAsync());
        Assert.NotEqual("", vm.MrpChangeNote);
        var row = app.Index.Search("basmati", 5, false, false)[0];
        // The index shows the new rate and MRP, with stock unchanged at 25.
        Assert.Equal((108m, 125m, 25m), (row.SalePrice, row.Mrp, row.OnHand));

        // A bare number, with no sign or percent, is refused as a rate change.
        vm.RateChange = "108";
        Assert.False(vm.ApplyRateChange());
        Assert.Equal("Rate ±: type the change as +5 or -5 (rupees), or +10% or -10%, then Enter.", vm.Error);
    }

    [Fact]
    public async Task An_item_saved_from_an_older_form_keeps_its_one_pack_and_that_packs_barcode()
    {
        var (app, owner) = await Shops.NewAsync();
        var vm = new ItemEditViewModel(app, owner);
        await vm.LoadAsync(null);
        vm.Name = "Parle-G Biscuit 100g"; vm.Rate = "10"; vm.Mrp = "10"; vm.Gst = "18"; vm.Hsn = "1905";
        // One pack of 24 is saved with a barcode.
        vm.PackUnit = "BOX"; vm.PackFactor = "24"; vm.PackBarcodes = "8901234500017";
        var id = await vm.SaveAsync();
        Assert.True(id.HasValue, vm.Error);

        // A client built before the forms carried pack barcodes sends none, and the pack name as typed.
        await app.Catalog.SaveProductAsync(owner, new ProductEdit
        {
            Id = id, Name = "Parle-G Biscuit 100g", SalePrice = 12m, Mrp = 12m, TaxRate = 18m, Hsn = "1905", Units = [("BOX ", 24m, null)],
        });
        // The edit above sent the pack name with a trailing space and no barcode; reloading shows
        // rate 12, the name trimmed to BOX and the earlier barcode kept.
        var again = new ItemEditViewModel(app, owner);
        await again.LoadAsync(id);
        Assert.Equal(("12", "BOX", "8901234500017"), (again.Rate, again.PackUnit, again.PackBarcodes));
    }

    [Fact]
    public async Task F6_on_the_item_list_shows_the_purchase_rate_to_the_owner_and_hides_it_from_a_cashier()
    {
        var (app, owner) = await Shops.NewAsync();
        await NewItemAsync(app, owner, "Basmati Rice 1kg", "120", "25", cost: "80");
        // A cashier is added and signed in, so the same key can be tried under both roles.
        await app.Setup.AddUserAsync(owner, "Raju", "raju", "Counter#2026", UserRole.Cashier);
        var cashier = await app.Setup.SignInAsync("raju", "Counter#2026");
        var said = new List<string>();
        foreach (var s in new[] { owner, cashier })
        {
            var list = new ItemsViewModel(app) { Session = s };
            list.Search = "basmati";
            // F6 returns old-rate for both users; only the status text differs.
            Assert.Equal("old-rate", await list.HandleKeyAsync(new KeyInput(K.F6)));
            said.Add(list.Status);
        }
        // The owner sees the ₹80 cost; the cashier is told the rate is shown to a manager or the
        // owner.
        Assert.Equal(["Basmati Rice 1kg: last purchase rate ₹80.00 · MRP ₹120.00 · sale rate ₹120.00",
            "Basmati Rice 1kg: the purchase rate is shown to a manager or the owner · MRP ₹120.00 · sale rate ₹120.00"], said);
    }

    [Fact]
    public async Task The_current_stock_screen_lists_only_items_in_stock_on_f10_and_every_item_again_on_f7()
    {
        var (app, owner) = await Shops.NewAsync();
        await NewItemAsync(app, owner, "Basmati Rice 1kg", "120", "25");
        // The second item is saved with no stock.
        await NewItemAsync(app, owner, "Sunflower Oil 1L", "118");
        var vm = new ItemsViewModel(app) { Keys = ScreenKeys.Stock, Session = owner };
        vm.Refresh();
        Assert.Equal(2, vm.Items.Count);
        // F10 keeps only the items with a balance.
        Assert.Equal("balance-only", await vm.HandleKeyAsync(new KeyInput(K.F10)));
        Assert.Equal("Basmati Rice 1kg", Assert.Single(vm.Items).Name);
        // F7 lists every item again, counting discontinued and hidden ones.
        Assert.Equal("all", await vm.HandleKeyAsync(new KeyInput(K.F7)));
        Assert.Equal((2, "All items, discontinued and hidden too: 2."), (vm.Items.Count, vm.Status));
    }

    [Fact]
    public async Task Only_a_shop_ledger_with_no_entries_is_deleted()
    {
        // ShopWithBillsAsync gives a shop with bills already posted.
        var (app, owner, _, _) = await ReportTests.ShopWithBillsAsync();
        foreach (var name in new[] { "Painting", "Whitewash" })
        {
            var vm = new LedgerEditViewModel(app, owner);
            await vm.LoadAsync(null);
            // Two ledgers under Expenses (Indirect); only Painting then gets an expense of ₹50.
            vm.Name = name; vm.Under.Text = "Expenses (Indirect)";
            Assert.True(vm.Under.Pick());
            Assert.True(await vm.SaveAsync() is not null, vm.Error);
        }
        var expense = new VoucherViewModel(app, owner, VoucherKind.Expense);
        await expense.LoadLedgersAsync();
        expense.Head = "Painting"; expense.Amount = "50";
        Assert.True(await expense.SaveAsync() is not null, expense.Status);

        var list = new LedgersViewModel(app);
        var said = new List<(bool, string)>();
        // Cash in hand is a built-in ledger and Painting has the expense entry, so only the unused
        // Whitewash is deleted.
        foreach (var name in new[] { "Cash in hand", "Painting", "Whitewash" })
        {
            list.Search = name;
            await list.RefreshAsync();
            said.Add(await list.DeleteAsync(owner));
        }
        Assert.Equal([(false, "Cash in hand is one of the program's own ledgers and cannot be deleted."),
            (false, "Painting has entries, so it cannot be deleted."), (true, "Ledger Whitewash deleted.")], said);
    }

    [Fact]
    public async Task A_group_made_under_a_parent_needs_a_name_lists_its_ledgers_when_marked_and_only_an_empty_shop_group_is_deleted()
    {
        var (app, owner) = await Shops.NewAsync();
        var made = new List<Guid>();
        foreach (var name in new[] { "Shop Maintenance", "Festival Spends" })
        {
            var g = new GroupEditViewModel(app, owner);
            await g.LoadAsync(null);
            // Each group form first refuses a save with no name.
            Assert.Null(await g.SaveAsync());
            Assert.Equal("Enter the group name.", g.Error);
            g.Name = name; g.Under.Text = "Expenses (Indirect)";
            Assert.True(g.Under.Pick());
            made.Add((await g.SaveAsync())!.Value);
        }
        var ledger = new LedgerEditViewModel(app, owner);
        // The ledger's group is the first new group, passed to LoadAsync.
        await ledger.LoadAsync(null, made[0]);
        ledger.Name = "Painting";
        Assert.True(await ledger.SaveAsync() is not null, ledger.Error);

        var vm = new GroupsViewModel(app);
        await vm.RefreshAsync();
        vm.Search = "Shop Maint";
        // Tab marks the group found by the search and returns mark; clearing the search keeps the
        // mark.
        Assert.Equal("mark", await vm.KeyAsync(new KeyInput(K.Tab)));
        vm.Search = "";
        Assert.Equal([made[0]], vm.Chosen);
        var ledgers = new LedgersViewModel(app);
        // ShowGroupsAsync lists the ledgers of the chosen groups: only Painting.
        await ledgers.ShowGroupsAsync(vm.Chosen);
        Assert.Equal("Painting", Assert.Single(ledgers.Items).Name);

        var said = new List<(bool, string)>();
        // A built-in group, a group with a ledger under it and an empty new group are tried; only
        // the empty one is deleted.
        foreach (var name in new[] { "Sundry Debtors", "Shop Maintenance", "Festival Spends" })
        {
            vm.Search = name;
            said.Add(await vm.DeleteAsync(owner));
        }
        Assert.Equal([(false, "Sundry Debtors is one of the program's own groups and cannot be deleted."),
            (false, "Shop Maintenance has ledgers under it. Move or delete them first."), (true, "Group Festival Spends deleted.")], said);
    }
}
