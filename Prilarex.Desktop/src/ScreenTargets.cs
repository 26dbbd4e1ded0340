using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// The step from a menu target (<see cref="ShellViewModel.Menus"/>, the home jobs, the hot keys,
/// the report menus, a screen's own link) to the Desktop screen that serves it, with the key
/// hints its bar shows. Who may open a target is decided before this, by
/// <see cref="ShellViewModel.Refusal"/>.
/// </summary>
public static class ScreenTargets
{
    /// <summary>The screen for the target and its key hints (null: the screen's own table's), or null when no screen serves it.</summary>
    public static (Screen Screen, IReadOnlyList<KeyHint>? Hints)? Make(ShellWindow win, string target, object? arg)
    {
        var shell = win.Vm;
        var app = shell.App;
        var s = shell.Session!;
        // "report:daybook" and the like name the report after the colon; the same for statements and report menus.
        if (target.StartsWith("report:", StringComparison.Ordinal))
            return (new ReportScreen(win, app, s, target["report:".Length..], arg ?? ""), ReportScreen.Hints);
        if (target.StartsWith("statement:", StringComparison.Ordinal))
            return (new StatementScreen(win, app, s, target["statement:".Length..]), null);
        if (target.StartsWith("menu:", StringComparison.Ordinal))
            return ReportMenus.Find(target["menu:".Length..]) is { } menu
                ? (new ReportMenuScreen(win, menu, s), null)
                : null;
        switch (target)
        {
            // Masters
            case "items": return (new ItemsScreen(win, app, s), null);
            // A scheme is set in the item form ("Free scheme"), opened from the item list.
            case "schemes": return (new ItemsScreen(win, app, s), null);
            case "parties-c": return (new PartiesScreen(win, app, s, PartyKind.Customer), null);
            case "parties-s": return (new PartiesScreen(win, app, s, PartyKind.Supplier), null);
            case "ledgers": return (new LedgersScreen(win, app, s), BookKeys.Hints(LedgersViewModel.Keys));
            case "groups": return (new GroupsScreen(win, app, s), BookKeys.Hints(GroupsViewModel.Keys));
            case "labels": return (new LabelsScreen(app, s, arg as IndexedProduct), null);
            case "opening": return (new OpeningScreen(app, s), null);
            case "users": return (new UsersScreen(win, app, s), null);
            case "shop": return (new ShopDetailsScreen(app, s, win.StoreSaved), null);
            case "settings": return (new SettingsScreen(app, s, win.PolicySaved), null);
            // The pages Control Room also opens by name.
            case HomePanel.FindSettingScreen: return (new SettingsScreen(app, s, win.PolicySaved, ControlRoom.SearchPage), null);
            case "terms": return (new SettingsScreen(app, s, win.PolicySaved, ControlRoom.TermsPage), null);
            case "bankdetails": return (new SettingsScreen(app, s, win.PolicySaved, ControlRoom.BankPage), null);
            case "powers": return (new SettingsScreen(app, s, win.PolicySaved, ControlRoom.PowersPage), null);
            case "freeze": return (new FreezeDataScreen(app, s), null);
            case "gst-bulk": return (new GstBulkScreen(app, s), GstBulkViewModel.Hints);
            case "party-gst": return (new PartyGstScreen(app, s), PartyGstViewModel.Hints);

            // Transactions
            case "sale": return (new BillingScreen(win, shell), null);
            case "touch": return (new TouchScreen(win, shell), null);
            case "held":
            {
                // The held bills are the sale bill's own list (Alt+R there), so the bill opens on it.
                var bill = new BillingScreen(win, shell);
                // Once only: Loaded comes again each time the bill is shown after another screen.
                System.Windows.RoutedEventHandler? once = null;
                once = async (_, _) => { bill.Loaded -= once; await bill.Vm.KeyAsync(KeyInput.AltOf('R')); };
                bill.Loaded += once;
                return (bill, null);
            }
            case "billlist": return (new BillListScreen(win, app, s), null);
            case "billlist:modify": return (new BillListScreen(win, app, s, modify: true), BillListViewModel.ModifyHints);
            case "purchaselist:modify": return (new BillListScreen(win, app, s, modify: true, purchases: true), BillListViewModel.ModifyHints);
            case "challan": return (new ChallanScreen(app, s, false), ChallanViewModel.Hints);
            case "counter-challan": return (new ChallanScreen(app, s, true), ChallanViewModel.Hints);
            case "challans": return (new ChallansScreen(win, app, s), ChallanListViewModel.Hints);
            case "return": return (new ReturnScreen(win, app, s, null, null!, false, null), ReturnViewModel.HintsFor(false));
            case "purchase": return (new PurchaseScreen(win, app, s, shell.Policy.EnableBatches), null);
            case "purchase-return": return (new PurchaseReturnScreen(app, s), null);
            // Stock adjustment is Add/less stock (Insert) on the item the stock list stands on.
            case "stock": return (new StockScreen(win, app, s), null);
            case "count": return (new CountScreen(app, s), null);
            case "deliveries": return (new DeliveriesScreen(app, s), null);

            // Accounts
            case "receipt": return Voucher(app, s, VoucherKind.Receipt);
            case "payment": return Voucher(app, s, VoucherKind.Payment);
            case "expense": return Voucher(app, s, VoucherKind.Expense);
            case "contra": return Voucher(app, s, VoucherKind.Contra);
            case "journal": return Voucher(app, s, VoucherKind.Journal);
            case "debit-note": return (new NoteScreen(app, s, true), NoteScreen.Hints);
            case "credit-note": return (new NoteScreen(app, s, false), NoteScreen.Hints);
            case "vouchers": return (new VoucherMenuScreen(win), VoucherMenuScreen.Hints);
            case "bank": return (new BankScreen(app, s), null);
            case "single-entry": return (new SingleEntryScreen(win, app, s), null);
            case "shift-shortage": return (new ShiftShortageScreen(app, s), ShiftShortageScreen.Hints);
            case "narration": return (new NarrationScreen(app, s), NarrationScreen.Hints);
            case "gst-payment": return (new GstVoucherScreen(app, s, false), GstVoucherScreen.Hints);
            case "gst-refund": return (new GstVoucherScreen(app, s, true), GstVoucherScreen.Hints);

            // Books and stocks: a ledger or stock ledger named by its link opens as a report; from
            // the menu the party or item is chosen first.
            case "ledger":
                return arg is null
                    ? (new PartiesScreen(win, app, s, null, ShellViewModel.ChooseFirst(target)), PartiesScreen.LedgerHints)
                    : (new ReportScreen(win, app, s, target, arg), ReportScreen.Hints);
            case "stockledger":
                return arg is null
                    ? (new StockScreen(win, app, s, ShellViewModel.ChooseFirst(target)), null)
                    : (new ReportScreen(win, app, s, target, arg), ReportScreen.Hints);
            case "stock-report": return (new StockScreen(win, app, s), null);
            case "dayclose": return (new DayCloseScreen(app, s), null);

            // GST
            case "gstr1": return (new Gstr1Screen(win, app, s), Gstr1ViewModel.Hints);
            case "gstr3b": return (new Gstr3bScreen(win, app, s), Gstr3bViewModel.Hints);
            case "gstr2": return (new Gstr2Screen(win, app, s), Gstr2ViewModel.Hints);
            case "gst-settings": return (new GstrSettingsScreen(app, s), GstrSettingsViewModel.Hints);

            // Utilities
            case "backup": return (new SupportScreen(app, s, backupOnly: true), null);
            case "restore": return (new SupportScreen(app, s, restore: true), null);
            case "support": return (new SupportScreen(app, s), null);
            case "printer": return (new PrinterScreen(app, s, shell), null);
            case "connect": return (new ConnectScreen(app, s), null);
            case "import": return (new DataImportExportScreen(win, app, s), DataImportExportViewModel.Hints);
            case "licence-info": return (new LicenceInfoScreen(app, s), null);

            // Help & shortcuts
            case "company": return (new CompanyListScreen(win, shell, CompanyListMode.Change), CompanyListViewModel.HintsFor(CompanyListMode.Change));
            case "year": return (new CompanyListScreen(win, shell, CompanyListMode.Year), CompanyListViewModel.HintsFor(CompanyListMode.Year));
            case "billprofit": return (new BillProfitScreen(win, app, s), BillProfitViewModel.Hints);
            case "billstatus": return (new BillStatusScreen(win, app), BillStatusViewModel.Hints);
            case "partylist": return (new PartyListScreen(win, app, s), null);
            case "calendar": return (new CalendarScreen(win, shell), null);
            case "switchover": return (new SwitchOverScreen(shell, to => win.Go(to)), SwitchOverViewModel.Hints);
            case "about": return (new AboutScreen(win, app, s), null);
        }
        // The GST registers, the operator reports and the unchecked vouchers are reports under
        // their own names.
        return ReportViewModel.Titles.ContainsKey(target)
            ? (new ReportScreen(win, app, s, target, arg ?? ""), ReportScreen.Hints)
            : null;
    }

    private static (Screen, IReadOnlyList<KeyHint>?) Voucher(AppServices app, Session s, VoucherKind kind) =>
        (new VoucherScreen(app, s, kind), VoucherScreen.HintsFor(kind));
}
