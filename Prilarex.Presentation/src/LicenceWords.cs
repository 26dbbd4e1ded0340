using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The words around the shop's licence, so every screen says the same: the licence band, the opening notice, the new-bill refusal and the
/// link the notice offers.
/// </summary>
public static class LicenceWords
{
    /// <summary>A licence for another computer, when the software is connected.</summary>
    public const string Moved = "This computer was moved or restored. The owner needs to sign in once to link it.";
    /// <summary>
    /// Appended to Moved when the software is not connected, since signing in then cannot link the
    /// computer.
    /// </summary>
    public const string OrKey = " Or enter the shop's licence key again after Melrotro support moves it to this computer.";
    /// <summary>A licence that could not be checked, when the software is connected.</summary>
    public const string Refused = "This shop's licence could not be checked on this computer. The owner needs to sign in once to link it.";
    /// <summary>A licence that could not be checked, when the software is not connected.</summary>
    public const string RefusedKey = "This shop's licence could not be checked on this computer. Enter the shop's licence key again to link it.";
    /// <summary>No licence after the deadline: new bills are paused.</summary>
    public const string NoLicencePaused = "This shop has no Melrotro Prilarex licence, so new bills are paused. " +
        "Enter the licence key from your distributor or Melrotro. Bills already saved are safe.";
    /// <summary>The licence has not reached this computer by the deadline: new bills are paused.</summary>
    public const string NotReachedPaused = "This shop's Melrotro Prilarex licence has not reached this computer, so new bills are paused. " +
        "Connect to the internet to get it. Bills already saved are safe.";
    /// <summary>
    /// Shared ending for the restored-elsewhere notices; SavedStay is the same without the support
    /// hint.
    /// </summary>
    private const string StaySafe = "Bills already saved stay on this computer, and you can still read and export them. " +
        "If you did not move the licence, contact Melrotro support now.";
    public const string HeldEnded = "This shop's licence key has ended, so new bills are paused on this computer. " +
        "Reports, the day book, backup and export still work. Ask your distributor for a new licence key.";
    public const string HeldRevoked = "This shop's licence key has been withdrawn, so new bills are paused on this computer. " +
        "Reports, the day book, backup and export still work. Ask your distributor or Melrotro support.";
    private const string SavedStay = "Bills already saved stay on this computer, and you can still read and export them.";
    /// <summary>The licence key was withdrawn and the licence has run out: new bills are paused.</summary>
    public const string KeyWithdrawnPaused = "This shop's licence key has been withdrawn, so new bills are paused on this computer. " +
        "Reports, the day book, a backup to a pen drive and export still work. Contact Melrotro support.";

    /// <summary>A computer with no licence on it before the deadline: new bills pause from then.</summary>
    public static string NoLicence(DateTime by)
        => $"This shop has no Melrotro Prilarex licence. Enter the licence key from your distributor or Melrotro " +
            $"by {by.ToLocalTime():dd-MM-yyyy}. After that, new bills pause. Bills already saved are safe.";

    /// <summary>The shop's licence has not reached this computer yet; it must connect before the deadline.</summary>
    public static string NotReached(DateTime by)
        => $"This shop's Melrotro Prilarex licence has not reached this computer. Connect to the internet " +
            $"by {by.ToLocalTime():dd-MM-yyyy}. After that, new bills pause. Bills already saved are safe.";

    /// <summary>The licence moved to another computer; bills here still save until the pause date.</summary>
    public static string RestoredElsewhere(DateTime on, DateTime pausesOn)
        => $"This shop's licence moved to another computer on {on.ToLocalTime():dd-MM-yyyy}. " +
            $"New bills on this computer pause on {pausesOn.ToLocalTime():dd-MM-yyyy}. {StaySafe}";

    /// <summary>…and the pause date has passed.</summary>
    public static string RestoredElsewherePaused(DateTime on)
        => $"This shop's licence moved to another computer on {on.ToLocalTime():dd-MM-yyyy}, " +
            $"so new bills on this computer are paused. {StaySafe}";

    /// <summary>A licence key held back: withdrawn ("revoked") or ended.</summary>
    public static string Held(string why) => why == "revoked" ? HeldRevoked : HeldEnded;

    /// <summary>The licence key was withdrawn while the licence itself still runs.</summary>
    public static string KeyWithdrawn(DateTime endsOn)
        => $"This shop's licence key has been withdrawn, so its licence will not be renewed. The licence ends on " +
            $"{endsOn.ToLocalTime():dd-MM-yyyy}, and new bills pause seven days after that. " +
            $"{SavedStay} Contact Melrotro support.";

    /// <summary>…and the licence ended with the key never renewing it.</summary>
    public static string KeyWithdrawnEnded(DateTime endedOn, DateTime pausesOn)
        => $"This shop's licence key has been withdrawn, so its licence was not renewed. The licence ended on " +
            $"{endedOn.ToLocalTime():dd-MM-yyyy}. New bills pause on {pausesOn.ToLocalTime():dd-MM-yyyy}. " +
            $"{SavedStay} Contact Melrotro support.";

