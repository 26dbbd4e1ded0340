using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

// One sale line's lot list, the desktop of the lot views in
// Prilarex.Presentation.StockLotsViewModel.
internal static class StockLotViews
{
    // lot MRP, rate, lot stock and manufactured date.
    public static DataGrid Grid(IEnumerable lines)
    {
        // Stock shows up to three decimals without trailing zeros, e.g. 2.5 not 2.500; the Mfg
        // column gets width 0 and no format.
        var grid = Ui.Grid(lines, ("Lot MRP", nameof(LotLine.Mrp), 90, "0.00"),
                                   ("Rate",    nameof(LotLine.Rate), 80, "0.00"),
                                   ("Lot stock", nameof(LotLine.OnHand), 90, "0.###"),
                                   ("Mfg", nameof(LotLine.Mfg), 0, null));
        // The grid takes no focus, so keys stay with the sale line being edited.
        grid.Focusable = false;
        // Capped height keeps a long lot list from pushing the rest of the screen down; extra rows
        // scroll.
        grid.MaxHeight = 128;
        return grid;
    }

    public static FrameworkElement Panel(StockLotsViewModel lots)
    {
        var panel = new StackPanel { Margin = new Thickness(4, 0, 4, 0) };
        panel.Children.Add(Ui.Bound(nameof(lots.Heading), 12, true, source: lots));
        panel.Children.Add(Grid(lots.Lines));
        // The whole panel, heading included, is shown only while Shown is true.
        panel.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(lots.Shown))
            { Source = lots, Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
        return panel;
    }
}
