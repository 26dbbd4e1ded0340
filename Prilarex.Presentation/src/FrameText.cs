using System.Globalization;
using Prilarex.Data;

namespace Prilarex.Presentation;

/// <summary>What the window chrome says — the title and the date band — set apart so it can be tested without standing up a window.</summary>
public static class FrameText
{
    /// <summary>The application's own name, the front of every window title.</summary>
    public const string Product = "Melrotro Prilarex";

    /// <summary>The separator between the parts of the title.</summary>
    public const string Gap = "  ·  ";

    /// <summary>What the button that lists all keys reads.</summary>
    public const string HelpButton = "All keys (Ctrl+F1)";

    /// <summary>A window's title: the application, the shop and the screen, blanks left out.</summary>
    public static string Title(string shop, string screen) => string.Join(Gap, new[] { Product, shop?.Trim(), screen?.Trim().ToUpperInvariant() }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>What the band's date field reads — the day's short name, then dd-mm-yyyy.</summary>
    public static string BandDate(DateTime shopNow) => shopNow.ToString("ddd dd-MM-yyyy", En);

    /// <summary>What the band's time field reads — hours and minutes, twenty-four hour.</summary>
    public static string BandTime(DateTime shopNow) => shopNow.ToString("HH:mm", En);

    /// <summary>What the status strip's date box reads — the day, the month's short name, the year.</summary>
    public static string StatusDate(DateTime shopNow) => shopNow.ToString("dd MMM yyyy", En);

    /// <summary>Which day it is, spelled out.</summary>
    public static string StatusDay(DateTime shopNow) => shopNow.ToString("dddd", En);

    /// <summary>The status strip's clock — hours, minutes, seconds.</summary>
    public static string StatusTime(DateTime shopNow) => shopNow.ToString("HH:mm:ss", En);

    /// <summary>
    /// Every band and strip field uses the invariant culture, so day and month names read the same
    /// whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.InvariantCulture;

    /// <summary>The financial-year label for a date.</summary>
    public static string Year(DateOnly shopToday)
    {
        // The 4 is passed to FinancialYear.For as it stands; the label carries whatever that call
        // returns.
        return "Financial year " + FinancialYear.For(shopToday, 4);
    }

    /// <summary>The shop's own local date and time right now.</summary>
    public static DateTime Now(IClock clock, string timeZone) => ShopTime.Local(clock.UtcNow, timeZone);

    /// <summary>What a screen's title reads, looked up in <see cref="ShellViewModel.Menus"/>, <see cref="ShellViewModel.QuickMenu"/> and, for a "report:" tag, <see cref="ReportViewModel.Titles"/>; null for a tag none of them knows.</summary>
    public static string? ScreenTitle(string? screen) =>
        screen is null ? null
        : ShellViewModel.Menus.SelectMany(m => m.Items).FirstOrDefault(i => i.Screen == HomePanel.RoleScreen(screen))?.Label
          ?? ShellViewModel.QuickMenu.FirstOrDefault(i => i.Screen == screen)?.Label
          ?? (screen.StartsWith("report:", StringComparison.Ordinal) && ReportViewModel.Titles.TryGetValue(screen[7..], out string? report) ? report : null);
}

/// <summary>The names of the status strip's items.</summary>
public static class StatusItems
{
    /// <summary>
    /// Each name is the binding path of one strip item, so a rename here must match the property it
    /// binds to.
    /// </summary>
    public const string User = "Session.UserName";

    public const string Sync = "SyncText";

    public const string Backup = "BackupText";

    public const string Message = "Message";

    public const string Server = "ServerText";

    public const string Clock = "ClockText";

    public const string Install = "InstallText";

    public const string Licence = "LicenceBand";

    /// <summary>Every item, in the strip's order.</summary>
    public static readonly IReadOnlyList<string> All = [User, Sync, Backup, Message, Server, Clock, Install, Licence];
}
