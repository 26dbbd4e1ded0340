/*
 * Builds the item master editor as a WPF window in code, with an ItemEditViewModel as its
 * DataContext and each box bound to one of its properties by name. The boxes sit in a left and a
 * right form inside a scrolling grid, and the action area and key strip stay pinned below it. When
 * the window loads, the view model loads the item, the cost rows are hidden if it shows no cost,
 * and a recovered draft can be restored or discarded. Saving always runs through one local
 * SaveAsync, reached from the Save button, the Save command, and Enter in the scan box in barcode
 * mode. A failed save moves focus to the box the view model's ErrorField names. A PreviewKeyDown
 * handler checks the barcode loop first, then the rate change box, then the view model's command
 * map.
 */
using Prilarex.Data;
using Prilarex.Presentation;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Prilarex.Desktop;

/// <summary>
/// Item master: a two-panel form with a key strip at the foot, and the
/// form's keys (PgDn, Esc and the rest) anywhere in it.
/// </summary>
public sealed class ItemEditWindow : Window
{
    /// <summary>The saved item's id, or null.</summary>
    public Guid? SavedId { get; private set; }

    /// <summary>A text that wraps, the left panel's notes (F10, F11).</summary>
    private static TextBlock Wrapped(string text, double width = 420)
    {
        // Wrapping only takes effect against a bounded width: in an Auto-width column an unbounded
        // note would widen the column to its full length, so MaxWidth (420 unless given) caps it.
        var note = Ui.Text(text, 12, false, Ui.Muted);
        note.TextWrapping = TextWrapping.Wrap;
        note.MaxWidth = width;
        return note;
    }

