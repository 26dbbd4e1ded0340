/*
 * Builds the sale-return screen by binding a ReturnViewModel to three text fields, a grid of bill
 * lines and two pick lists for bills and customers. Key presses go to the view model's KeyAsync.
 * The view model's PropertyChanged events move grid selection and keyboard focus back on the
 * controls. When the view model raises Completed, the result goes to the caller's callback if one
 * was given; otherwise the saved return is printed in the background and the screen closes. Inside
 * a sale (inBill), the footer states the bill adjustment instead of a refund mode, and a key bar
 * is added.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop
{
    /// <summary>
    /// Sale return (credit note): the operator picks the customer and the
    /// bill, enters the quantities coming back and a reason, and saves.
    /// </summary>
    public sealed class ReturnScreen : Screen
    {
        /// <param name="inBill">
        /// Shown inside the sale — the return is adjusted against that bill.
        /// </param>
        public ReturnScreen(
            ShellWindow win, AppServices app, Session s, Guid? billId,
            Action<PostResult, IReadOnlyList<ReturnedRow>> done,
            bool inBill = false, Guid? exchangeLink = null)
        {
            var vm = new ReturnViewModel(app.Sales, app.Catalog, app.Queries, s)
                { InBill = inBill, ExchangeLink = exchangeLink };
            DataContext = vm;
            // Keys handled by the screen are routed to the view model, which owns all navigation
            // and editing logic.
            Keys = vm.KeyAsync;
            // A null result shows no saved line and prints nothing, but a done callback still
            // receives the null result together with the returned rows.
            vm.Completed += r =>
            {
                var text = r == null ? "" : ReturnViewModel.SavedLine(r, inBill);
                if (r != null) ShellWindow.Saved(text);
                if (done != null) done(r, vm.Returned);
                else
                {
                    // Printing is started but not awaited, so the screen closes at once while the
                    // print finishes in the background.
                    if (r != null) _ = PrintSaved(r.DocumentId, text);
                    Close();
                }
            };

            async Task PrintSaved(Guid id, string saved)
            {
                try
                {
                    var printed = await BillPrinting.PrintSavedAsync(
                        app.Printer, app.Receipts, App.Policy, id, saved, s);
                    // The saved line is shown first; it is replaced only when printing produced a
                    // different line.
                    if (printed != saved) ShellWindow.Saved(printed);
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
                {
                }
            }

            var party = Ui.Box("PartyText", 220);
            var bill = Ui.Box("BillNoText", 160);
            var reason = Ui.Box("Reason", 320);
            // Both the click and the focus event report the field, so the view model tracks the
            // active field whether it is entered by mouse or by Tab.
            Ui.OnClick(party, () => vm.ClickedInto(ReturnField.Party));
            Ui.OnClick(bill, () => vm.ClickedInto(ReturnField.BillNo));
            Ui.OnClick(reason, () => vm.ClickedInto(ReturnField.Reason));
            party.GotKeyboardFocus += (_, _) => vm.ClickedInto(ReturnField.Party);
            bill.GotKeyboardFocus += (_, _) => vm.ClickedInto(ReturnField.BillNo);
            reason.GotKeyboardFocus += (_, _) => vm.ClickedInto(ReturnField.Reason);

            var grid = Ui.Grid(vm.Lines,
                ("Item", "Name", 0d, (string)null), ("MRP", "Mrp", 70d, "0.00"),
                ("Sold", "Sold", 70d, "0.###"),
                // Free goods: the free columns show only on a bill that
                // has free lines; a zero shows empty.
                ("Free", "FreeSold", 56d, "0.###;-0.###;''"),
                ("Returned before", "ReturnedBefore", 110d, "0.###"),
                ("Return qty", "Qty", 90d, "0.###"),
                ("Free back", "Free", 76d, "0.###;-0.###;''"),
                ("Condition", "Disposition", 100d, (string)null),
                ("Refund", "Amount", 100d, "0.00"));
            // Keeping the grid unfocusable stops it from taking keyboard focus, so keys reach the
            // screen's own handler rather than the grid.
            grid.Focusable = false;
            Ui.OnRowClick(grid, i => vm.ClickedLine(i));
            // The free columns are found by their binding path, not by position, so adding or
            // reordering columns does not affect which ones are hidden.
            var freeColumns = grid.Columns.Where(c =>
                c is DataGridTextColumn t
                && t.Binding is Binding b
                && b.Path is { } p
                && (p.Path == "FreeSold" || p.Path == "Free")).ToList();
            void alignFreeColumns()
            {
                foreach (var c in freeColumns)
                    c.Visibility = vm.HasFree ? Visibility.Visible : Visibility.Collapsed;
            }
            alignFreeColumns();
            // HasFree depends on the lines, so a bill loaded after construction shows or hides the
            // free columns when its lines arrive.
            vm.Lines.CollectionChanged += (_, _) => alignFreeColumns();
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "Row") grid.SelectedIndex = vm.Row;
                if (e.PropertyName == "Focus")
                    Dispatcher.BeginInvoke(() => { switch (vm.Focus)
                    { case ReturnField.Party: party.Focus(); break;
                      case ReturnField.BillNo: bill.Focus(); break;
                      case ReturnField.Reason: reason.Focus(); break;
                      default: Focus(); break; } });
            };

            var list = Ui.Grid(vm.Bills,
                ("Bill", "DocNo", 150d, (string)null),
                ("Date", "BusinessDate", 100d, "dd-MM-yyyy"),
                ("Party", "PartyName", 0d, (string)null),
                ("Total", "Total", 100d, "0.00"));
            ShopTime.AddColumn(list, 2, app);
            list.Focusable = false;
            list.MaxHeight = 300;
            Ui.OnRowClick(list, i => vm.BillIndex = i);
            DoubleClick(list);
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "BillIndex") list.SelectedIndex = vm.BillIndex;
            };
            // The bill pick list appears only while the view model reports it open; the customer
            // list below works the same way with PartyListOpen.
            list.SetBinding(VisibilityProperty, new Binding("BillListOpen")
                { Converter = new BooleanToVisibilityConverter() });

            var customers = Ui.Grid(vm.PartyMatches,
                ("Customer", "Name", 0d, (string)null), ("Mobile", "Phone", 120d, (string)null),
                ("Due", "Balance", 90d, "0.00"));
            customers.Focusable = false;
            customers.MaxHeight = 240;
            Ui.OnRowClick(customers, i => vm.PartyIndex = i);
            DoubleClick(customers);
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "PartyIndex") customers.SelectedIndex = vm.PartyIndex;
            };
            customers.SetBinding(VisibilityProperty, new Binding("PartyListOpen")
                { Converter = new BooleanToVisibilityConverter() });

            var head = new WrapPanel { Margin = new Thickness(6) };
            head.Children.Add(Ui.Text("SALE RETURN (CREDIT NOTE)", 18, bold: true, Ui.Header));
            head.Children.Add(Ui.Text("   Customer", 13, fg: Ui.Muted));
            head.Children.Add(party);
            head.Children.Add(Ui.Text("   Bill no. (↓ = recent)", 13, fg: Ui.Muted));
            head.Children.Add(bill);
            var foot = new WrapPanel { Margin = new Thickness(6) };
            foot.Children.Add(Ui.Text("Reason", 13, fg: Ui.Muted));
            foot.Children.Add(reason);
            // Inside a sale the return is adjusted against that bill.
            if (inBill)
                foot.Children.Add(Ui.Text("   Adjusted against this bill (cash)", 14, bold: true));
            else
            {
                // Outside a sale the refund mode is shown through the TenderName converter,
                // one-way, as the operator cannot edit it here.
                var refund = Ui.Bound("RefundMode", 14, bold: true);
                refund.SetBinding(TextBlock.TextProperty, new Binding("RefundMode")
                    { Converter = new TenderName(), Mode = BindingMode.OneWay });
                foot.Children.Add(Ui.Text("   Refund by", 13, fg: Ui.Muted));
                foot.Children.Add(refund);
            }
            foot.Children.Add(Ui.Text("   Total refund", 13, fg: Ui.Muted));
            foot.Children.Add(Ui.Bound("Total", 20, bold: true, "₹ {0:0.00}"));
            var save = Ui.Btn("Save return (End)", async () =>
            {
                // A reason made only of spaces counts as empty, so nothing is saved until a real
                // reason is entered.
                if (vm.Reason.Trim() == "")
                {
                    vm.Status = "Reason is required (e.g. damaged, wrong item).";
                    reason.Focus();
                    return;
                }
                await vm.SaveAsync();
            }, primary: true);
            // The button never takes focus, so clicking it leaves keyboard focus where it was.
            save.Focusable = false;
            save.Margin = new Thickness(16, 3, 3, 3);
            foot.Children.Add(save);

            // Docked children stack in the order they are added, and the last child, the lines
            // grid, fills the remaining space.
            var dock = new DockPanel();
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);
            DockPanel.SetDock(customers, Dock.Top);
            dock.Children.Add(customers);
            DockPanel.SetDock(list, Dock.Top);
            dock.Children.Add(list);
            // The key bar is added before the status line, so it sits at the very bottom, below
            // the status line and the footer.
            if (inBill)
            {
                var key = Ui.KeyBar(vm.Hints);
                DockPanel.SetDock(key, Dock.Bottom);
                dock.Children.Add(key);
            }
            var status = Ui.StatusLine(vm);
            DockPanel.SetDock(status, Dock.Bottom);
            dock.Children.Add(status);
            // The footer is added after the status line, so it sits just above it.
            DockPanel.SetDock(foot, Dock.Bottom);
            dock.Children.Add(foot);
            dock.Children.Add(grid);
            Content = dock;

            // With a bill id the bill loads straight away; otherwise the operator starts by
            // picking a customer.
            Loaded += async (_, _) =>
            {
                if (billId is { } id) await vm.LoadBillAsync(id);
                else party.Focus();
            };

            // A double-click on a row is F4 — the operator should not have
            // to reach for the keyboard to pick the row the mouse is on.
            void DoubleClick(DataGrid g) => g.MouseDoubleClick += async (_, e) =>
            {
                // Only a double-click on a row counts.
                if (e.OriginalSource is not DependencyObject d) return;
                // The walk climbs from the clicked element towards the grid, using the logical
                // tree for elements that are not Visual or Visual3D. A double-click on the header
                // or on empty space finds no row and is ignored.
                for (; d != null && d != g; d = d is Visual or Visual3D
                    ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                {
                    // The event is marked handled and F4 is sent to the view model, exactly as if
                    // the key had been pressed.
                    if (d is DataGridRow) { e.Handled = true; await vm.KeyAsync(new(K.F4)); return; }
                }
            };
        }

        /// <summary>
        /// Nothing to do when shown; initial focus and loading are handled in the Loaded event.
        /// </summary>
        public override void OnShown() { }
    }
}
