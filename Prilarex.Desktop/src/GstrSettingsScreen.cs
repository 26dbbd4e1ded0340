/*
 * Builds the GSTR settings form over GstrSettingsViewModel. The controls are made up front, but
 * the form rows are laid out only after the view model has loaded, because the loaded registration
 * decides whether the composition rate or the quarterly choice is shown. Ctrl+W saves through the
 * view model; when the save is refused, the boxes map moves focus to the control named by
 * vm.Field. Esc closes the screen.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// GSTR Settings: whether this shop files GSTR-1 and GSTR-3B every quarter
/// (QRMP) instead of every month, the composition GST rate, and the CA's name,
/// firm and contact. The registration (Regular, Composition or Unregistered;
/// GSTIN; state) is changed in Masters › Shop details & GST.
/// </summary>
public sealed class GstrSettingsScreen : Screen
{
    public GstrSettingsScreen(AppServices app, Data.Session s)
    {
        var vm = new GstrSettingsViewModel(app, s);
        DataContext = vm;

        var quarterly = Ui.Check(
            "Quarterly (QRMP): GSTR-1 and GSTR-3B every quarter, tax paid every month",
            "Quarterly");
        var rate = Ui.Box("CompositionRate", 60, true);
        var name = Ui.Box("CaName", 260);
        var firm = Ui.Box("CaFirm", 320);
        var phone = Ui.Box("CaPhone", 150);
        var email = Ui.Box("CaEmail", 260);
        // Maps the field names matched against vm.Field after a refused save to their controls;
        // the check box is keyed "Filing", not by its bound property name.
        var boxes = new Dictionary<string, Control>
        {
            ["Filing"] = quarterly, ["CompositionRate"] = rate,
            ["CaName"] = name, ["CaFirm"] = firm,
            ["CaPhone"] = phone, ["CaEmail"] = email,
        };

        var words = Ui.Bound("Words", 13);
        words.TextWrapping = TextWrapping.Wrap;
        words.MaxWidth = 760;

        var panel = new StackPanel { Margin = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(Ui.Text("GSTR SETTINGS", 18, true, Ui.Header));

        // Runs once, after LoadAsync. Composition shops get the rate row, other registered shops
        // get the quarterly row, and unregistered shops get neither. When vm.CanSave is false,
        // each text box is then made read-only and the check box is disabled.
        void Build()
        {
            var rows = new List<(string, UIElement)>
            {
                ("Registration", Ui.Bound("Registration", 13, bold: true)),
            };
            if (vm.IsComposition) rows.Add(("Composition GST %", rate));
            else if (vm.IsRegistered) rows.Add(("Returns", quarterly));
            rows.Add(("CA's name", name));
            rows.Add(("CA's firm", firm));
            rows.Add(("CA's mobile", phone));
            rows.Add(("CA's email", email));
            panel.Children.Add(Ui.Form(rows.ToArray()));
            panel.Children.Add(words);
            panel.Children.Add(Ui.Text(
                "The registration (Regular, Composition or Unregistered; GSTIN; state) is changed in "
                    + "Masters › Shop details & GST.", 12, fg: Ui.Muted));
            panel.Children.Add(Ui.StatusLine(vm));
            foreach (var c in boxes.Values)
            {
                if (c is TextBox box) box.IsReadOnly = !vm.CanSave;
                else c.IsEnabled = vm.CanSave;
            }
        }

        var scroll = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Content = scroll;

        Keys = async k =>
        {
            // Ctrl+W saves from any field.
            if (k.Key == K.Char && k.Ctrl && k.Ch == 'W')
            {
                if (!await vm.SaveAsync())
                {
                    if (vm.Field is not null && boxes.TryGetValue(vm.Field, out var box)) box.Focus();
                }
                return true;
            }
            if (k.Key == K.Esc) { Close(); return true; }
            return false;
        };

        // WPF raises Loaded again each time the element is re-attached; the flag stops a repeat
        // from loading again and appending a second copy of the form to the panel.
        var built = false;
        Loaded += async (_, _) =>
        {
            if (built) return;
            built = true;
            await vm.LoadAsync();
            Build();
            name.Focus();
        };
    }
}
