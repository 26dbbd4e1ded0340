using System.Globalization;

namespace Prilarex.Data.Services;

/// <summary>
/// Freeze Data up to a date: nothing dated on or before it can be entered, changed or
/// cancelled. The mark is a plain setting.
/// </summary>
public static class FreezeData
{
    /// <summary>The setting key; the live mark is "yyyy-MM-dd" or empty when nothing is frozen.</summary>
    public const string Key = "freeze.upto";

    /// <summary>Audit action of the move that froze data.</summary>
    public const string AuditAction = "freeze.data";

    /// <summary>
    /// A missing, empty or unparsable setting all read as nothing frozen. Only an exact yyyy-MM-dd
    /// value freezes anything.
    /// </summary>
    public static async Task<DateOnly?> UpToAsync(PrilarexDb db)
        => DateOnly.TryParseExact(await SettingsStore.GetAsync(db, Key) ?? "", "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Throws when <paramref name="date"/> is on or before the frozen date. The
    /// message names the date and what to do instead.</summary>
    public static async Task EnsureOpenAsync(PrilarexDb db, DateOnly date, string? docNo = null)
    {
        // The frozen day itself is closed (<=). A document number picks the change wording over
        // the new-entry wording.
        if (await UpToAsync(db) is { } upTo && date <= upTo)
            throw new PrilarexException(
                docNo is null ? NewEntryRefused(date, upTo) : ChangeRefused(docNo, date, upTo), "Date", null);
    }

    /// <summary>Day-level gate for Close Day and Reopen Day: a day that lies in frozen
    /// data cannot be closed or reopened until Freeze Data is moved back.</summary>
    public static async Task EnsureDayOpenAsync(PrilarexDb db, DateOnly day)
    {
        // This uses the same inclusive bound as EnsureOpenAsync, so a day blocked for entries is
        // also blocked for closing.
        if (await UpToAsync(db) is { } upTo && day <= upTo)
            throw new PrilarexException(DayRefused(day, upTo), "Date", null);
    }

    /// <summary>
    /// The message steers the user to the owner, as the only one who may move the mark back.
    /// </summary>
    public static string DayRefused(DateOnly day, DateOnly upTo)
        => $"Day {Show(day)} is in frozen data (frozen up to {Show(upTo)}), so it cannot be closed or reopened. "
         + "Ask the owner: only the owner can move Freeze Data back (Masters › Freeze Data).";

    public static string NewEntryRefused(DateOnly date, DateOnly upTo)
        => $"Data is frozen up to {Show(upTo)}, so nothing dated {Show(date)} can be entered. "
         + "Use a later date, or ask the owner: only the owner can move Freeze Data back (Masters › Freeze Data).";

    /// <summary>
    /// A credit note dated today is offered because it falls after the frozen date.
    /// </summary>
    public static string ChangeRefused(string docNo, DateOnly date, DateOnly upTo)
        => $"{docNo} of {Show(date)} is in frozen data (frozen up to {Show(upTo)}), so it cannot be changed or cancelled. "
         + "Make a return (credit note) today, or ask the owner: only the owner can move Freeze Data back (Masters › Freeze Data).";

    /// <summary>"up to 09-07-2040", or "nothing frozen".</summary>
    public static string Words(DateOnly? upTo) => upTo is { } d ? "up to " + Show(d) : "nothing frozen";

    /// <summary>
    /// Shown as dd-MM-yyyy, while the setting is stored as yyyy-MM-dd. The invariant culture keeps
    /// the dashes whatever the machine's culture.
    /// </summary>
    public static string Show(DateOnly d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
}
