/*
 * Builds a WPF report viewer over a ReportShellViewModel. The constructor lays out a header with
 * date boxes, a data grid, a footer and a hidden overlay, then subscribes to the shell's events
 * and installs one key handler. Each Changed event moves the PropertyChanged subscription to the
 * new top level and redraws the header, grid and overlay from it. Keys go first to an open box,
 * then to the header date fields, then to the shell, with F4 drilling as the last fallback. The
 * first Loaded opens the report chosen by the argument's type. PrintTable turns a ReportTable into
 * a FlowDocument and sends it through a print dialog.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>A stacked report viewer. The host drives the <see cref="ReportShellViewModel"/>: drilling pushes a level, Esc
/// pops one. The screen renders the top level as a header and one datagrid, with the grand total as a bold last row. A box
/// (As on, From/To, options) shows as an overlay over the grid and holds the focus while it is open.</summary>
public sealed class ReportScreen : Screen
{
    public static IReadOnlyList<KeyHint> Hints => ScreenKeys.Report.Hints;

    /// <summary>Opens the ledger named by a ledger reference.</summary>
    public static void OpenLedger(ShellWindow win, AppServices app, Session s, string ledgerRef) =>
        win.Push(new ReportScreen(win, app, s, "ledger", ledgerRef), Hints);

    readonly ReportShellViewModel _shell;
    readonly DataGrid _grid;
    /// <summary>
    /// The element that should hold focus while a box is open. RenderBox sets it, and FocusSoon and
    /// FocusDefault read it.
    /// </summary>
    UIElement? _boxFocus;

    public ReportScreen(ShellWindow win, AppServices app, Session s, string key, object arg)
    {
        _shell = new ReportShellViewModel(app, s);
        Table = ScreenKeys.Report;
        IsList = true;

        // header fields, named for AutomationId; each shows only where the report uses it.
        TextBox from = Ui.Box("From", 110), to = Ui.Box("To", 110), extra = Ui.Box("Arg", 80);
        // The extra field's label is fixed here from the constructor key: "Rack" for rack and
        // "Days" for any other key. Level does not change this text when it shows the field.
        TextBlock fromLabel = Ui.Text("   From", 13, false, Ui.Muted), toLabel = Ui.Text("To", 13, false, Ui.Muted), extraLabel = Ui.Text(key == "rack" ? "Rack" : "Days", 13, false, Ui.Muted);
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true,
            FontSize = 13, Margin = new Thickness(4), CanUserAddRows = false, CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single, AlternatingRowBackground = Brushes.WhiteSmoke
        };

        // grand total and group bands read as bold data on a band.
        var rowStyle = new Style(typeof(DataGridRow));
        // Adds a trigger keyed on a boolean row property. Both calls use the same bold font and
        // tinted background, so total rows and band rows look the same.
        void band(string flag) => rowStyle.Triggers.Add(new DataTrigger
        {
            Binding = new System.Windows.Data.Binding(flag), Value = true,
            Setters = { new Setter(FontWeightProperty, FontWeights.Bold), new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(227, 238, 242))) }
        });
        band(nameof(ReportRowView.Total));
        band(nameof(ReportRowView.Band));
        grid.RowStyle = rowStyle;
        Ui.NameRows(grid);
        _grid = grid;

        // Title and the date boxes on the header line, the trail under it; note, find, status and keys at the foot.
        var title = Bilingual.Title(ReportViewModel.Titles.GetValueOrDefault(key, key), 18);
        var trail = Ui.Text("", 12, false, Ui.Muted);
        trail.Margin = new Thickness(10, 0, 8, 2);
        var findLine = FindLine.Line(_shell.Find);
        findLine.Margin = new Thickness(6, 2, 6, 0);
        var keysLine = Ui.Text("", 12, false, Ui.Muted);
        keysLine.TextWrapping = TextWrapping.Wrap;
        keysLine.Margin = new Thickness(6, 0, 6, 4);
        var levelNote = Ui.Text("", 12, false, Ui.Muted);
        levelNote.TextWrapping = TextWrapping.Wrap;
        levelNote.Margin = new Thickness(6, 0, 6, 2);
        var status = Ui.Bound("Status", 13, true);
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(6, 4, 6, 4);
        status.Foreground = Ui.Header;

        // box overlay, centered over the grid.
        var boxPanel = new StackPanel();
        var overlay = new Border
        {
            Child = boxPanel, Background = Brushes.White, BorderBrush = Ui.Header, BorderThickness = new Thickness(2),
            Padding = new Thickness(16, 12, 16, 12), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, MinWidth = 380, Visibility = Visibility.Collapsed
        };

        // These locals are shared by the local functions below. RenderBox rebuilds boxFrom, boxTo,
        // optionFields and boxButton. The key handler reads them. watched is the level whose
        // PropertyChanged is currently hooked.
        TextBox? boxFrom = null, boxTo = null;
        var optionFields = new List<Control>();
        Button? boxButton = null;
        ReportViewModel? watched = null;

        // watch runs before Level, so later Index changes sync the grid against the new level and
        // not a popped one.
        _shell.Changed += () => { watch(_shell.Current); Level(_shell.Current); };
        _shell.OpenDocument += id => win.Push(new DocumentScreen(win, app, s, id), DocumentScreen.Hints);
        // Reloads only when the item dialog returns true. A cancelled edit leaves the report as it
        // was.
        _shell.OpenItem += async id => { if (new ItemEditWindow(app, s, id) { Owner = Window.GetWindow(this) }.ShowDialog() == true) await _shell.ReloadAsync(); };
        _shell.OpenParty += ReportPartyEdit;
        // The question box defaults to No, so pressing Enter without reading declines.
        _shell.Confirm = question => MessageBox.Show(Window.GetWindow(this), question, "Melrotro Prilarex", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        _shell.PrintRequested += () => { if (_shell.Current is { Table: { } t } shown) PrintTable(t, period: _shell.Period, bands: shown.Bands); };
        // The export task is discarded and not awaited. The CSV goes to a reports folder under
        // Documents.
        _shell.ExportRequested += () => { if (_shell.Current is { Table: not null } shown) _ = shown.ExportCsvAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Melrotro Prilarex Reports")); };
        _shell.CloseRequested += Close;

        // F4: the ledger of the row's item or party.
        async Task<bool> drill(ReportViewModel shown)
        {
            // An Index outside Shown yields a null row, which falls through to the status message
            // below.
            var row = shown.Index >= 0 && shown.Index < shown.Shown.Count ? shown.Shown[shown.Index] : null;
            // A product drill needs the product id to resolve through app.Index. If it does not
            // resolve, the party id is tried next.
            if (row?.DrillProductId is { } p && app.Index.Get(p) is { } item) { win.Push(new ReportScreen(win, app, s, "stockledger", item), Hints); return true; }
            if (row?.DrillPartyId is { } party) { OpenLedger(win, app, s, LedgerRef.Party(party)); return true; }
            shown.Status = "F4 opens the ledger of a party's or an item's row. This row has none.";
            // Returns true even when nothing opens, so F4 counts as handled and goes no further.
            return true;
        }
        // Returns true when the key is handled. False leaves the key to the focused control. Order
        // matters: an options box, then any other box, then the header fields, then the date,
        // print and close keys, then the shell, then F4.
        Keys = async k =>
        {
            if (_shell.Box is { Kind: ReportBoxKind.Options } multi)
            {
                var focused = optionFields.FindIndex(x => x.IsKeyboardFocusWithin);
                // An open drop-down keeps its own keys, so arrows and Enter pick an item rather
                // than moving between fields.
                if (focused >= 0 && optionFields[focused] is ComboBox { IsDropDownOpen: true }) return false;
                if (k.Key == K.Esc) { _shell.Back(); return true; }
                // Enter walks the fields in order, and the last field passes focus to the default
                // button. For example, with 3 fields and focus on field 2, focus goes to
                // boxButton.
                if (k.Key == K.Enter && focused >= 0)
                {
                    if (focused + 1 < optionFields.Count) optionFields[focused + 1].Focus();
                    else boxButton?.Focus();
                    return true;
                }
                if (k.Key == K.Enter && Keyboard.FocusedElement is Button { Tag: BoxButton confirm })
                    return await _shell.ChooseAsync(confirm.Key);
                // While a field has focus, only Alt chords reach the shell, so plain typing stays
                // in the field.
                return focused >= 0 && !k.Alt ? false : await _shell.KeyAsync(k);
            }
            if (_shell.Box != null)
            {
                // Enter in the box's From field moves to To. Enter in To falls through to the
                // shell.
                if (k.Key == K.Enter && boxFrom != null && boxFrom.IsKeyboardFocused) { boxTo?.Focus(); return true; }
                if (k.Key == K.Enter && Keyboard.FocusedElement is Button { Tag: BoxButton bb })
                    return await _shell.ChooseAsync(bb.Key);
                return await _shell.KeyAsync(k);
            }
            if (FieldsFocused())
            {
                // The header boxes are bound to the level through DataContext, so the reload picks
                // up the typed dates.
                if (k.Key == K.Enter) { await _shell.ReloadAsync(); return true; }
                if (k.Key == K.Esc) { FocusSoon(); return true; }     // leave the From/To box
                return false;
            }

            if (_shell.Current is { } cur && ReportShellViewModel.DatesKey(cur.Key, k))
            { (ReportShellViewModel.OneDate(cur.Key) || ReportShellViewModel.UpTo(cur.Key) ? to : from).Focus(); return true; }
            if (k.Key == K.Char && k.Alt && k.Ch == 'P') { MenuPrint(); return true; }
            // A null Current means no level is left to pop, so Esc closes the screen itself.
            if (k.Key == K.Esc && _shell.Current is null) { Close(); return true; }   // the root owns the screen
            if (await _shell.KeyAsync(k)) return true;
            // F4 drills only with no modifiers and NumLock not off, and only after the shell has
            // declined the key.
            return k.Key == K.F4 && k.Mods == Mods.None && !k.NumLockOff && _shell.Current is { } shown ? await drill(shown) : false;
        };

        var header = new WrapPanel { Margin = new Thickness(6) };
        foreach (var part in new UIElement[] { title, fromLabel, from, toLabel, to, extraLabel, extra }) header.Children.Add(part);
        var top = new StackPanel();
        top.Children.Add(header);
        top.Children.Add(trail);
        var bottom = new StackPanel();
        bottom.Children.Add(levelNote);
        bottom.Children.Add(findLine);
        bottom.Children.Add(status);
        bottom.Children.Add(keysLine);
        var dock = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        dock.Children.Add(top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        dock.Children.Add(bottom);
        // The grid is added last, so it fills the space between the docked top and bottom panels.
        dock.Children.Add(grid);
        var root = new Grid();
        root.Children.Add(dock);
        // Added after the dock, the overlay draws on top of it in the same cell.
        root.Children.Add(overlay);
        Content = root;
        // This handler runs on mouse-up, after the grid has updated SelectedIndex, so pick reads
        // the clicked row.
        grid.PreviewMouseLeftButtonUp += pick;
        grid.MouseDoubleClick += open;

        // On coming back to the screen a GST report reloads; the first load opens the report for its argument.
        var party = arg as Party;
        // Tells the first Loaded, which opens the report, apart from later ones that fire when
        // this screen shows again after a pushed screen is popped.
        var opened = false;
        Loaded += async (_, _) =>
        {
            if (opened)
            {
                // Only GST reports reload on return. Others keep their rows, and the selection is
                // restored from Index.
                if (_shell.Current is { } current && ReportViewModel.IsGst(current.Key)) await _shell.ReloadAsync();
                if (_shell.Current is { } back) SyncSelection(back);
                FocusSoon();
                return;
            }
            opened = true;
            // The argument's type picks the OpenAsync parameters. Party, PartyListRow and Guid
            // give a party id, and IndexedProduct gives a product id. LedgerBook gives a code and
            // its From/To dates, and a DateOnly is passed as both From and To. A string goes in
            // the store position.
            if (party != null)
                await _shell.OpenAsync(key, "", party.Id, null);
            else if (arg is PartyListRow { PartyId: { } partyId })
                await _shell.OpenAsync(key, "", partyId, null);
            else if (arg is Guid g)
                await _shell.OpenAsync(key, "", g, null);
            else if (arg is IndexedProduct p)
                await _shell.OpenAsync(key, "", null, p.Id);
            else if (arg is LedgerBook book)
                await _shell.OpenAsync(key, "", null, null, book.Code, Day(book.From), Day(book.To));
            else if (arg is DateOnly asOn)
                await _shell.OpenAsync(key, "", null, null, null, Day(asOn), Day(asOn));
            else if (arg is string store)
                await _shell.OpenAsync(key, store, null, null);
            else
                await _shell.OpenAsync(key, "");
        };

        bool FieldsFocused() => from.IsKeyboardFocused || to.IsKeyboardFocused || extra.IsKeyboardFocused;

        // Runs at Input priority, so focus is set after the visibility and layout changes made
        // just before.
        void FocusSoon() => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_shell.Box is not null) { _boxFocus?.Focus(); return; }
            _grid.Focus();
        }), DispatcherPriority.Input);

        // Print / Excel (Alt+P): print the report, or save it as CSV in Documents.
        void MenuPrint()
        {
            // With no table there is nothing to print or export, so no dialog appears.
            if (_shell.Current is not { Table: { } t } shown) return;
            var choice = MessageBox.Show("Yes = Print\nNo = Save as Excel (CSV) in Documents\\Melrotro Prilarex Reports\nCancel = back", "Print / Excel (Alt+P)", MessageBoxButton.YesNoCancel);
            if (choice == MessageBoxResult.Yes) PrintTable(t, period: _shell.Period, bands: shown.Bands);
            else if (choice == MessageBoxResult.No) _ = shown.ExportCsvAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Melrotro Prilarex Reports"));
        }

        // The top level is the header and grid.
        void Level(ReportViewModel? level)
        {
            // The title prefers the table's own title. The caption always comes from Titles,
            // falling back to the key.
            title.Text = level?.Table?.Title ?? ReportViewModel.Titles.GetValueOrDefault(level?.Key ?? key, level?.Key ?? key);
            title.Caption = ReportViewModel.Titles.GetValueOrDefault(level?.Key ?? key, level?.Key ?? key);
            // The trail appears only once at least one drill level is stacked on the root.
            trail.Text = _shell.Levels.Count > 1 ? _shell.Trail : "";
            trail.Visibility = trail.Text == "" ? Visibility.Collapsed : Visibility.Visible;
            keysLine.Text = string.Join("      ", _shell.LevelKeys.Select(h => h.Keys + " " + h.Action));
            levelNote.Text = _shell.Note;
            levelNote.Visibility = levelNote.Text == "" ? Visibility.Collapsed : Visibility.Visible;
            (from.DataContext, to.DataContext, extra.DataContext, status.DataContext) = (level, level, level, level);

            // From/To and As on: two labelled boxes; an As on report's From goes.
            var dated = level is not null && !ReportShellViewModel.NoDates(level.Key);
            // From shows only for dated reports that are neither one-date nor up-to. To shows for
            // every dated report, labelled "As on", "Up to" or "To". For example, a one-date key
            // hides From and shows To as "As on".
            var oneDate = level is not null && ReportShellViewModel.OneDate(level.Key);
            var upTo = level is not null && ReportShellViewModel.UpTo(level.Key);
            (fromLabel.Visibility, from.Visibility) = dated && !oneDate && !upTo
                ? (Visibility.Visible, Visibility.Visible) : (Visibility.Collapsed, Visibility.Collapsed);
            toLabel.Text = oneDate ? "   As on" : upTo ? "   Up to" : "To";
            (toLabel.Visibility, to.Visibility) = dated
                ? (Visibility.Visible, Visibility.Visible) : (Visibility.Collapsed, Visibility.Collapsed);
            (extraLabel.Visibility, extra.Visibility) = level?.Key is "rack" or "expiry" or "slow"
                ? (Visibility.Visible, Visibility.Visible) : (Visibility.Collapsed, Visibility.Collapsed);

            RenderGrid(level);
            overlay.Visibility = _shell.Box is null ? Visibility.Collapsed : Visibility.Visible;
            // RenderBox sets _boxFocus before FocusSoon's deferred action reads it.
            if (_shell.Box is { } b) RenderBox(b);
            FocusSoon();
        }

        void RenderGrid(ReportViewModel? level)
        {
            // Columns are rebuilt for every level, because each level's table can have a different
            // column set.
            _grid.Columns.Clear();
            if (level?.Table is not { } t) { _grid.ItemsSource = null; return; }
            for (var i = 0; i < t.Columns.Count; i++)
            {
                // Each column binds to one position of the row's string array.
                var column = new DataGridTextColumn { Header = t.Columns[i].Name, Binding = new System.Windows.Data.Binding($"Cells[{i}]") };
                // Any column that is not text or date is right-aligned.
                if (t.Columns[i].Kind is not (ColKind.Text or ColKind.Date)) column.ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) } };
                _grid.Columns.Add(column);
            }
            // Cells are formatted to strings once, here. Cells beyond the column count become
            // empty strings. A row is a band when the level's Bands set contains it.
            var rows = level.Shown.Select(r => new ReportRowView(((object[])r.Cells).Select((v, i) => i < t.Columns.Count ? t.Format(i, v) : "").ToArray(), false, level.Bands.Contains(r))).ToList();
            // The totals row is appended after the shown rows. The grid then has Shown.Count + 1
            // items, and that last item is never a report row.
            if (t.Totals is { } total) rows.Add(new ReportRowView(total.Select((v, i) => i < t.Columns.Count ? t.Format(i, v) : "").ToArray(), true, false));
            _grid.ItemsSource = rows;
            SyncSelection(level);
        }

        // The cursor follows the report's Index.
        void SyncSelection(ReportViewModel lvl)
        {
            // An empty report leaves the grid selection as it is.
            if (lvl.Shown.Count == 0 || _grid.Items.Count == 0) return;
            // The clamp keeps the cursor off the totals row. For example, 10 shown rows and Index
            // 12 select row 9.
            _grid.SelectedIndex = Math.Clamp(lvl.Index, 0, lvl.Shown.Count - 1);
            _grid.ScrollIntoView(_grid.SelectedItem);
        }

        // A click moves the report's Index to the clicked row; a double click also enters it.
        void pick(object sender, MouseButtonEventArgs e)
        {
            if (_shell.Current is not { } c) return;
            // A click on the totals row falls outside Shown, so Index stays and the selection
            // snaps back to it.
            if (_grid.SelectedIndex >= 0 && _grid.SelectedIndex < c.Shown.Count) { c.Index = _grid.SelectedIndex; return; }
            SyncSelection(c);
        }
        // The double-clicked row becomes the Index before EnterAsync, so the shell enters that
        // row.
        async void open(object sender, MouseButtonEventArgs e) { if (_shell.Current is { } c && _grid.SelectedIndex >= 0 && _grid.SelectedIndex < c.Shown.Count) { c.Index = _grid.SelectedIndex; await _shell.EnterAsync(); } }

        void RenderBox(ReportBox b)
        {
            // The box is rebuilt from scratch on every redraw. boxFrom and the option list are
            // cleared so stale controls are not focused or walked.
            boxPanel.Children.Clear();
            boxPanel.DataContext = b;
            boxPanel.Children.Add(Ui.Text(b.Title, 15, true, Ui.Header));
            boxFrom = null;
            optionFields.Clear();
            if (b.Kind == ReportBoxKind.Options)
            {
                // Two auto-width columns: captions on the left, inputs on the right, one row per
                // field.
                var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                for (var i = 0; i < b.Fields.Count; i++)
                {
                    var field = b.Fields[i];
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var caption = Ui.Text(field.Option.Caption, 13, false, Ui.Muted); caption.Margin = new Thickness(2, 2, 12, 2);
                    Control input;
                    if (field.Option.Kind == ReportOptionKind.Choice)
                    {
                        var combo = new ComboBox
                        {
                            ItemsSource = field.Choices, DisplayMemberPath = "Caption",
                            SelectedValuePath = "Value", MinWidth = 200, FontSize = 14,
                            Margin = new Thickness(2), DataContext = field
                        };
                        // Two-way binding writes the chosen item's Value back into the field's
                        // OptionField.Value.
                        combo.SetBinding(Selector.SelectedValueProperty, new System.Windows.Data.Binding(nameof(OptionField.Value)) { Mode = System.Windows.Data.BindingMode.TwoWay });
                        input = Ui.NameItems(combo);
                    }
                    else
                        input = Ui.Box("Value", field.Option.Kind == ReportOptionKind.Text ? 140 : field.Option.Kind == ReportOptionKind.Amount ? 70 : 110,
                            field.Option.Kind == ReportOptionKind.Text, field);
                    input.HorizontalAlignment = HorizontalAlignment.Left;
                    Grid.SetRow(caption, i);
                    Grid.SetRow(input, i);
                    Grid.SetColumn(input, 1);
                    grid.Children.Add(caption);
                    grid.Children.Add(input);
                    // The list keeps the order of b.Fields, which is the order Enter walks.
                    optionFields.Add(input);
                }
                boxPanel.Children.Add(grid);
            }
            else
            {
                var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
                // A Ledger box gets From and To boxes. Any other non-options box gets a single "As
                // on" box.
                if (b.Kind == ReportBoxKind.Ledger)
                {
                    buttons.Children.Add(Ui.Text("From", 13, false, Ui.Muted));
                    buttons.Children.Add(boxFrom = Ui.Box("From", 110));
                }
                buttons.Children.Add(Ui.Text(b.Kind == ReportBoxKind.Ledger ? "   To" : "As on", 13, false, Ui.Muted));
                buttons.Children.Add(boxTo = Ui.Box("To", 110));
                boxPanel.Children.Add(buttons);
            }
            // A button per choice; the first is the default.
            var chooser = new WrapPanel();
            Button? first = null;
            foreach (var button in b.Buttons)
            {
                // The underscore makes the caption an access key, and only the first button is
                // marked as the default. The Tag holds the BoxButton so the Enter handler can find
                // its key.
                var choiceButton = Ui.Btn("_" + button.Caption, () => _ = _shell.ChooseAsync(button.Key), first is null);
                choiceButton.Tag = button;
                chooser.Children.Add(choiceButton);
                first ??= choiceButton;
            }
            boxPanel.Children.Add(chooser);
            // Binds to Status on the box, which is boxPanel's DataContext.
            var boxStatus = Ui.Bound("Status", 13, true);     // one place to say why a choice is refused
            boxStatus.Foreground = Ui.ErrorBrush;
            boxPanel.Children.Add(boxStatus);
            boxButton = first;
            // Initial focus goes to From for a Ledger box, the first field for an options box with
            // fields, and otherwise the first button. It is null when there are no buttons.
            _boxFocus = b.Kind is ReportBoxKind.Ledger ? boxFrom : b.Kind is ReportBoxKind.Options && optionFields.Count > 0 ? optionFields[0] : first;
        }

        void watch(ReportViewModel? l)
        {
            // Unhooks the previous level so a popped level's Index changes no longer move the
            // grid.
            if (watched != null) watched.PropertyChanged -= selection;
            watched = l;
            if (l != null) l.PropertyChanged += selection;
        }
        // Only Index changes resync the grid. Other property changes are ignored.
        void selection(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName == nameof(ReportViewModel.Index) && watched is { } l) SyncSelection(l); }

        // A party row opens the party's edit window; the report reloads when it is saved.
        async void ReportPartyEdit(Guid id)
        {
            var party = await app.Queries.PartyAsync(id);
            // A party that is not found, or a dialog that is not saved, ends here without a
            // reload.
            if (party is null || new PartyEditWindow(app, s, party.Kind, id) { Owner = Window.GetWindow(this) }.ShowDialog() != true) return;
            await _shell.ReloadAsync();
        }
    }

    public override void FocusDefault()
    {
        // Same rule as FocusSoon but applied at once. With a box open but no focus target, the
        // grid gets focus.
        if (_shell.Box is not null && _boxFocus is not null) { _boxFocus.Focus(); return; }
        _grid.Focus();
    }

    /// <summary>
    /// Dates are passed to OpenAsync as dd-MM-yyyy text, built with the invariant culture.
    /// </summary>
    static string Day(DateOnly d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Prints the title, then the optional period and bold warning, then the table, then the basis
    /// and notes in small type. Band rows print bold. Unlike the grid, this prints every row in
    /// t.Rows.
    /// </summary>
    internal static void PrintTable(ReportTable t, string? warning = null, string notes = "", string period = "", IReadOnlySet<ReportRow>? bands = null)
    {
        // A maximal ColumnWidth keeps the flow document in one column across the page.
        var doc = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 11, PagePadding = new Thickness(40), ColumnWidth = double.MaxValue };
        doc.Blocks.Add(new Paragraph(new Run(t.Title)) { FontSize = 16, FontWeight = FontWeights.Bold });
        if (period != "") doc.Blocks.Add(new Paragraph(new Run(period)) { FontSize = 11 });
        if (warning is not null) doc.Blocks.Add(new Paragraph(new Run(warning)) { FontWeight = FontWeights.Bold });
        var tb = new Table { CellSpacing = 0 };
        foreach (var _ in t.Columns) tb.Columns.Add(new TableColumn());
        var rg = new TableRowGroup();
        var hr = new TableRow { FontWeight = FontWeights.Bold };
        foreach (var c in t.Columns) hr.Cells.Add(new TableCell(new Paragraph(new Run(c.Name))));
        rg.Rows.Add(hr);
        // Band rows print bold; the grand total follows the rows.
        var rows = t.Rows.Select(r => (Cells: (object[])r.Cells, Band: bands?.Contains(r) ?? false))
            .ToList();
        // The totals row is appended with Band set to false, so it prints in normal weight after
        // the rows.
        if (t.Totals is { } grand) rows.Add((grand, false));
        foreach (var (cells, band) in rows)
        {
            var row = new TableRow();
            if (band) row.FontWeight = FontWeights.Bold;
            // The loop stops at the shorter of the cells and the columns, so a short row prints
            // fewer cells rather than blanks.
            for (var i = 0; i < cells.Length && i < t.Columns.Count; i++)
                row.Cells.Add(new TableCell(new Paragraph(new Run(t.Format(i, cells[i]))) { TextAlignment = t.Columns[i].Kind is ColKind.Text or ColKind.Date ? TextAlignment.Left : TextAlignment.Right }));
            rg.Rows.Add(row);
        }
        tb.RowGroups.Add(rg);
        doc.Blocks.Add(tb);
        if (t.Basis != "") doc.Blocks.Add(new Paragraph(new Run(t.Basis)) { FontSize = 9 });
        if (notes != "") doc.Blocks.Add(new Paragraph(new Run(notes)) { FontSize = 9 });
        var dlg = new PrintDialog();
        // Nothing prints unless the dialog is confirmed. The table title names the print job.
        if (dlg.ShowDialog() == true) dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, t.Title);
    }
}
