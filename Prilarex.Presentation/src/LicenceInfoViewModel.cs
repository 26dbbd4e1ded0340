using Prilarex.Core.Sync;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Sync;

namespace Prilarex.Presentation;

/// <summary>
/// Licence information: what this computer holds of the shop's licence, and what Prilarex Cloud said at the last check. Read only; the owner or a
/// manager may read it.
/// </summary>
public sealed class LicenceInfoViewModel
{
    private readonly AppServices _app;
    private readonly Session _session;

    public LicenceInfoViewModel(AppServices app, Session session)
    {
        _app = app;
        _session = session;
        Rows = Array.Empty<LicenceInfoRow>();
        Error = "";
    }

    /// <summary>The page's heading.</summary>
    public const string Title = "LICENCE INFORMATION";
    /// <summary>Said above the rows: what this page is.</summary>
    public const string Help = "Read only. What this computer holds of the shop's licence, and what Prilarex Cloud said at the last check.";
    /// <summary>Shown in place of the rows, to a cashier.</summary>
    public const string OwnerOrManager = "Licence information is for the owner or a manager. Press Ctrl+U to sign in as one.";
    /// <summary>What a row says when the install has nothing of it yet.</summary>
    public const string NotYet = "Not known yet: it comes with the next check with Prilarex Cloud";
    /// <summary>What the row about Prilarex Cloud says before the first check ever.</summary>
    public const string Never = "Never";
    /// <summary>Licence key registered: none.</summary>
    public const string NoKey = "None: Melrotro set this shop up without a licence key";
    /// <summary>The row about the last move, when nothing was ever moved.</summary>
    public const string NoMove = "None";

    /// <summary>Only the owner or a manager reads this page.</summary>
    public bool Allowed => _session.IsAtLeast(UserRole.Manager);

    /// <summary>The rows, in order: (label, text).</summary>
    public IReadOnlyList<LicenceInfoRow> Rows { get; private set; }

    /// <summary>Who supplied this computer's licence, when the install knows; null when there is none.</summary>
    public string? DistributorLine { get; private set; }

    /// <summary>Set when the page cannot show: a cashier signed in, or no licence service to read. Shown instead of the rows.</summary>
    public string Error { get; private set; }

    public async Task LoadAsync()
    {
        // A cashier gets the sign-in wording, and a missing licence service gets its own; either
        // way the rows and distributor line are cleared so nothing from an earlier load stays on
        // screen.
        if (!Allowed || _app.Licence is not { } licence)
        {
            Rows = Array.Empty<LicenceInfoRow>();
            DistributorLine = null;
            Error = !Allowed
                ? OwnerOrManager
                : "Licences cannot be checked here. Start Melrotro Prilarex again.";
            return;
        }
        var zone = await _app.TimeZoneAsync();
        // Dates from the licence are turned to UTC first, then shown in the shop's own time zone,
        // so the day matches the shop's calendar rather than this computer's clock.
        string day(DateTime utc) => $"{ShopTime.Local(Utc(utc), zone):dd-MM-yyyy}";
        var status = await licence.CheckAsync();
        var key = await licence.KeyInfoAsync();
        var latest = await licence.LastCheckAsync();
        var machine = licence.MachineId();
        // A key record whose status is "none" means the shop was set up without a key: those rows
        // say NoKey, while a null record means nothing has come from Prilarex Cloud yet and they say
        // NotYet.
        var keyHeld = key is not null && key.Status != "none";
        Rows = new[]
        {
            new LicenceInfoRow("Licence key", key is null ? NotYet : keyHeld ? "…" + key.KeyHint : NoKey),
            new LicenceInfoRow("Status", StatusWords(status, key, day)),
            new LicenceInfoRow("Valid until", status.Licence is { } s ? day(s.ValidUntil) : NotYet),
            new LicenceInfoRow("Licence key valid until",
                key is null ? NotYet
                    : keyHeld
                        ? key.ValidUntil is { } u ? day(u) : "From its first activation"
                        : NoKey),
            new LicenceInfoRow("Shop",
                key is null ? NotYet
                    : keyHeld ? key.ShopName + " (" + key.StoreCode + ")"
                    : NoKey),
            new LicenceInfoRow("This computer",
                (machine is { Length: >= 4 } ? "…" + machine[^4..] : "Not known: Windows gives this computer no id")
                + (status is { State: LicenceState.Moved, Licence.MachineId: { Length: >= 4 } moves }
                    ? " (the licence is for computer …" + moves[^4..] + ")"
                    : "")),
            new LicenceInfoRow("Last move",
                key is null ? NotYet
                    : MoveWords(key.LastMove, key.LastMoveAt, day)),
            new LicenceInfoRow("Moves by Restore my shop (last 12 months)",
                key is null ? NotYet : $"{key.SelfMoves} of {key.SelfMovesPerYear}"),
            new LicenceInfoRow("Last check with Prilarex Cloud",
                latest is null ? Never : $"{ShopTime.Local(latest.At, zone):dd-MM-yyyy HH:mm}: {latest.Outcome}"),
        };
        // The distributor is read after the rows, and Error is cleared last, so a page that failed
        // before shows rows again once a load succeeds.
        var dist = await licence.DistributorAsync();
        DistributorLine = dist?.Line;
        Error = "";
    }

