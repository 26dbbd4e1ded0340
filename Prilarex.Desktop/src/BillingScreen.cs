/*
 * Builds the WPF sale-bill screen around a BillingViewModel taken from the shell, and hands all
 * bill logic to that view model. Keys go to Vm.KeyAsync, and clicks report the field or row that
 * was hit. The screen then reacts to the view model's PropertyChanged, Navigate and other events.
 * A change of Focus moves keyboard focus to the matching box, a change of Popup rebuilds the
 * overlay, and Row and PopupIndex keep the grid selections in step. Popups sit in an overlay
 * stacked over the bill, and shared boxes are moved into each popup so typed text survives.
 * Navigation requests open modal editors, ledgers or a return window, then pass the result back to
 * the view model and restore focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Presentation;
using Prilarex.Data.Services;
namespace Prilarex.Desktop;
/// <summary>
/// The POS bill: a header line with bill number, date and customer, the item table,
/// the item entry line, totals with the net amount, a status line, three context
/// panels and a running recent-bills strip. Popups float over the bill.
/// </summary>
public sealed class BillingScreen : Screen
{
    /// <summary>
    /// The shell window used for Go navigation and passed on to the ledger and return screens.
    /// </summary>
    readonly ShellWindow _win;
    readonly ShellViewModel _shell;
    /// <summary>
    /// Entry boxes, each created once in the constructor; FocusField maps each BillField value to
    /// one of them, and the popups re-parent several of them rather than building new ones.
    /// </summary>
    readonly TextBox _date, _party, _item, _qty, _free, _unit, _rate, _disc, _billDisc;
    readonly TextBox _cash, _upi, _upiRef, _card, _credit, _points;
    readonly TextBox _buyerName, _buyerAddress, _buyerState;
    readonly TextBox _deliveryAddress, _deliveryPhone, _deliveryNotes;
    /// <summary>
    /// Manager-approval boxes, reused by every approval prompt; each edit is copied into
    /// Vm.ApproverUser or Vm.ApproverPin.
    /// </summary>
    readonly TextBox _apUser = new() { Width = 140, FontSize = 14, Margin = new(2) };
    readonly PasswordBox _apPin = new() { Width = 140, FontSize = 14, Margin = new(2) };
    readonly DataGrid _lines;
    readonly ContextPanel _customer = new("Customer", "ContextLabel");
    readonly ContextPanel _itemBox = Box("Item");
    readonly ContextPanel _billBox = Box("Bill");
    readonly ContextPanel _taxBox = Box("GST");
    readonly ContextPanel _detailBuy = Box("Purchase"), _detailSale = Box("Sale"), _detailMore = Box("Details");
    /// <summary>
    /// Collapsed until ShowPopup has content; its brush is black at alpha 96 of 255, about 38%
    /// opacity, which dims the bill under a popup.
    /// </summary>
    readonly Border _overlay = new() { Visibility = Visibility.Collapsed, Background = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0)) };
    readonly ContentControl _overlayContent = new();
    /// <summary>
    /// Grid of the currently open list popup, or null when the popup has no list; ShowPopup clears
    /// it and List or Picker set it again.
    /// </summary>
    DataGrid? _popupGrid;
    /// <summary>
    /// When set, the header reads "CHANGING SAVED BILL" and the first OnShown loads that saved
    /// bill.
    /// </summary>
    readonly Guid? _modifyDocId;
    /// <summary>
    /// Set once the saved bill has been loaded, so a later OnShown does not load it again over the
    /// user's edits.
    /// </summary>
    bool _loaded;
    /// <summary>
    /// Set just before a ledger or the cash book opens; the next OnShown sees it, clears it and
    /// only restores focus, so the bill in progress is kept.
    /// </summary>
    bool _backFromLedger;
    /// <summary>
    /// The item-list find line and detail boxes, built on the first item-list popup and reused by
    /// every later one.
    /// </summary>
    FrameworkElement? _itemFind, _itemDetail;
    const double ItemListHeight = 300, DetailHeight = 132;

    public BillingViewModel Vm { get; }
    /// <summary>
    /// Wires the view model first, then builds the boxes, the header, line grid, entry line,
    /// footer, status and recent strip, and finally stacks the overlay over the bill.
    /// </summary>
    public BillingScreen(ShellWindow win, ShellViewModel shell, bool touch = false, Guid? modifyDocId = null)
    {
        _win = win; _shell = shell;
        _modifyDocId = modifyDocId;
        // Each screen gets its own view model from the shell, with SearchDelayMs set to 120.
        Vm = shell.NewBilling();
        Vm.SearchDelayMs = 120;
        DataContext = Vm;
        // Keys go to the view model; after each key the popup grid selection is re-applied so the
        // highlighted row follows Vm.PopupIndex.
        Keys = Vm.KeyAsync;
        Table = ScreenKeys.SaleBill;
        AfterKey = _ => SyncPopupSelection();
        Vm.Navigate += OnNavigate;
        Vm.PropertyChanged += OnVmChanged;
        // The Activated handler is removed before it is added, so repeated Loaded events leave at
        // most one subscription; Unloaded detaches it so the window no longer references this
        // screen.
        Loaded += (_, _) => { var w = Window.GetWindow(this); if (w != null) { w.Activated -= OnWindowActivated; w.Activated += OnWindowActivated; } };
        Unloaded += (_, _) => { var w = Window.GetWindow(this); if (w != null) w.Activated -= OnWindowActivated; };

        // Each box gets a view-model property name and a width from Ui.Box; the amount and
        // quantity boxes are the ones given true as a third argument.
        _date = Ui.Box(nameof(Vm.DateText), 110); _party = Ui.Box(nameof(Vm.PartyText), 260);
        _item = Ui.Box(nameof(Vm.ItemText), 320); _item.FontSize = 16;
        _qty = Ui.Box(nameof(Vm.QtyText), 80, true); _rate = Ui.Box(nameof(Vm.RateText), 90, true);
        _disc = Ui.Box(nameof(Vm.DiscText), 60, true); _free = Ui.Box(nameof(Vm.FreeText), 60, true);
        // The unit box is read-only, so typing cannot change it; the label beside it points to the
        // Space key.
        _unit = Ui.Box(nameof(Vm.UnitText), 60); _unit.IsReadOnly = true;
        AutomationProperties.SetName(_unit, "Line unit");
        _billDisc = Ui.Box(nameof(Vm.BillDiscText), 90, true);
        _cash = Ui.Box(nameof(Vm.PayCash), 140, true); _upi = Ui.Box(nameof(Vm.PayUpi), 140, true);
        _upiRef = Ui.Box(nameof(Vm.PayUpiRef), 160);
        _card = Ui.Box(nameof(Vm.PayCard), 140, true); _credit = Ui.Box(nameof(Vm.PayCredit), 140, true);
        _points = Ui.Box(nameof(Vm.PayPoints), 100, true);
        _buyerName = Ui.Box(nameof(Vm.BuyerName), 320);
        _buyerAddress = Ui.Box(nameof(Vm.BuyerAddress), 420);
        _buyerState = Ui.Box(nameof(Vm.BuyerState), 50);
        _deliveryAddress = Ui.Box(nameof(Vm.DeliveryAddress), 420);
        _deliveryPhone = Ui.Box(nameof(Vm.DeliveryPhone), 160);
        _deliveryNotes = Ui.Box(nameof(Vm.DeliveryNotes), 420);
        // The view model's Saved event is forwarded to the static ShellWindow.Saved handler.
        Vm.Saved += ShellWindow.Saved;
        // Click any box to focus it (Windows habit; TAB / Shift+TAB / arrows also move —
        // a click re-syncs the keyboard flow to the clicked box).
        foreach (var (tb, f) in new (TextBox tb, BillField f)[]
        {
            (_date, BillField.Date), (_party, BillField.Party), (_item, BillField.Item), (_qty, BillField.Qty), (_unit, BillField.Unit), (_free, BillField.Free), (_rate, BillField.Rate),
            (_disc, BillField.Disc), (_billDisc, BillField.BillDisc), (_cash, BillField.PayCash), (_upi, BillField.PayUpi),
            (_upiRef, BillField.PayUpiRef), (_card, BillField.PayCard), (_credit, BillField.PayCredit),
            (_points, BillField.PayPoints), (_buyerName, BillField.BuyerName), (_buyerAddress, BillField.BuyerAddress), (_buyerState, BillField.BuyerState),
            (_deliveryAddress, BillField.DeliveryAddress), (_deliveryPhone, BillField.DeliveryPhone), (_deliveryNotes, BillField.DeliveryNotes)
        })
            Ui.OnClick(tb, () => Vm.ClickedInto(f));
        // Tendered amounts are money — keep the buffer canonical while typing, not only
        // when the box loses focus.
        foreach (var pay in new[] { _cash, _upi, _card, _credit }) Ui.MoneyOnly(pay);
        // The tender boxes use a larger font than the bill boxes.
        foreach (var pay in new[] { _cash, _upi, _card, _credit, _points }) pay.FontSize = 18;
        // PasswordBox.Password is not a dependency property and cannot be bound, so both approval
        // boxes copy their value into the view model on every change.
        _apUser.TextChanged += (_, _) => Vm.ApproverUser = _apUser.Text;
        _apPin.PasswordChanged += (_, _) => Vm.ApproverPin = _apPin.Password;

        var header = new WrapPanel { Margin = new Thickness(6, 4, 6, 0) };
        // A saved bill being changed shows a warning-coloured title instead of the normal header.
        header.Children.Add(Ui.Text(modifyDocId is null ? "SALE BILL" : "CHANGING SAVED BILL", 18, true, modifyDocId is null ? Ui.Header : Ui.WarnBrush));
        header.Children.Add(Ui.Bound(nameof(Vm.BillNoText), 13));
        header.Children.Add(Ui.Text("   Date", 13, false, Ui.Muted));
        header.Children.Add(_date);
        header.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children =
            { Ui.Text("   Mobile / Customer (F1 list · F2 new)", 13, false, Ui.Muted), _party } });
        // A red mark is added only when PracticeMark is non-empty; its automation id and name let
        // UI Automation clients find it.
        if (Vm.PracticeMark != "")
        {
            var mark = Ui.Text("   " + Vm.PracticeMark, 16, true, Ui.ErrorBrush);
            AutomationProperties.SetAutomationId(mark, "PracticeMark");
            AutomationProperties.SetName(mark, Vm.PracticeMark);
            header.Children.Add(mark);
        }

        // One grid shows the sale lines and the returned lines together; see LinesGrid.
        _lines = LinesGrid(Vm.Lines, Vm.Returned, Vm.Columns);
        // The grid shows the selected row but must not take keyboard focus away from
        // the top boxes (typing keys still belong to the focused box).
        _lines.Focusable = false; _lines.IsTabStop = false; _lines.FontSize = 15; _lines.RowHeight = 28;
        // A row click tells the view model which line was clicked.
        Ui.OnRowClick(_lines, Vm.ClickedLine);
        // A returned line joins the list with no focus change: bring its row into view.
        Vm.Returned.CollectionChanged += (_, e) =>
        { if (e.NewItems is { Count: > 0 } added && added[0] is { } row) _lines.ScrollIntoView(row); };

        var entry = new WrapPanel { Margin = new Thickness(6, 2, 6, 2), Background = new SolidColorBrush(Color.FromRgb(243, 246, 247)) };
        entry.Children.Add(Ui.Text("Item / barcode", 13, true));
        entry.Children.Add(_item);
        entry.Children.Add(Ui.Text("Qty", 13, false, Ui.Muted));
        entry.Children.Add(_qty);
        var unitLabel = Ui.Text("Unit (Space)", 13, false, Ui.Muted);
        entry.Children.Add(unitLabel);
        entry.Children.Add(_unit);
        // The unit label and box are shown or hidden together from Vm.ShowsUnit, re-checked when
        // the lines change or when Focus or Row changes.
        Action syncUnit = () => unitLabel.Visibility = _unit.Visibility = Vm.ShowsUnit ? Visibility.Visible : Visibility.Collapsed;
        syncUnit(); Vm.Lines.CollectionChanged += (_, _) => syncUnit(); Vm.PropertyChanged += (_, e) =>
        { if (e.PropertyName is nameof(Vm.Focus) or nameof(Vm.Row)) syncUnit(); };
        var freeLabel = Ui.Text("Free qty", 13, false, Ui.Muted);
        entry.Children.Add(freeLabel);
        entry.Children.Add(_free);
        // The free-quantity label and box follow Vm.ShowsFree, re-checked on line changes and on
        // Focus changes only.
        Action syncFree = () => freeLabel.Visibility = _free.Visibility = Vm.ShowsFree ? Visibility.Visible : Visibility.Collapsed;
        syncFree(); Vm.Lines.CollectionChanged += (_, _) => syncFree();
        Vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Vm.Focus)) syncFree(); };
        entry.Children.Add(Ui.Text("Rate", 13, false, Ui.Muted));
        entry.Children.Add(_rate);
        entry.Children.Add(Ui.Text("Disc%", 13, false, Ui.Muted));
        entry.Children.Add(_disc);

        var footer = new DockPanel { Margin = new Thickness(6, 4, 6, 4) };
        // The large net amount on the right shows two decimals; for example a NetDue of 250 shows
        // as "₹ 250.00".
        var payKey = new TextBlock { FontSize = 34, FontWeight = FontWeights.Bold, Foreground = Ui.Header, Margin = new Thickness(8, 0, 8, 0) };
        payKey.SetBinding(TextBlock.TextProperty, new Binding(nameof(Vm.NetDue)) { StringFormat = "₹ {0:#,##,##0.00}", Mode = BindingMode.OneWay });
        DockPanel.SetDock(payKey, Dock.Right); footer.Children.Add(payKey);
        var totals = new WrapPanel();
        totals.Children.Add(Ui.Text("Bill disc (F4)", 13, false, Ui.Muted));
        totals.Children.Add(_billDisc);
        totals.Children.Add(Ui.Text("   Discount", 13, false, Ui.Muted));
        // These bind through Vm.Totals into BillResult, so they refresh when Totals is replaced.
        totals.Children.Add(Ui.Bound($"{nameof(Vm.Totals)}.{nameof(BillResult.TotalDiscount)}", 13, true, "0.00"));
        totals.Children.Add(Ui.Text("   GST", 13, false, Ui.Muted));
        totals.Children.Add(Ui.Bound(nameof(Vm.GstText), 13));
        totals.Children.Add(Ui.Text("   Round off", 13, false, Ui.Muted));
        totals.Children.Add(Ui.Bound($"{nameof(Vm.Totals)}.{nameof(BillResult.RoundOff)}", 13, false, "0.00"));
        totals.Children.Add(Ui.Text("   Saving on MRP", 13, false, Ui.Muted));
        totals.Children.Add(Ui.Bound(nameof(Vm.MrpSaving), 13, true, "0.00"));
        footer.Children.Add(totals);

        var status = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 2, 8, 2),
            TextWrapping = TextWrapping.Wrap };
        status.SetBinding(TextBlock.TextProperty, new Binding(nameof(Vm.Status)));
        // Error, Warn and Ok map to their brushes; any other severity paints the status text
        // black.
        Action paintStatus = () => status.Foreground = Vm.StatusSeverity switch
        { Severity.Error => Ui.ErrorBrush, Severity.Warn => Ui.WarnBrush, Severity.Ok => Ui.OkBrush, _ => Brushes.Black };
        paintStatus(); Vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Vm.StatusSeverity)) paintStatus(); };
        // Back on the customer box: select its text so the next keystroke replaces it.
        Vm.Reselect += () => { if (Vm.Focus == BillField.Party) _party.SelectAll(); };
        // Item refused: the status line flashes once so the eye catches it without staring.
        Vm.ItemRefused += () => status.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation
        { From = 0.15, To = 1.0, Duration = TimeSpan.FromMilliseconds(450) });
        var recent = new TextBlock { FontSize = 12, Foreground = Ui.Muted, Margin = new Thickness(8, 0, 8, 4), TextTrimming = TextTrimming.CharacterEllipsis };
        // No recent bills gives an empty line; two bills A and B give "Last bills:  A   |   B".
        Action showRecent = () => recent.Text = Vm.RecentBills.Count == 0 ? ""
            : "Last bills:  " + string.Join("   |   ", Vm.RecentBills);
        Vm.RecentBills.CollectionChanged += (_, _) => showRecent();

        // The item, bill and GST boxes share a 128-high row below the entry line; the customer
        // panel goes into the screen's Context slot instead.
        var boxes = Boxes(128, _itemBox, _billBox, _taxBox);
        Context = _customer;
        // A named panel change repaints that panel; a change with no name repaints all.
        Vm.Panels.PropertyChanged += (_, e) => ShowPanels(e.PropertyName);
        ShowPanels(null);
        // The detail boxes repaint whenever the item detail changes.
        Vm.Detail.PropertyChanged += (_, _) => ShowDetail();
        // Docking order decides placement. Bottom-docked children stack upward in the order added,
        // so from the bottom come recent, footer, boxes, then entry. Header and status stack at
        // the top, and the line grid, added last, fills what remains.
        var dockRoot = new DockPanel();
        DockPanel.SetDock(recent, Dock.Bottom); dockRoot.Children.Add(recent);
        DockPanel.SetDock(header, Dock.Top); dockRoot.Children.Add(header);
        DockPanel.SetDock(status, Dock.Top); dockRoot.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom); dockRoot.Children.Add(footer);
        DockPanel.SetDock(boxes, Dock.Bottom); dockRoot.Children.Add(boxes);
        DockPanel.SetDock(entry, Dock.Bottom); dockRoot.Children.Add(entry);
        dockRoot.Children.Add(_lines);
        // The popup floats OVER the bill instead of replacing it, so the bill and
        // the open list are visible together.
        _overlay.Child = new Border
        {
            Background = Brushes.White, BorderBrush = Ui.Header, BorderThickness = new Thickness(2), Padding = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 520, MaxHeight = 560, Child = _overlayContent
        };
        // The bill and the overlay share one Grid cell; the overlay, added second, draws on top of
        // the bill.
        var popupHost = new Grid();
        popupHost.Children.Add(dockRoot);
        popupHost.Children.Add(_overlay);
        Content = popupHost;
    }
    /// <summary>A named context box below the grid; <see cref="ContextPanel.Show"/> fills it.</summary>
    public static ContextPanel Box(string title) => new(title, title + "Title");
    /// <summary>Lay out fixed-height boxes in equal columns across the bill's full width.</summary>
    static Grid Boxes(double height, params ContextPanel[] boxes)
    {
        var g = new Grid { Height = height, Margin = new Thickness(6, 0, 6, 2) };
        for (int i = 0; i < boxes.Length; i++)
        {
            var box = boxes[i];
            g.ColumnDefinitions.Add(new ColumnDefinition());
            box.BorderThickness = new Thickness(1);
            box.Margin = new Thickness(i == 0 ? 0 : 3, 0, i == boxes.Length - 1 ? 0 : 3, 0);
            Grid.SetColumn(box, i);
            g.Children.Add(box);
        }
        return g;
    }
    /// <summary>Fill the three item-detail boxes from the view model.</summary>
    void ShowDetail()
    {
        // Detail changes can be raised off the UI thread, so the call is posted to the dispatcher
        // and repeated there.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(ShowDetail)); return; }
        Prilarex.Presentation.ItemDetail.View detail = Vm.Detail.View;
        _detailBuy.Show(detail.Purchase, "Detail");
        _detailSale.Show(detail.Sale, "Detail");
        _detailMore.Show(detail.More, "Detail");
    }
    /// <summary>
    /// A null name repaints all four panels, a matching name repaints only that panel, and any
    /// other name repaints none.
    /// </summary>
    void ShowPanels(string? which)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => ShowPanels(which))); return; }
        BillPanels p = Vm.Panels;
        if (which is null or nameof(p.Customer)) _customer.Show(p.Customer, "Customer");
        if (which is null or nameof(p.Item)) _itemBox.Show(p.Item, "Item");
        if (which is null or nameof(p.Bill)) _billBox.Show(p.Bill, "Bill");
        if (which is null or nameof(p.Tax)) _taxBox.Show(p.Tax, "GST");
    }
    /// <summary>
    /// Runs when the screen is shown. Back from a ledger it only restores focus. Otherwise it loads
    /// the saved bill once if one is being changed, focuses, offers recovery, and then refocuses at
    /// idle priority.
    /// </summary>
    public override async void OnShown()
    {
        if (_backFromLedger)
        {
            // Back from a ledger or the cash book: keep the bill as it is.
            _backFromLedger = false;
            FocusField();
            return;
        }
        if (!_loaded && _modifyDocId is Guid id) { _loaded = true; await Vm.LoadForModifyAsync(id); }
        FocusField();
        await Vm.OfferRecoveryAsync();
        // Keyboard focus can still be owned by the outgoing window while this one
        // is becoming visible. Re-apply once after the Window.Show dispatch settles.
        Dispatcher.BeginInvoke(new Action(FocusField), DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Re-activating the window returns focus to the bill's current field, but only while this
    /// screen is visible.
    /// </summary>
    void OnWindowActivated(object? sender, EventArgs e) { if (IsVisible) FocusField(); }
    /// <summary>
    /// Focus and Popup changes may arrive off the UI thread and are posted at Send priority, the
    /// dispatcher's highest. Row and PopupIndex changes touch the grids directly.
    /// </summary>
    void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(Vm.Focus):
                if (Dispatcher.CheckAccess()) FocusField(); else Dispatcher.BeginInvoke(new Action(FocusField), DispatcherPriority.Send);
                return;
            case nameof(Vm.Popup):
                if (Dispatcher.CheckAccess()) ShowPopup(); else Dispatcher.BeginInvoke(new Action(ShowPopup), DispatcherPriority.Send);
                return;
            case nameof(Vm.Row):
                // A Row past the last line clears the selection but still scrolls to the last
                // line; with 3 lines and Row 3, SelectedIndex becomes -1 and the grid scrolls to
                // Lines[2].
                if (Vm.Row < Vm.Lines.Count) _lines.SelectedIndex = Vm.Row; else _lines.SelectedIndex = -1;
                if (Vm.Lines.Count > 0) _lines.ScrollIntoView(Vm.Lines[Math.Min(Vm.Row, Vm.Lines.Count - 1)]);
                return;
            case nameof(Vm.PopupIndex):
                SyncPopupSelection();
                return;
        }
    }
    /// <summary>
    /// Moves keyboard focus to wherever the view model says keys belong. Popup needs are checked
    /// before the bill field, and any field without a box leaves focus on the screen itself.
    /// </summary>
    void FocusField()
    {
        // A prompt that needs a manager's approval takes the manager-user box.
        if (Vm.Popup == PopupKind.Prompt && (Vm.Prompt?.NeedsApproval ?? false)) { _apUser.Focus(); return; }
        // Prompt, help, GST detail and profit popups take the keys on the screen itself.
        if (Vm.Popup is PopupKind.Prompt or PopupKind.Help or PopupKind.TaxDetail or PopupKind.Profit) { Focus(); return; }
        TextBox? target = Vm.Focus switch
        {
            BillField.Date => _date, BillField.Party => _party, BillField.Item => _item, BillField.Qty => _qty,
            BillField.Unit => _unit, BillField.Free => _free, BillField.Rate => _rate, BillField.Disc => _disc, BillField.BillDisc => _billDisc,
            BillField.PayCash => _cash, BillField.PayUpi => _upi, BillField.PayUpiRef => _upiRef, BillField.PayCard => _card,
            BillField.PayCredit => _credit, BillField.PayPoints => _points,
            BillField.BuyerName => _buyerName, BillField.BuyerAddress => _buyerAddress, BillField.BuyerState => _buyerState,
            BillField.DeliveryAddress => _deliveryAddress, BillField.DeliveryPhone => _deliveryPhone, BillField.DeliveryNotes => _deliveryNotes,
            _ => null
        };
        if (target is null) { Focus(); return; }
        // A box not yet laid out gets a layout pass before it takes focus.
        if (!target.IsVisible) target.UpdateLayout();
        // A box that already has keyboard focus is left alone, so no redundant Focus call is made.
        if (target.IsKeyboardFocused) return;
        target.Focus();
    }
    /// <summary>Double-click on a grid row picks that row, as Enter does.</summary>
    void PickOnDoubleClick(DataGrid g) => g.MouseDoubleClick += async (_, e) =>
    {
        for (var d = e.OriginalSource as System.Windows.DependencyObject; d != null && d != g; d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(d) : System.Windows.LogicalTreeHelper.GetParent(d))
            if (d is DataGridRow)
            {
                e.Handled = true;
                // Enter goes through the same key path as the keyboard, then the grid selection is
                // re-synced with the view model.
                await Vm.KeyAsync(new KeyInput(K.Enter));
                SyncPopupSelection();
                return;
            }
    };
    /// <summary>
    /// An index of -1, or one past the grid's items, leaves the grid selection as it is.
    /// </summary>
    void SyncPopupSelection()
    {
        if (_popupGrid != null && Vm.PopupIndex >= 0 && Vm.PopupIndex < _popupGrid.Items.Count)
        {
            _popupGrid.SelectedIndex = Vm.PopupIndex;
            _popupGrid.ScrollIntoView(_popupGrid.SelectedItem);
        }
    }
    /// <summary>
    /// Rebuilds the overlay from Vm.Popup. Null content hides the overlay, and any other popup
    /// shows it. The selection and focus are then re-applied for the new content.
    /// </summary>
    void ShowPopup()
    {
        _popupGrid = null;
        UIElement? content = Vm.Popup switch
        {
            PopupKind.ItemList => List("Select item (↑↓ Enter)   F3 = change item / barcode   + = labels   Esc",
                ItemList(Vm.PopupItems), ItemListHeight, _itemFind ??= FindLine.Line(Vm.ItemFind), _itemDetail ??= Boxes(DetailHeight, _detailBuy, _detailSale, _detailMore)),
            PopupKind.PartyList => Picker(),
            PopupKind.Buyer => Buyer(),
            PopupKind.Delivery => Delivery(),
            PopupKind.BatchList => Vm.LotTitle is { } lotTitle
                ? List(lotTitle, Ui.Grid(Vm.PopupItems, ("No.", "No", 40, null), ("MRP", "Mrp", 0, null), ("Rate", "Rate", 90, null), ("Stock", "Stock", 80, null), ("Mfg", "Mfg", 80, null)), 460)
                : List("Select batch — earliest expiry first",
                Ui.Grid(Vm.PopupItems, ("Batch", "BatchNo", 120, null), ("Expiry", "Expiry", 100, "dd-MM-yyyy"), ("MRP", "Mrp", 80, "0.00"), ("Stock", "OnHand", 70, "0.###")), 460),
            PopupKind.HeldList => List("Held bills — Enter to resume",
                Ui.Grid(Vm.PopupItems, ("Bill", "Label", 0, null), ("Held at", "HeldAt", 150, null)), 460),
            PopupKind.Payment => Payment(),
            PopupKind.Prompt => Prompt(),
            PopupKind.Help => Help(),
            PopupKind.TaxDetail => TaxDetail(),
            PopupKind.Profit => Profit(),
            _ => null
        };
        _overlayContent.Content = content;
        _overlay.Visibility = content == null ? Visibility.Collapsed : Visibility.Visible;
        SyncPopupSelection();
        FocusField();
    }
    /// <summary>The bill lines grid: sale rows first, then returned lines below.</summary>
    public static DataGrid LinesGrid(System.Collections.IEnumerable lines, System.Collections.IEnumerable returned, IEnumerable<BillColumn> columns)
        => Ui.Grid(new System.Windows.Data.CompositeCollection
            {
                new System.Windows.Data.CollectionContainer { Collection = lines },
                new System.Windows.Data.CollectionContainer { Collection = returned }
            },
            columns.Select(c => (c.Header, c.Path, c.Width, c.Format)).ToArray());
    /// <summary>Shared item-list columns for billing and masters.</summary>
    public static DataGrid ItemList(System.Collections.IEnumerable items) => Ui.Grid(items,
        ("Item", "Name", 0, null), ("Code", "Sku", 80, null), ("Rack", "Rack", 50, null),
        ("Stock", "OnHand", 70, "0.###"), ("MRP", "Mrp", 70, "0.00"), ("Rate", "SalePrice", 70, "0.00"));
    /// <summary>
    /// Wraps a list grid with a title and optional elements under it, and records the grid for
    /// selection syncing.
    /// </summary>
    UIElement List(string title, DataGrid g, double maxHeight = 460, params FrameworkElement[] under)
    {
        _popupGrid = g;
        // The grid shows the selection but must not steal keyboard focus from the box being typed into.
        g.Focusable = false;
        g.MaxHeight = maxHeight; g.MinWidth = 600;
        // A row click sets Vm.PopupIndex; the PropertyChanged path then moves the grid selection
        // to match.
        Ui.OnRowClick(g, i => Vm.PopupIndex = i);
        PickOnDoubleClick(g);
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text(title, 14, true, Ui.Header));
        panel.Children.Add(g);
        foreach (FrameworkElement detail in under)
        {
            // A WPF element can have only one logical parent, so each reused element is removed
            // from its previous panel before it is added here.
            if (detail.Parent is Panel old) old.Children.Remove(detail);
            panel.Children.Add(detail);
        }
        return panel;
    }
    /// <summary>Party picker. The title and the party's detail line are bound to the
    /// view model so they follow it.</summary>
    UIElement Picker()
    {
        // The Balance column is added only when the picker shows balances; Limit is always the
        // last column.
        var cols = new List<(string, string, double, string?)>
        { ("Name", "Name", 0, null), ("Mobile", "Phone", 110, null), ("Area", "Area", 100, null) };
        if (Vm.PickerShowsBalances) cols.Add(("Balance", "BalanceDrCr", 110, null));
        cols.Add(("Limit", "LimitText", 150, null));
        var g = Ui.Grid(Vm.PopupItems, cols.ToArray());
        _popupGrid = g;
        g.Focusable = false;
        g.MaxHeight = 400; g.MinWidth = 560;
        Ui.OnRowClick(g, i => Vm.PopupIndex = i);
        PickOnDoubleClick(g);
        var title = Ui.Bound(nameof(Vm.PickerTitle), 15, true);
        title.Foreground = Ui.Header;
        var findLine = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        findLine.Children.Add(FindLine.Line(Vm.PartyFind));
        // Focused party's detail line, beside the list.
        var detailBox = new TextBlock { FontFamily = Ui.Mono, FontSize = 13, Padding = new Thickness(8),
            Width = ItemListHeight, TextWrapping = TextWrapping.Wrap, Background = new SolidColorBrush(Color.FromRgb(246, 248, 249)) };
        detailBox.SetBinding(TextBlock.TextProperty, new Binding(nameof(Vm.PickerDetail)) { Mode = BindingMode.OneWay });
        // Each key-table entry carries a flag for whether it maps to an action other than
        // PickerAction.None, together with Vm.PickerKeys.
        var keyLine = Ui.KeyLine(PartyPicker.KeyTable.Select(k => (k.Keys, k.Action, k.Does != PickerAction.None)), Vm.PickerKeys);
        keyLine.MaxWidth = 880;
        // Title and find line dock at the top, the key line at the bottom and the detail text on
        // the right; the party grid, added last, fills the rest.
        var stack = new DockPanel();
        DockPanel.SetDock(title, Dock.Top); stack.Children.Add(title);
        DockPanel.SetDock(findLine, Dock.Top); stack.Children.Add(findLine);
        DockPanel.SetDock(keyLine, Dock.Bottom); stack.Children.Add(keyLine);
        DockPanel.SetDock(detailBox, Dock.Right); stack.Children.Add(detailBox);
        stack.Children.Add(g);
        return stack;
    }
    /// <summary>Buyer details for a bill to a non-GSTIN buyer at ₹50,000 and over
    /// (GST rule: CGST Rule 46). The boxes are the bill's own, shown here while typed.</summary>
    UIElement Buyer()
    {
        // Shows the bill's buyer boxes in a popup, with the state code beside its bound state
        // name.
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text("CUSTOMER DETAILS FOR THIS BILL", 16, true, Ui.Header));
        var note = Ui.Text("A bill of ₹50,000 or more to a customer with no GSTIN carries their "
                 + "name, address and state (GST rule: CGST Rule 46). They are kept on this "
                 + "bill only; F2 saves them as a new customer.", 13);
        note.TextWrapping = TextWrapping.Wrap; note.MaxWidth = 520;
        panel.Children.Add(note);
        // The bill's own boxes, built once and moved in here. Rebuilding them on every
        // appearance dropped whatever the user had typed.
        foreach (var tb in new[] { _buyerName, _buyerAddress, _buyerState })
            if (tb.Parent is Panel old) old.Children.Remove(tb);
        // The state name follows Vm.BuyerStateName, so it changes as the state code is typed.
        var stateName = Ui.Bound(nameof(Vm.BuyerStateName), 13);
        stateName.Foreground = Ui.Muted; stateName.VerticalAlignment = VerticalAlignment.Center;
        var stateLine = new WrapPanel();
        stateLine.Children.Add(_buyerState);
        stateLine.Children.Add(stateName);
        panel.Children.Add(Ui.Form(("Name", _buyerName), ("Address", _buyerAddress), ("State code", stateLine)));
        panel.Children.Add(Ui.Text("Enter = next box   End or Ctrl+W = save the bill   F2 = save as a new customer   Esc = back to payment", 13, true));
        return panel;
    }
    /// <summary>Home delivery, where the shop has it on: where this bill goes. The boxes are the
    /// bill's own, moved in here as the buyer's are.</summary>
    UIElement Delivery()
    {
        // Builds the delivery popup, moving the bill's own address, phone and notes boxes into a
        // fresh form, so what was typed stays across reopenings.
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text("HOME DELIVERY", 16, true, Ui.Header));
        var note = Ui.Text("Where this bill is delivered. Leave the boxes blank for a counter sale.", 13);
        note.TextWrapping = TextWrapping.Wrap; note.MaxWidth = 520;
        panel.Children.Add(note);
        foreach (var tb in new[] { _deliveryAddress, _deliveryPhone, _deliveryNotes })
            if (tb.Parent is Panel old) old.Children.Remove(tb);
        panel.Children.Add(Ui.Form(("Address", _deliveryAddress), ("Phone", _deliveryPhone), ("Notes", _deliveryNotes)));
        panel.Children.Add(Ui.Text("Enter = next box   End or Ctrl+W = save the bill   Esc = back to payment", 13, true));
        return panel;
    }
    /// <summary>
    /// Builds the payment popup from the current NetDue, the tender boxes, the optional points row
    /// and the two buttons.
    /// </summary>
    UIElement Payment()
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text("MODE OF PAYMENT", 16, true, Ui.Header));
        // "Bill ₹" normally, "Give back ₹" with the balance in OK green.
        bool change = Vm.NetDue < 0;
        var due = change
            ? Ui.Bound(nameof(Vm.Change), 30, true, "Give back ₹ {0:#,##,##0.00}")
            : Ui.Bound(nameof(Vm.NetDue), 26, true, "Bill ₹ {0:#,##,##0.00}");
        if (change) due.Foreground = Ui.OkBrush;
        panel.Children.Add(due);
        var tenders = new List<(string, UIElement)>
        {
            ("Cash received", _cash), ("UPI amount", _upi), ("UPI ref / UTR", _upiRef), ("Card amount", _card),
            ("Credit (udhaar)", _credit)
        };
        // Loyalty: a redemption row only shows when there are points to spend.
        if (_shell.Policy.EnableLoyalty && Vm.Party is { LoyaltyPoints: > 0 } loyaltyParty)
            tenders.Add(($"Redeem points (has {loyaltyParty.LoyaltyPoints:0})", _points));
        // Re-showing the payment panel must not duplicate the boxes.
        foreach (var (_, w) in tenders) if (w is FrameworkElement c && c.Parent is Panel old) old.Children.Remove(c);
        // Each tender box has just been detached, so Ui.Form can host it again.
        panel.Children.Add(Ui.Form(tenders.ToArray()));
        var returnLine = Ui.Bound(nameof(Vm.Change), 26, true, "Return change ₹ {0:0.00}");
        returnLine.Foreground = Ui.OkBrush;
        // The separate return-change line appears only when the bill is not already in give-back
        // mode.
        if (!change) panel.Children.Add(returnLine);
        panel.Children.Add(Ui.Text(
            "Enter on an empty UPI/card/credit field puts the full remaining amount there. UPI/card: confirm on the customer's/terminal screen before saving — Melrotro Prilarex records it as cashier-confirmed.",
            12, false, Ui.Muted));
        panel.Children.Add(Ui.Text("Enter = Save once the bill is paid (any box)   End / Ctrl+W = Save   Esc = back to bill", 13, true));
        ((TextBlock)panel.Children[panel.Children.Count - 1]).TextWrapping = TextWrapping.Wrap;
        ((TextBlock)panel.Children[panel.Children.Count - 2]).TextWrapping = TextWrapping.Wrap;
        // Always-visible buttons for the mouse path.
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        // Both buttons run a view-model action and then restore focus through Btn.
        buttons.Children.Add(Btn("Esc — Back to bill", null, Vm.PayBackAsync));
        var save = Btn("Save bill (End)", Ui.Accent, Vm.PaySaveAsync);
        System.Windows.Automation.AutomationProperties.SetAutomationId(save, "PaySave");
        buttons.Children.Add(save);
        panel.Children.Add(buttons);
        return panel;
    }
    /// <summary>
    /// The button cannot take focus, so clicking it leaves keyboard focus where the view model put
    /// it; focus is re-applied after the action finishes.
    /// </summary>
    Button Btn(string text, Brush? bg, Func<Task> act)
    {
        var b = new Button { Content = Ui.Text(text, 15, true), Margin = new Thickness(4),
            Padding = new Thickness(14, 5, 14, 5), Focusable = false, Cursor = Cursors.Hand };
        if (bg != null) b.Background = bg;
        b.Click += async (_, _) => { await act(); FocusField(); };
        return b;
    }
    /// <summary>
    /// Builds the prompt popup from Vm.Prompt. A null spec returns an empty panel, which still
    /// counts as content and shows the overlay.
    /// </summary>
    UIElement Prompt()
    {
        var spec = Vm.Prompt;
        var panel = new StackPanel();
        if (spec == null) return panel;
        panel.Children.Add(Ui.Text(spec.Title, 16, true, Ui.Header));
        var msg = Ui.Text(spec.Message, 15); msg.TextWrapping = TextWrapping.Wrap; msg.MaxWidth = 520;
        panel.Children.Add(msg);
        // Approve answers with '\r' and Cancel with '\x1b', the same characters as Enter and Esc,
        // so buttons and keys take one path.
        if (spec.NeedsApproval)
        {
            // Boxes reused each prompt — clear the previous answer before showing.
            _apUser.Text = ""; _apPin.Clear();
            if (_apUser.Parent is Panel op1) op1.Children.Remove(_apUser);
            if (_apPin.Parent is Panel op2) op2.Children.Remove(_apPin);
            panel.Children.Add(Ui.Form(("Manager user", _apUser), ("PIN or passphrase", _apPin)));
            var approve = Ui.Btn("Approve (Enter)", async () => await Vm.AnswerPromptAsync('\r'), true);
            var cancel = Ui.Btn("Cancel (Esc)", async () => { await Vm.AnswerPromptAsync('\x1b'); FocusField(); }, false);
            approve.Focusable = cancel.Focusable = false;
            panel.Children.Add(new WrapPanel { Children = { approve, cancel } });
        }
        else
        {
            var row = new WrapPanel();
            // One button per option; the Esc option shows only its label, and any other shows "key
            // — label", for example key Y with label Yes gives "Y — Yes".
            foreach (var opt in spec.Options)
            {
                var key = opt.Key;
                var btn = new Button { Content = Ui.Text(key == '\x1b' ? opt.Label : $"{key} — {opt.Label}", 14, true),
                    Background = Ui.Accent, Margin = new Thickness(4), Padding = new Thickness(8, 3, 8, 3),
                    Focusable = false, Cursor = Cursors.Hand };
                btn.Click += async (_, _) => { await Vm.AnswerPromptAsync(key); FocusField(); };
                row.Children.Add(btn);
            }
            panel.Children.Add(row);
        }
        return panel;
    }
    UIElement Help()
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text("Bill keys (Ctrl+F1)", 16, true, Ui.Header));
        // The view model's key list when it has one; otherwise the sale-bill key table.
        if (Vm.HelpKeys is { } keys)
            foreach (var k in keys)
                panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children =
                { Ui.Text(k.Keys, 13, true), Ui.Text("  " + k.Action, 13) } });
        else
        {
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children =
                { Ui.Text("Type", 13, true), Ui.Text("  Search item by name; scan = add", 13) } });
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children =
                { Ui.Text("In the ledger list", 13, true), Ui.Text("  Type a name: jump to it · 3+ digits: mobile · ? first: search every detail", 13) } });
            foreach (var hint in ScreenKeys.SaleBill.All)
                panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children =
                    { Ui.Text(hint.Keys, 13, true), Ui.Text("  " + hint.Action, 13) } });
            panel.Children.Add(Ui.Text(
                "The main screen's hot keys (Alt+M, Alt+O, Ctrl+I …) open over the bill; Esc comes back to it.",
                12, false, Ui.Muted));
        }
        return panel;
    }
    /// <summary>
    /// Builds one line per GST rate from Vm.Lines and Vm.Totals, followed by a closing hint.
    /// </summary>
    UIElement TaxDetail()
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text("GST detail (F10)", 16, true, Ui.Header));
        var totals = Vm.Totals;
        if (totals != null)
            // Group lines by GST rate and show taxable +
            // central/state/integrated + cess per slab.
            foreach (var slab in Vm.Lines.Select((l, i) => (l, r: totals.Lines[i])).GroupBy(x => x.l.TaxRate))
            {
                // The cess part is appended only when the slab's cess sum is non-zero.
                decimal cess = slab.Sum(x => x.r.Cess);
                panel.Children.Add(Ui.Text(
                    $"GST {slab.Key:0.##}%   taxable {slab.Sum(x => x.r.Taxable):0.00}" +
                    $"   CGST {slab.Sum(x => x.r.Cgst):0.00}   SGST {slab.Sum(x => x.r.Sgst):0.00}" +
                    $"   IGST {slab.Sum(x => x.r.Igst):0.00}" +
                    (cess != 0 ? $"   Cess {cess:0.00}" : ""), 14));
            }
        panel.Children.Add(Ui.Text("Esc or Enter to close", 12, false, Ui.Muted));
        return panel;
    }
    /// <summary>
    /// Lists each line's rate, quantity and amount as stored, with quantity to at most three
    /// decimals.
    /// </summary>
    UIElement Profit()
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text("Profit view (Alt+F10)", 16, true, Ui.Header));
        foreach (var l in Vm.Lines)
            panel.Children.Add(Ui.Text($"{l.Name}: rate {l.Rate:0.00} × {l.Qty:0.###} = {l.Amount:0.00}", 13));
        panel.Children.Add(Ui.Text("Exact margin uses weighted-average cost at save time; "
            + "see Reports › Item-wise sales & margin.", 12, false, Ui.Muted));
        return panel;
    }
    /// <summary>
    /// Handles the view model's navigation requests by code string; an unknown code does nothing.
    /// </summary>
    async void OnNavigate(string what)
    {
        switch (what)
        {
            case "close":
                Close();
                break;
            case "modified":
                // A modified bill was saved: close as on Esc.
                Close();
                break;
            case "labels":
                _win.Go("labels", Vm.LabelProduct);
                break;
            case "calculator":
                _win.Go("calculator");
                break;
            // The item is added only if the dialog returns true, a SavedId exists and the index
            // finds that item; any other outcome tells the view model creation was cancelled.
            case "create-item":
                // Inline item creation during a bill, code pre-filled; cancel clears the queue.
                {
                    var win = new ItemEditWindow(_shell.App, _shell.Session, null, Vm.PendingCreateCode) { Owner = Window.GetWindow(this) };
                    if (win.ShowDialog() == true && win.SavedId is { } created && _shell.App.Index.Get(created) is { } ci)
                        await Vm.AddCreatedItemAsync(ci);
                    else
                        Vm.CreateCancelled();
                    FocusField();
                    break;
                }
            case "edit-item":
                // The line's full item editor.
                if (Vm.EditProduct is { } product)
                {
                    // The editor opens on the line's product, and the view model is told only when
                    // the dialog returns true.
                    if (new ItemEditWindow(_shell.App, _shell.Session, product.Id, null, true) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
                        Vm.AfterItemEdited(product.Id);
                }
                FocusField();
                break;
            case "customer-new":
                {
                    // Create a customer inline and pick it. A modal Window over the bill,
                    // so the half-entered bill is untouched; only the picked party crosses back.
                    var win = new PartyEditWindow(_shell.App, _shell.Session, PartyKind.Customer, null, Vm.NewPartyText, Vm.NewPartyAddress, Vm.NewPartyState) { Owner = Window.GetWindow(this) };
                    // The new party is passed back only when the dialog saved one.
                    if (win.ShowDialog() == true && win.SavedId is { } created)
                        await Vm.PartyCreatedAsync(created);
                    FocusField();
                    break;
                }
            case "party-edit":
                // The party line's full editor.
                if (Vm.EditParty is { } party)
                {
                    if (new PartyEditWindow(_shell.App, _shell.Session, party.Kind, party.Id, null, "", "") { Owner = Window.GetWindow(this) }.ShowDialog() == true)
                        await Vm.PartyEditedAsync(party.Id);
                }
                FocusField();
                break;
            case "party-ledger":
                {
                    // The customer's running account, opened from the bill.
                    if (Vm.EditParty is not { } ledgerParty) break;
                    // The flag is set before the ledger opens, so the OnShown on return keeps the
                    // bill as it is.
                    _backFromLedger = true;
                    Ledgers.Open(_win, _shell.App, _shell.Session, ledgerParty);
                    break;
                }
            case "cash-book":
                {
                    // The cash book without losing the bill in progress.
                    _backFromLedger = true;
                    // The cash book opens with the same flag set, so returning from it also keeps
                    // the bill.
                    Ledgers.OpenCash(_win, _shell.App, _shell.Session);
                    break;
                }
            case "return":
                {
                    // A sale return in a modal window over the active sale.
                    var shell = new Window { Title = "Sale return", Width = 900, Height = 600,
                        Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner };
                    // The callback closes the modal window and keeps the post result and returned
                    // rows; once ShowDialog returns, they are applied only if a result was stored.
                    PostResult? saved = null; IReadOnlyList<ReturnedRow>? rows = null;
                    var rs = new ReturnScreen(_win, _shell.App, _shell.Session, null,
                        (r, returned) =>
                        {
                            shell.Close();
                            rows = returned;
                            saved = r;
                        }, true, Vm.ExchangeLink);
                    shell.Content = rs;
                    // The return screen sits in a plain Window, so its OnShown is called from that
                    // window's Loaded event.
                    shell.Loaded += (_, _) => rs.OnShown();
                    shell.ShowDialog();
                    if (saved != null) await Vm.ApplyReturnAsync(saved, rows);
                    FocusField();
                    break;
                }
        }
    }
}