    /// <summary>The key-withdrawn words for a running licence whose key was withdrawn; null for every other status.</summary>
    private static string? Withdrawn(LicenceStatus? s)
        => s is { HeldBack: "revoked", State: LicenceState.Licensed, Licence: { } } ? s.Expired ? KeyWithdrawnPaused
            : s is { EndsSoon: true, PausesOn: { } pauses } ? KeyWithdrawnEnded(s.Licence.ValidUntil, pauses)
            : KeyWithdrawn(s.Licence.ValidUntil)
        : null;

    /// <summary>The licence band's one line, null when there is nothing to say. A test build always says so.</summary>
    public static string? Band(LicenceStatus? s, DateTime now, string? testKey)
    {
        // Precedence: a withdrawn key on a running licence first, then any held-back key, then a
        // restore on another computer; the first found is the whole band.
        var why = Withdrawn(s) ?? (s?.HeldBack is { } h ? Held(h)
            : s is { RestoredElsewhereOn: { } on, PausesOn: { } pauses }
                ? (s.Expired ? RestoredElsewherePaused(on) : RestoredElsewhere(on, pauses))
            : null);
        // A test build keeps its prefix in front of any of these words.
        if (why is not null)
            return testKey is null ? why : "TEST BUILD: not for shops · " + why;
        // Reached only when every check above gave null; the code assumes s is not null here.
        var block = s!.State switch
        {
            LicenceState.Moved => s.Connected ? Moved : Moved + OrKey,
            LicenceState.Refused => s.Connected ? Refused : RefusedKey,
            LicenceState.NotLinked or LicenceState.Pending => Unlicensed(s),
            _ => null,
        };
        // The end-date words come first and the state's block after, joined with " · "; either may
        // be missing, and an empty result gives no band at all.
        var line = (s.Expired || s.EndsSoon) && s.Licence is { } l
            ? Prilarex.Data.Services.LicenceService.EndWords(l.ValidUntil, s.Connected) : null;
        var words = string.Join(" · ", new[] { line, block }.OfType<string>());
        var b = words.Length > 0 ? words : null;
        // A test build always shows a band, even when there is nothing else to say.
        return testKey is null ? b : b is null ? "TEST BUILD: not for shops" : "TEST BUILD: not for shops · " + b;
    }

    /// <summary>The words for a computer with no licence, or one that has not reached it, once there is a deadline; null otherwise.</summary>
    private static string? Unlicensed(LicenceStatus s)
    {
        // With no deadline there is nothing to warn of, and bills are not refused.
        if (s.Deadline is not { } by) return null;
        return s.State == LicenceState.NotLinked
            ? (s.Expired ? NoLicencePaused : s.EndsSoon ? NoLicence(by) : null)
            : (s.Expired ? NotReachedPaused : s.EndsSoon ? NotReached(by) : null);
    }

    /// <summary>Whether the licence state asks something of the owner.</summary>
    public static bool NeedsOwner(LicenceStatus s)
        => s.State is LicenceState.NotLinked
            or LicenceState.Moved or LicenceState.Refused
            || s.Expired || s.EndsSoon || s.HeldBack is not null;

    /// <summary>Which act the opening notice offers: "key" or "connect"; null when the owner need do nothing.</summary>
    public static string? Action(LicenceStatus s)
        => NeedsOwner(s)
            ? !s.Connected || s.HeldBack is not null || s.RestoredElsewhereOn is not null ? "key" : "connect"
            : null;

    /// <summary>The band's line for <see cref="Action"/>'s act, saying what a click on the band does; null when there is no act.</summary>
    public static string? ActionLine(string? action, bool keyToo) => action switch
    {
        "key" => "Click here to enter the shop's licence key.",
        "connect" => keyToo ? "Click here to connect the shop in Support, or to enter its licence key."
            : "Click here to connect the shop in Support.",
        _ => null,
    };

    /// <summary>Whether the opening notice also offers the licence key entry: connected, nothing held back or restored elsewhere, and a licence
    /// missing, not reached or running out.</summary>
    public static bool KeyToo(LicenceStatus s)
        => s is { Connected: true, HeldBack: null, RestoredElsewhereOn: null }
           && s.State is LicenceState.NotLinked or LicenceState.Pending or LicenceState.Licensed
           && (s.Expired || s.EndsSoon);

    /// <summary>The words a new bill is refused with; null where the state refuses no bill.</summary>
    public static string? NewBillRefusal(LicenceStatus s)
    {
        // Only an expired state refuses a new bill; before that the band warns but billing goes
        // on.
        if (!s.Expired) return null;
        // Same precedence as the band, but with the paused wording only, because the state has
        // expired by now.
        return Withdrawn(s) ?? (s.HeldBack is { } h ? Held(h)
            : s.RestoredElsewhereOn is { } on ? RestoredElsewherePaused(on)
            : s.State switch
            {
                LicenceState.Licensed or LicenceState.Moved when s.Licence is { } l
                    => Prilarex.Data.Services.LicenceService.EndWords(l.ValidUntil, s.Connected),
                LicenceState.NotLinked => NoLicencePaused,
                LicenceState.Pending => NotReachedPaused,
                _ => null,
            });
    }
}
