using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>Small factory methods so the screens read declaratively.</summary>
public static class Ui
{
    // Brushes and typefaces come from LookResources. Only the colours of rendered artwork (the QR) stay fixed,
    // because a scan needs two real colours, not the theme.
    public static readonly Brush Header = LookResources.Brush("Header");
    public static readonly Brush Accent = LookResources.Brush("Accent");
    public static readonly Brush Paper = LookResources.Brush("Paper");
    public static readonly Brush Muted = LookResources.Brush("Muted");
    public static readonly Brush ErrorBrush = LookResources.Brush("Error");
    public static readonly Brush OkBrush = LookResources.Brush("Ok");
    public static readonly Brush WarnBrush = LookResources.Brush("Warn");
    public static readonly Brush Ink = LookResources.Brush("Text");
    public static readonly Brush OnHeader = LookResources.Brush("OnHeader");
    public static readonly FontFamily Mono = LookResources.Font("MonoFont");
    public static readonly Brush QrInk = Brushes.Black;
    public static readonly Brush QrPaper = Brushes.White;
    public static readonly IValueConverter YesNo = new YesNoText();
    private static readonly DependencyProperty RowsNamedProperty =
        DependencyProperty.RegisterAttached("RowsNamed", typeof(bool), typeof(Ui), new PropertyMetadata(false));
    /// <summary>
    /// Right-aligned number cells also use the mono font, so digits line up column-wise.
    /// </summary>
    private static readonly Style RightAligned = MakeRight();
    // One shared style for column headers of right-aligned columns.
    private static Style? _rightHeader;
    /// <summary>
    /// The header style is built on first use rather than with the other statics, so it can find
    /// the application's header style by then.
    /// </summary>
    private static Style RightHeader => _rightHeader ??= MakeRightHeader();

