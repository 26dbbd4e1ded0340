/*
 * Builds the purchase screen's WPF layout in code and binds it to a PurchaseViewModel, which holds
 * all the state. The screen only mirrors the view model's properties into visibility, selection
 * and focus. Keys go to Vm.KeyAsync. The view model raises Navigate with a name to ask for a
 * dialog, the ledger or a file picker, and every path except the ledger ends in refocus. That
 * call, and the Row and Focus change handlers, post work to the Dispatcher: they rebuild the
 * editor and focus the text box for Vm.Focus, moving the one shared cell box into the focused
 * editor row. On Loaded the store's price mode is read first. Then either an existing bill is
 * loaded for change, or a recovered draft is offered and a supplier bill file is imported after
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Presentation;
using Microsoft.Win32;

namespace Prilarex.Desktop;

/// <summary>The purchase screen: the bill's header fields, the lines with an editor box over them, the totals, and the
/// import of a supplier's bill file.</summary>
public sealed class PurchaseScreen : Screen
{
    /// <summary>
    /// The same object is the DataContext, so every Ui.Bound name and Binding path below resolves
    /// against its properties.
    /// </summary>
    public PurchaseViewModel Vm { get; }

    /// <summary>
    /// modifyDocId opens an existing bill for change. supplierBill is a file path that is imported
    /// at most once, after loading.
    /// </summary>
    public PurchaseScreen(ShellWindow win, AppServices app, Session s, bool batches, Guid? modifyDocId = null, string? supplierBill = null)
    {
        Vm = new PurchaseViewModel(app.Purchases, app.Catalog, app.Index, s, app.Clock, batches, app.Drafts, app.Queries, app.TimeZone, app.Accounts);
        Vm.TwoDiscounts = App.Policy.PurchaseTwoDiscounts;
        Table = ScreenKeys.Purchase; DataContext = Vm;
        Vm.Saved += ShellWindow.Saved;
        Keys = Vm.KeyAsync;
        Action refocus = () => { };
        // Set when the ledger is opened, so the next Loaded event only refocuses and does not
        // reload the bill or offer recovery again.
        bool backFromLedger = false;
        // Handles the view model's Navigate requests by name. An unknown name does nothing except
        // refocus.
        async void NavigateAsync(string n)
        {
            switch (n)
            {
                case "close":
                    Close();
                    break;
                case "party-edit":
                    // Nothing happens when no party is exposed. The view model reloads the
                    // supplier only when the dialog returns true.
                    if (Vm.EditParty is { } fresh
                        && new PartyEditWindow(app, s, PartyKind.Supplier, fresh.Id) { Owner = Window.GetWindow(this) }
                            .ShowDialog() is true)
                        await Vm.PartyEditedAsync(fresh.Id);
                    break;
                case "party-ledger":
                    if (Vm.EditParty is { } led)
                    {
                        // The flag is set before Ledgers.Open, and the method returns without
                        // refocus because the screen is being left.
                        backFromLedger = true;
                        Ledgers.Open(win, app, s, led);
                        return;
                    }
                    break;
                case "supplier-new":
                {
                    // The new-supplier dialog is seeded with the supplier text typed so far. The
                    // saved party is read back by its id, and a null lookup leaves the view model
                    // unchanged.
                    PartyEditWindow dlg = new(app, s, PartyKind.Supplier, null, Vm.SupplierText) { Owner = Window.GetWindow(this) };
                    if (dlg.ShowDialog() is true && dlg.SavedId is { } created)
                    {
                        Party? party = await app.Queries.PartyAsync(created);
                        if (party is not null) Vm.SupplierCreated(party);
                    }
                    break;
                }
                case "create-item":
                {
                    // The item dialog is seeded with PendingCreateCode. Only a saved item's id is
                    // handed back to the view model.
                    ItemEditWindow dlg = new(app, s, null, Vm.PendingCreateCode) { Owner = Window.GetWindow(this) };
                    if (dlg.ShowDialog() is true && dlg.SavedId is { } itemId)
                        await Vm.ItemCreatedAsync(itemId);
                    break;
                }
                case "import-bill":
                {
                    // The supplier's bill from Marg: nothing is saved until End.
                    OpenFileDialog dlg = new()
                    {
                        Title = "Supplier's bill file (Marg invoice CSV)",
                        Filter = "Supplier's bill from Marg (*.csv)|*.csv;*.txt|All files|*.*",
                    };
                    // A cancelled file dialog is reported through ImportCancelled rather than
                    // silently dropped.
                    if (dlg.ShowDialog() is true) await Vm.ImportSupplierBillAsync(dlg.FileName);
                    else Vm.ImportCancelled();
                    break;
                }
            }
            // Puts keyboard focus back on the box for the view model's current field once the
            // dialog or import has finished.
            refocus();
        }
        Vm.Navigate += NavigateAsync;

        // Each box is bound to the view-model property of the same name. cell is one box, reused
        // by UpdateEditor for whichever editor field has focus.
        TextBox date = Ui.Box("DateText", 110), sup = Ui.Box("SupplierText", 240), billNo = Ui.Box("BillNo", 130),
            billDate = Ui.Box("BillDate", 110), item = Ui.Box("ItemText", 300);
        TextBox cell = Ui.Box("CellText", 120, true);
        TextBox freight = Ui.Box("Freight", 100, true), paid = Ui.Box("PaidNow", 100, true);
        // Clicking a fixed header or footer box tells the view model which field now has focus.
        // Editor fields report through ClickedField instead.
        foreach (var (col, f) in (new[] { (date, PurchaseField.Date), (sup, PurchaseField.Supplier), (billNo, PurchaseField.BillNo),
                (billDate, PurchaseField.BillDate), (item, PurchaseField.Item), (freight, PurchaseField.Freight), (paid, PurchaseField.PaidNow) }))
            Ui.OnClick(col, () => Vm.ClickedInto(f));

        // The editor box: the title, then the fields in two columns — the label in the first, the value in the second.
        cell.FontSize = 18; cell.Background = new SolidColorBrush(Color.FromRgb(255, 244, 194));
        cell.Width = 160;
        TextBlock editorTitle = Ui.Text("", 18, true, Ui.Header); editorTitle.TextWrapping = System.Windows.TextWrapping.Wrap;
        Grid fields = new() { Margin = new Thickness(0, 8, 0, 8) };
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TextBlock editorInfo = Ui.Bound("EditorInfo", 13, true); editorInfo.TextWrapping = System.Windows.TextWrapping.Wrap;
        TextBlock status = Ui.Bound("Status", 13); status.TextWrapping = System.Windows.TextWrapping.Wrap;
        status.Foreground = Ui.Header; status.Margin = new Thickness(0, 6, 0, 0);
        // The Yes and No buttons pass the letter to AnswerAsync. They are not focusable, so a
        // click leaves keyboard focus where it was, and refocus then restores the current field.
        WrapPanel confirm = new();
        foreach (var (key, label) in new[] { ('Y', "Y — Yes"), ('N', "N — No") })
        {
            Button btn = Ui.Btn(label, async () => { await Vm.AnswerAsync(key); refocus(); }, key == 'Y');
            btn.Focusable = false;
            confirm.Children.Add(btn);
        }
        confirm.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("Confirming")
        { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
        TextBlock hint = Ui.Text("Enter = next · End = item done · Esc = back (item kept) · Del = remove item, Ctrl+Z puts it back · F6 = hide / show its last purchases · Ctrl+M = Mfg date", 12, false, Ui.Muted);
        hint.TextWrapping = System.Windows.TextWrapping.Wrap; hint.Margin = new Thickness(0, 8, 0, 0);
        // The item's last purchases.
        TextBlock history = Ui.Bound("HistoryText", 11); history.FontFamily = Ui.Mono; history.TextWrapping = System.Windows.TextWrapping.NoWrap;
        history.TextTrimming = TextTrimming.CharacterEllipsis;
        Border editorFrame = new()
        {
            Background = Brushes.White, BorderBrush = Ui.Header, BorderThickness = new Thickness(2), Padding = new Thickness(18, 14, 18, 14),
            Width = 660, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            // Extra height is scrolled.
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false,
                Content = new StackPanel { Children =
                {
                    Ui.Text("ITEM DETAILS", 12, true, Ui.Muted),
                    (UIElement)editorTitle, fields, editorInfo, history, status, confirm, hint,
                } },
            },
        };
        // A translucent black backdrop (alpha 80 of 255) covering the whole screen, with the
        // editor frame centred on it. It stays collapsed until UpdateEditor sees EditorOpen.
        Border editor = new()
        {
            Background = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)),
            Child = editorFrame,
        };
        editor.Visibility = Visibility.Collapsed;

        DataGrid grid = Ui.Grid(Vm.Lines, PurchaseViewModel.GridColumns(Vm.TwoDiscounts).ToArray());
        grid.Focusable = false;
        Ui.OnRowClick(grid, Vm.ClickedLine);
        // A click on the editor frame has a source inside the frame, so it is ignored. Only a
        // click on the bare backdrop is hit-tested against the grid underneath.
        editor.MouseLeftButtonUp += (_, e) =>
        {
            // Only a click on the backdrop itself is a choice on the grid line beneath it.
            if (!ReferenceEquals(e.OriginalSource, editor)
                || grid.InputHitTest(e.GetPosition(grid)) is not DependencyObject d) return;
            // Walks up from the hit element until it reaches a DataGridRow or the grid itself.
            // Visual parents are used for visual elements and logical parents otherwise, because
            // text content elements are not visuals. A click on a cell's text therefore still
            // finds its row.
            for (DependencyObject? c = d; c is not null && !ReferenceEquals(c, grid);
                 c = c is Visual or System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(c) : System.Windows.LogicalTreeHelper.GetParent(c))
                if (c is DataGridRow row) { Vm.ClickedLine(row.GetIndex()); return; }
        };

        // The item list and the supplier list both show Vm.PopupItems. UpdateBalloons decides
        // which one is visible.
        DataGrid popup = Ui.Grid(Vm.PopupItems,
            ("Name", "Name", 0, null), ("Stock", "OnHand", 80, "0.###"), ("Unit", "Unit", 55, null),
            ("MRP", "Mrp", 80, "0.00"), ("Sale rate", "SalePrice", 85, "0.00"));
        popup.Focusable = false; popup.MaxHeight = 260;
        DataGrid supGrid = Ui.Grid(Vm.PopupItems,
            ("Name", "Name", 0, null), ("Mobile", "Phone", 110, null), ("Area", "Area", 100, null),
            ("GSTIN", "Gstin", 150, null), ("Balance", "BalanceDrCr", 120, null));
        supGrid.Focusable = false; supGrid.MaxHeight = 260;
        foreach (DataGrid choices in new[] { popup, supGrid })
        {
            // A single click only moves the highlighted index and does not pick the entry.
            Ui.OnRowClick(choices, i => Vm.ListIndex = i);
            Ui.OnRowDoubleClick(choices, _ => Vm.KeyAsync(new KeyInput(K.Enter)));   // a double-click = Enter
        }

        // The supplier picker: heading, find line, the list and the chosen supplier's details.
        TextBlock pickerTitle = Ui.Bound("PickerTitle", 14, true); pickerTitle.Foreground = Ui.Header;
        FrameworkElement findLine = FindLine.Line(Vm.SupplierFind);
        TextBlock pickerDetail = new()
        {
            FontFamily = Ui.Mono, FontSize = 13, Padding = new Thickness(8), Width = 300,
            TextWrapping = System.Windows.TextWrapping.Wrap, Background = new SolidColorBrush(Color.FromRgb(0xF6, 0xF8, 0xF9)),
        };
        pickerDetail.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("PickerDetail") { Mode = System.Windows.Data.BindingMode.OneWay });
        TextBlock pickerKeys = Ui.Text(Vm.PickerKeys, 12, true);
        pickerKeys.TextWrapping = System.Windows.TextWrapping.Wrap;
        // DockPanel places children in the order they were added. supGrid is added last and
        // undocked, so it fills whatever space the title, find line, keys and detail pane leave.
        DockPanel supPanel = new() { Margin = new Thickness(6, 0, 6, 0), Background = Brushes.White };
        DockPanel.SetDock(pickerTitle, Dock.Top); supPanel.Children.Add(pickerTitle);
        DockPanel.SetDock(findLine, Dock.Top); supPanel.Children.Add(findLine);
        DockPanel.SetDock(pickerKeys, Dock.Bottom); supPanel.Children.Add(pickerKeys);
        DockPanel.SetDock(pickerDetail, Dock.Right); supPanel.Children.Add(pickerDetail);
        supPanel.Children.Add(supGrid);

        // The supplier panel takes precedence over the item list. When both ListOpen and
        // SupplierListOpen are true, only the supplier panel is shown.
        void UpdateBalloons()
        {
            supPanel.Visibility = Vm.SupplierListOpen ? Visibility.Visible : Visibility.Collapsed;
            popup.Visibility = Vm.ListOpen && !Vm.SupplierListOpen ? Visibility.Visible : Visibility.Collapsed;
        }
        UpdateBalloons();

        // Rebuilds the editor's field rows from Vm.EditorFields every time it runs, so the labels,
        // values and focused row always match the view model.
        void UpdateEditor()
        {
            editor.Visibility = Vm.EditorOpen ? Visibility.Visible : Visibility.Collapsed;
            if (!Vm.EditorOpen) return;
            (cell.Parent as Panel)?.Children.Remove(cell);
            if (cell.Parent is Decorator oldHost) oldHost.Child = null;
            editorTitle.Text = Vm.EditorTitle;
            fields.Children.Clear(); fields.RowDefinitions.Clear();
            int row = 0;
            foreach (PurchaseField f in Vm.EditorFields)
            {
                // The master-detail heading takes a row of its own before that field. With fields
                // A, B, C and MasterDetailFrom = B, the rows are A 0, heading 1, B 2, C 3.
                if (f == Vm.MasterDetailFrom)
                {
                    fields.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
                    TextBlock rule = Ui.Text("MASTER DETAIL (saved on the item)", 12, true, Ui.Muted); rule.VerticalAlignment = VerticalAlignment.Bottom;
                    Grid.SetRow(rule, row++); Grid.SetColumnSpan(rule, 2); fields.Children.Add(rule);
                }
                fields.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
                bool focused = f == Vm.Focus;
                TextBlock label = Ui.Text(Vm.FieldLabel(f), 15, focused, focused ? Ui.Header : Ui.Muted);
                label.VerticalAlignment = VerticalAlignment.Center;
                // Only the focused field shows the editable cell. Every other field shows its
                // value as plain text.
                FrameworkElement value = focused ? cell : Ui.Text(Vm.FieldValue(f), 16);
                value.VerticalAlignment = VerticalAlignment.Center;
                // Clicking a field's name or value jumps to it.
                Border host = new() { Background = focused ? new SolidColorBrush(Color.FromRgb(255, 248, 220)) : Brushes.Transparent,
                    Child = value, Cursor = Cursors.Hand };
                PurchaseField field = f;
                label.MouseLeftButtonUp += (_, _) => { Vm.ClickedField(field); refocus(); };
                // The focused host holds the cell itself, so it gets no jump handler. A click
                // there simply lands in the text box.
                if (!focused) host.MouseLeftButtonUp += (_, _) => { Vm.ClickedField(field); refocus(); };
                Grid.SetRow(label, row); Grid.SetRow(host, row); Grid.SetColumn(host, 1);
                fields.Children.Add(label); fields.Children.Add(host);
                row++;
            }
            // Layout is forced first so the newly placed cell has a position when the scroll
            // viewer is asked to bring it into view.
            editor.UpdateLayout();
            cell.BringIntoView();
        }
        // Posted to the Dispatcher so that it runs after the current handler and the view model's
        // updates. Any field other than the seven fixed boxes maps to the editor cell.
        refocus = () =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                UpdateEditor();
                TextBox field = Vm.Focus switch
                {
                    PurchaseField.Date => date, PurchaseField.Supplier => sup, PurchaseField.BillNo => billNo,
                    PurchaseField.BillDate => billDate, PurchaseField.Item => item,
                    PurchaseField.Freight => freight, PurchaseField.PaidNow => paid, _ => cell,
                };
                field.Focus();
                field.SelectAll();
            });
        };
        // When the view model rejects an entry, the cell's text is selected again, but only if the
        // cell still has keyboard focus.
        Vm.CellRefused += () => Dispatcher.BeginInvoke(() =>
        {
            if (cell.IsKeyboardFocused) cell.SelectAll();
        });
        Vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PurchaseViewModel.ListIndex))
            {
                // Both lists share the same items, so both receive the same index. Only the
                // supplier grid is scrolled, and only while it is open.
                popup.SelectedIndex = supGrid.SelectedIndex = Vm.ListIndex;
                if (Vm.SupplierListOpen && supGrid.SelectedItem is { } sel) supGrid.ScrollIntoView(sel);
            }
            else if (e.PropertyName is nameof(PurchaseViewModel.ListOpen) or nameof(PurchaseViewModel.SupplierListOpen)) UpdateBalloons();
            else if (e.PropertyName == nameof(PurchaseViewModel.Row))
            {
                // A row index past the last line clears the selection. With three lines and Row =
                // 3, SelectedIndex becomes -1.
                grid.SelectedIndex = Vm.Row < Vm.Lines.Count ? Vm.Row : -1;
                // Posted so the editor is rebuilt for the new line after the change has settled.
                // The cell is focused only if the editor is open.
                Dispatcher.BeginInvoke(() => { UpdateEditor(); if (Vm.EditorOpen) cell.Focus(); });
            }
            else if (e.PropertyName == nameof(PurchaseViewModel.Focus)) Dispatcher.BeginInvoke(() =>
            {
                UpdateEditor();
                TextBox f = Vm.Focus switch
                {
                    PurchaseField.Date => date, PurchaseField.Supplier => sup, PurchaseField.BillNo => billNo,
                    PurchaseField.BillDate => billDate, PurchaseField.Item => item,
                    PurchaseField.Freight => freight, PurchaseField.PaidNow => paid, _ => cell,
                };
                f.Focus(); f.SelectAll();     // moving between fields selects the text
            });
        };

        WrapPanel header = new() { Margin = new Thickness(6) };
        TextBlock heading = Ui.Bound("Heading", 18, true); heading.Foreground = Ui.Header;
        header.Children.Add(heading);
        TextBlock supply = Ui.Bound("SupplyText", 13, true); supply.Foreground = Ui.Header;
        supply.Margin = new Thickness(6, 0, 0, 0); supply.VerticalAlignment = VerticalAlignment.Center;
        // The header reads as label, box, label, box. The supplier's supply text is inserted right
        // after the supplier box.
        foreach ((string label, UIElement box) in new[] { ("Date", (UIElement)date), ("Supplier (F1 list · F2 new)", sup),
            ("Supplier bill no.", billNo), ("Bill date", billDate) })
        {
            header.Children.Add(Ui.Text("   " + label, 13, false, Ui.Muted));
            header.Children.Add(box);
            if (box == sup) header.Children.Add(supply);      // the supply line follows the supplier
        }
        WrapPanel footer = new() { Margin = new Thickness(6), Background = new SolidColorBrush(Color.FromRgb(243, 246, 247)) };
        footer.Children.Add(Ui.Text("Item", 13, true));
        footer.Children.Add(item);
        WrapPanel totalsPanel = new() { Margin = new Thickness(6) };
        totalsPanel.Children.Add(Ui.Text("Freight / other", 13, false, Ui.Muted));
        totalsPanel.Children.Add(freight);
        totalsPanel.Children.Add(Ui.Text("   Paid now (cash)", 13, false, Ui.Muted));
        totalsPanel.Children.Add(paid);
        TextBlock billDiscount = Ui.Bound("BillDiscountText", 13); billDiscount.Margin = new Thickness(12, 0, 0, 0); billDiscount.VerticalAlignment = VerticalAlignment.Center;
        totalsPanel.Children.Add(billDiscount);
        totalsPanel.Children.Add(Ui.Text("   Bill total", 13, false, Ui.Muted));
        totalsPanel.Children.Add(Ui.Bound("Total", 22, true, "₹ {0:#,##,##0.00}"));
        // Clicking the button calls the same save request as End, then returns focus to the
        // current field.
        Button save = Ui.Btn("Save purchase (End)", async () => { await Vm.RequestSaveAsync(); refocus(); }, true);
        save.Focusable = false;
        save.Margin = new Thickness(16, 3, 3, 3);
        totalsPanel.Children.Add(save);
        // A second Yes / No pair bound to the same Confirming flag. It shows alongside the
        // editor's pair, next to the save button.
        WrapPanel saveConfirm = new();
        foreach (var (key, label) in new[] { ('Y', "Y — Yes"), ('N', "N — No") })
        {
            Button btn = Ui.Btn(label, async () => { await Vm.AnswerAsync(key); refocus(); }, key == 'Y');
            btn.Focusable = false;
            saveConfirm.Children.Add(btn);
        }
        saveConfirm.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("Confirming")
        { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
        totalsPanel.Children.Add(saveConfirm);
        // The bottom docks stack outward from the edge in the order added: status line lowest,
        // then totals, then the item footer. The grid is added last and fills the rest.
        DockPanel page = new();
        DockPanel.SetDock(header, Dock.Top); page.Children.Add(header);
        DockPanel.SetDock(popup, Dock.Top); page.Children.Add(popup);
        DockPanel.SetDock(supPanel, Dock.Top); page.Children.Add(supPanel);
        FrameworkElement purchaseStatusLine = Ui.StatusLine(Vm, "Status");
        DockPanel.SetDock(purchaseStatusLine, Dock.Bottom); page.Children.Add(purchaseStatusLine);
        DockPanel.SetDock(totalsPanel, Dock.Bottom); page.Children.Add(totalsPanel);
        DockPanel.SetDock(footer, Dock.Bottom); page.Children.Add(footer);
        page.Children.Add(grid);

        // The import preview for a supplier's bill: the summary, the new items, then Yes / No — modal over the screen.
        TextBlock importSummary = Ui.Bound("ImportSummary", 13);
        importSummary.TextWrapping = System.Windows.TextWrapping.Wrap;
        // Lists the items the imported bill would create, with the cost shown before GST.
        DataGrid importGrid = Ui.Grid(Vm.ImportNewItems,
            ("New item", "Name", 0, null), ("Barcode", "Barcode", 120, null), ("HSN", "Hsn", 80, null),
            ("GST%", "Gst", 55, "0.##"), ("MRP", "Mrp", 80, "0.00"), ("Cost before GST", "Cost", 110, "0.00##"),
            ("Sale rate", "SaleRate", 85, "0.00"));
        importGrid.Focusable = false; importGrid.MaxHeight = 280; importGrid.Margin = new Thickness(0, 8, 0, 8);
        WrapPanel importChoice = new();
        foreach (var (yes, label) in new[] { (true, "Y — Add and fill the purchase"), (false, "N — Do not import") })
        {
            // Yes adds the new items and fills the purchase, and No drops the import. Either way
            // focus is restored afterwards.
            Button btn = Ui.Btn(label, async () => { await Vm.AnswerImportAsync(yes); refocus(); }, yes);
            btn.Focusable = false; importChoice.Children.Add(btn);
        }
        TextBlock importKeys = Ui.Text("Y or PgDn = add them and fill the purchase (nothing is saved until End) · N or Esc = do not import", 12, false, Ui.Muted);
        importKeys.TextWrapping = System.Windows.TextWrapping.Wrap; importKeys.Margin = new Thickness(0, 8, 0, 0);
        Border importFrame = new()
        {
            Background = Brushes.White, BorderBrush = Ui.Header, BorderThickness = new Thickness(2), Padding = new Thickness(18, 14, 18, 14),
            Width = 900, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Children =
            {
                Ui.Text("IMPORT SUPPLIER'S BILL", 16, true, Ui.Header),
                new ScrollViewer { Content = importSummary, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false },
                importGrid, importChoice, importKeys,
            } },
        };
        Border importBox = new()
        {
            Background = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)), Child = importFrame,
        };
        // Shown only while ImportOpen is true. It is added last to the screen grid, so it covers
        // the editor and the page.
        importBox.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("ImportOpen")
            { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
        Vm.PropertyChanged += (_, e) =>
        {
            // An index at or past the end of the list is ignored, so an emptied list is never
            // indexed out of range.
            if (e.PropertyName != nameof(PurchaseViewModel.ImportIndex) || Vm.ImportIndex >= Vm.ImportNewItems.Count) return;
            importGrid.SelectedIndex = Vm.ImportIndex;
            importGrid.ScrollIntoView(Vm.ImportNewItems[Vm.ImportIndex]);
        };

        // Children of a WPF Grid that share a cell draw in order, so the editor overlays the page
        // and the import box overlays both.
        Grid screen = new();
        screen.Children.Add(page);
        screen.Children.Add(editor);
        screen.Children.Add(importBox);
        Content = screen;
        Loaded += async (_, _) =>
        {
            // Returning from the ledger only restores focus. Loading and recovery are skipped.
            if (backFromLedger) { backFromLedger = false; refocus(); return; }       // back from the ledger: the purchase is untouched behind it
            try
            {
                // An IOException while reading the store setup is swallowed, and the view model
                // keeps its existing price mode and state code.
                Store store = (await app.Setup.ContextAsync()).Item1;
                Vm.SaleRateIncludesGst = store.PriceMode == PriceMode.TaxInclusive; Vm.StoreStateCode = store.StateCode;
            }
            catch (IOException) { }
            UpdateEditor();
            date.Focus();
            // The Modifying check loads the bill only once. When a bill is opened for change,
            // recovery and import are skipped.
            if (modifyDocId is { } bill && Vm.Modifying is null)
            {
                await Vm.LoadForModifyAsync(bill);
                return;
            }
            // The draft offer runs before any import, so a recovered draft is settled first.
            await Vm.OfferRecoveryAsync();
            // The supplier's bill is read only after a recovered draft is settled.
            if (supplierBill is not { } csv) return;
            // Cleared before use so the same file is never imported twice.
            supplierBill = null;
            if (Vm.Confirming) Vm.Status += " Then Alt+I for the supplier's bill " + Path.GetFileName(csv) + ".";
            else await Vm.ImportSupplierBillAsync(csv);
        };
    }
}
