using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data;

// What "today" means for a shop. Every whole-day label in the system is the date in the shop's local
// timezone, never the Windows zone the device happens to be set to and never UTC.
public static class ShopTime
{
    public const string DefaultZone = "Asia/Kolkata";

    // The daily maintenance window fires at or after this local hour, once per day.
    public const int DailyHour = 1;

    // The shop's zone, located on whichever OS this is: the IANA id elsewhere, the Windows one on Windows.
    // Every caller that needs "today for this shop" goes through here so the fallback and the translation
    // live in one place. A blank or unknown zone is the default rather than a crash: a day label guessed at
    // the right date beats a box that will not start.
    public static TimeZoneInfo Zone(string? timeZone)
    {
        // Surrounding spaces are trimmed so a padded setting still matches the default and finds
        // its zone.
        var zone = string.IsNullOrWhiteSpace(timeZone) ? DefaultZone : timeZone.Trim();

        // The default zone on a Windows box is India Standard Time. It is the common case, so try the
        // Windows name first there. Only the default, though: a non-default zone is named by its IANA id.
        if (zone == DefaultZone && OperatingSystem.IsWindows() && Find("India Standard Time") is { } ist) return ist;

        return Find(zone)
            // The shop sets an IANA id. Windows does not know those names, so locating the zone has to
            // translate it.
            ?? (TimeZoneInfo.TryConvertIanaIdToWindowsId(zone, out var windows) ? Find(windows) : null)
            ?? (zone != DefaultZone ? Zone(DefaultZone)
            // A box with no zone data at all still has to start; say the same thing as a fixed offset rather
            // than leaning on the host's zone for it.
            : TimeZoneInfo.CreateCustomTimeZone(DefaultZone, TimeSpan.FromMinutes(330), "India Standard Time", "India Standard Time"));
    }

    private static TimeZoneInfo? Find(string id) => TimeZoneInfo.TryFindSystemTimeZoneById(id, out var zone) ? zone : null;

    public static async Task<string> ZoneNameAsync(PrilarexDb db, CancellationToken ct = default) =>
        // A shop that has not been set up yet has no Store row, and the default zone is the right answer for it.
        await db.Stores.AsNoTracking().Select(s => s.TimeZone).FirstOrDefaultAsync(ct) ?? DefaultZone;

    public static DateTime Local(DateTime utc, string? timeZone) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Zone(timeZone));

    // The current calendar date for the shop, honouring both the shop's zone and the clock this instance
    // was given.
    public static DateTime Now(IClock clock, string? timeZone) => Local(clock.UtcNow, timeZone);
    /// <summary>
    /// A clock at 20:00 UTC on the 1st in the default zone (+05:30) gives 01:30 on the 2nd, so
    /// today is the 2nd.
    /// </summary>
    public static DateOnly Today(IClock clock, string? timeZone) => DateOnly.FromDateTime(Now(clock, timeZone));

    // The UTC instant a shop-local calendar day begins at, i.e. the cutoff a "today" report filters on.
    // Going through the shop's zone rather than the device's is the point: a store whose machine is set
    // to another zone must still see "today" as its own day.
    //
    // A wall time that never exists in its own zone has no instant to name, so the start is moved forward
    // in quarter hours until it exists. The search is bounded, so a corrupt zone still cannot spin.
    public static DateTime DayStartUtc(DateOnly day, string? timeZone)
    {
        var zone = Zone(timeZone);
        // Unspecified kind is required so the conversion reads this as wall time in the given zone
        // rather than as UTC or device time.
        var wall = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        // At most eight steps of fifteen minutes, so the start moves forward by no more than two
        // hours; a zone still invalid after that is converted as it stands.
        for (var i = 0; i < 8 && zone.IsInvalidTime(wall); i++) wall = wall.AddMinutes(15);
        return TimeZoneInfo.ConvertTimeToUtc(wall, zone);
    }

    // The pure half of the daily window's test. The window wall gate is DailyHour local; the date part is
    // the once-per-day guard.
    public static DateOnly? DailyDue(IClock clock, string? timeZone, DateOnly? lastDone)
    {
        var now = Now(clock, timeZone);
        var today = DateOnly.FromDateTime(now);
        // Returns the date to record as done, or null when the window is not due. Before 01:00
        // local it is never due, and once the date is recorded it stays null until the next local
        // day.
        return lastDone == today || now.Hour < DailyHour ? null : today;
    }
}