    private static Style MakeRightHeader()
    {
        var basedOn = typeof(System.Windows.Controls.Primitives.DataGridColumnHeader);
        // The style is based on the theme's column header style, so only the alignment changes.
        // With no application or resource, it has no base.
        Style s = new(basedOn, Application.Current?.TryFindResource(basedOn) as Style);
        s.Setters.Add(new Setter(System.Windows.Controls.Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
        return s;
    }

    private static Style MakeRight()
    {
        Style s = new(typeof(System.Windows.Controls.TextBlock));
        s.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, TextAlignment.Right));
        s.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontFamilyProperty, Mono));
        return s;
    }

    public static System.Windows.Controls.TextBlock Text(string s, double size = 13, bool bold = false, Brush? fg = null) => new()
    {
        Text = s,
        FontSize = size,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Foreground = fg ?? Ink,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(2),
    };

    public static Binding Bind(string path, object? source, BindingMode mode, string? format = null,
        System.Windows.Data.UpdateSourceTrigger trigger = System.Windows.Data.UpdateSourceTrigger.Default)
    {
        Binding b = new(path) { Mode = mode, StringFormat = format, UpdateSourceTrigger = trigger };
        if (source != null) b.Source = source;
        return b;
    }

    /// <summary>Bound read-only label.</summary>
    public static System.Windows.Controls.TextBlock Bound(string path, double size = 13, bool bold = false,
        string? format = null, object? source = null)
    {
        System.Windows.Controls.TextBlock t = new()
        {
            FontSize = size,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2),
        };
        t.SetBinding(System.Windows.Controls.TextBlock.TextProperty, Bind(path, source, BindingMode.OneWay, format));
        return t;
    }

    /// <summary>Bound text box; numeric boxes right-aligned in the mono font. Focus selects all, so typing replaces the old value.</summary>
    public static System.Windows.Controls.TextBox Box(string path, double width = 120, bool numeric = false,
        object? source = null)
    {
        System.Windows.Controls.TextBox b = new()
        {
            Width = width,
            FontSize = 14,
            Padding = new Thickness(2, 1, 2, 1),
            Margin = new Thickness(2),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        if (numeric)
        {
            b.TextAlignment = TextAlignment.Right;
            b.FontFamily = Mono;
        }
        b.SetBinding(System.Windows.Controls.TextBox.TextProperty,
            Bind(path, source, BindingMode.TwoWay, trigger: System.Windows.Data.UpdateSourceTrigger.PropertyChanged));
        // Selecting all on focus means the first key typed replaces the old value.
        b.GotKeyboardFocus += (_, _) => b.SelectAll();
        // The first click into an unfocused box only focuses it. Handling the click keeps the
        // mouse-down from placing the caret and undoing the select-all.
        b.PreviewMouseLeftButtonDown += (_, e) => { if (!b.IsKeyboardFocusWithin) { b.Focus(); e.Handled = true; } };
        return b;
    }

    /// <summary>A box that accepts only money, as <c>Num.IsMoney</c> judges it: what does not fit is turned away where
    /// it is typed or pasted, and the IME is switched off.</summary>
    public static void MoneyOnly(System.Windows.Controls.TextBox b)
    {
        b.PreviewTextInput += (_, e) =>
        {
            // Builds the text as it would be after this input replaces the selection, so the whole
            // result is judged, not the one keystroke. For example, typing "5" over a selected
            // "12" in "12.00" tests ".005"... rather "5.00".
            string typed = b.Text.Remove(b.SelectionStart, b.SelectionLength).Insert(b.SelectionStart, e.Text);
            if (!Num.IsMoney(typed)) e.Handled = true;
        };
        // A space is turned away on the key itself.
        b.PreviewKeyDown += (_, e) => { if (e.Key == Key.Space) e.Handled = true; };
        DataObject.AddPastingHandler(b, (_, e) =>
        {
            // A paste that carries no Unicode text, such as an image or files, is refused
            // outright.
            if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text) { e.CancelCommand(); return; }
            // A paste is judged like typing: the clipboard text replaces the selection and the
            // whole result must be money.
            string whole = b.Text.Remove(b.SelectionStart, b.SelectionLength).Insert(b.SelectionStart, text);
            if (!Num.IsMoney(whole)) e.CancelCommand();
        });
        // Composed input from an input method would otherwise reach the box outside the typing
        // check above.
        InputMethod.SetIsInputMethodEnabled(b, false);
    }

    /// <summary>Click handler that works for buttons, image-buttons and TextBlock-based chips alike.</summary>
    public static void OnClick(System.Windows.UIElement box, Action action) =>
        box.AddHandler(System.Windows.UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, _) => action()), true);

    /// <summary>Single click on a row; the action gets the row's index.</summary>
    public static void OnRowClick(DataGrid grid, Action<int> action) =>
        grid.AddHandler(System.Windows.UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                // Clicks can start on text elements such as Run that are not Visual, and
                // VisualTreeHelper.GetParent throws for those. So the walk steps through the
                // logical tree until it reaches visuals again.
                for (DependencyObject? o = e.OriginalSource as DependencyObject; o != null && o != grid;
                     o = o is Visual or System.Windows.Media.Media3D.Visual3D
                         ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
                    if (o is DataGridRow row) { action(row.GetIndex()); break; }
            }), true);

    /// <summary>Double click on a row; the action gets the row's index.</summary>
    public static void OnRowDoubleClick(DataGrid grid, Func<int, Task> action) =>
        grid.MouseDoubleClick += async (_, e) =>
        {
            // Walk up from the clicked element until the grid.
            for (DependencyObject? o = e.OriginalSource as DependencyObject; o != null && o != grid;
                 o = o is Visual or System.Windows.Media.Media3D.Visual3D
                     ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
            {
                // The event is marked handled before the await, so nothing further up reacts to
                // the double click while the action runs.
                if (o is DataGridRow row) { e.Handled = true; await action(row.GetIndex()); break; }
            }
        };

    /// <summary>A window mustn't be larger than the work area: MaxHeight and MaxWidth keep it there, the content
    ///    scrolls (unless <paramref name="scroll"/> is off), and it is kept on screen when loaded and on every resize.</summary>
    public static void FitScreen(Window w, bool scroll = true)
    {
        System.Windows.Rect work = SystemParameters.WorkArea;
        w.MaxHeight = work.Height;
        w.MaxWidth = work.Width;
        // Content that is already a ScrollViewer is not wrapped a second time, so calling this
        // twice adds no second scroller.
        if (scroll && w.Content is UIElement content and not ScrollViewer)
        {
            // Horizontal scrolling is off, so content is laid out to the window's width and wraps
            // rather than scrolling sideways.
            w.Content = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                IsTabStop = false,
            };
        }
        // Both the resize and the load are hooked, because a window can grow past the work area
        // after it is shown.
        w.SizeChanged += (_, _) => KeepOnScreen(w);
        w.Loaded += (_, _) => KeepOnScreen(w);
    }

    /// <summary>Moves the window so it lies entirely on the work area.</summary>
    public static void KeepOnScreen(Window w)
    {
        System.Windows.Rect work = SystemParameters.WorkArea;
        // ActualHeight and ActualWidth are 0 before the first layout, and then the bottom and
        // right checks are skipped. The top and left checks run after them, so a window larger
        // than the work area keeps its top-left corner visible.
        if (w.ActualHeight > 0 && w.Top + w.ActualHeight > work.Bottom)
            w.Top = work.Bottom - w.ActualHeight;
        if (w.Top < work.Top)
            w.Top = work.Top;
        if (w.ActualWidth > 0 && w.Left + w.ActualWidth > work.Right)
            w.Left = work.Right - w.ActualWidth;
        if (w.Left < work.Left)
            w.Left = work.Left;
    }

    /// <summary>Each item on its own wrapped line.</summary>
    public static ItemsControl Lines(string path, object? source = null, double size = 13)
    {
        FrameworkElementFactory tb = new(typeof(System.Windows.Controls.TextBlock));
        // A Binding with no path binds each line to the item itself.
        tb.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding());
        tb.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        tb.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, size);
        ItemsControl ic = new()
        {
            Focusable = false,
            Margin = new Thickness(2, 2, 2, 8),
            ItemTemplate = new DataTemplate { VisualTree = tb },
        };
        ic.SetBinding(ItemsControl.ItemsSourceProperty, Bind(path, source, BindingMode.OneWay));
        return ic;
    }

    /// <summary>PIN box (not bindable; PasswordBox.Password is not a bindable property), with a change handler.</summary>
    public static PasswordBox Pin(Action<string> onChange, double width = 120)
    {
        // MaxLength caps the PIN at 64 characters.
        PasswordBox p = new() { Width = width, FontSize = 14, Margin = new Thickness(2), MaxLength = 64 };
        p.PasswordChanged += (_, _) => onChange(p.Password);
        return p;
    }

    public static CheckBox Check(string label, string path, object? source = null)
    {
        CheckBox c = new() { Content = label, Margin = new Thickness(2, 4, 2, 4), VerticalAlignment = VerticalAlignment.Center };
        c.SetBinding(ToggleButton.IsCheckedProperty, Bind(path, source, BindingMode.TwoWay));
        return c;
    }

    public static ComboBox Combo(System.Collections.IEnumerable items, string path, double width = 140,
        object? source = null, string? display = null)
    {
        ComboBox c = new() { ItemsSource = items, Width = width, Margin = new Thickness(2), FontSize = 14 };
        if (display != null) c.DisplayMemberPath = display;
        c.SetBinding(Selector.SelectedItemProperty, Bind(path, source, BindingMode.TwoWay));
        return NameItems(c);
    }

    /// <summary>Bill layout list, bound by value.</summary>
    public static ComboBox Layouts(string path, object? source = null, string? current = null, double width = 220)
    {
        ComboBox c = new()
        {
            ItemsSource = Prilarex.Data.Services.BillLayout.Choices(current),
            DisplayMemberPath = "Name",
            SelectedValuePath = "Value",
            Width = width, Margin = new Thickness(2), FontSize = 14,
        };
        // SelectedValue, with SelectedValuePath above, writes the option's Value into the setting, not the whole option.
        c.SetBinding(Selector.SelectedValueProperty, Bind(path, source, BindingMode.TwoWay));
        return NameItems(c);
    }

    /// <summary>One user-facing option: <c>Value</c> is what the setting stores, <c>Name</c> what the screen reader speaks,
    /// <c>Shown</c> what the list shows.</summary>
    public sealed record Choice(object Value, string Name, string Shown) { public override string ToString() => Name; }

    /// <summary>A list of options given as (Value, Name); the shown text is the Name through
    /// <c>Prilarex.Presentation.Captions.Show</c>, in a font that also carries Hindi.</summary>
    public static ComboBox Choices(string path, object source, IEnumerable<(object Value, string Name)> choices,
        double width = 380)
    {
        // Choice.ToString returns Name, so text search and anything else calling ToString see the
        // plain name, not the shown caption.
        List<Choice> all = choices.Select(x => new Choice(x.Value, x.Name, Prilarex.Presentation.Captions.Show(x.Name, Bilingual.On, CaptionSlot.Choice))).ToList();
        ComboBox c = new()
        {
            ItemsSource = all, DisplayMemberPath = "Shown", SelectedValuePath = "Value", Width = width,
            Margin = new Thickness(2), FontSize = 14,
            FontFamily = new FontFamily(LookResources.Font("UiFont").Source + ", " + Bilingual.HindiFont.Source),
        };
        c.SetBinding(Selector.SelectedValueProperty, Bind(path, source, BindingMode.TwoWay));
        // Items are named by Name rather than Shown, so the screen reader speaks the plain option
        // text.
        return NameItems(c, new Binding("Name") { Mode = BindingMode.OneWay });
    }

    /// <summary>Docks an element to a side of the DockPanel it is put in, and returns it, so a panel's children can be
    /// listed in its initializer.</summary>
    public static T Dock<T>(this T element, System.Windows.Controls.Dock side) where T : UIElement
    {
        DockPanel.SetDock(element, side);
        return element;
    }

    /// <summary>Keeps a button at its own width, on the left.</summary>
    public static Button Left(Button b) { b.HorizontalAlignment = HorizontalAlignment.Left; return b; }

    /// <summary>Tag of the first disabled control under a point, or null.</summary>
    public static object? GreyedTag(System.Windows.Media.Visual within, Point at)
    {
        // A disabled control still takes part in a visual hit test, though it gets no mouse
        // events. So a click over a greyed control can still find its Tag here.
        for (DependencyObject? o = System.Windows.Media.VisualTreeHelper.HitTest(within, at)?.VisualHit;
             o != null && o != within; o = System.Windows.Media.VisualTreeHelper.GetParent(o))
            if (o is FrameworkElement fe && !fe.IsEnabled && fe.Tag is { } tag)
                return tag;
        return null;
    }

    /// <summary>A button; <paramref name="primary"/> draws it in the header colour, <paramref name="danger"/> in the error
    /// colour for an action that cannot be undone.</summary>
    public static Button Btn(string label, Action onClick, bool primary = false, bool danger = false)
    {
        Button b = new() { Content = label, Margin = new Thickness(3), Padding = new Thickness(10, 4, 10, 4), FontSize = 13 };
        if (primary) { b.Background = Header; b.Foreground = OnHeader; }
        if (danger) { b.Background = ErrorBrush; b.Foreground = OnHeader; }
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Label/field pairs in a two-column grid; Enter moves to the next field.</summary>
    public static Grid Form(params (string Label, UIElement Field)[] rows)
    {
        Grid g = new() { Margin = new Thickness(6) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < rows.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock lab = Text(rows[i].Label, 13, false, Muted);
            lab.Margin = new Thickness(2, 2, 10, 2);
            System.Windows.Controls.Grid.SetRow(lab, i); g.Children.Add(lab);
            System.Windows.Controls.Grid.SetRow(rows[i].Field, i); System.Windows.Controls.Grid.SetColumn(rows[i].Field, 1);
            // Fields are left-aligned so each keeps its own width instead of stretching across the
            // star column.
            if (rows[i].Field is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Left;
            g.Children.Add(rows[i].Field);
            // The label names the field for a screen reader.
            if (EditIn(rows[i].Field) is { } edit) AutomationProperties.SetLabeledBy(edit, lab);
        }
        // One handler on the form grid serves every field in it.
        EnterMovesNext(g);
        return g;
    }

    private static Control? EditIn(UIElement field) => field switch
    {   // A field is a box itself, or a panel holding one.
        TextBox or PasswordBox => (Control)field,
        Panel p => p.Children.OfType<Control>().FirstOrDefault(c => c is TextBox or PasswordBox),
        _ => null,
    };

    /// <summary>Caret at the end of the text with nothing selected.</summary>
    public static bool CaretAtEnd(TextBox box) => box.SelectionLength == 0 && !(box.CaretIndex < box.Text.Length);

    /// <summary>Enter with no modifier saves a form, unless focus is in a list or an open picker.</summary>
    public static bool SavesForm(KeyInput k) =>
        k.Key == K.Enter && k.Mods == Mods.None && !InList(Keyboard.FocusedElement as DependencyObject);

    /// <summary>
    /// Save keys other than Enter always count. Enter counts only when no picker is active and
    /// SavesForm allows it.
    /// </summary>
    public static bool IsSaveKey(KeyInput k, bool picking = false) =>
        VoucherViewModel.IsSaveKey(k) && (k.Key != K.Enter || !picking && SavesForm(k));

    /// <summary>In an open picker list, Enter selects a row; not a form submit.</summary>
    private static bool InList(DependencyObject? d)
    {
        // When a visual has no visual parent, as at the root of a popup, the walk carries on
        // through the logical parent. That way an open picker list is still found.
        for (; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
                                   : LogicalTreeHelper.GetParent(d))
        {
            if (d is ComboBoxItem or ListBoxItem or DataGridCell or DataGridRow) return true;
            // A closed combo box lets Enter save the form; an open one keeps Enter for choosing.
            if (d is ComboBox cb) return cb.IsDropDownOpen;
            // Focus inside any list or grid never saves on Enter.
            if (d is ListBox or DataGrid) return true;
            if (d is Window) return false;
        }
        return false;
    }

    /// <summary>Editable combo boxes have their own inner edit, so set focus to that.</summary>
    public static void FocusBox(UIElement box)
    {
        // The inner edit exists only once the template is applied; before that, the combo box
        // itself gets focus.
        if (box is ComboBox { IsEditable: true } cb && cb.Template?.FindName("PART_EditableTextBox", cb) is TextBox t)
        {
            t.Focus();
            t.SelectAll();
        }
        else box.Focus();
    }

    /// <summary>Asks the question; on Yes runs act, which returns whether it removed and a caption. A removal is
    ///    reported as saved; otherwise a non-empty caption is shown as a warning.</summary>
    public static async Task<bool> ConfirmRemoveAsync(DependencyObject owner, string? question, Func<Task<(bool Done, string Saved)>> act)
    {
        // A null question skips asking and removing. The method returns true on every path, so the
        // result does not tell whether anything was removed.
        if (question is null) return true;
        Window? w = Window.GetWindow(owner);
        if (MessageBox.Show(w, question, "Melrotro Prilarex", MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return true;
        (bool done, string saved) = await act();
        // An empty caption after a failed removal shows nothing.
        if (done) ShellWindow.Saved(saved);
        else if (saved != "") MessageBox.Show(w, saved, "Melrotro Prilarex", MessageBoxButton.OK, MessageBoxImage.Warning);
        return true;
    }

    /// <summary>Enter in a box moves to the next field (Shift+Enter back); a TextBox that accepts Return keeps its Enter.</summary>
    public static void EnterMovesNext(UIElement root) => root.PreviewKeyDown += (s, e) =>
    {
        // Only edit-like controls move on Enter. Buttons and lists keep Enter for their own
        // action.
        if (e.Key != Key.Return || e.OriginalSource is not (TextBox or PasswordBox or ComboBox or CheckBox)) return;
        if (e.OriginalSource is TextBox { AcceptsReturn: true }) return;
        ((UIElement)e.OriginalSource).MoveFocus(new TraversalRequest(
            Keyboard.Modifiers == ModifierKeys.Shift ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next));
        // Handling Enter stops the key from also reaching a default button or the window's save
        // handling.
        e.Handled = true;
    };

    /// <summary>Build a read-only grid with property-path columns.</summary>
    public static DataGrid Grid(System.Collections.IEnumerable items,
        params (string Header, string Path, double Width, string? Format)[] cols)
    {
        DataGrid g = new()
        {
            ItemsSource = items,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single,
            CanUserAddRows = false,
            RowHeight = 24,
            FontSize = 13,
            FontFamily = LookResources.Font("ListFont"),
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = LookResources.Brush("GridLine"),
            AlternatingRowBackground = LookResources.Brush("GridAlt"),
            Margin = new Thickness(4),
            EnableRowVirtualization = true,
        };
        foreach ((string header, string path, double width, string? format) in cols)
        {
            DataGridTextColumn c = new()
            {
                Header = header,
                Binding = new Binding(path) { StringFormat = format, Mode = BindingMode.OneWay },
                Width = width <= 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
            };
            // Any column with a format is treated as a number and right-aligned, except formats
            // starting "dd", which are dates.
            if (format != null && !format.StartsWith("dd"))
            {
                c.ElementStyle = RightAligned;
                c.HeaderStyle = RightHeader;
            }
            g.Columns.Add(c);
        }
        return NameRows(g);
    }

    /// <summary>One grid column as a screen lists it: a header, a path, a width and a format, or the first three alone
    /// for a column shown as it comes.</summary>
    public readonly record struct Column(string Header, string Path, double Width, string? Format)
    {
        public static implicit operator Column((string Header, string Path, double Width) c) => new(c.Header, c.Path, c.Width, null);
        public static implicit operator Column((string Header, string Path, double Width, string? Format) c) => new(c.Header, c.Path, c.Width, c.Format);
    }

    /// <summary>A read-only grid whose columns mix formatted ones with ones given without a format.</summary>
    public static DataGrid Grid(System.Collections.IEnumerable items, params Column[] cols) =>
        Grid(items, cols.Select(c => (c.Header, c.Path, c.Width, c.Format)).ToArray());

    /// <summary>Replaces the text column under <paramref name="header"/> with one whose binding runs through
    ///    <paramref name="converter"/>; header, width, styles, path and format stay as they were.</summary>
    public static DataGrid ShowAs(DataGrid g, string header, IValueConverter converter)
    {
        // Only the column's path and format are carried over. The old binding's own converter is
        // replaced by the one given.
        for (int i = 0; i < g.Columns.Count; i++)
            if (g.Columns[i] is DataGridTextColumn c && c.Binding is Binding b && c.Header as string == header)
                g.Columns[i] = new DataGridTextColumn
                {
                    Header = c.Header, Width = c.Width, ElementStyle = c.ElementStyle, HeaderStyle = c.HeaderStyle,
                    Binding = new Binding(b.Path?.Path ?? "") { Mode = BindingMode.OneWay, Converter = converter, StringFormat = b.StringFormat },
                };
        return g;
    }

    /// <summary>Names each row for a screen reader by the text of its visible text columns; once per grid, and again
    ///    whenever the columns change.</summary>
    public static DataGrid NameRows(DataGrid g)
    {
        // The attached flag keeps a second call from adding a second focus handler and a second
        // columns handler.
        if ((bool)g.GetValue(RowsNamedProperty)) return g;
        g.SetValue(RowsNamedProperty, true);
        g.PreviewGotKeyboardFocus += (_, e) =>
        {
            // A grid that is neither focusable nor editable takes no focus on a cell or row.
            if (!g.Focusable && g.IsReadOnly && e.NewFocus is DataGridCell or DataGridRow) e.Handled = true;
        };
        // The original row style is captured once. Each update builds on it instead of on the
        // style the previous update set.
        Style basedOn = g.RowStyle;
        void update()
        {
            MultiBinding mb = new() { Converter = RowText.Instance, Mode = BindingMode.OneWay };
            List<string?> formats = [];
            foreach (DataGridColumn raw in g.Columns)
                if (raw is DataGridTextColumn c && c.Binding is Binding b && raw.Visibility == Visibility.Visible)
                {
                    // Each cell's StringFormat is not set on the inner binding; it goes to RowText
                    // through the converter parameter. There it is applied cell by cell, in the
                    // same order as the bindings.
                    mb.Bindings.Add(new Binding(b.Path?.Path ?? "") { Mode = BindingMode.OneWay, Converter = b.Converter, ConverterParameter = b.ConverterParameter });
                    formats.Add(b.StringFormat);
                }
            // With no visible text columns, the row style goes back to the original and rows get
            // no name from here.
            if (mb.Bindings.Count == 0) { g.RowStyle = basedOn; return; }
            mb.ConverterParameter = formats.ToArray();
            Style r = new(typeof(DataGridRow), basedOn);
            r.Setters.Add(new Setter(AutomationProperties.NameProperty, mb));
            g.RowStyle = r;
        }
        g.Columns.CollectionChanged += (_, _) => update();
        update();
        return g;
    }

    /// <summary>Names each item of a ComboBox, ListBox or ListView for a screen reader: by <paramref name="label"/>, or
    ///    else by the item's display member in the list's item format.</summary>
    public static T NameItems<T>(T list, BindingBase? label = null) where T : ItemsControl
    {
        // Any other items control throws, because its item container type is not known here.
        Type item = list switch
        {
            ComboBox => typeof(ComboBoxItem),
            ListView => typeof(ListViewItem),
            ListBox => typeof(ListBoxItem),
            _ => throw new ArgumentException("a ComboBox, ListBox or ListView", "list"),
        };
        if (label == null)
        {
            Binding b = new()
            {
                Mode = BindingMode.OneWay,
                StringFormat = string.IsNullOrEmpty(list.ItemStringFormat) ? null : list.ItemStringFormat,
            };
            if (!string.IsNullOrEmpty(list.DisplayMemberPath)) b.Path = new PropertyPath(list.DisplayMemberPath);
            label = b;
        }
        // The new style is based on the list's existing item style, so earlier setters still
        // apply.
        Style s = new(item, list.ItemContainerStyle);
        s.Setters.Add(new Setter(AutomationProperties.NameProperty, label));
        list.ItemContainerStyle = s;
        return list;
    }

    /// <summary>Joins a row's formatted cell values with commas.</summary>
    private sealed class RowText : IMultiValueConverter
    {
        public static readonly RowText Instance = new();
        public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // A missing parameter or a short format list means those cells are shown unformatted.
            IReadOnlyList<string?> formats = parameter as IReadOnlyList<string?> ?? [];
            List<string> cells = [];
            for (int i = 0; i < values.Length; i++)
            {
                object? v = values[i];
                // Null, unset and DoNothing values are left out, so a row never reads an empty
                // slot between commas.
                if (v is null || ReferenceEquals(v, DependencyProperty.UnsetValue)
                    || ReferenceEquals(v, System.Windows.Data.Binding.DoNothing)) continue;
                // A bare format is wrapped as {0:format}.
                string? f = i < formats.Count ? formats[i] : null;
                string text = string.IsNullOrEmpty(f)
                    ? System.Convert.ToString(v, culture)!
                    : string.Format(culture, f.Contains('{') ? f : "{0:" + f + "}", v);
                // Blank cells are dropped and the rest trimmed. For example, "Tea", " " and "
                // 5.00" join as "Tea, 5.00".
                if (!string.IsNullOrWhiteSpace(text)) cells.Add(text.Trim());
            }
            return string.Join(", ", cells);
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    private sealed class YesNoText : IValueConverter
    {
        public object Convert(object value, Type t, object? p, System.Globalization.CultureInfo c) =>
            value is bool b ? (b ? "Yes" : "No") : value;
        public object ConvertBack(object v, Type t, object? p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
    }

    /// <summary>Bar of key hints: each hint's keys (split at '/') on an accent chip, pressable keys clickable, then its action.</summary>
    public static UIElement KeyBar(IEnumerable<KeyHint> hints)
    {
        // The bar has a fixed dark background of its own, because its hint text is drawn in white.
        WrapPanel bar = new() { Background = new SolidColorBrush(Color.FromRgb(35, 43, 48)) };
        foreach (KeyHint hint in hints)
        {
            StackPanel item = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 3, 10, 3) };
            System.Windows.Controls.TextBlock keys = new() { FontWeight = FontWeights.Bold, FontSize = 12 };
            string[] parts = hint.Keys.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) keys.Inlines.Add(new Run("/"));
                // The chip's text keeps the part as written, spaces included. Its screen reader
                // name is the trimmed key.
                Inline part = KeyMap.ParseKey(parts[i]) is { } key && KeyMap.CanPress(key)
                    ? KeyChip(parts[i], parts[i].Trim(), key, keys)
                    : new Run(parts[i]);
                keys.Inlines.Add(part);
            }
            item.Children.Add(new Border
            {
                Background = Accent, CornerRadius = new CornerRadius(2), Padding = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Top, Child = keys,
            });
            item.Children.Add(new CaptionText(hint.Action, CaptionSlot.KeyChip, new System.Windows.Controls.TextBlock
            {
                Text = " " + hint.Action, Foreground = Brushes.White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            }, 12, true));
            bar.Children.Add(item);
        }
        return bar;
    }

    /// <summary>One wrapped help line of a screen's keys: chords on accent, pressable ones clickable, each followed by its action.</summary>
    public static UIElement HelpLine(KeyTable t)
    {
        System.Windows.Controls.TextBlock line = new()
        {
            Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 3, 6, 3),
        };
        foreach (ScreenKey sk in t.Line)
        {
            if (line.Inlines.Count > 0) line.Inlines.Add(new Run("  "));
            for (int i = 0; i < sk.Chords.Count; i++)
            {
                if (i > 0)
                    line.Inlines.Add(new Run("/") { Background = Accent, Foreground = Brushes.Black, FontWeight = FontWeights.Bold });
                Chord chord = sk.Chords[i];
                KeyInput key = new(chord.Key, chord.Mods, chord.Ch);
                Inline part = KeyMap.CanPress(key)
                    ? KeyChip(chord.ToString(), chord.ToString(), key, line)
                    : new Run(chord.ToString()) { Background = Accent, Foreground = Brushes.Black, FontWeight = FontWeights.Bold };
                line.Inlines.Add(part);
            }
            line.Inlines.Add(new Run("-" + sk.Action));
        }
        // The whole line carries one screen reader name, the table's help line, instead of each
        // inline run.
        AutomationProperties.SetAutomationId(line, "HelpLine");
        AutomationProperties.SetName(line, t.HelpLine);
        return new Border { Background = new SolidColorBrush(Color.FromRgb(35, 43, 48)), Child = line };
    }

    /// <summary>A bold line of keys and actions; a key marked pressable becomes a clickable chip when it can be pressed.</summary>
    public static System.Windows.Controls.TextBlock KeyLine(IEnumerable<(string Key, string Action, bool Pressable)> keys,
        string name, double size = 13)
    {
        System.Windows.Controls.TextBlock line = new()
        {
            FontSize = size, FontWeight = FontWeights.Bold, Foreground = Ink, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2),
        };
        foreach ((string key, string action, bool pressable) in keys)
        {
            if (line.Inlines.Count > 0) line.Inlines.Add(new Run("  "));
            Inline part = pressable && KeyMap.ParseKey(key) is { } input && KeyMap.CanPress(input)
                ? KeyChip(key, key, input, line)
                : new Run(key);
            line.Inlines.Add(part);
            line.Inlines.Add(new Run("-" + action));
        }
        AutomationProperties.SetName(line, name);
        return line;
    }

    /// <summary>A key drawn as a chip; a click presses the key on <paramref name="on"/>.</summary>
    private static Hyperlink KeyChip(string text, string name, KeyInput key, DependencyObject on)
    {
        Hyperlink chip = new(new Run(text))
        {
            Background = Accent,
            Foreground = Brushes.Black,
            FontWeight = FontWeights.Bold,
            TextDecorations = new TextDecorationCollection(),
            Focusable = false,
            Cursor = Cursors.Hand,
        };
        AutomationProperties.SetAutomationId(chip, "KeyChip");
        AutomationProperties.SetName(chip, name);
        // The key is pressed on the line that holds the chip, so it goes through that element's
        // own key handling.
        chip.Click += (_, _) => KeyMap.Press(key, on);
        return chip;
    }

    /// <summary>Bold, wrapped status text in the header colour.</summary>
    public static System.Windows.Controls.TextBlock StatusLine(object source, string path = "Status")
    {
        System.Windows.Controls.TextBlock s = Bound(path, 13, true, null, source);
        s.TextWrapping = TextWrapping.Wrap;
        s.Margin = new Thickness(6, 4, 6, 4);
        s.Foreground = Header;
        return s;
    }

    /// <summary>Money in Indian digit grouping with two decimals.</summary>
    public static string Money(decimal d) =>
        d.ToString("#,##,##0.00", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
}
