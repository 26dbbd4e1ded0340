/*
 * Lays out three separate forms: opening stock for one item, an opening balance for a customer or
 * supplier, and cash in the drawer. Each form is posted by its own button, or by the save key
 * while keyboard focus is inside that form. The view model does the posting and is also the
 * DataContext the named boxes bind to. After a post, the field that the model names in Missing
 * gets focus. The party list is filled on Loaded, customers first, then suppliers.
 */
using System.Windows;
using System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

// Enter opening stock, balances (customers and suppliers) and a cash balance.
public sealed class OpeningScreen : Screen
{
    private readonly ComboBox item;
    private readonly Dictionary<string, TextBox> lotBoxes;
    private readonly ComboBox party;
    private readonly Grid stock, balance, cash;
    private readonly OpeningViewModel vm;
    public OpeningScreen(AppServices app, Session s)
    {
        vm = new OpeningViewModel(app, s);
        DataContext = vm;
        Table = ScreenKeys.Opening;
        // The item list is loaded once from an empty search capped at 5000 products, and every
        // selection change is pushed to vm.Product at once.
        item = Ui.NameItems(new ComboBox { Width = 300, IsEditable = true, DisplayMemberPath = "Name", ItemsSource = app.Index.Search("", 5000) });
        item.SelectionChanged += (_, _) => vm.Product = item.SelectedItem as IndexedProduct;
        party = Ui.NameItems(new ComboBox { Width = 300, IsEditable = true, DisplayMemberPath = "Name" });
        var panel = new StackPanel { Margin = new Thickness(10) };
        panel.Children.Add(Ui.Text("OPENING STOCK & BALANCES (cut-over)", 18, true, Ui.Header));
        panel.Children.Add(Ui.Text("Use Utilities › Data Import / Export for many items. Opening stock value goes to stock; do not also enter it as an account total.", 12, false, Ui.Muted));
        // Keyed by the same names the view model reports in Missing, so StockNowAsync can focus
        // the box it names. Qty and Cost are not in the map, so they are never refocused this way.
        lotBoxes = new Dictionary<string, TextBox>
        {
            ["Mrp"] = Ui.Box("Mrp", 100, true), ["SaleRate"] = Ui.Box("SaleRate", 100, true),
            ["Mfg"] = Ui.Box("Mfg", 110, false),
        };
        stock = Ui.Form(("Item", item), ("Quantity (base unit)", Ui.Box("Qty", 100, true)),
            ("Cost per unit", Ui.Box("Cost", 100, true)), ("MRP", lotBoxes["Mrp"]),
            ("Sale rate (another MRP only)", lotBoxes["SaleRate"]), ("Mfg date (optional)", lotBoxes["Mfg"]));
        panel.Children.Add(stock);
        panel.Children.Add(Ui.Left(Ui.Btn("Post opening stock", async () => await StockNowAsync(), true)));
        balance = Ui.Form(("Customer / supplier", party),
            ("Balance (customer owes / we owe supplier)", Ui.Box("Balance", 120, true)));
        panel.Children.Add(balance);
        panel.Children.Add(Ui.Left(Ui.Btn("Post opening balance", async () => await BalanceNowAsync(), true)));
        cash = Ui.Form(("Cash in drawer at cut-over", Ui.Box("Cash", 120, true)));
        panel.Children.Add(cash);
        panel.Children.Add(Ui.Left(Ui.Btn("Post opening cash", async () => await vm.CashAsync(), true)));
        panel.Children.Add(Ui.StatusLine(vm));
        Content = new ScrollViewer { Content = panel };
        Keys = async k =>
        {
            if (k.Key == K.Esc) { Close(); return true; }
            // Only a save key reaches the forms. The form holding keyboard focus picks the post,
            // and outside all three forms the key stays unhandled.
            if (!Ui.SavesForm(k)) return false;
            if (stock.IsKeyboardFocusWithin) { await StockNowAsync(); return true; }
            if (balance.IsKeyboardFocusWithin) { await BalanceNowAsync(); return true; }
            if (cash.IsKeyboardFocusWithin) { await vm.CashAsync(); return true; }
            return false;
        };
        Loaded += async (_, _) =>
        {
            // Up to 2000 of each kind, fetched one search after the other.
            var customers = await app.Catalog.SearchPartiesAsync(PartyKind.Customer, "", 2000);
            var suppliers = await app.Catalog.SearchPartiesAsync(PartyKind.Supplier, "", 2000);
            party.ItemsSource = customers.Concat(suppliers).ToList();
        };
    }
    private async Task StockNowAsync()
    {
        await vm.StockAsync();
        // "Product" maps to the item combo; any other Missing value is looked up among the lot
        // boxes, and an unknown name focuses nothing.
        if (vm.Missing == "Product") Ui.FocusBox(item);
        else if (lotBoxes.TryGetValue(vm.Missing, out var box)) Ui.FocusBox(box);
    }
    private async Task BalanceNowAsync()
    {
        // Unlike the item, the party is read from the combo only when posting.
        vm.Party = party.SelectedItem as Party;
        await vm.PartyAsync();
        if (vm.Missing == "Party") Ui.FocusBox(party);
    }
}
