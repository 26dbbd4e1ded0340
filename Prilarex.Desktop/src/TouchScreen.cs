/*
 * Builds a touch billing screen around an embedded BillingScreen and reuses its view model, so the
 * tiles, pad and buttons all act through that view model's methods and key handler. Products from
 * the index are grouped by category into tab buttons. Tapping a tab fills the tile panel, and
 * tapping a tile adds that product to the bill. The pad edits the current line's quantity text,
 * and PAY sends a Ctrl+W key input through the same key map. Two small converters turn tender-mode
 * and document-type values into display names for bindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;
using System.Linq;

namespace Prilarex.Desktop;

/// <summary>Full-screen touch billing mode. Tile grid + numeric pad,
/// backed by the same BillingViewModel as the keyboard screen.</summary>
public sealed class TouchScreen : Screen
{
    public BillingViewModel Vm { get; }

    public TouchScreen(ShellWindow win, ShellViewModel shell)
    {
        var bs = new BillingScreen(win, shell);
        Vm = bs.Vm;
        // Date and party prompts are switched off before the first bill is started.
        Vm.Profile.AskDate = false; Vm.Profile.AskParty = false;
        Vm.NewBill();
        Keys = Vm.KeyAsync;                 // reuse the standard key map (pad drives QtyText)
        Table = ScreenKeys.SaleBill;

        // Indexed products are grouped by category, with a blank category shown as "Other", and
        // the tabs are sorted by name.
        var groups = shell.App.Index.Search("", 5000).GroupBy(p => p.Category == "" ? "Other" : p.Category).OrderBy(g => g.Key).ToList();
        var tiles = new WrapPanel();
        var tabPanel = new WrapPanel();

        // Rebuilds the tile panel with at most 60 buttons. Items past the 60th in a category get
        // no tile.
        void LoadTiles(IEnumerable<IndexedProduct> items)
        {
            tiles.Children.Clear();
            foreach (var p in items.Take(60))
            {
                var tb = new Button { Width = 150, Height = 80, Margin = new Thickness(4), FontSize = 14 };
                tb.Content = new TextBlock { Text = $"{p.Name}\n₹{p.SalePrice:0.00}", TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
                tb.Click += async (_, _) => await Vm.AddItemAsync(p);
                tiles.Children.Add(tb);
            }
        }
        foreach (var g in groups)
        {
            var b = new Button { Content = g.Key, MinWidth = 110, Height = 50, Margin = new Thickness(3), FontSize = 15 };
            // Each tab captures its own group, so tapping it reloads only that category's tiles.
            b.Click += (_, _) => LoadTiles(g);
            tabPanel.Children.Add(b);
        }
        // The first category by name is shown at start. With no products, the tile area stays
        // empty.
        if (groups.Count > 0) { LoadTiles(groups[0]); }

        // Numeric pad → qty of the current line.
        var pad = new UniformGrid { Columns = 3, Width = 240 };
        foreach (var k in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", ".", "0", "⌫" })
        {
            var b = new Button { Content = k, Height = 56, FontSize = 22, Margin = new Thickness(2) };
            b.Click += (_, _) =>
            {
                // Pad taps do nothing until a line is selected.
                if (Vm.CurrentLine == null) return;
                // Backspace drops the last character and leaves an empty string as is. Other keys
                // append, so tapping "1" then "2" gives "12".
                Vm.QtyText = k == "⌫" ? (Vm.QtyText.Length > 0 ? Vm.QtyText[..^1] : "") : Vm.QtyText + k;
            };
            pad.Children.Add(b);
        }

        var right = new StackPanel { Width = 240 };
        right.Children.Add(pad);
        // With no current line but some lines present, this sends Down. Otherwise it sends Enter
        // to the billing key handler.
        right.Children.Add(Ui.Btn("Set qty for selected line", async () => { if (Vm.CurrentLine == null && Vm.Lines.Count > 0) { await Vm.KeyAsync(new KeyInput(K.Down)); } else { await Vm.KeyAsync(new KeyInput(K.Enter)); } }, false));
        right.Children.Add(Ui.Btn("PAY", async () => await Vm.KeyAsync(KeyInput.CtrlOf('w')), true));
        (right.Children[^1] as Button)!.Height = 64; (right.Children[^1] as Button)!.FontSize = 22;

        var root = new DockPanel();
        DockPanel.SetDock(tabPanel, Dock.Top);
        root.Children.Add(tabPanel);
        DockPanel.SetDock(right, Dock.Right);
        root.Children.Add(right);

        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        var sv = new ScrollViewer { Content = tiles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        split.Children.Add(sv);
        // The billing screen takes the right column, weighted 1.2 against 1 for the tiles. A
        // 1100-pixel width splits into 500 and 600.
        Grid.SetColumn(bs, 1);
        split.Children.Add(bs);
        root.Children.Add(split);

        Content = root;
        // Closing the embedded billing screen also closes the touch screen.
        bs.Closed += Close;
    }
}

/// <summary>Tender-mode enum → display name for bindings.</summary>
public sealed class TenderName : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is TenderMode m ? Prilarex.Data.TenderNames.Name(m) : value;
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

public sealed class DocTypeName : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is DocType d ? DocTypes.Name(d) : value;
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}
