/*
 * Shows a month grid for the calendar screen, while the month and chosen day live in the view
 * model. A local Render rebuilds the grid from that state, first when the screen is built and
 * again each time the chosen day changes. Keys go to the view model first, and the outcome it
 * returns decides whether to open the day book or close.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>Calendar of the financial year: month grid; Enter opens that day's day book. Only its
/// presentation lives here; the month state is from <c>Prilarex.Presentation</c>.</summary>
public sealed class CalendarScreen : Screen
{
    public CalendarScreen(ShellWindow win, ShellViewModel shell)
    {
        // The calendar opens on today's financial year, using the open store's time zone when
        // there is a store and otherwise the app's.
        var vm = new CalendarViewModel(FinancialYear.Today(shell.App.Clock, shell.Store?.TimeZone ?? shell.App.TimeZone));
        Table = ScreenKeys.Calendar; IsList = true;
        var month = Ui.Text(vm.Title, 16, true);
        var days = new UniformGrid { Columns = 7, Width = 462, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Clears and refills the grid each time: seven weekday headers, then one box per cell of
        // vm.Weeks(). A null cell still adds an empty box, so the days stay under their weekday
        // column.
        void Render()
        {
            month.Text = vm.Title; days.Children.Clear();
            foreach (var d in new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" })
            {
                var header = Ui.Text(d, 13, true, Ui.Muted);
                header.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                days.Children.Add(header);
            }
            foreach (var row in vm.Weeks())
                foreach (var cell in row)
                {
                    var box = new Border { Height = 42, Margin = new System.Windows.Thickness(1),
                        BorderThickness = new System.Windows.Thickness(cell == vm.Today ? 2 : .5),
                        BorderBrush = cell == vm.Today ? Ui.Header : System.Windows.Media.Brushes.LightGray,
                        Background = cell == vm.Day ? Ui.Accent : System.Windows.Media.Brushes.White };
                    if (cell is { } d)
                        box.Child = new TextBlock { Text = d.Day.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 16,
                            FontWeight = cell == vm.Today ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                    days.Children.Add(box);
                }
        }
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CalendarViewModel.Day)) Render(); };
        // A null outcome returns false, leaving the key unhandled. Any other outcome counts as
        // handled, even one that is neither "daybook" nor "back".
        Keys = async k =>
        {
            var o = vm.HandleKey(k);
            if (o == null) return false;
            if (o == "daybook") win.Go($"report:daybook", vm.Day);
            else if (o == "back") Close();
            return true;
        };
        Content = new StackPanel { Margin = new System.Windows.Thickness(14), Children = {
            Ui.Text("CALENDAR", 18, true, Ui.Header), month, days,
            Ui.Text("Today has a dark border. Enter opens the chosen day's day book.", 12, fg: Ui.Muted) } };
        // Draws the grid once, because the handler above only redraws on later changes to Day.
        Render();
    }
}
