/*
 * Builds the shop details form over ShopDetailsViewModel, loading the stored values when the
 * screen appears. The button and the keyboard both save through one DoSave path. A successful save
 * calls the caller's saved callback. A failed save focuses the name, GSTIN or state-code box when
 * the view model names that field in Missing. Esc closes the screen, and Ctrl+W or any key
 * Ui.SavesForm accepts saves it.
 */
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>The shop details & GST screen: what prints on every bill — name, address, phone,
/// GST registration, e-mail and licences.</summary>
public sealed class ShopDetailsScreen : Screen
{
    public ShopDetailsScreen(AppServices app, Data.Session s, System.Action saved)
    {
        var vm = new ShopDetailsViewModel(app, s);
        DataContext = vm;
        Table = ScreenKeys.ShopDetails;

        // Only these three boxes are kept in variables because DoSave needs them to move focus.
        // The other boxes are created inline in the forms.
        var name = Ui.Box("Name", 320);
        var gstin = Ui.Box("Gstin", 200);
        var state = Ui.Box("StateCode", 60);

        async Task DoSave()
        {
            // On success only the callback runs. Otherwise Missing chooses a box, and any other
            // value, null included, falls to _ and focuses nothing.
            if (await vm.SaveAsync()) { saved(); return; }
            (vm.Missing switch { "Name" => name, "Gstin" => gstin, "StateCode" => state, _ => null })?.Focus();
        }

        var panel = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(16),
            MaxWidth = 760,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        panel.Children.Add(Ui.Text("SHOP DETAILS & GST", 18, true, Ui.Header));
        var hint = Ui.Text("These print on every bill, from the next bill on.", 12, false, Ui.Muted);
        hint.TextWrapping = System.Windows.TextWrapping.Wrap;
        hint.Margin = new System.Windows.Thickness(0, 4, 0, 8);
        panel.Children.Add(hint);
        panel.Children.Add(Ui.Form(
            ("Shop name", name),
            ("Address", Ui.Box("Address", 320)),
            ("Phone", Ui.Box("Phone", 160)),
            ("GST registration", Ui.Combo(vm.Regimes, "Regime", 180)),
            ("GSTIN (blank if none)", gstin),
            ("State code (e.g. 08)", state)));
        var licences = Ui.Text("E-MAIL AND LICENCES", 13, true, Ui.Header);
        licences.Margin = new System.Windows.Thickness(0, 12, 0, 4);
        panel.Children.Add(licences);
        panel.Children.Add(Ui.Form(
            ("E-mail", Ui.Box("Email", 280)),
            ("Drug licence no.", Ui.Box("DrugLicenceNo", 240)),
            ("Drug licence valid till (dd-mm-yyyy)", Ui.Box("DrugLicenceExpiry", 110)),
            ("Food licence (FSSAI) no.", Ui.Box("FoodLicenceNo", 180)),
            ("Food licence valid till (dd-mm-yyyy)", Ui.Box("FoodLicenceExpiry", 110)),
            ("Jurisdiction (city)", Ui.Box("Jurisdiction", 200))));
        // Both the button and the key handler go through DoSave, so they behave the same on
        // failure.
        var save = Ui.Btn("Save (Ctrl+W)", async () => await DoSave(), true);
        save.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        save.Margin = new System.Windows.Thickness(6, 10, 0, 6);
        panel.Children.Add(save);
        var status = Ui.StatusLine(vm);
        status.TextWrapping = System.Windows.TextWrapping.Wrap;
        panel.Children.Add(status);
        var scroll = new System.Windows.Controls.ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        };
        Content = scroll;

        // Returning true marks the key as handled. False lets it pass on, which is how Tab still
        // moves between fields.
        Keys = async k =>
        {
            if (k.Key == K.Esc) { Close(); return true; }
            // Tab is left to walk through the fields; && binds before ||, so Ctrl is checked only
            // for the W combination.
            if (k.Key == K.Char && k.Ctrl && k.Ch == 'W' || Ui.SavesForm(k))
            {
                await DoSave();
                return true;
            }
            return false;
        };
        // Focus waits until LoadAsync finishes, so the caret goes to the end of the loaded name.
        // For example, a 12-character name puts CaretIndex at 12, ready for appending.
        Loaded += async (_, _) =>
        {
            await vm.LoadAsync();
            name.Focus();
            name.CaretIndex = name.Text.Length;
        };
    }
}