    /// <summary>
    /// An unspecified kind is taken as already UTC rather than local; local and UTC values are
    /// converted as usual.
    /// </summary>
    private static DateTime Utc(DateTime t)
        => t.Kind != DateTimeKind.Unspecified
            ? t.ToUniversalTime()
            : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    /// <summary>The row about the licence state, in one line, followed by what Prilarex Cloud last said of the licence key when it was withdrawn or
    /// released.</summary>
    public static string StatusWords(LicenceStatus? s, LicenceKeyInfo? key, Func<DateTime, string> day)
    {
        // Order matters: a test build wins over everything, a held-back key wins over the computer
        // and shop checks, and the Restored cases run from most to least urgent. Moving an arm
        // changes what the row says.
        var words = s switch
        {
            null => "No licence on this computer yet",
            { State: LicenceState.Practice } => "Practice mode: no licence needed",
            { HeldBack: "revoked" } => "Paused: the licence key was withdrawn",
            { HeldBack: not null } => "Paused: the licence key has ended",
            { State: LicenceState.Moved } => "For another computer: the licence key must be moved here",
            { State: LicenceState.Refused } => "Not this shop's licence",
            { State: LicenceState.Licensed, RestoredElsewhereOn: { } on, PausesOn: { } pauses } =>
                "The shop was restored on another computer on " + day(on) + "; new bills here pause on " + day(pauses),
            { State: LicenceState.Licensed, Expired: true } => "Ended: new bills are paused",
            { State: LicenceState.Licensed, EndsSoon: true } => "Active, ends soon",
            { State: LicenceState.Licensed } => "Active",
            { Expired: true } => "No licence: new bills are paused",
            _ => "No licence on this computer yet",
        };
        // The cloud's key status is added after the state words; a withdrawal is added only when
        // the state has not already said the key is paused, so it is never said twice.
        if (key is { } k)
        {
            words += k.Status switch
            {
                "revoked" when s?.HeldBack is null => "; Prilarex Cloud: the licence key was withdrawn",
                "released" => "; Prilarex Cloud: Melrotro support released the licence key",
                _ => "",
            };
        }
        return words;
    }

    /// <summary>Restore my shop's move record: nothing done, or where the key was moved to and when.</summary>
    public static string MoveWords(string? move, DateTime? at, Func<DateTime, string> day)
        => move switch
        {
            "same-pc" when at is { } a => "To a new setup of Melrotro Prilarex on this same computer, on " + day(a),
            "move" when at is { } a => "To another computer, on " + day(a),
            _ => NoMove,
        };
}
