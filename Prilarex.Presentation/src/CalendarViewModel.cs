/*
 * Holds a fixed today and a selected day, lays out the selected day's month as Sunday-first week
 * rows, and moves the selected day by key. Setting Day also raises a change for Title.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
namespace Prilarex.Presentation;

public sealed partial class CalendarViewModel : ObservableObject
{
    public CalendarViewModel(DateOnly today) { Today = today; _day = today; }
    public DateOnly Today { get; }
    public string Title => Day.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private DateOnly _day;

    /// <summary>Weeks as rows of 7 (Sunday first); null where the month doesn't touch that slot.</summary>
    public IReadOnlyList<DateOnly?[]> Weeks()
    {
        var first = new DateOnly(Day.Year, Day.Month, 1);
        var days = DateTime.DaysInMonth(Day.Year, Day.Month);
        var rows = new List<DateOnly?[]>();
        var row = new DateOnly?[7];
        // Sunday is 0 in DayOfWeek, so the first day's weekday is its column: a month starting on
        // Wednesday fills from column 3 and leaves 0–2 null.
        var col = (int)first.DayOfWeek;
        for (var d = 1; d <= days; d++)
        {
            row[col] = new DateOnly(Day.Year, Day.Month, d);
            // A full week is stored and a new array started, so the rows never share one array.
            if (++col == 7) { rows.Add(row); row = new DateOnly?[7]; col = 0; }
        }
        // A month ending on Saturday leaves col at 0, so no empty trailing row is added.
        if (col > 0) rows.Add(row);
        return rows;
    }

    public string HandleKey(KeyInput k)
    {
        var found = ScreenKeys.Calendar.Find(k);
        switch (found)
        {
            // Only Right moves forward; any other key found as "day" moves back.
            case "day":   Day = Day.AddDays(k.Key == K.Right ? 1 : -1); break;
            case "week":  Day = Day.AddDays(k.Key == K.Down ? 7 : -7); break;
            // AddMonths clamps to the shorter month, so 31 January becomes 28 or 29 February.
            case "month": Day = Day.AddMonths(k.Key == K.PageDown ? 1 : -1); break;
            case "today": Day = Today; break;
        }
        return found;
    }
}
