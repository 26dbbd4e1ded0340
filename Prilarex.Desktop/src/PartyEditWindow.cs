/*
 * Builds a modal dialog that creates or edits one customer or supplier, with every input bound to
 * a PartyEditViewModel. The constructor lays out labelled rows, then loads the record once the
 * window is loaded. The Save button and the save key both go through one guarded DoSave routine. A
 * successful save records the name and id on the window and closes it with DialogResult true. A
 * failed save moves focus to the control for the field the view model reports; Esc or Cancel
 * closes with false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Create or edit a customer/supplier as a pop-up.
/// Save/Cancel buttons as well as the save key and Esc.
/// </summary>
public sealed class PartyEditWindow : Window
{
    /// <summary>
    /// Set only after a successful save, so it stays empty when the dialog is cancelled.
    /// </summary>
    public string SavedName { get; private set; } = "";
    /// <summary>
    /// Stays null unless SaveAsync returns an id.
    /// </summary>
    public Guid? SavedId { get; private set; }

    /// <summary>
    /// kind picks the title and the opening-balance hint text, and a null id means a new party. The
    /// prefill values are not applied here; they go to LoadAsync once the window has loaded.
    /// </summary>
    public PartyEditWindow(AppServices app, Session s, Prilarex.Data.PartyKind kind, Guid? id, string? prefill = null, string prefillAddress = "", string prefillState = "")
    {
        var vm = new PartyEditViewModel(app, s, kind);
        DataContext = vm;
        Title = kind == PartyKind.Customer ? "Customer" : "Supplier";
        Width = 620;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var name = Ui.Box(nameof(vm.Name), 300);
        var phone = Ui.Box(nameof(vm.Phone), 140);
        var phone2 = Ui.Box(nameof(vm.Phone2), 140);
        var address = Ui.Box(nameof(vm.Address), 360);
        var area = Ui.Box(nameof(vm.Area), 200);
        var route = Ui.Box(nameof(vm.Route), 200);
        var regType = Ui.Combo(PartyEditViewModel.RegTypes, nameof(vm.RegType), 160);
        var gstin = Ui.Box(nameof(vm.Gstin), 180);
        var stateCode = Ui.Box(nameof(vm.StateCode), 50);
        var stateName = Ui.Bound(nameof(vm.StateName));
        stateName.Foreground = Ui.Muted;
        var email = Ui.Box(nameof(vm.Email), 260);
        var limit = Ui.Box(nameof(vm.CreditLimit), 100, numeric: true);
        var days = Ui.Box(nameof(vm.CreditDays), 60, numeric: true);
        var rate = Ui.Box(nameof(vm.RateLevel), 40);
        var open = Ui.Box(nameof(vm.OpeningBalance), 110, numeric: true);
        var openCr = Ui.Combo(new[] { "Dr", "Cr" }, nameof(vm.OpeningDrCr), 60);
        var error = Ui.Bound(nameof(vm.Error), 13, true);
        error.Foreground = Ui.ErrorBrush;
        error.TextWrapping = TextWrapping.Wrap;
        error.MaxWidth = 580;

        var statePanel = new WrapPanel();
        statePanel.Children.Add(stateCode);
        statePanel.Children.Add(stateName);

        var all = new List<(string, UIElement)>
        {
            ("Name", name),
            ("Mobile", phone),
            ("Mobile 2", phone2),
            ("Address", address),
            ("Area", area),
            ("Route", route),
            ("GST registration", regType),
            ("GSTIN", gstin),
            ("State code", statePanel),
            ("E-mail", email),
            ("Credit limit (0 = none)", limit),
            ("Credit days (0 = none)", days),
            ("Rate level (blank = sale rate, A, B, C)", rate),
        };
        // Only a new party gets the opening-balance row; for an existing one, the footer text at
        // the end points the user to Masters instead.
        if (id is null)
        {
            var openPanel = new WrapPanel();
            openPanel.Children.Add(open);
            openPanel.Children.Add(openCr);
            openPanel.Children.Add(Ui.Text(
                kind == PartyKind.Customer ? "Dr = the customer owes the shop" : "Cr = the shop owes the supplier",
                12, false, Ui.Muted));
            all.Add(("Opening balance", openPanel));
        }
        all.Add(("Active", Ui.Check("", nameof(vm.Active))));

        var panel = new StackPanel { Margin = new Thickness(10) };
        panel.Children.Add(Ui.Form(all.ToArray()));
        panel.Children.Add(error);

        // Maps view-model property names to their controls so that a failed save can focus the
        // field named by vm.ErrorField. A name with no entry here, such as Active, focuses
        // nothing.
        var boxes = new Dictionary<string, Control>
        {
            [nameof(vm.Name)] = name,
            [nameof(vm.Phone)] = phone,
            [nameof(vm.Phone2)] = phone2,
            [nameof(vm.Address)] = address,
            [nameof(vm.Area)] = area,
            [nameof(vm.Route)] = route,
            [nameof(vm.RegType)] = regType,
            [nameof(vm.Gstin)] = gstin,
            [nameof(vm.StateCode)] = stateCode,
            [nameof(vm.Email)] = email,
            [nameof(vm.CreditLimit)] = limit,
            [nameof(vm.CreditDays)] = days,
            [nameof(vm.RateLevel)] = rate,
            [nameof(vm.OpeningBalance)] = open,
        };

        // Shared by the button and the key handler, so a save request that arrives while one is
        // still awaiting returns at once instead of saving twice.
        var saving = false;
        async Task DoSave()
        {
            if (saving) return;
            saving = true;
            // The finally block clears the flag even when SaveAsync throws, so the user can retry.
            try
            {
                var savedId = await vm.SaveAsync();
                // A non-null id means the record was stored; null is treated as a failed save.
                if (savedId is { } sid)
                {
                    SavedName = vm.Name;
                    SavedId = sid;
                    ShellWindow.Saved(Title + " saved: " + vm.Name.Trim());
                    // Setting DialogResult also closes the dialog.
                    DialogResult = true;
                }
                else if (boxes.GetValueOrDefault(vm.ErrorField) is { } b) b.Focus();
            }
            finally { saving = false; }
        }

        var saveButton = Ui.Btn("Save (PgDn)", async () => await DoSave(), primary: true);
        saveButton.MinWidth = 140;
        saveButton.Name = "SaveParty";
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4) };
        actions.Children.Add(saveButton);
        actions.Children.Add(Ui.Btn("Cancel (Esc)", () => DialogResult = false));
        panel.Children.Add(actions);
        var help = Ui.Text(PartyEditViewModel.HelpLine, 13, true);
        help.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(help);
        panel.Children.Add(Ui.Text(id is null ? "Enter on Save saves too."
            : "Enter on Save saves too. Opening balance: Masters › Opening stock & balances.", 12, false, Ui.Muted));
        Content = panel;

        Ui.FitScreen(this, true);
        // The load runs after the window is shown, and focus goes to Name only after the awaited
        // load finishes.
        Loaded += async (_, _) =>
        {
            await vm.LoadAsync(id, prefill, prefillAddress, prefillState);
            name.Focus();
        };
        // PreviewKeyDown sees keys before the focused control does, so the save key and Esc work
        // from any field. Keys that KeyMap cannot map are left alone.
        PreviewKeyDown += async (_, e) =>
        {
            if (KeyMap.From(e) is not { } key) return;
            if (PartyEditViewModel.IsSaveKey(key))
            {
                e.Handled = true;
                await DoSave();
            }
            else if (key.Key == K.Esc)
            {
                e.Handled = true;
                DialogResult = false;
            }
        };
    }
}
