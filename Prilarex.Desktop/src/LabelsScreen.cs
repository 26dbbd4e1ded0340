/*
 * Builds a barcode-label screen over LabelsViewModel, which holds the state: search matches, the
 * print job, the selected row, which field has focus, and the preview models. The view turns
 * clicks and typing into view-model changes, such as picking a match, adding it to the job or
 * editing a row's label count. It also listens for MatchIndex, Row and Focus changes and moves
 * list selection and keyboard focus to match. FocusDefault decides which box gets focus. Loading
 * starts on Loaded, and focus is set only after it completes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Desktop.Hardware;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Barcode-label printing. Label size and the price shown are set in Control Room.
/// </summary>
public sealed class LabelsScreen : Screen
{
    public LabelsViewModel Vm { get; }

    private readonly TextBox _search;
    private readonly ListBox matches;
    private readonly WrapPanel preview;
    private readonly DataGrid job;
    private readonly TextBox _count;
    /// <summary>
    /// Optional product passed to LoadAsync when the screen loads; it may be null.
    /// </summary>
    private readonly IndexedProduct? _start;

    public LabelsScreen(AppServices app, Session s, IndexedProduct? start = null)
    {
        Vm = new LabelsViewModel(app, s);
        _start = start;
        DataContext = Vm;
        Table = ScreenKeys.BarcodeLabels;
        // The first Esc outside Search returns to Search, and Esc in Search closes the screen.
        // Other keys go to the view model, and its result says whether the key was handled.
        Keys = async k =>
        {
            if (k.Key == K.Esc && Vm.Focus == LabelField.Search)
            {
                Close();
                return true;
            }

            if (k.Key == K.Esc)
            {
                Vm.Focus = LabelField.Search;
                return true;
            }

            return await Vm.KeyAsync(k);
        };

        _search = Ui.Box("Search", 300);
        _search.FontSize = 16;
        matches = new ListBox { Height = 200, FontSize = 14, ItemsSource = Vm.Matches, Focusable = false };
        matches.MouseDoubleClick += async (_, _) =>
        {
            if (matches.SelectedItem is IndexedProduct p) await Vm.AddAsync(p);
        };
        // A single click picks the row as the arrow keys would and hands
        // keyboard focus back to the field in use.
        matches.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) =>
        {
            // Clicking empty list space is not a row click: no fake row index
            // that Down would then walk off.
            if (e.OriginalSource is not DependencyObject src) return;
            if (ItemsControl.ContainerFromElement(matches, src) is not ListBoxItem item) return;
            // IndexFromContainer gives -1 for an unknown container, so the index is range-checked
            // before it becomes MatchIndex.
            var index = matches.ItemContainerGenerator.IndexFromContainer(item);
            if (index < 0 || index >= Vm.Matches.Count) return;
            Vm.MatchIndex = index;
            // Queued rather than called directly so focus moves after the mouse event has
            // finished.
            Dispatcher.BeginInvoke(FocusDefault);
        }), true);
        job = Ui.Grid(Vm.Job,
            ("Item", "Product.Name", 0.0, null),
            ("Lot", "Batch", 140.0, null),
            ("Barcode", "Code", 130.0, null),
            ("Labels", "Count", 70.0, null));
        job.Focusable = false;
        job.MaxHeight = 220;
        // Single click selects the row (+ / - then edit what is visible)
        // instead of jumping focus onto the Delete button column.
        Ui.OnRowClick(job, Vm.ClickedRow);
        preview = new WrapPanel { Margin = new Thickness(6) };
        Vm.Preview.CollectionChanged += (_, _) => Redraw();
        Vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LabelsViewModel.MatchIndex))
            {
                // Selection highlight + keep the choice in view.
                matches.SelectedIndex = Vm.MatchIndex;
                if (matches.SelectedItem is { } highlighted) matches.ScrollIntoView(highlighted);
            }

            if (e.PropertyName == nameof(LabelsViewModel.Row))
            {
                // A new row to fill: select it so the type-and-tick rhythm works.
                job.SelectedIndex = Vm.Row;
            }

            // Deferred so the selection changes above are applied before focus moves.
            if (e.PropertyName is nameof(LabelsViewModel.Focus) or nameof(LabelsViewModel.Row))
                Dispatcher.BeginInvoke(FocusDefault);
        };
        matches.ItemTemplate = new DataTemplate { VisualTree = MatchTemplate() };
        // Automation names use the same text as the rows.
        Ui.NameItems(matches, new Binding { Converter = new MatchText(), Mode = BindingMode.OneWay });
        _count = new TextBox { Width = 70, FontSize = 16, TextAlignment = TextAlignment.Right, Margin = new Thickness(2) };
        _count.TextChanged += (_, _) =>
        {
            // Writes typed text into the selected job row. Row can be -1 or out of range after the
            // job changes, so such edits are dropped. FocusDefault setting _count.Text also lands
            // here, writing back the row's own value.
            if (Vm.Row >= 0 && Vm.Row < Vm.Job.Count) Vm.Job[Vm.Row].Count = _count.Text;
        };
        // Selecting all on focus makes typing replace the count instead of appending to it.
        _count.GotKeyboardFocus += SelectAllCount;
        Ui.OnClick(_search, () => Vm.Focus = LabelField.Search);
        // The Count field can only take focus while a real job row is selected; otherwise the
        // click does nothing.
        Ui.OnClick(_count, () => { if (Vm.Row >= 0 && Vm.Row < Vm.Job.Count) Vm.Focus = LabelField.Count; });

        var bind = new StackPanel { Margin = new Thickness(10), Width = 560 };
        bind.Children.Add(Ui.Text("BARCODE LABELS", 18, true, Ui.Header));
        bind.Children.Add(new WrapPanel
        {
            Children =
            {
                Ui.Text("Item / code", 13, true),
                _search,
                Ui.Text("   Labels", 13, true),
                _count,
            },
        });
        bind.Children.Add(matches);
        bind.Children.Add(job);
        var print = Ui.Btn("Print labels (F10)", async () => { await Vm.PrintAsync(false); FocusDefault(); }, primary: true);
        var choosePrinter = Ui.Btn("Choose printer… (Alt+P)", async () => { await Vm.PrintAsync(choosePrinter: true); FocusDefault(); });
        // Buttons never take focus, so after a click keyboard input stays in the search or count
        // box.
        print.Focusable = choosePrinter.Focusable = false;
        bind.Children.Add(new WrapPanel { Children = { print, choosePrinter } });
        bind.Children.Add(Ui.StatusLine(Vm));
        bind.Children.Add(Ui.Text("Printing labels does not change stock. Items without a barcode get an in-store code (starts with 2, valid only in this shop). Label size and price shown: Control Room.", 12, fg: Ui.Muted));
        ((TextBlock)bind.Children[^1]).TextWrapping = TextWrapping.Wrap;

        var shot = new StackPanel { Margin = new Thickness(10) };
        shot.Children.Add(Ui.Text("Preview (actual layout, first labels)", 13, true, Ui.Muted));
        shot.Children.Add(preview);

        Content = new DockPanel
        {
            Children =
            {
                bind.Dock(Dock.Left),
                new ScrollViewer { Content = shot, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            },
        };
        // Focus only once the view model has loaded.
        Loaded += async (_, _) =>
        {
            await Vm.LoadAsync(_start);
            FocusDefault();
        };
    }

    /// <summary>
    /// Each match row is a TextBlock whose text comes from MatchText. The same converter feeds the
    /// automation names, so both read the same.
    /// </summary>
    private static FrameworkElementFactory MatchTemplate()
    {
        var t = new FrameworkElementFactory(typeof(TextBlock));
        t.SetBinding(TextBlock.TextProperty, new Binding { Converter = new MatchText() });
        return t;
    }

    public override void FocusDefault()
    {
        // When focusing Count, the box is first refilled from the selected row, so it shows that
        // row's value rather than text left from another row.
        if (Vm.Focus == LabelField.Count && Vm.Row >= 0 && Vm.Row < Vm.Job.Count)
        {
            _count.Text = Vm.Job[Vm.Row].Count;
            _count.Focus();
            _count.SelectAll();
        }
        else _search.Focus();
    }

    private void SelectAllCount(object? sender, KeyboardFocusChangedEventArgs e) => _count.SelectAll();

    private void Redraw()
    {
        preview.Children.Clear();
        // Each label takes its scaled width plus 8: Margin 3 on each side and border 0.5 on each
        // side make 7. With Columns = 3, three labels fit per line, so the wrap matches the
        // printed layout.
        preview.MaxWidth = Vm.Layout.Columns * (LabelVisual.Mm(Vm.Layout.WidthMm) * 1.6 + 8);
        foreach (var model in Vm.Preview)
        {
            preview.Children.Add(new Border
            {
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(.5), Margin = new Thickness(3),
                Child = new Viewbox
                {
                    Width = LabelVisual.Mm(Vm.Layout.WidthMm) * 1.6,
                    Child = LabelVisual.Build(model, Vm.Layout),
                },
            });
        }
    }

    // Row text for products and batches in the match list.
    private sealed class MatchText : IValueConverter
    {
        /// <summary>
        /// Products show sale price, MRP and stock. Batches show their own rate, or "item rate"
        /// when SalePrice is 0 or less. Anything else uses ToString, and null gives an empty
        /// string.
        /// </summary>
        public object Convert(object value, Type t, object? p, System.Globalization.CultureInfo c) =>
            value switch
            {
                IndexedProduct ip => $"{ip.Name}    ₹{ip.SalePrice:0.00}   MRP {ip.Mrp:0.00}   stock {ip.OnHand:0.###}",
                Batch b => $"Lot {b.BatchNo}   MRP {b.Mrp:0.00}   rate {(b.SalePrice > 0 ? b.SalePrice.ToString("0.00") : "item rate")}   stock {b.OnHand:0.###}",
                _ => value?.ToString() ?? "",
            };
        /// <summary>
        /// Used only in one-way bindings, so converting back is never needed.
        /// </summary>
        public object ConvertBack(object value, Type t, object? p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
    }
}
