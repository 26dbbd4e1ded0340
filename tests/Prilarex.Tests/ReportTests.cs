/*
 * These tests build a shop with two items and two cash bills, one of them to a registered
 * customer, and read that shop back through the report, statement, GST, import/export and
 * report-shell view models, as the screens do. ShopWithBillsAsync, SellAsync and Gstin set up the
 * data, and ReadAsync and Cell pull a report table and pick out single values from it. The
 * expected figures all come from those two bills: rice sells 2 at 105 with 5 % tax and oil 1 at
 * 118 with 18 % tax, so net sales are 200 + 100 = 300. Several tests also check that users other
 * than the owner are refused reports and exports.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>Reports, statements, GST returns, import and export.</summary>
public class ReportTests
{
    /// <summary>A shop with two items and two cash bills, one of them on a customer.</summary>
    internal static async Task<(AppServices App, Session Owner, Guid Rice, Guid Party)> ShopWithBillsAsync()
    {
        // Each call makes a new shop, so the figures asserted below rest only on these two items
        // and two bills.
        var (app, owner) = await Shops.NewAsync();
        var rice = await MastersTests.NewItemAsync(app, owner, "Basmati Rice 1kg", "105", "50", "5", "80");
        var oil = await MastersTests.NewItemAsync(app, owner, "Sunflower Oil 1L", "118", "20", "18", "90");
        var party = new PartyEditViewModel(app, owner, PartyKind.Customer);
        await party.LoadAsync(null);
        // The customer gets a valid GSTIN, so its bill counts as a registered sale in the GST
        // returns.
        party.Name = "Anil Traders"; party.Gstin = Gstin("27AAACA1234A1Z");
        Assert.True(await party.SaveAsync() is not null, party.Error);
        // The rice bill has no party; the oil bill is made out to the customer but still paid in
        // cash.
        await SellAsync(app, owner, rice, 2, null);
        await SellAsync(app, owner, oil, 1, party.Id);
        return (app, owner, rice, party.Id!.Value);
    }

    /// <summary>A valid GSTIN from its first fourteen characters.</summary>
    internal static string Gstin(string first14) => first14 + Gst.CheckChar(first14);

    /// <summary>A bill (cash and today unless told) posted as the billing screen posts it.</summary>
    internal static async Task<PostResult> SellAsync(AppServices app, Session s, Guid item, decimal qty, Guid? party, TenderMode mode = TenderMode.Cash, DateOnly? on = null)
    {
        // Today comes from the shop's clock and time zone, and the bill uses it unless a date is
        // passed in.
        var today = FinancialYear.Today(app.Clock, await app.TimeZoneAsync());
        var p = await app.Catalog.GetProductAsync(item);
        // The single tender is sale price × quantity, so each bill is paid in full in the chosen
        // mode; TenderMode.Credit puts the whole amount on the party.
        return await app.Sales.PostSaleAsync(s, new SaleRequest
        {
            IdempotencyKey = Guid.NewGuid().ToString("N"), BusinessDate = on ?? today, PartyId = party,
            WalkInName = "", WalkInMobile = "", WalkInAddress = "", WalkInStateCode = "", Narration = "",
            Lines = [new SaleLineRequest { ProductId = item, Unit = p.BaseUnit, Qty = qty }],
            Tenders = [new TenderRequest(mode, p!.SalePrice * qty)]
        });
    }

    /// <summary>Every report key on the shell's menus and the report menus.</summary>
    static IEnumerable<string> MenuReportKeys() =>
        ShellViewModel.Menus.SelectMany(g => g.Items).Select(e => e.Screen)
            .Concat(ReportMenus.All.SelectMany(m => m.Items).Select(i => i.Screen))
            .Where(k => k.StartsWith("report:", StringComparison.Ordinal)).Select(k => k["report:".Length..]).Distinct();

    [Fact]
    public async Task Every_report_on_the_menus_loads_its_table_on_a_shop_with_bills()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var failed = new List<string>();
        foreach (var key in MenuReportKeys())
        {
            var vm = new ReportViewModel(app) { Session = owner };
            await vm.LoadAsync(key);
            // A report fails if it has no table or leaves any status text. Failures are collected
            // so one run names every bad key.
            if (vm.Table is null || vm.Status != "") failed.Add($"{key}: {vm.Status}");
        }
        Assert.Empty(failed);
    }

    /// <summary>A report read as the report screen reads it.</summary>
    internal static async Task<ReportTable> ReadAsync(AppServices app, Session s, string key)
    {
        var vm = new ReportViewModel(app) { Session = s };
        await vm.LoadAsync(key);
        // The status is the assertion message, so a refused or failed report shows why.
        Assert.True(vm.Table is not null, vm.Status);
        return vm.Table!;
    }

    /// <summary>
    /// The row is found by its second or first cell, and the column by name. Single throws if no
    /// row or more than one row matches.
    /// </summary>
    static object? Cell(ReportTable t, string first, string column) =>
        t.Rows.Single(r => Equals(r.Cells[1], first) || Equals(r.Cells[0], first)).Cells[t.Columns.ToList().FindIndex(c => c.Name == column)];

    [Fact]
    public async Task The_day_book_lists_each_bill_with_its_party_and_amount()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var t = await ReadAsync(app, owner, "daybook");
        // Sale rows are picked by the "Sale" in the third cell, then party and amount are paired.
        var sales = t.Rows.Where(r => Equals(r.Cells[2], "Sale")).Select(r => (r.Cells[4], r.Cells[5])).ToList();
        // The rice bill is 2 × 105 = 210 in cash, and the oil bill is 118 to the customer.
        Assert.Equal([("Cash", (object?)210m), ("Anil Traders", 118m)], sales);
    }

    [Fact]
    public async Task The_trial_balance_balances_and_credits_sales_net_of_gst()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var t = await ReadAsync(app, owner, "tb");
        // The third and fourth totals, debit and credit, must agree.
        Assert.Equal(t.Totals![2], t.Totals[3]);
        // Sales are credited net of GST: 210 less 10 tax is 200, plus 118 less 18 is 100, giving
        // 300.
        Assert.Equal(300m, Cell(t, "Sales", "Credit"));
        // Both bills were paid in cash: 210 + 118 = 328.
        Assert.Equal(328m, Cell(t, "Cash in hand", "Debit"));
        // Half of each bill's tax: 5 from the 10 on rice plus 9 from the 18 on oil makes 14.
        Assert.Equal(14m, Cell(t, "Output CGST", "Credit"));
    }

    [Fact]
    public async Task Profit_and_loss_takes_cost_of_goods_sold_from_net_sales()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var t = await ReadAsync(app, owner, "pl");
        // Sales of 300 less 250 cost of goods sold leaves 50.
        Assert.Equal((300m, -250m, 50m), ((decimal)Cell(t, "Net sales", "Amount")!, (decimal)Cell(t, "Less: cost of goods sold", "Amount")!, (decimal)Cell(t, "Net profit", "Amount")!));
    }

    [Fact]
    public async Task The_stock_report_shows_stock_less_what_was_sold_at_average_cost()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var t = await ReadAsync(app, owner, "stock");
        // 48 bags of rice are left, valued at 3840, which is 80 each.
        Assert.Equal((48m, 3840m), ((decimal)Cell(t, "Basmati Rice 1kg", "In stock")!, (decimal)Cell(t, "Basmati Rice 1kg", "Stock value")!));
        // The total stock value, rice and oil together, sits in the ninth totals cell.
        Assert.Equal(5550m, t.Totals![8]);
        // All the stock is at its item's MRP now, so the old-MRP list has nothing on it.
        Assert.Empty((await ReadAsync(app, owner, "oldmrp")).Rows);
    }

    [Fact]
    public async Task The_gst_summary_splits_output_tax_by_rate()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var t = await ReadAsync(app, owner, "gst");
        // One row per rate: 200 taxable at 5 % with 5 in the tax column, and 100 at 18 % with 9.
        Assert.Equal([("Outward", (object?)5m, (object?)200m, (object?)5m), ("Outward", 18m, 100m, 9m)],
            t.Rows.Select(r => (r.Cells[0], r.Cells[1], r.Cells[2], r.Cells[3])).ToList());
    }

    /// <summary>This month's dates as the GST screens take them.</summary>
    static async Task<(string From, string To, DateOnly Today)> ThisMonthAsync(AppServices app)
    {
        var today = FinancialYear.Today(app.Clock, await app.TimeZoneAsync());
        var first = new DateOnly(today.Year, today.Month, 1);
        // The last day is the first of next month less one day, so month length and leap years
        // need no special case.
        return (first.ToString("dd-MM-yyyy"), first.AddMonths(1).AddDays(-1).ToString("dd-MM-yyyy"), today);
    }

    [Fact]
    public async Task The_balance_sheet_balances_and_the_group_profit_and_loss_carries_the_net_profit()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var bs = new StatementViewModel(app);
        await bs.LoadAsync("bs");
        Assert.Equal(bs.Statement.LeftTotal, bs.Statement.RightTotal);
        Assert.NotEmpty(bs.LeftRows);
        var pl = new StatementViewModel(app);
        await pl.LoadAsync("pl");
        // Net profit matches the 50 found in the report-table profit and loss.
        Assert.Equal(50m, pl.Statement.NetProfit);
        var tb = new StatementViewModel(app);
        await tb.LoadAsync("tb");
        Assert.Equal(tb.Statement.LeftTotal, tb.Statement.RightTotal);
    }

    [Fact]
    public async Task Gstr1_puts_the_registered_buyers_bill_in_b2b_and_the_cash_bill_in_b2cs_of_the_portal_json_and_refuses_a_bad_date()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var (from, to, _) = await ThisMonthAsync(app);
        // Month 13 cannot be a date, so loading is refused and no result is made.
        var vm = new Gstr1ViewModel(app, owner) { From = "31-13-2026", To = to };
        await vm.LoadAsync();
        Assert.Equal(("Dates as dd-mm-yyyy: a whole month or a whole quarter.", null), (vm.Status, vm.Result));
        vm.From = from;
        await vm.LoadAsync();
        Assert.True(vm.Result is not null, vm.Status);
        var file = await vm.SaveJsonAsync(Path.Combine(app.Paths.DataDir, "gst"));
        using var json = JsonDocument.Parse(File.ReadAllText(file));
        var root = json.RootElement;
        // The filing period is the MMyyyy cut from the dd-MM-yyyy From date.
        Assert.Equal(("27AAPFU0939F1ZV", from[3..5] + from[6..]), (root.GetProperty("gstin").GetString(), root.GetProperty("fp").GetString()));
        var b2b = Assert.Single(root.GetProperty("b2b").EnumerateArray());
        Assert.Equal(Gstin("27AAACA1234A1Z"), b2b.GetProperty("ctin").GetString());
        Assert.Equal(118m, Assert.Single(b2b.GetProperty("inv").EnumerateArray()).GetProperty("val").GetDecimal());
        var b2cs = Assert.Single(root.GetProperty("b2cs").EnumerateArray());
        // The cash bill is summed by rate. 200 taxable at 5 % gives 5 as the central tax, half of
        // the 10.
        Assert.Equal((5m, 200m, 5m), (b2cs.GetProperty("rt").GetDecimal(), b2cs.GetProperty("txval").GetDecimal(), b2cs.GetProperty("camt").GetDecimal()));
    }

    [Fact]
    public async Task Gstr3b_reports_outward_taxable_supplies_and_their_tax()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var (from, to, _) = await ThisMonthAsync(app);
        var vm = new Gstr3bViewModel(app, owner) { From = from, To = to };
        await vm.LoadAsync();
        Assert.True(vm.Return is not null, vm.Status);
        var row = vm.Table!.Rows.First(r => Equals(r.Cells[0], "3.1(a)"));
        // 3.1(a) carries the 300 taxable, and its fifth and sixth cells hold the central and state
        // tax of 14 each.
        Assert.Equal((300m, 14m, 14m), ((decimal)row.Cells[2]!, (decimal)row.Cells[4]!, (decimal)row.Cells[5]!));
        var file = await vm.SaveJsonAsync(Path.Combine(app.Paths.DataDir, "gst"));
        using var json = JsonDocument.Parse(File.ReadAllText(file!));
        var outward = json.RootElement.GetProperty("sup_details").GetProperty("osup_det");
        Assert.Equal((300m, 14m), (outward.GetProperty("txval").GetDecimal(), outward.GetProperty("camt").GetDecimal()));
    }

    [Fact]
    public async Task A_gstr2b_file_is_read_and_matched_and_a_file_that_is_not_one_is_refused()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var (from, _, _) = await ThisMonthAsync(app);
        // The return period is written as MMyyyy, the same cut as the GSTR-1 filing period.
        var period = from[3..5] + from[6..];
        var path = Path.Combine(app.Paths.DataDir, "2b.json");
        // With $$ in the raw string, only doubled braces interpolate, so the JSON's single braces
        // are written as they stand.
        File.WriteAllText(path, $$"""
            {"data": {"gstin": "27AAPFU0939F1ZV", "rtnprd": "{{period}}", "version": "1.0", "gendt": "{{from}}",
              "docdata": {"b2b": [{"ctin": "{{Gstin("27AAACW5555W1Z")}}", "trdnm": "Wholesale Rice Co", "supprd": "{{period}}",
                "inv": [{"inum": "W-101", "dt": "{{from}}", "val": 1050, "pos": "27", "txval": 1000, "cgst": 25, "sgst": 25, "igst": 0, "cess": 0, "rev": "N", "itcavl": "Y"}]}]} } }
            """);
        var vm = new Gstr2ViewModel(app, owner);
        Assert.True(await vm.ImportAsync(path), vm.Status);
        // The file's one supplier invoice has no entry in the shop's books, so it is counted as in
        // the 2B only.
        Assert.Equal(1, vm.Match!.Count(Gstr2bResult.InTwoBOnly));
        Assert.Contains("1 in the 2B but not in Prilarex", vm.Status);

        var wrong = Path.Combine(app.Paths.DataDir, "other.json");
        // A JSON file of another shape, with a GSTIN and period but not the 2B layout, must be
        // refused by name.
        File.WriteAllText(wrong, """{"gstin": "27AAPFU0939F1ZV", "fp": "122026"}""");
        Assert.False(await vm.ImportAsync(wrong));
        Assert.Equal("other.json is not a GSTR-2B downloaded from the GST portal. Choose the GSTR-2B JSON file.", vm.Status);
    }

    /// <summary>Runs one export of the import/export screen's menu, as Enter on its line does.</summary>
    static async Task<DataImportExportViewModel> ExportAsync(AppServices app, Session s, string label)
    {
        var vm = new DataImportExportViewModel(app, s);
        await vm.LoadAsync();
        // The export entry is found by its kind and label on the screen's list, as the cursor
        // would be.
        var at = vm.Entries.ToList().FindIndex(e => e.Kind == DataEntryKind.Export && e.Label == label);
        await vm.OpenAsync(at);
        return vm;
    }

    [Fact]
    public async Task Items_exported_to_excel_import_into_a_new_shop_with_their_rates_and_stock_and_only_the_owner_may_export()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        // A manager is added so the same export can be tried without owner rights.
        await app.Setup.AddUserAsync(owner, "Meena", "meena", "Ledger#Nashik88", UserRole.Manager);
        var refused = await ExportAsync(app, await app.Setup.SignInAsync("meena", "Ledger#Nashik88"), "Items with stock (Excel)");
        // The manager's try stops with the owner-only status and writes no file.
        Assert.Equal((DataImportExportViewModel.OwnerOnly, 0), (refused.Status, refused.ExportResult.Count));
        var export = await ExportAsync(app, owner, "Items with stock (Excel)");
        // The one file written is made absolute and deleted in finally, even if an assertion
        // fails.
        var file = Path.GetFullPath(Assert.Single(export.ExportResult));
        try
        {
            var (other, otherOwner) = await Shops.NewAsync();
            var vm = new DataImportExportViewModel(other, otherOwner);
            await vm.LoadAsync();
            await vm.AddFilesAsync([file]);
            await vm.CheckAsync();
            Assert.Equal(ImportKind.Items, Assert.Single(vm.Tables).Kind);
            // The cut-over date is today on the new shop's clock, as the import needs one before
            // the stock is entered.
            vm.CutOverText = Dates.Show(FinancialYear.Today(other.Clock, await other.TimeZoneAsync()));
            Assert.True(await vm.ImportAsync(), vm.Status);
            // The opening stock equals the 5550 stock value of the shop the file came from.
            Assert.EndsWith("2 items added. Opening stock ₹5,550.00.", Assert.Single(vm.Result));
            await other.Index.LoadAsync();
            var rice = Assert.Single(other.Index.Search("Basmati", 10, false, true));
            // The rice keeps 48 units, its 105 rate and MRP, and its 5 % tax.
            Assert.Equal((48m, 105m, 105m, 5m), (rice.OnHand, rice.SalePrice, rice.Mrp, rice.TaxRate));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task The_tally_export_writes_masters_and_vouchers_xml_and_refuses_a_period_that_runs_backwards()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var vm = await ExportAsync(app, owner, "The books for Tally (XML)");
        var (from, to) = (vm.ExportFromText, vm.ExportToText);
        // From and To are swapped, so the period runs backwards and the export must refuse it.
        vm.ExportFromText = to; vm.ExportToText = from;
        Assert.False(await vm.RunExportAsync());
        Assert.Equal("The From date is after the To date.", vm.Status);

        vm.ExportFromText = from; vm.ExportToText = to;
        Assert.True(await vm.RunExportAsync(), vm.Status);
        var files = vm.ExportResult.Select(Path.GetFullPath).ToList();
        try
        {
            // The books export writes four files; the test reads two of them, picked out by their
            // names.
            Assert.Equal(4, files.Count);
            var masters = File.ReadAllText(files.Single(f => Path.GetFileName(f).StartsWith("Tally 1a")));
            Assert.Contains("<STOCKITEM NAME=\"Basmati Rice 1kg\"", masters);
            Assert.Contains("Anil Traders", masters);
            var vouchers = File.ReadAllText(files.Single(f => Path.GetFileName(f).StartsWith("Tally 2 vouchers")));
            // One voucher for each of the shop's two bills.
            Assert.Equal(2, Regex.Matches(vouchers, "<VOUCHER ").Count);
            Assert.Contains("Anil Traders", vouchers);
        }
        finally { files.ForEach(File.Delete); }
    }

    [Fact]
    public async Task Gstr_settings_keep_the_filing_and_the_ca_and_refuse_a_composition_rate_that_is_not_a_number()
    {
        var (app, owner) = await Shops.NewAsync();
        var vm = new GstrSettingsViewModel(app, owner);
        await vm.LoadAsync();
        Assert.StartsWith("Regular, GSTIN 27AAPFU0939F1ZV", vm.Registration);
        vm.CompositionRate = "one";
        Assert.False(await vm.SaveAsync());
        // The failed save names the field in error, so the screen can put the cursor there.
        Assert.Equal(nameof(vm.CompositionRate), vm.Field);

        vm.CompositionRate = "1"; vm.Quarterly = true; vm.CaName = "Meena Joshi"; vm.CaPhone = "9822000000";
        Assert.True(await vm.SaveAsync(), vm.Status);
        // A second view model loads the saved settings back from the data, which checks that they
        // were kept.
        var again = new GstrSettingsViewModel(app, owner);
        await again.LoadAsync();
        Assert.Equal((true, "Meena Joshi", "9822000000"), (again.Quarterly, again.CaName, again.CaPhone));
    }

    [Fact]
    public async Task The_gst_bulk_change_moves_the_listed_items_to_the_new_rate_from_today_and_needs_a_listing_first()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var vm = new GstBulkViewModel(app, owner);
        await vm.LoadAsync();
        // Apply is refused until a preview has listed the items it will change.
        Assert.False(await vm.ApplyAsync());
        Assert.Equal(GstBulkViewModel.PreviewFirst, vm.Status);

        vm.CurrentRate = "18"; vm.NewRate = "12";
        // Only the oil is at 18 %, so the listing has that one item.
        await vm.PreviewAsync();
        Assert.Equal("Sunflower Oil 1L", Assert.Single(vm.Lines).Line.Name);
        Assert.True(await vm.ApplyAsync(), vm.Status);
        Assert.Equal(12m, Assert.Single(app.Index.Search("Sunflower", 5, false, false)).TaxRate);
        // The rice stays at 5 %, so only the listed items changed.
        Assert.Equal(5m, Assert.Single(app.Index.Search("Basmati", 5, false, false)).TaxRate);
    }

    [Fact]
    public async Task The_sale_register_drills_from_the_month_to_its_accounts_and_rates_and_esc_steps_back()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var shell = new ReportShellViewModel(app, owner);
        await shell.OpenAsync("salereg");
        var months = shell.Current!;
        // The month row is the one with 300 in its third cell, the net sales of the two bills.
        var month = months.Shown.ToList().FindIndex(r => Equals(r.Cells[2], 300m));
        Assert.True(month >= 0);
        months.Index = month;
        Assert.True(await shell.EnterAsync());
        // The first Enter opens the month's accounts: local sales, with 300.
        Assert.Equal(("salereg.accounts", "Local sales", (object?)300m), (shell.Current!.Key, shell.Current.Shown[0].Cells[0], shell.Current.Shown[0].Cells[2]));
        Assert.True(await shell.EnterAsync());
        // The second Enter splits the sales by rate: 200 at 5 % and 100 at 18 %.
        Assert.Equal([("Sales 5%", (object?)200m), ("Sales 18%", 100m)], shell.Current!.Shown.Select(r => (r.Cells[0], r.Cells[2])).ToList());
        Assert.True(await shell.EnterAsync());
        // The third Enter opens a ledger box rather than another table level.
        Assert.Equal(ReportBoxKind.Ledger, shell.Box?.Kind);

        Assert.True(shell.Back());
        Assert.True(shell.Back());
        // Two Backs close the ledger box and the rates level, leaving the accounts as the second
        // of two levels.
        Assert.Equal(("salereg.accounts", 2), (shell.Current!.Key, shell.Levels.Count));
    }

    [Fact]
    public async Task The_ledger_day_book_totals_each_partys_entries_and_enter_opens_that_partys_day_book()
    {
        var (app, owner, _, party) = await ShopWithBillsAsync();
        var supplier = await Goods.SupplierAsync(app, owner, "Agarwal Traders");
        foreach (var (who, amount) in new[] { (party, 50m), (supplier, 40m) })
            await app.Accounts.PostSettlementAsync(owner, new SettlementRequest { IdempotencyKey = Guid.NewGuid().ToString("N"), PartyId = who, Amount = amount });
        var shell = new ReportShellViewModel(app, owner);
        await shell.OpenAsync("book.ledgers");
        var book = shell.Current!;
        // The columns read party, first amount, second amount, count. The customer has two
        // entries, its 118 bill and 50 settlement.
        Assert.Equal([("Agarwal Traders", (object?)40m, (object?)0m, (object?)1), ("Anil Traders", 118m, 50m, 2), ("Cash", 210m, 0m, 1)],
            book.Shown.Select(r => (r.Cells[0], r.Cells[1], r.Cells[2], r.Cells[3])).ToList());
        // Row 1 is the customer's.
        book.Index = 1;
        Assert.True(await shell.EnterAsync());
        // The day book it opens shows just those two entries, both drilling to that party.
        Assert.Equal(("book.day", 2, 2), (shell.Current!.Key, shell.Current.Shown.Count, shell.Current.Shown.Count(r => r.DrillPartyId == party)));
    }

    [Fact]
    public async Task Every_gst_register_and_summary_loads_its_table_on_a_shop_with_bills()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var (from, to, today) = await ThisMonthAsync(app);
        // The quarter's first month: for month 5, (5 − 1) / 3 × 3 + 1 = 4.
        var quarter = new DateOnly(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
        var failed = new List<string>();
        // The returns are read for whole months, CMP-08 for a whole quarter.
        foreach (var key in GstReports.Keys)
        {
            var vm = new ReportViewModel(app) { Session = owner, From = from, To = to };
            // CMP-08 alone is given the whole quarter, from its first day to the day before three
            // months later.
            if (key == "gst-cmp08") (vm.From, vm.To) = (Dates.Show(quarter), Dates.Show(quarter.AddMonths(3).AddDays(-1)));
            await vm.LoadAsync(key);
            if (vm.Table is null) failed.Add($"{key}: {vm.Status}");
        }
        Assert.Empty(failed);
    }

    [Fact]
    public async Task A_cashier_is_refused_the_cost_reports_but_reads_the_days_sales_and_a_report_exports_to_csv()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        await app.Setup.AddUserAsync(owner, "Raju", "raju", "Counter#2026", UserRole.Cashier);
        var cashier = await app.Setup.SignInAsync("raju", "Counter#2026");
        foreach (var key in new[] { "daybook", "purreg", "supdues", "items" })
        {
            var refused = new ReportViewModel(app) { Session = cashier };
            await refused.LoadAsync(key);
            // Each of these reports loads no table and gives the cashier CostRule.ReportRefused.
            Assert.Equal((null, CostRule.ReportRefused), (refused.Table, refused.Status));
        }
        var vm = new ReportViewModel(app) { Session = cashier };
        await vm.LoadAsync("daily");
        var file = await vm.ExportCsvAsync(Path.Combine(app.Paths.DataDir, "csv"));
        var lines = File.ReadAllLines(file);
        Assert.StartsWith("Date,Bills,Sales", lines[0]);
        // Today's row holds the 2 bills and their 328 in sales.
        Assert.Contains(lines, l => l.Contains(",2,") && l.Contains("328"));
    }

    /// <summary>A clock stopped at 00:15 in the shop, 18:45 UTC the day before.</summary>
    private sealed class QuarterPastMidnight : IClock
    {
        /// <summary>
        /// Set once at construction, so the clock never moves: the UTC day's midnight plus 18.75
        /// hours.
        /// </summary>
        public DateTime UtcNow { get; } = DateTime.UtcNow.Date.AddHours(18.75);
    }

    [Fact]
    public async Task F7_on_a_user_in_the_users_page_opens_the_login_history_of_that_user_only()
    {
        // Signed in at 00:15 in the shop, when the UTC day is still the day before.
        var app = new AppServices(Shops.NewFolder(), new QuarterPastMidnight());
        await app.StartAsync();
        await app.Setup.InitialiseAsync(Shops.Request());
        var owner = await app.Setup.SignInAsync(Shops.Owner, Shops.Secret);
        await app.Setup.AddUserAsync(owner, "Asha", "asha", "4827", UserRole.Cashier);
        var cashier = await app.Setup.SignInAsync("asha", "4827");
        var users = new UsersViewModel(app, owner);
        await users.LoadAsync();
        // F7 on the cashier's row gives the route the users page would hand to the shell.
        var route = UsersViewModel.Opens(new KeyInput(K.F7), users.Users.Single(u => u.Username == "asha"))!.Value;
        // The users page hands the route to the shell, and the report screen opens on its text.
        var shell = new ReportShellViewModel(app, owner);
        await shell.OpenAsync(route.Screen, route.Arg ?? "");
        // The route's text fills the box's operator field with that one user.
        Assert.Equal("asha", shell.Box!.Fields.Single(f => f.Option.Name == "operator").Value);
        Assert.True(await shell.EnterAsync());
        var signin = Assert.Single(Assert.Single(shell.Levels).Table!.Rows);
        // The sign-in is dated on the shop's day at 00:15, not the UTC day before.
        Assert.Equal(((object?)FinancialYear.Today(app.Clock, await app.TimeZoneAsync()), (object?)"00:15", (object?)"asha"),
            (signin.Cells[0], signin.Cells[1], signin.Cells[2]));
        // The history is the owner's alone: a cashier who opens it is refused.
        var refused = new ReportViewModel(app) { Session = cashier };
        await refused.LoadAsync("logins");
        Assert.Equal((null, "Login history needs Owner permission. Ask the owner to sign in."), (refused.Table, refused.Status));
    }

    [Fact]
    public async Task The_cash_above_box_refuses_a_negative_amount_and_lists_only_the_cash_bills_at_or_over_the_amount()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var shell = new ReportShellViewModel(app, owner);
        await shell.OpenAsync("cash.above");
        var box = shell.Box!;
        Assert.Equal(ReportBoxKind.Options, box.Kind);
        var amount = box.Fields.Single(f => f.Option.Name == "amount");
        amount.Value = "-5";
        Assert.True(await shell.EnterAsync());
        // A negative amount leaves the box open with its message and opens no level.
        Assert.Equal("Type the amount in figures, e.g. 50000.", box.Status);
        Assert.Empty(shell.Levels);

        amount.Value = "200";
        Assert.True(await shell.EnterAsync());
        Assert.Null(shell.Box);
        var level = Assert.Single(shell.Levels);
        var bill = Assert.Single(level.Table!.Rows);
        // Only the 210 cash bill reaches 200; the 118 bill falls below it.
        Assert.Equal(("Cash", "Sale", (object?)210m), (bill.Cells[1], bill.Cells[3], bill.Cells[4]));
    }

    [Fact]
    public async Task Todays_gross_profit_gives_each_bills_margin_and_the_stock_ledger_walks_the_items_balance()
    {
        var (app, owner, rice, _) = await ShopWithBillsAsync();
        var gp = await ReadAsync(app, owner, "grossprofit");
        // Each bill's sale, cost and margin: rice 200 less 160 is 40, oil 100 less 90 is 10.
        Assert.Equal([(200m, 160m, 40m), (100m, 90m, 10m)], gp.Rows.Select(r => ((decimal)r.Cells[3]!, (decimal)r.Cells[4]!, (decimal)r.Cells[5]!)).ToList());
        // The total margin is 50, and 50 / 300 is 16.67 as the percentage.
        Assert.Equal((50m, 16.67m), ((decimal)gp.Totals![5]!, Convert.ToDecimal(gp.Totals[6])));

        var vm = new ReportViewModel(app) { Session = owner, ProductId = rice };
        await vm.LoadAsync("stockledger");
        // The rice's balance walks 0, then 50 in stock, then 48 after the 2 sold.
        Assert.Equal([(object?)0m, 50m, 48m], vm.Table!.Rows.Select(r => r.Cells[5]).ToList());
    }

    [Fact]
    public async Task A_party_ledger_asks_its_dates_and_opens_on_the_running_balance_of_the_credit_bill()
    {
        var (app, owner, _, party) = await ShopWithBillsAsync();
        var oil = app.Index.Search("Sunflower", 5, false, false)[0].Id;
        // 2 × 118 = 236 goes on credit to the customer.
        var bill = await SellAsync(app, owner, oil, 2, party, TenderMode.Credit);
        var shell = new ReportShellViewModel(app, owner);
        await shell.OpenAsync("ledger", "", party);
        Assert.Equal((ReportBoxKind.Ledger, "Ledger: Anil Traders"), (shell.Box?.Kind, shell.Box?.Title));
        Assert.True(await shell.EnterAsync());
        var ledger = Assert.Single(shell.Levels);
        var last = ledger.Shown[ledger.Index];
        // The ledger opens with its cursor on the last row, the credit bill.
        Assert.Equal(ledger.Shown.Count - 1, ledger.Index);
        // That row shows the bill's 236 and a running balance of 236.
        Assert.Equal(("Sale " + bill.DocNo, (object?)236m, (object?)236m), (last.Cells[2], last.Cells[3], last.Cells[5]));
    }

    [Fact]
    public async Task The_balance_sheet_drills_into_a_group_and_down_to_a_ledger_and_esc_comes_back()
    {
        var (app, owner, _, _) = await ShopWithBillsAsync();
        var vm = new StatementViewModel(app);
        await vm.LoadAsync("bs");
        // Right moves the cursor to the right-hand side of the balance sheet.
        Assert.Equal("right", await vm.KeyAsync(new KeyInput(K.Right)));
        vm.Index = vm.RightRows.ToList().FindIndex(c => c.Row?.GroupId is not null && c.Text.Contains("Current Assets"));
        Assert.Equal("drill", await vm.KeyAsync(new KeyInput(K.Enter)));
        Assert.Equal("group", vm.Kind);
        Assert.Equal("328.00", vm.LeftRows.Single(c => c.Text.Trim() == "Cash-in-hand").Amount);
        vm.Index = vm.LeftRows.ToList().FindIndex(c => c.Text.Trim() == "Cash-in-hand");
        Assert.Equal("drill", await vm.KeyAsync(new KeyInput(K.Enter)));
        // Inside cash-in-hand, the ledger row with code 1000 is picked.
        vm.Index = vm.LeftRows.ToList().FindIndex(c => c.Row?.LedgerCode == "1000");
        Assert.Equal("ledger", await vm.KeyAsync(new KeyInput(K.Enter)));
        Assert.Equal("1000", vm.Book?.Code);
        Assert.Equal("back", await vm.KeyAsync(new KeyInput(K.Esc)));
        Assert.Equal("back", await vm.KeyAsync(new KeyInput(K.Esc)));
        // Two Escs come back through the ledger and the group to the balance sheet, still on the
        // right side.
        Assert.Equal(("bs", 1), (vm.Kind, vm.Side));
    }
}