    /// <summary>A check box whose label wraps like <see cref="Wrapped"/>.</summary>
    private static CheckBox WrappedCheck(string label, string path)
    {
        var check = Ui.Check(label, path);
        // The content is replaced with a wrapping TextBlock because plain string content would
        // stay on one line; this overrides whatever content the label argument produced.
        check.Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap };
        return check;
    }

    /// <summary>Name a box for the screen reader (its in-box text does not count).</summary>
    private static TextBox Named(TextBox box, string label)
    {
        // AutomationProperties.Name is what a screen reader announces; a box's own text is its
        // value, not its name.
        AutomationProperties.SetName(box, label);
        return box;
    }

    /// <summary>Name a box from a bound field (F12).</summary>
    private static TextBox Named(TextBox box, System.Windows.Data.BindingBase label)
    {
        // A binding rather than a fixed string, so the announced name follows the view model when
        // the label text changes after loading.
        box.SetBinding(AutomationProperties.NameProperty, label);
        return box;
    }

    /// <summary>Take a box and its label out of the form.</summary>
    private static void LeaveOut(FrameworkElement box)
    {
        // Only acts inside a Grid; any other parent leaves everything shown. Every child in the
        // box's row is collapsed, so the row's label goes with the box. The elements stay in the
        // grid, so other rows keep their indices.
        if (box.Parent is not Grid form) return;
        int row = Grid.GetRow(box);
        foreach (var element in form.Children.OfType<UIElement>()
                     .Where(e => Grid.GetRow(e) == row))
            element.Visibility = Visibility.Collapsed;
    }

    /// <summary>A GST note under its box (wraps beside the boxes).</summary>
    private static TextBlock Note(string path)
    {
        var note = Ui.Bound(path);
        note.Foreground = Ui.Muted;
        note.TextWrapping = TextWrapping.Wrap;
        note.MaxWidth = 380;
        return note;
    }

    /// <summary>
    /// id null means a new item; newCode is passed to LoadAsync; focusBarcode starts in the scan
    /// box and turns on the Enter-to-save barcode loop below.
    /// </summary>
    public ItemEditWindow(AppServices app, Session s, Guid? id, string? newCode = null,
        bool focusBarcode = false)
    {
        var vm = new ItemEditViewModel(app, s);
        DataContext = vm;
        var work = SystemParameters.WorkArea;
        Title = id == null ? "New item (F2)" : "Modify item (F3)";
        // As wide as the work area allows, and as deep as its rows.
        Width = Math.Min(1000, work.Width);
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Boxes, each named for the screen reader.
        var name = Named(Ui.Box("Name", 360), "Item name");
        var sku = Named(Ui.Box("Sku", 120), "Code");
        var rack = Named(Ui.Box("Rack", 80), "Rack no.");
        var scan = Named(Ui.Box("NewBarcode", 200), "Scan new barcode");
        var unit = Ui.Combo(vm.Units, "Unit", 90);
        var packUnit = Named(Ui.Box("PackUnit", 60), "Pack");
        var packFactor = Named(Ui.Box("PackFactor", 60, numeric: true), "Pieces per pack");
        var packPrice = Named(Ui.Box("PackPrice", 80, numeric: true), "Pack price");
        var category = Named(Ui.Box("Category", 200), "Category");
        // The company box is editable so a brand not yet in vm.Companies can be typed; its Text is
        // bound two-way on every change, so Brand holds the typed text without waiting for focus
        // to leave.
        var company = Ui.NameItems(new ComboBox
        {
            IsEditable = true, ItemsSource = vm.Companies, Width = 200,
            Margin = new Thickness(2), FontSize = 14
        });
        company.SetBinding(ComboBox.TextProperty, new System.Windows.Data.Binding("Brand")
        { Mode = System.Windows.Data.BindingMode.TwoWay,
          UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        // Named only accepts a TextBox, so the combo boxes get their screen-reader names set
        // directly.
        AutomationProperties.SetName(company, "Company / brand");
        var hsn = Named(Ui.Box("Hsn", 100), "HSN");
        var gst = Named(Ui.Box("Gst", 60, numeric: true), "GST % (0/5/12/18/28/40)");
        var supply = Ui.Combo(vm.SupplyChoices, "Supply", 130);
        AutomationProperties.SetName(supply, "GST type");
        // The cost and sale-rate names are bound to CostLabel and SaleRateLabel, so they read the
        // same as the form labels that are bound further down.
        var cost = Named(Ui.Box("Cost", 100, numeric: true), new System.Windows.Data.Binding("CostLabel"));
        var mrp = Named(Ui.Box("Mrp", 100, numeric: true), "MRP");
        var rate = Named(Ui.Box("Rate", 100, numeric: true), new System.Windows.Data.Binding("SaleRateLabel"));
        var discountBox = Named(Ui.Box("Discount", 60, numeric: true), "Discount % on every bill");
        var reorder = Named(Ui.Box("Reorder", 80, numeric: true), "Reorder at (minimum qty)");
        // Stays null unless the item is new; SaveAsync adds it to the focus map only when it
        // exists.
        TextBox? stockNow = null;
        var barcodes = Named(Ui.Box("Barcodes", 300), "Barcodes on this item");
        var packCodes = Named(Ui.Box("PackBarcodes", 300), "Barcodes on the pack");
        var schemeBuy = Named(Ui.Box("SchemeBuy", 50, numeric: true), "Scheme buy");
        var error = Ui.Bound("Error", 13, true);
        error.Foreground = Ui.ErrorBrush;
        error.TextWrapping = TextWrapping.Wrap;
        error.MaxWidth = 940;
        var scheme = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        scheme.Children.Add(schemeBuy);
        scheme.Children.Add(Ui.Text("+", 14, true, null));
        scheme.Children.Add(Ui.Box("SchemeFree", 50, numeric: true));
        scheme.Children.Add(Ui.Text("free", 12, false, Ui.Muted));
        var packing = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        packing.Children.Add(packUnit);
        packing.Children.Add(Ui.Text("of"));
        packing.Children.Add(packFactor);
        packing.Children.Add(Ui.Text("pcs at ₹"));
        packing.Children.Add(packPrice);
        var scanRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        scanRow.Children.Add(scan);
        scanRow.Children.Add(Ui.Text("  Alt+G = a new in-store barcode", 12, false, Ui.Muted));
        var discountRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        discountRow.Children.Add(discountBox);
        discountRow.Children.Add(Ui.Text("%  off the sale rate · empty sale rate = MRP", 12, false, Ui.Muted));
        var discountInfo = Ui.Bound("DiscountInfo", 12, true);
        discountInfo.TextWrapping = TextWrapping.Wrap;
        discountInfo.MaxWidth = 380;
        // The below-cost line goes red at once when the discount turns it on,
        // instead of only when the text next changes.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ItemEditViewModel.DiscountBelowCost))
                discountInfo.Foreground = vm.DiscountBelowCost ? Ui.ErrorBrush : Ui.Header;
        };
        // The left form: label then box.
        var left = new StackPanel();
        // The cost and sale-rate rows start with the labels the view model has now, before
        // LoadAsync. The loop after the form finds the first TextBlock whose text matches exactly
        // and binds it to the label property, so later changes show. If none matches, that label
        // stays as built.
        var form = Ui.Form(
            ("Code (F4)", sku), ("Rack no.", rack), ("Item name", name),
            ("Scan new barcode", scanRow), ("Unit", unit),
            ("Loose / weighed", Ui.Check("sold by weight/volume", nameof(ItemEditViewModel.IsLoose))),
            ("Packing (e.g. BOX of 12)", packing),
            ("Barcodes on the pack", packCodes),
            ("Category", category),
            ("Company / brand (F3)", company), ("HSN", hsn), ("", Note("HsnText")),
            ("GST % (0/5/12/18/28/40)", gst), ("GST type", supply),
            ("", Note("GstSplitText")),
            (vm.CostLabel, cost), ("MRP", mrp),
            (vm.SaleRateLabel, rate),
            ("Discount % on every bill", discountRow), ("", discountInfo),
            ("Reorder at (minimum qty)", reorder),
            ("Barcodes on this item", barcodes),
            ("Batch / expiry tracking", Ui.Check("", nameof(ItemEditViewModel.TrackBatches))),
            ("Free scheme (buy + free)", scheme));
        // The rows whose label follows the view model's cost and sale rate labels (F11).
        foreach (var (shown, by) in new[]
                     { (vm.CostLabel, nameof(ItemEditViewModel.CostLabel)),
                       (vm.SaleRateLabel, nameof(ItemEditViewModel.SaleRateLabel)) })
            if (form.Children.OfType<TextBlock>()
                    .FirstOrDefault(x => x.Text == shown) is TextBlock label)
                label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(by));
        // The left panel stacks the main form and then the optional opening-stock and approval
        // forms below it.
        left.Children.Add(form);
        // The stock-in-shop-now row exists only when the item is created: a new
        // item's whole opening stock, not a purchase bill line.
        if (id == null)
        {
            // Built only for a new item; an existing item's stock is not edited from this window.
            stockNow = Named(Ui.Box("StockNow", 80, numeric: true), "Stock in shop now");
            left.Children.Add(Ui.Form(("Stock in shop now", stockNow), ("",
                Wrapped("Only for goods already on the shelf with no purchase bill to " +
                        "enter (e.g. 20 for 20 packets, 50 for 50 KG): they can be sold at " +
                        "once, and go into the books as the item's opening stock at the " +
                        "purchase cost above (not as profit). Leave it empty for goods you " +
                        "will enter on a purchase bill: the purchase adds them."))));
        }
        // Stays null when no approval is needed. The PIN has no named path: it reaches
        // vm.ApproverPin through the callback given to Ui.Pin.
        var approver = default(TextBox);
        if (vm.NeedsApproval)
        {
            approver = Named(Ui.Box("ApproverUser", 140), "Manager user (approval)");
            left.Children.Add(Ui.Form(("Manager user (approval)", approver),
                ("Manager PIN or passphrase", Ui.Pin(v => vm.ApproverPin = v))));
        }
        var status = Ui.Combo(vm.Statuses, "Status", 130);
        AutomationProperties.SetName(status, "Status");
        var fast = Named(Ui.Box("FastCode", 100), "Fast search code");
        var rateA = Named(Ui.Box("RateA", 80, numeric: true), "Rate-A");
        var rateB = Named(Ui.Box("RateB", 80, numeric: true), "Rate-B");
        var rateC = Named(Ui.Box("RateC", 80, numeric: true), "Rate-C");
        var buyInPack = WrappedCheck("purchase starts in the pack (Packing)",
            nameof(ItemEditViewModel.BuyInPack));
        var defQty = Named(Ui.Box("DefaultSaleQty", 80, numeric: true), "Default sale qty");
        var negative = Ui.Combo(vm.NegativeChoices, "Negative", 130);
        AutomationProperties.SetName(negative, "Negative stock");
        var maxQty = Named(Ui.Box("MaxQty", 80, numeric: true), "Maximum qty");
        var reorderQty = Named(Ui.Box("ReorderQty", 80, numeric: true), "Reorder qty");
        var days = Named(Ui.Box("ReorderDays", 60, numeric: true), "Days of sales to keep");
        var maxDisc = Named(Ui.Box("MaxDiscount", 60, numeric: true), "Maximum discount % (cashier)");
        var minMargin = Named(Ui.Box("MinMargin", 60, numeric: true), "Minimum margin %");
        var purDisc = Named(Ui.Box("PurchaseDiscount", 60, numeric: true), "Purchase discount %");
        var right = new StackPanel();
        right.Children.Add(Ui.Form(
            ("Status", status), ("Hide", WrappedCheck(
                "not in search lists (a scan, the code or the fast code finds it)", nameof(ItemEditViewModel.Hide))), ("Fast search code", fast),
            ("Rate-A", rateA), ("Rate-B", rateB), ("Rate-C", rateC),
            ("", Wrapped("A customer whose Rate level is A, B or C is billed at that rate; blank here = the sale rate.", 380)),
            ("Buy in packs (Conv. box)", buyInPack),
            ("Default sale qty", defQty), ("Negative stock", negative),
            ("Maximum qty", maxQty), ("Reorder qty", reorderQty),
            ("Days of sales to keep", days), ("", Wrapped("Stocks › Low stock orders up to these: the reorder qty, else the days of sales, else the maximum.", 380)),
            ("Maximum discount % (cashier)", maxDisc),
            ("Minimum margin %", minMargin), ("Purchase discount %", purDisc),
            ("In the item list", WrappedCheck(
                "not removed (Del in the list removes it)", nameof(ItemEditViewModel.Active)))));
        // The left column sizes to its form and the right takes the remaining width; the 16-pixel
        // right margin on the left panel is the gap between them.
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        left.Margin = new Thickness(0, 0, 16, 0);
        Grid.SetColumn(right, 1);
        panel.Children.Add(left);
        panel.Children.Add(right);
        // Disabling horizontal scrolling pins the content to the viewport's width, so wrapped
        // notes wrap instead of widening the panel. Focusable and IsTabStop false keep Tab from
        // stopping on the viewer itself.
        var scroll = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false, IsTabStop = false,
            Padding = new Thickness(10, 10, 10, 0)
        };
        // handledEventsToo makes this fire even when an inner control has already marked the focus
        // event handled.
        scroll.AddHandler(Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((_, e) =>
            {
                // Focus outside the scrolled panel, such as the Save button or rate change box, is
                // left alone.
                if (e.NewFocus is not FrameworkElement focused
                    || !focused.IsDescendantOf(scroll)) return;
                // Bring the whole box and its margin into view.
                var box = (focused.TemplatedParent as FrameworkElement) ?? focused;
                // Deferred to Loaded priority so layout has run and ActualWidth and ActualHeight
                // are current. The rect extends the box by its margin: a 100×24 box with a margin
                // of 2 on each side gives Rect(-2, -2, 104, 28). If focus lands on a part inside a
                // control's template, its templated parent is scrolled instead.
                Dispatcher.InvokeAsync(() =>
                {
                    if (!box.IsKeyboardFocusWithin) return; // focus moved on
                    var m = box.Margin;
                    box.BringIntoView(new Rect(-m.Left, -m.Top,
                        box.ActualWidth + m.Left + m.Right,
                        box.ActualHeight + m.Top + m.Bottom));
                }, DispatcherPriority.Loaded);
            }), handledEventsToo: true);
        // The rate change row stays collapsed until the RateChange command shows it; Enter or F6
        // in it collapses it again.
        var rateChange = Named(Ui.Box("RateChange", 100), "Rate ±");
        var rateChangeRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Visibility = Visibility.Collapsed };
        rateChangeRow.Children.Add(Ui.Text("Rate ± (F6): ", 13, true, null));
        rateChangeRow.Children.Add(rateChange);
        rateChangeRow.Children.Add(Ui.Text("  +5 or -5 rupees, +10% or -10%, then Enter", 12, false, Ui.Muted));
        var rateChangeInfo = Ui.Bound("RateChangeInfo", 13, true);
        rateChangeInfo.Foreground = Ui.Header;
        // Adapts the Task-returning SaveAsync to a void callback for the button; the button does
        // not await it.
        async void Save() => await SaveAsync();
        var save = Ui.Btn("Save (PgDn / Ctrl+W)", Save, primary: true);
        save.Name = "SaveItem";
        save.MinWidth = 160;
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 2)
        };
        actions.Children.Add(save);
        // Setting DialogResult closes the dialog; for a new item the Closed handler then discards
        // the draft.
        actions.Children.Add(Ui.Btn("Cancel (Esc)", () => DialogResult = false));
        var act = new StackPanel { Margin = new Thickness(16, 4, 16, 2) };
        act.Children.Add(rateChangeRow);
        act.Children.Add(rateChangeInfo);
        act.Children.Add(error);
        act.Children.Add(actions);
        // The hint at the foot of the action area describes the barcode loop when focusBarcode is
        // set, and ordinary form entry otherwise.
        act.Children.Add(Ui.Text(focusBarcode
            ? "Scan the new barcode: it is saved at once and added to " +
              "this item (its old barcodes stay for old stock). Esc = cancel"
            : "Enter = next box; PgDn, or Enter on Save, saves. " +
              "A scanned barcode is added to the item's barcodes.", 12, false, Ui.Muted));
        var hints = Ui.KeyBar(vm.Hints);
        // Row 0 (star) holds the scroller and absorbs any spare height; the action area and key
        // strip take their natural heights in rows 1 and 2. The scroller has no row set, so it
        // sits in row 0.
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(act, 1);
        Grid.SetRow(hints, 2);
        layout.Children.Add(scroll);
        layout.Children.Add(act);
        layout.Children.Add(hints);
        Content = layout;
        Ui.FitScreen(this, scroll: false);

        // ShowsCost and Recovered are read only after LoadAsync has finished, so both reflect the
        // loaded item.
        Loaded += async (_, _) =>
        {
            await vm.LoadAsync(id, newCode);
            // A window that shows no cost takes the cost and margin rows out
            // of the form, on the boxes' own layout.
            if (!vm.ShowsCost)
            {
                // Hides the cost row and the minimum margin row, each with its label; a hidden box
                // is also skipped by the error-focus lookup in SaveAsync.
                LeaveOut(cost);
                LeaveOut(minMargin);
            }
            // An item whose draft survived an abrupt quit comes back whole.
            if (vm.Recovered is { } line)
            {
                // Example: a name of "  Tea " shows as "Tea" in quotes; a blank name with barcodes
                // "AB1" shows as "with barcode AB1".
                var what = line.Name.Trim() != ""
                    ? $"\"{line.Name.Trim()}\"" : $"with barcode {line.Barcodes.Trim()}";
                // Yes restores the recovered draft into the form; any other answer discards it, so
                // it is not offered again.
                if (MessageBox.Show(this,
                        $"A new item {what} was being added when Melrotro Prilarex " +
                        "stopped, and was not saved.\n\nContinue with it?",
                        "Unsaved new item", MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                    vm.RestoreRecovered();
                else await vm.DiscardDraftAsync();
            }
            // Focus is set only after loading and the recovery prompt, so the first keystroke goes
            // to the scan or name box.
            if (focusBarcode) scan.Focus(); else name.Focus();
        };
        // Closed from anywhere but OK (Esc's cancel, a focused Cancel button,
        // the close button) leaves no half-typed draft.
        Closed += async (_, _) =>
        {
            // Only a new, unsaved item discards its draft; a modify window (id set) never does,
            // and a successful save leaves the draft alone.
            if (SavedId == null && id == null) await vm.DiscardDraftAsync();
        };

        async Task SaveAsync()
        {
            // A null result means the save failed; the view model's Error text, bound above the
            // buttons, shows why.
            SavedId = await vm.SaveAsync();
            // The MRP note is shown with this window as owner before DialogResult closes the
            // window.
            if (SavedId != null && vm.MrpChangeNote != "")
                MessageBox.Show(this, vm.MrpChangeNote, "MRP changed");
            if (SavedId != null)
            {
                // On success the shell is told the trimmed name, and setting DialogResult true
                // closes the dialog.
                ShellWindow.Saved($"Item saved: {vm.Name.Trim()}");
                DialogResult = true;
            }
            else
            {
                // Lead the cashier to the box the error names.
                var near = new Dictionary<string, Control>
                {
                    ["Name"] = name, ["Sku"] = sku, ["Rack"] = rack,
                    ["NewBarcode"] = scan, ["Unit"] = unit, ["PackUnit"] = packUnit,
                    ["PackFactor"] = packFactor, ["PackPrice"] = packPrice,
                    ["Category"] = category, ["Brand"] = company, ["Hsn"] = hsn,
                    ["Gst"] = gst, ["Supply"] = supply, ["Cost"] = cost, ["Mrp"] = mrp,
                    ["Rate"] = rate, ["Discount"] = discountBox, ["Reorder"] = reorder,
                    ["Barcodes"] = barcodes, ["PackBarcodes"] = packCodes,
                    ["SchemeBuy"] = schemeBuy, ["FastCode"] = fast, ["RateA"] = rateA, ["RateB"] = rateB,
                    ["RateC"] = rateC, ["BuyInPack"] = buyInPack, ["DefaultSaleQty"] = defQty,
                    ["MaxQty"] = maxQty, ["ReorderQty"] = reorderQty, ["ReorderDays"] = days,
                    ["MaxDiscount"] = maxDisc, ["MinMargin"] = minMargin,
                    ["PurchaseDiscount"] = purDisc
                };
                // The map keys are view-model property names; the optional boxes are added only
                // when they were built.
                if (stockNow != null) near["StockNow"] = stockNow;
                if (approver != null) near["ApproverUser"] = approver;
                // An ErrorField that is not in the map, or whose box is collapsed (the cost row
                // when cost is hidden), leaves focus where it was.
                if (near.TryGetValue(vm.ErrorField, out var box) && box.IsVisible)
                    box.Focus();
            }
        }

        // The form's keys: the barcode loop, the rate change, then the view
        // model's commands.
        var combos = new[] { unit, company, supply, status, negative };
        // PreviewKeyDown tunnels from the window before the focused control sees the key, so
        // Enter, Esc and PgDn can be taken here. The checks run in order, and each one that takes
        // the key returns early.
        PreviewKeyDown += async (_, e) =>
        {
            // Keys KeyMap.From does not recognise pass through to the focused control unchanged.
            if (KeyMap.From(e) is not { } input) return;
            // Enter in the new-barcode box saves the item with that code
            // added to its barcodes, and hands the desk a fresh scan box: the
            // in-store barcoding loop without opening each item.
            if (focusBarcode && input.Key == K.Enter && scan.IsKeyboardFocusWithin
                && vm.NewBarcode.Trim() != "")
            {
                // Marked handled before the await, so the Enter does not also reach the scan box
                // or move focus.
                e.Handled = true;
                await SaveAsync();
                if (SavedId == null) scan.SelectAll(); // still open after a failed save
                return;
            }
            // In the rate change box, Enter applies the change and F6 closes the row without
            // applying it.
            if (rateChange.IsKeyboardFocusWithin
                && (input.Key == K.Enter || input.Key == K.F6))
            {
                e.Handled = true;
                // For F6 the short-circuit skips ApplyRateChange. If ApplyRateChange returns
                // false, the row stays open and its text is selected for retyping.
                if (input.Key == K.F6 || vm.ApplyRateChange())
                {
                    rateChangeRow.Visibility = Visibility.Collapsed;
                    rate.Focus();
                }
                else rateChange.SelectAll();
                return;
            }
            // None means the key has no form meaning here and is left to the focused control.
            var command = vm.CommandFor(input);
            if (command == ItemFormCommand.None) return;
            // Enter and Esc belong to the combo boxes while their list is
            // open (picking a line must not save, closing it must not cancel).
            if ((command == ItemFormCommand.Save || command == ItemFormCommand.Cancel)
                && combos.Any(c => c.IsDropDownOpen)) return;
            // The key is marked handled only after the open-list check, so an open combo still
            // gets its Enter or Esc.
            e.Handled = true;
            switch (command)
            {
                case ItemFormCommand.Save:
                    await SaveAsync();
                    break;
                case ItemFormCommand.Cancel:
                    DialogResult = false;
                    break;
                case ItemFormCommand.ItemCode:
                    // Flips between the code and the fast code.
                    if (sku.IsKeyboardFocusWithin) fast.Focus(); else sku.Focus();
                    break;
                case ItemFormCommand.Company:
                    company.Focus();
                    // The list opens only when there are companies to show; with none, the box
                    // just takes focus for typing.
                    company.IsDropDownOpen = vm.Companies.Count > 0;
                    break;
                case ItemFormCommand.RateChange:
                    rateChangeRow.Visibility = Visibility.Visible;
                    rateChange.Focus();
                    break;
                case ItemFormCommand.NewBarcode:
                    // Focus moves to the scan box once the view model has produced the in-store
                    // barcode.
                    await vm.GenerateBarcodeAsync();
                    scan.Focus();
                    break;
            }
        };
    }
}
