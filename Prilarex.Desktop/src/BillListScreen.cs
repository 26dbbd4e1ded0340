/*
 * Builds a keyboard-driven bill list in which the grid, the narrowing boxes and the side panel all
 * bind to one BillListViewModel. Each key goes first to the view model's KeyAsync, whose step
 * decides whether to open, edit or start a bill, or only to keep focus in step. Keys it leaves go
 * on to HandleKeyAsync, whose string result picks search, audit, paging, printing or going back.
 * Focus and the view model's Field are kept as one rule: focusing a box sets Field, and a change
 * of Field moves focus through FollowField. The list loads on the first Loaded and reloads in
 * OnShown, keeping the cursor's row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// All bills in the shop, one at a time with the keys - a saved bill can
/// have its full life traced. Enter opens the bill; its own letter keys
/// act on the bill under the cursor. Type, No. ?, For, Period, From, To
/// and Party narrow the list.
/// </summary>
public sealed class BillListScreen : Screen
{
    private readonly BillListViewModel _vm;
    private readonly DataGrid _grid;
    /// <summary>
    /// Rows moved by PageUp or PageDown; from row 5, PageDown asks for row 25, which MoveTo then
    /// clamps to the last row.
    /// </summary>
    private const int BillListPage = 20;

    private readonly ShellWindow _win;
    private readonly AppServices _app;
    private readonly Session _s;

    public BillListScreen(ShellWindow win, AppServices app, Session s,
        bool modify = false, bool purchases = false)
    {
        _win = win;
        _app = app;
        _s = s;
        // ModifyOnly and Purchases are set before DataContext and the bindings read the view
        // model, so the first load already knows which bills to list and which action opening
        // uses.
        _vm = new BillListViewModel(app, null!, s) { ModifyOnly = modify, Purchases = purchases };
        DataContext = _vm;
        search = Ui.Box("Search", 160);
        TextBox date = Ui.Box("Date", 110);
        // A purchase list shows the supplier's bill number in place of the type, print-count and
        // flag columns.
        _grid = purchases
            ? Ui.Grid(_vm.Bills, ("Date", "BusinessDate", 100d, "dd-MM-yyyy"),
                ("No.", "DocNo", 150d, null), ("Supplier bill no.", "RefNo", 150d, null),
                ("Supplier", "PartyName", 0d, null), ("Total", "Total", 110d, "0.00"),
                ("Status", "Status", 90d, null))
            : Ui.Grid(_vm.Bills, ("Date", "BusinessDate", 100d, "dd-MM-yyyy"),
                ("No.", "DocNo", 150d, null), ("Type", "Type", 100d, null),
                ("Party", "PartyName", 0d, null), ("Total", "Total", 110d, "0.00"),
                ("Status", "Status", 90d, null), ("All prints", "AllPrints", 70d, null),
                ("Changes", "Changes", 65d, null), ("Prints", "PrintCount", 60d, null),
                ("Flag", "Flag", 45d, null));
        Ui.ShowAs(_grid, "Type", new DocTypeName());
        ShopTime.AddColumn(_grid, 1, app);
        // Two-way binding on Index lets the view model move the grid cursor by setting Index,
        // while arrow keys in the grid write back to Index; MoveTo and OnShown both depend on
        // this.
        _grid.SetBinding(Selector.SelectedIndexProperty, new Binding("Index") { Source = _vm, Mode = BindingMode.TwoWay });
        _grid.MouseDoubleClick += (_, _) => OpenSelected(_vm.OpensOn);
        Table = ScreenKeys.BillList;
        IsList = true;
        // Returning true means the key was used here; false leaves it to the caller.
        Keys = async k =>
        {
            var step = await _vm.KeyAsync(k);
            switch (step)
            {
                case BillListStep.Open:
                    OpenSelected(_vm.OpensOn);
                    return true;
                case BillListStep.Edit:
                    OpenSelected(DocAction.Modify);
                    return true;
                case BillListStep.NewSale:
                    win.Go(_vm.Purchases ? "purchase" : "sale", null); return true;
                case BillListStep.Handled:
                    // Only applies while the No. box holds the key.
                    if (_vm.Field == ModifyField.No && k.Key == K.F2)
                    {
                        // F2 in the search box puts the caret after the text.
                        search.CaretIndex = search.Text.Length;
                    }
                    // A null Field means the grid holds the key, so the row the view model just
                    // moved to is scrolled into view.
                    if (_vm.Field == null)
                    {
                        if (_grid.SelectedItem is object row) _grid.ScrollIntoView(row);
                    }
                    return true;
            }
            // Reached only when KeyAsync gave a step not handled in the switch above.
            switch (await _vm.HandleKeyAsync(k))
            {
                case "search": search.Focus(); search.SelectAll(); return true;
                case "all": return true;
                case "audit":
                    // The audit report opens at the selected bill's business date, or with null
                    // when no bill is selected.
                    win.Go("report:audit",
                        _vm.Selected is { } a ? (object)a.BusinessDate : null);
                    return true;
                case "page":
                    // An Index below zero counts as row 0; PageUp from row 3 asks for row -17,
                    // which MoveTo clamps to 0.
                    MoveTo(Math.Max(0, _vm.Index) + (k.Key == K.PageDown ? BillListPage : -BillListPage));
                    return true;
                // With no selected row, print falls through to default and the key is reported as
                // not used.
                case "print" when _vm.Selected is { } row:
                    // Prints through a separate DocumentViewModel loaded by the bill's Id, shows
                    // its Status in the heading, then reloads the list so print counts and flags
                    // take in the print.
                    var doc = new DocumentViewModel(app, s);
                    await doc.LoadAsync(row.Id);
                    await doc.PrintAsync();
                    printed.Text = doc.Status;
                    await _vm.RefreshAsync();
                    return true;
                case "back": Close(); return true;
                default: return false;
            }
        };

        var kindBox = KindBox();
        var purposeBox = PurposeBox();
        var periodBox = PeriodBox();
        var to = Ui.Box("To", 110);

        // The list with its narrowing boxes above it.
        var form = new StackPanel { Margin = new Thickness(6) };
        var head = new WrapPanel();
        head.Children.Add(Ui.Text(
            purchases ? "CHANGE A PURCHASE BILL" : modify ? "CHANGE A SAVED BILL" : "MODIFY / REPRINT BILL",
            18, true, Ui.Header));
        head.Children.Add(printed);
        form.Children.Add(head);
        var row1 = new WrapPanel();
        row1.Children.Add(Ui.Text("Type", 13, false, Ui.Muted));
        row1.Children.Add(kindBox);
        row1.Children.Add(Ui.Text(purchases ? "   No. ? (no., supplier or bill no.)" : "   No. ? (no. or party)", 13, false, Ui.Muted));
        row1.Children.Add(search);
        row1.Children.Add(Ui.Text("   For", 13, false, Ui.Muted));
        row1.Children.Add(purposeBox);
        var row2 = new WrapPanel();
        row2.Children.Add(Ui.Text("Period", 13, false, Ui.Muted));
        row2.Children.Add(periodBox);
        row2.Children.Add(Ui.Text("   From", 13, false, Ui.Muted));
        row2.Children.Add(date);
        row2.Children.Add(Ui.Text("   To", 13, false, Ui.Muted));
        row2.Children.Add(to);
        row2.Children.Add(Ui.Text("   Party (blank = all)", 13, false, Ui.Muted));
        var party = Ui.Box("Party", 180);
        row2.Children.Add(party);
        form.Children.Add(row1);
        form.Children.Add(row2);
        form.Children.Add(Ui.Bound("Caption", 14, bold: true));
        form.Children.Add(Ui.Bound("Note", 12));

        // Pairs each box with its Field in on-screen order; FollowField looks a box up here by its
        // Field.
        fields = [(ModifyField.Type, kindBox), (ModifyField.No, search), (ModifyField.For, purposeBox), (ModifyField.Period, periodBox),
            (ModifyField.From, date), (ModifyField.To, to), (ModifyField.Filter, party)];
        foreach (var (field, box) in fields)
        {
            // Focus coming in sets Field; the PropertyChanged handler then calls FollowField,
            // which finds this box already focused and stops, so focus and Field do not bounce.
            box.IsKeyboardFocusWithinChanged += (_, e) =>
            {
                if ((bool)e.NewValue) _vm.Field = field;
            };
        }
        // A focused grid means no box holds the key.
        _grid.IsKeyboardFocusWithinChanged += (_, e) => { if ((bool)e.NewValue) _vm.Field = null; };
        _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(_vm.Field)) FollowField(); };

        panel = new StackPanel { Margin = new Thickness(4, 4, 8, 4) };
        panel.Children.Add(Ui.Text("WHO AND WHEN", 13, true, Ui.Header));
        panel.Children.Add(Ui.Lines(nameof(_vm.History), _vm));
        var detailBox = new ScrollViewer { Content = Ui.Lines(nameof(_vm.Detail), _vm),
            MaxHeight = 220, Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The detail block shows only while ShowDetail is true.
        detailBox.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(_vm.ShowDetail))
            { Source = _vm, Converter = new BooleanToVisibilityConverter() });
        panel.Children.Add(detailBox);
        var flagHint = Ui.Text("Flag X: this version not printed. M: changed after it was printed. F2 / Tab: the bill's detail.", 12, false, Ui.Muted);
        flagHint.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(flagHint);

        // The form docks at the top and the panel docks right or bottom through LayoutSide; the
        // grid, added last, takes the space left over.
        var split = new DockPanel();
        DockPanel.SetDock(form, Dock.Top);
        split.Children.Add(form);
        split.Children.Add(panel);
        split.Children.Add(_grid);
        // The first layout uses the primary screen's width, because the panel's real size is not
        // known until SizeChanged fires.
        LayoutSide(SystemParameters.PrimaryScreenWidth);
        split.SizeChanged += (_, e) =>
        {
            if (e.WidthChanged) LayoutSide(e.NewSize.Width);
        };
        Content = split;
        Loaded += async (_, _) =>
        {
            // Loaded fires again each time the screen comes back, and StartAsync runs only on the
            // first one.
            if (_loaded)
            {
                // Back again: take the key only where it was worked.
                FollowField();
                return;
            }
            _loaded = true;
            await _vm.StartAsync();
            FollowField();
        };
    }

    private bool _loaded;

    private readonly (ModifyField Field, Control Box)[] fields;

    private readonly TextBox search;

    private readonly TextBlock printed = Ui.Text("", 13, true);

    /// <summary>When the window is narrow, the who and when goes under the
    /// bill list instead of beside it.</summary>
    private readonly StackPanel panel;

    private void LayoutSide(double width)
    {
        // At a width of 1100 the panel docks at the bottom, and a NaN width lets it stretch
        // across; from 1200 up it sits 330 wide on the right.
        bool wide = width >= 1200;
        DockPanel.SetDock(panel, wide ? Dock.Right : Dock.Bottom);
        panel.Width = wide ? 330 : double.NaN;
    }

    private ComboBox KindBox() => Choice(ModifyBox.Kinds, nameof(_vm.Kind), 130);
    private ComboBox PurposeBox() => Choice(ModifyBox.Purposes, "Purpose", 100);
    private ComboBox PeriodBox() => Choice(ModifyBox.Periods, nameof(_vm.Period), 120);

    /// <summary>
    /// The box shows each choice's Text and writes that choice's Value through a two-way binding on
    /// path.
    /// </summary>
    private ComboBox Choice<T>(IReadOnlyList<BoxChoice<T>> choices, string path, double width)
    {
        var box = new ComboBox
        {
            ItemsSource = choices,
            DisplayMemberPath = "Text",
            SelectedValuePath = "Value",
            Width = width,
            FontSize = 14,
            Margin = new Thickness(2)
        };
        // The box that NameItems returns replaces this one, so the binding is set on that returned
        // box.
        box = Ui.NameItems(box);
        box.SetBinding(Selector.SelectedValueProperty, new Binding(path) { Source = _vm, Mode = BindingMode.TwoWay });
        return box;
    }

    /// <summary>
    /// Holds the key on the box the cursor is in, focuses it when the key
    /// moves on, and scrolls the list back into view when the cursor leaves -
    /// focus and Field are one rule here, so they cannot drift apart.
    /// </summary>
    private void FollowField()
    {
        // When Field is null or not in fields, FirstOrDefault gives a default tuple whose Box is
        // null, so control goes on to the grid branch.
        var f = fields.FirstOrDefault(x => x.Field == _vm.Field).Box;
        if (f != null)
        {
            if (!f.IsKeyboardFocusWithin) f.Focus();
            return;
        }
        // When the grid already holds focus, it is neither scrolled nor refocused.
        if (_grid.IsKeyboardFocusWithin) return;
        if (_grid.SelectedItem is object row) _grid.ScrollIntoView(row);
        _grid.Focus();
    }

    /// <summary>Moves the cursor to a list row and lands the key there.</summary>
    private void MoveTo(int row)
    {
        // An empty list has no row to land on, and Math.Clamp would throw with a maximum of -1.
        if (_vm.Bills.Count == 0) return;
        // Clearing Field first makes FollowField move the key to the grid.
        _vm.Field = null;
        // Row 40 with 30 bills lands on row 29.
        _vm.Index = Math.Clamp(row, 0, _vm.Bills.Count - 1);
        if (_grid.SelectedItem is object o) _grid.ScrollIntoView(o);
    }

    private void OpenSelected(DocAction on)
    {
        // Does nothing when no bill is selected; the pushed DocumentScreen opens the bill by Id
        // with the given action.
        if (_vm.Selected is { } b) _win.Push(new DocumentScreen(_win, _app, _s, b.Id, false, on), DocumentScreen.Hints);
    }

    // Back on the list: reload it and keep the cursor's place.
    public override async void OnShown()
    {
        // The row is taken before the reload, with -1 read as 0; row 12 with 8 bills after the
        // reload lands on row 7.
        int at = Math.Max(0, _grid.SelectedIndex);
        await _vm.RefreshAsync();
        if (_vm.Bills.Count > 0) _grid.SelectedIndex = Math.Min(at, _vm.Bills.Count - 1);
    }
}
