using System.Globalization;

namespace Prilarex.Data.Services;

/// <summary>The one rule on a medicine's mfg and expiry dates. A packet cannot be manufactured after the date it
/// expires, and its mfg date cannot be later than the date this entry is made. Null when the dates are fine or the
/// mfg date is empty; the text the caller shows otherwise, with the dates in dd-MM-yyyy.</summary>
public static class MfgDates
{
    public static string? Problem(DateOnly? mfg, DateOnly? expiry, DateOnly entryDate)
    {
        // An empty mfg date is never a problem, even when an expiry date is given.
        if (mfg is not { } m) return null;
        // The expiry check runs first, so when both rules fail the caller sees only the expiry
        // sentence.
        if (expiry is { } x && m > x) return $"Mfg date {D(m)} is after the expiry {D(x)}. Check both dates on the packet.";
        if (m > entryDate) return $"Mfg date {D(m)} is after the date of this entry {D(entryDate)}. Check the date on the packet.";
        return null;
    }

    /// <summary>
    /// The invariant culture keeps the dashes and digits the same whatever the PC's regional
    /// settings are.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
}
