/*
 * Builds the day-closing screen over a DayCloseViewModel. One side has a note-count grid, the
 * counted cash, the difference, the status and a close button; the other has the view model's
 * summary and a reopen panel shown only for a closed day. A combo of closed days loads the picked
 * day, and Today reloads with no date. The button and the keys close the day through one local
 * function, and on load the view model loads with no date before the counted box takes focus.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using static Prilarex.Desktop.Ui;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Closing the day: count the cash drawer by note, see the difference from
/// what was expected, and close the day with Ctrl+W or PgDn. A closed day can
/// be picked and reopened by the owner, with a reason.
/// </summary>
public sealed class DayCloseScreen : Screen
{
    /// <summary>
    /// Shows each day as day, month and four-digit year joined by hyphens, with day and month in
    /// two digits, and returns whatever Ui.NameItems gives back for the box.
    /// </summary>
    public static ComboBox ClosedDayList(IEnumerable days)
    {
        var box = new ComboBox { Width = 140, ItemsSource = days, ItemStringFormat = "dd-MM-yyyy" };
        return Ui.NameItems(box, null);
    }

    public DayCloseScreen(AppServices app, Prilarex.Data.Session s)
    {
        var vm = new DayCloseViewModel(app, s);
        DataContext = vm;
        var counted = Box("Counted", 140, true);
        counted.FontSize = 18;
        var denominations = new DataGrid
        {
            ItemsSource = vm.Denominations,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            FontSize = 14,
            Width = 300,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        var bills = NameRows(denominations);
        bills.Columns.Add(new DataGridTextColumn { Header = "₹ Note", Binding = new Binding("Note"), IsReadOnly = true, Width = 80 });
        bills.Columns.Add(new DataGridTextColumn { Header = "Count", Binding = new Binding("Count") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 80 });
        bills.Columns.Add(new DataGridTextColumn { Header = "Total", Binding = new Binding("Total"), IsReadOnly = true, Width = 100 });
        var summary = new TextBlock { FontSize = 14, Margin = new Thickness(6), FontFamily = Mono, TextWrapping = TextWrapping.Wrap };
        // The summary text is set only when Summary changes to a non-null value, so a null Summary
        // leaves the last text in place.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DayCloseViewModel.Summary) && vm.Summary != null) summary.Text = vm.SummaryText; };
        var closedDays = ClosedDayList(vm.ClosedDays);
        closedDays.SelectionChanged += (_, _) =>
        {
            // Only a DateOnly other than the loaded date starts a load, so clearing the selection
            // or picking the current day does nothing. The load is queued on the dispatcher, not
            // run inside the selection event.
            if (closedDays.SelectedItem is DateOnly day && day != vm.Date)
                Dispatcher.InvokeAsync(() => vm.LoadAsync(day));
        };
        // A successful close reports "Day closed"; a failure with Missing set to "Counted" puts
        // focus back on the counted box.
        async Task close()
        {
            if (await vm.CloseAsync()) ShellWindow.Saved("Day closed");
            else if (vm.Missing == "Counted") counted.Focus();
        }

        var bars = new StackPanel();
        bars.Children.Add(Text("Count the cash drawer (or type the total):", 13, true, null));
        bars.Children.Add(bills);
        bars.Children.Add(Form(("Counted cash", counted), ("Notes", Box("Notes", 300))));
        // The value shows with two decimals, so 49.5 reads as 49.50.
        bars.Children.Add(Bound("Difference", 16, true, "Difference (counted − expected): {0:0.00}", null));
        bars.Children.Add(StatusLine(vm, "Status"));
        var closeButton = Btn("Close the day (Ctrl+W)", async () => await close(), true);
        closeButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        closeButton.Margin = new Thickness(6, 8, 6, 4);
        bars.Children.Add(closeButton);
        var hint = Text("Ctrl+W or PgDn = close the day. After closing, that date is locked; the owner can reopen it on the left.", 12, false, Muted);
        hint.TextWrapping = TextWrapping.Wrap;
        bars.Children.Add(hint);

        var closedNote = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var closedText = Text("This day is closed. To save a late bill on it, the owner reopens it; closing it again recounts the day.", 13, true);
        closedText.TextWrapping = TextWrapping.Wrap;
        closedNote.Children.Add(closedText);
        closedNote.Children.Add(Form(("Reason (goes in the audit log)", Box("ReopenReason", 220))));
        closedNote.Children.Add(Left(Btn("Reopen this day", async () => await vm.ReopenAsync())));
        // Visible only while IsClosed is true; otherwise the converter collapses it, so it takes
        // no space for an open day.
        closedNote.SetBinding(VisibilityProperty, new Binding(nameof(DayCloseViewModel.IsClosed)) { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });

        var rightSide = new StackPanel { MaxWidth = 470, Margin = new Thickness(0, 0, 16, 0) };
        rightSide.Children.Add(summary);
        rightSide.Children.Add(closedNote);
        var body = new System.Windows.Controls.Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // bars goes in the star column 1 and rightSide in the auto column 0, so the summary and
        // reopen panel sit on the left whatever order the children are added in.
        System.Windows.Controls.Grid.SetColumn(bars, 1);
        body.Children.Add(bars);
        System.Windows.Controls.Grid.SetColumn(rightSide, 0);
        body.Children.Add(rightSide);
        var panel = new StackPanel { Margin = new Thickness(10) };
        var top = new WrapPanel();
        top.Children.Add(Text("DAY CLOSING", 18, true, Header));
        top.Children.Add(Form(("Show a closed day (to reopen it)", closedDays)));
        // Clearing the selection first raises SelectionChanged with no DateOnly, which the handler
        // ignores, so only the LoadAsync(null) call runs.
        top.Children.Add(Btn("Today", async () => { closedDays.SelectedItem = null; await vm.LoadAsync(null); }));
        panel.Children.Add(top);
        panel.Children.Add(body);
        var page = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = page;
        Keys = async (k) =>
        {
            // Ctrl+W and any key Ui.SavesForm accepts both go through close().
            if ((k.Key == Prilarex.Presentation.K.Char && k.Ctrl && k.Ch == 'W') || Ui.SavesForm(k)) { await close(); return true; }
            if (k.Key == Prilarex.Presentation.K.Esc) { this.Close(); return true; }
            return false;
        };
        Table = Prilarex.Presentation.ScreenKeys.DayClose;
        // Focus moves to the counted box only after the load finishes.
        Loaded += async (_, _) => { await vm.LoadAsync(null); counted.Focus(); };
    }
}
