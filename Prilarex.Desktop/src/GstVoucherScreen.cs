/*
 * Builds the entry screen for a GST payment or refund voucher on top of GstVoucherViewModel, with
 * a tax-period box, a bank or cash account changed with Space, a grid of tax heads, challan,
 * narration, totals and a save prompt. The controls bind to view-model paths by name, so these
 * strings must match its properties. Keys go through HandleAsync, which walks focus from period to
 * account to the first amount and sends the rest on to the controls. A save key, or Enter on the
 * narration, raises a confirmation prompt that takes every key until it is answered. Loading runs
 * on Loaded, and for a composition return it hides the IGST, Cess and set-off controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

public sealed class GstVoucherScreen : Screen
{
    public static readonly KeyHint[] Hints =
    {
        new("Enter", "Next"), new("Space (on bank/cash)", "Change"),
        new("F2–F9", "Standard narration"), new("End / PgDn / Ctrl+W", "Save"), new("Esc", "Back"),
    };

    /// <summary>
    /// Kept as a field because FocusDefault and a successful save both return focus here.
    /// </summary>
    readonly TextBox _period;

    public GstVoucherScreen(AppServices app, Data.Session s, bool refund)
    {
        var vm = new GstVoucherViewModel(app, s, refund);
        DataContext = vm;

        _period = Ui.Box("PeriodText", 100);
        AutomationProperties.SetAutomationId(_period, "GstPeriod");
        // The account is a focusable Border and not a text box, so it cannot be typed into;
        // HandleAsync toggles it on Space.
        var account = new Border { Child = Ui.Bound("AccountName", 15), Focusable = true, BorderBrush = Ui.Header, BorderThickness = new Thickness(1), Padding = new Thickness(6, 2, 6, 2) };
        AutomationProperties.SetAutomationId(account, "GstAccount");

        var challan = Ui.Box("Challan", 220);
        challan.MaxLength = 40;
        var narration = Ui.Box("Narration", 420);
        narration.MaxLength = 300;

        // One row per head: label, amount and, for a payment, the set-off from input credit.
        var heads = new Grid { Margin = new Thickness(6, 2, 6, 2) };
        // Column widths for the head label, the amount paid or refunded, and the set-off from
        // input credit.
        foreach (var w in new[] { 110.0, 150, 190 })
            heads.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(w) });

        // Controls collapsed for a composition (CMP-08) return.
        var notOnCmp08 = new List<UIElement>();

        // Adds Auto-height rows as needed. For example, placing an element at row 3 when two rows
        // exist first adds rows 2 and 3.
        void put(UIElement e, int row, int col)
        {
            while (heads.RowDefinitions.Count <= row)
                heads.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            Grid.SetRow(e, row);
            Grid.SetColumn(e, col);
            heads.Children.Add(e);
        }

        // Header labels, three columns per head row. Set-off is not shown for a refund.
        put(Ui.Text("Tax head", 12, bold: false, fg: Ui.Muted), 0, 0);
        put(Ui.Text(refund ? "Refunded" : "Paid in money", 12, bold: false, fg: Ui.Muted), 0, 1);
        if (!refund)
        {
            var setoff = Ui.Text("Set off from input credit", 12, bold: false, fg: Ui.Muted);
            put(setoff, 0, 2);
            notOnCmp08.Add(setoff);
        }

        // Each tuple holds the label, the binding path of the amount, and the binding path of the
        // set-off; a null set-off means that row gets no set-off box.
        var rows = new List<(string Head, string Amount, string? Setoff)>
        {
            ("CGST", "Cgst", "CgstCredit"),
            ("SGST", "Sgst", "SgstCredit"),
            ("IGST", "Igst", "IgstCredit"),
            ("Cess", "Cess", "CessCredit"),
        };
        // Only a refund has an Input GST row, so a refund shows five head rows and a payment four.
        if (refund) rows.Add(("Input GST", "Input", null));

        TextBox? first = null;
        // The loop index is named grid; rows go on screen at grid + 1 because row 0 holds the
        // header labels.
        for (int grid = 0; grid < rows.Count; grid++)
        {
            var (head, amount, setoff) = rows[grid];
            var lbl = Ui.Text(head, 14, bold: true);
            put(lbl, grid + 1, 0);
            var amt = Ui.Box(amount, 130, numeric: true);
            // Spaces are removed from the id, so "Input GST" becomes "GstInputGST".
            AutomationProperties.SetAutomationId(amt, "Gst" + head.Replace(" ", ""));
            // This ends up as the CGST amount box, where Enter from the account moves focus.
            first ??= amt;
            put(amt, grid + 1, 1);
            if (head == "IGST" || head == "Cess") { notOnCmp08.Add(lbl); notOnCmp08.Add(amt); }
            if (!refund && setoff != null)
            {
                var so = Ui.Box(setoff, 130, numeric: true);
                put(so, grid + 1, 2);
                notOnCmp08.Add(so);
            }
        }

        Ui.EnterMovesNext(heads);

        var prompt = Ui.Text("", 15, bold: true, fg: Ui.WarnBrush);
        // While true, HandleAsync gives every key to the save prompt.
        bool awaitingSave = false;

        var panel = new StackPanel();
        var hint = Ui.Bound("PeriodHint", 13, bold: false);
        hint.Foreground = Ui.Muted;
        hint.Margin = new Thickness(8, 2, 2, 2);
        AutomationProperties.SetAutomationId(hint, "GstPeriodWords");
        var periodRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        periodRow.Children.Add(_period);
        periodRow.Children.Add(hint);
        var title = Ui.Bound("Title", 18);
        title.Foreground = Ui.Header;
        panel.Children.Add(title);
        var dues = Ui.Bound("DuesText", 13);
        dues.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(dues);
        panel.Children.Add(Ui.Form(
            ("Tax period", periodRow),
            (refund ? "Received into (Space changes)" : "Paid from (Space changes)", account)));
        panel.Children.Add(heads);
        panel.Children.Add(Ui.Form(("Challan CPIN / CIN", challan), ("Narration", narration)));
        var totals = Ui.Bound("TotalsText", 14);
        AutomationProperties.SetAutomationId(totals, "GstTotals");
        panel.Children.Add(totals);
        panel.Children.Add(prompt);
        var save = Ui.Left(Ui.Btn("Save (End)", async () => await DoSaveAsync(), primary: true));
        // Kept out of the keyboard path so Enter never lands on it; it still saves when clicked.
        save.Focusable = false;
        panel.Children.Add(save);
        panel.Children.Add(Ui.StatusLine(vm));

        var sc = new ScrollViewer { Content = panel, Margin = new Thickness(10) };
        Content = sc;
        Keys = HandleAsync;
        Loaded += async (_, _) =>
        {
            // A second opening of the same screen keeps what was typed; only an empty box
            // means nothing has been loaded yet.
            if (vm.DuesText == "")
            {
                try
                {
                    await vm.LoadAsync();
                }
                catch (Exception x) when (x is Data.PrilarexException or IOException)
                {
                    vm.Status = x.Message;
                }
                // Runs even when loading failed, using vm.Composition as it then stands.
                if (vm.Composition) foreach (var e in notOnCmp08) e.Visibility = System.Windows.Visibility.Collapsed;
            }
            FocusDefault();
        };

        async Task DoSaveAsync()
        {
            // The prompt is cleared before saving, so a save that returns null leaves the user
            // back in the form with no prompt showing.
            awaitingSave = false;
            prompt.Text = "";
            var vno = await vm.SaveAsync();
            if (vno == null) return;
            // After a save, the shell reports the status and focus returns to the period box for
            // the next voucher.
            ShellWindow.Saved(vm.Status);
            _period.Focus();
        }

        void RequestSave()
        {
            awaitingSave = true;
            prompt.Text = "Save?   Enter = Save     N / Esc = No";
        }

        async Task<bool> HandleAsync(KeyInput k)
        {
            if (awaitingSave)
            {
                // Enter, the voucher save key, or Y or S in either case confirms.
                if (k.Key == K.Enter || VoucherViewModel.IsSaveKey(k) || (k.Key == K.Char && k.Ch is 'Y' or 'S' or 'y' or 's'))
                {
                    await DoSaveAsync();
                    return true;
                }
                if (k.Key == K.Esc || (k.Key == K.Char && k.Ch is 'N' or 'n'))
                {
                    awaitingSave = false;
                    prompt.Text = "";
                    return true;
                }
                // Any other key is swallowed while the prompt is up.
                return true;
            }

            if (k.Key == K.Esc)
            {
                // With unsaved input, Esc first asks; if the user declines, the screen stays open.
                if (vm.HasUnsavedInput && !LeaveWindow.Ask(this, vm.Leave)) return true;
                Close();
                return true;
            }

            // With NumLock off, the key is left unhandled, before the save-key and navigation
            // checks run.
            if (k.NumLockOff) return false;

            if (Ui.IsSaveKey(k))
            {
                RequestSave();
                return true;
            }

            if (_period.IsKeyboardFocused && k.Key == K.Enter && !k.Shift)
            {
                // An empty PeriodWords keeps focus on the period box and shows the expected
                // format, which is a quarter or a month depending on Composition.
                if (vm.PeriodWords == "")
                {
                    vm.Status = vm.Composition
                        ? "Quarter: type the quarter the CMP-08 is for, as Jul-Sep 2026, or any month of it as mm-yyyy (for example 08-2026)."
                        : "Tax period: type the month the return is for, as mm-yyyy (for example 06-2026).";
                    return true;
                }
                account.Focus();
                return true;
            }

            if (account.IsKeyboardFocused)
            {
                if (k.Key == K.Space)
                {
                    vm.ToggleAccount();
                    return true;
                }
                // Enter moves on to the first head amount; Shift+Enter goes back to the period
                // box.
                if (k.Key == K.Enter && !k.Shift)
                {
                    first?.Focus();
                    return true;
                }
                if (k.Key == K.Enter && k.Shift)
                {
                    _period.Focus();
                    return true;
                }
            }

            // The narration is the last field, so Enter there asks whether to save.
            if (narration.IsKeyboardFocused && k.Key == K.Enter && !k.Shift)
            {
                RequestSave();
                return true;
            }

            // Other keys in the narration are offered to PickNarrationAsync for standard
            // narrations.
            if (narration.IsKeyboardFocused && await vm.PickNarrationAsync(k)) return true;

            // Unhandled keys return false so the focused control receives them.
            return false;
        }
    }

    public override void FocusDefault() => _period.Focus();
}
