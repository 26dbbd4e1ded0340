namespace Prilarex.Data.Services;

using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;
using Prilarex.Data.Sync;

/// <summary>
/// The shop's licence: Melrotro Prilarex Cloud's word that, for this shop, on this computer,
/// the software may <em>generate</em> bills until a date.
/// <br/><br/>
/// Melrotro Prilarex never deletes the shop's data because of a licence, whatever its state.
/// What ends is the <em>making of new</em> bills. The pause lifts the moment a proper
/// licence returns.
/// </summary>
public sealed class LicenceService(
    DbFactory dbs,
    IClock clock,
    Func<string?>? machineId = null,
    IReadOnlyList<string>? keys = null,
    Action<string>? log = null,
    HttpMessageHandler? http = null,
    Func<string?>? deviceToken = null)
{
    /// <summary>
    /// How far ahead of a deadline the operator is warned, and the grace added past the
    /// start of the period without a licence.
    /// </summary>
    public static readonly TimeSpan Warning = TimeSpan.FromDays(7);

    /// <summary>
    /// How long a shop that is linked to Prilarex Sync but has no licence yet keeps generating
    /// bills before the warning period begins: ninety days.
    /// </summary>
    public static readonly TimeSpan PendingQuiet = TimeSpan.FromDays(90);

    /// <summary>
    /// Whether a shop that was restored from another computer's online backup has its
    /// <em>new bills</em> paused once <see cref="RestoredElsewherePause"/> has passed.
    /// Nothing else is touched, and the pause lifts the moment a proper key is kept.
    /// </summary>
    public static readonly bool PauseAfterRestoreElsewhere = true;

    /// <summary>
    /// How long a shop restored on another computer keeps generating bills, counted from
    /// when the restore was learned, before <see cref="PauseAfterRestoreElsewhere"/> pauses
    /// its <em>new</em> bills: <b>one week</b>.
    /// </summary>
    public static readonly TimeSpan RestoredElsewherePause = TimeSpan.FromDays(7);

    /// <summary>
    /// The Prilarex settings key the signed licence text lives under.
    /// </summary>
    public const string Key = "licence";

    /// <summary>
    /// The most recent moment the shop is known to have reached. Stored locally, so a
    /// clock set backwards cannot reopen the window once it has been used.
    /// </summary>
    public const string SeenKey = "licence.seen";

    /// <summary>
    /// When the period without a licence began — the start of the grace window.
    /// </summary>
    public const string SinceKey = "licence.since";

    /// <summary>
    /// The credentials that let the licence be <em>renewed</em>: the base address of
    /// Melrotro Prilarex Cloud and this shop's device secret.
    /// </summary>
    public const string RenewalKey = "licence.renewal";

    /// <summary>
    /// The note left when a copy of this shop was restored on another computer: the
    /// moment of the move and the moment it was learned here. See <see cref="MovedAsync"/>.
    /// </summary>
    public const string MovedKey = "licence.moved";

    /// <summary>
    /// Why this computer has no licence key — <c>ended</c> or <c>revoked</c>; cleared the
    /// moment a key is kept.
    /// </summary>
    public const string HeldKey = "licence.held";

    /// <summary>
    /// When Melrotro Prilarex Cloud said this computer's licence key was withdrawn.
    /// </summary>
    public const string WithdrawnKey = "licence.withdrawn";

    /// <summary>
    /// Who sold this computer's licence — the name and a way of reaching them, or absent.
    /// </summary>
    public const string DistributorKey = "licence.distributor";

    /// <summary>
    /// Which shop this computer is licensed for, so "not this shop's licence" can be explained plainly.
    /// Stored after activation; <see cref="LicenceKeyInfo"/>.
    /// </summary>
    public const string KeyInfoKey = "licence.key";

    /// <summary>
    /// How the last check of this computer's licence with Melrotro Prilarex Cloud ended — a
    /// <see cref="LicenceCheck"/>.
    /// </summary>
    public const string CheckedKey = "licence.checked";

    /// <summary>The outcome of a licence recorded by a proper check — <see cref="CheckedKey"/>.</summary>
    public const string CheckReceived = "Licence received for this computer";

    /// <summary>
    /// A check that renewed the licence of the computer that already had one —
    /// <see cref="CheckedKey"/>.
    /// </summary>
    public const string CheckRenewed = "Licence renewed";

    /// <summary>The licence in hand is not for this shop on this computer — <see cref="CheckedKey"/>.</summary>
    public const string CheckNotKept = "Not renewed: Prilarex Cloud's licence was not for this shop on this computer";

    /// <summary>There was no internet, or Prilarex Cloud did not answer — <see cref="CheckedKey"/>.</summary>
    public const string CheckOffline = "Not renewed: no internet, or Prilarex Cloud did not answer";

    /// <summary>Prilarex Cloud's answer could not be read — <see cref="CheckedKey"/>.</summary>
    public const string CheckUnreadable = "Not renewed: Prilarex Cloud's answer could not be read";

    /// <summary>A check learned the licence moved to another computer — <see cref="CheckedKey"/>.</summary>
    public const string CheckMovedAway = "Not renewed: this shop was restored on another computer";

    /// <summary>
    /// The reason written against a renewal that Melrotro Prilarex Cloud refused, with the status
    /// number when no words came with it.
    /// </summary>
    public static string CheckRefused(string? words, int status)
        => "Not renewed: " + (words is { Length: > 0 } ? words : $"Prilarex Cloud answered {status}");

    /// <summary>
    /// Records that this shop was restored on another computer at <paramref name="movedAt"/>,
    /// unless a note is already kept or the licence on this computer was issued later than
    /// the move. The pause of <see cref="RestoredElsewherePause"/> is measured from the
    /// moment the move is learned here.
    /// </summary>
    public async Task NoteRestoredElsewhereAsync(DateTime movedAt)
    {
        await using var db = dbs.Create();
        // Only the first note counts, so the pause keeps being measured from when the move was
        // first learned. An unreadable note counts as none and is replaced.
        if (await MovedAsync(db) is not null)
        {
            return;
        }

        // A licence issued after the move describes this computer, so the move does not apply.
        var body = await SettingsStore.GetAsync(db, LicenceService.Key);
        var held = body is null ? null : Licence.Read(body, keys);
        // Both sides are compared in UTC, so stored kinds do not shift the comparison.
        if (held is not null && held.IssuedAt.ToUniversalTime() > movedAt.ToUniversalTime())
        {
            this.Note("Prilarex Cloud said this shop's licence moved to another computer, but this computer's licence is newer: Melrotro sync needs Connect to Melrotro again");
            return;
        }

        // The learned moment is the rollback-proof now, so a clock set backwards cannot delay the
        // week's pause. With no licence, the window reaches ten years ahead so the outbox date can
        // still move it forward.
        var learned = await this.NowAsync(db, held?.IssuedAt ?? clock.UtcNow, held?.ValidUntil ?? clock.UtcNow.AddYears(10));

        await SettingsStore.SetAsync(db, LicenceService.MovedKey,
            JsonSerializer.Serialize(
                new RestoredElsewhereNote(movedAt.ToUniversalTime(), learned),
                Prilarex.Core.Json.Options));
        // Lets the new state's warning be noted at once.
        this._warnedOn = null;
        var pause = PauseAfterRestoreElsewhere
            ? $", and its new bills pause on {(learned + RestoredElsewherePause).ToLocalTime():dd-MM-yyyy}"
            : "";
        Note($"This shop's licence moved to another computer on {movedAt.ToLocalTime():dd-MM-yyyy}: " +
            $"Melrotro sync and online backups stop on this computer{pause}");
    }

    /// <summary>
    /// Restored without a licence key: records why (<c>revoked</c> or <c>ended</c>) so new
    /// bills pause until a key is kept. Never deletes data.
    /// </summary>
    public async Task HoldAsync(string why)
    {
        await using var db = dbs.Create();
        // Any value other than revoked is stored as ended.
        await SettingsStore.SetAsync(db, LicenceService.HeldKey, why == "revoked" ? "revoked" : "ended");
        // The most recent appraisal does not outlive the decision it describes.
        await db.Settings
            .Where(x => x.Key == LicenceService.MovedKey || x.Key == LicenceService.WithdrawnKey)
            .ExecuteDeleteAsync();
        this.Note("Restored from Melrotro's online backup without a licence (the shop's licence key " +
            $"{(why == "revoked" ? "was withdrawn" : "has ended")}): new bills are paused");
    }

    /// <summary>
    /// Prilarex Cloud has withdrawn this computer's licence key: records when the withdrawal was
    /// first heard, once. The licence body stays on file; new bills pause when the grace of
    /// <see cref="LicenceKey.WithdrawnGrace"/> past its end runs out. Never deletes data.
    /// </summary>
    public async Task NoteWithdrawnAsync()
    {
        await using var db = dbs.Create();
        // The first time the withdrawal was heard is kept. Repeated reports do not move it.
        if (await SettingsStore.GetAsync(db, LicenceService.WithdrawnKey) is not null)
        {
            return;
        }

        var body = await SettingsStore.GetAsync(db, LicenceService.Key);
        var held = body is null ? null : Licence.Read(body, keys);
        var now = await this.NowAsync(db, held?.IssuedAt ?? clock.UtcNow, held?.ValidUntil ?? clock.UtcNow.AddYears(10));
        // The round-trip format keeps the kind, so Utc reads it back exactly.
        await SettingsStore.SetAsync(db, LicenceService.WithdrawnKey, now.ToString("O"));
        this._warnedOn = null;
        this.Note("Prilarex Cloud said this shop's licence key was withdrawn: the licence is not renewed" +
            (held is null ? "" : $", and it ends on {held.ValidUntil:yyyy-MM-dd}"));
    }

    private static async Task<RestoredElsewhereNote?> MovedAsync(PrilarexDb db)
    {
        var text = await SettingsStore.GetAsync(db, LicenceService.MovedKey);
        if (text is null)
        {
            return null;
        }

        try
        {
            // A damaged note is treated as no note, never as an error.
            return JsonSerializer.Deserialize<RestoredElsewhereNote>(text, Prilarex.Core.Json.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether this shop carries a note that it was restored on another computer.
    /// </summary>
    public async Task<bool> RestoredElsewhereAsync()
    {
        await using var db = dbs.Create();
        return (await MovedAsync(db)) is not null;
    }

    /// <summary>
    /// The words telling the operator when the licence ends, depending on whether the shop is connected.
    /// </summary>
    public static string EndWords(DateTime validUntil, bool connected)
        => connected
            ? $"Your Melrotro Prilarex licence ends on {validUntil.ToLocalTime():dd-MM-yyyy}. Connect to the internet or sign in with Melrotro to renew."
            : $"Your Melrotro Prilarex licence ends on {validUntil.ToLocalTime():dd-MM-yyyy}. Connect to the internet to renew.";

    private readonly DbFactory dbs = dbs;
    private readonly IClock clock = clock;
    private readonly Func<string?>? machineId = machineId;
    private readonly IReadOnlyList<string>? keys = keys;
    private readonly Action<string>? log = log;
    private readonly HttpMessageHandler? http = http;
    private readonly Func<string?>? deviceToken = deviceToken;
    private DateOnly? _warnedOn;

    /// <summary>Leaves a line for the operator, labelled with this component.</summary>
    public void Note(string message) => this.log?.Invoke(message);

    /// <summary>
    /// Reads a licence against this shop and this computer, and on acceptance stores it
    /// and clears any earlier move, hold or withdrawal. Returns whether it was kept;
    /// never throws on a bad licence.
    /// </summary>
    public async Task<bool> KeepAsync(string text)
    {
        await using var db = dbs.Create();
        // Single throws unless exactly one shop and one installation exist, so a licence is never
        // matched against an ambiguous record.
        var store = await db.Stores.AsNoTracking().SingleAsync();
        var inst = await db.Installations.AsNoTracking().SingleAsync();
        var body = Licence.Read(text, keys);
        var why = this.Problem(body, store.Id, inst.Id);
        if (why is not null)
        {
            this.Note($"A licence from Prilarex Cloud was not kept: {why}");
            return false;
        }

        await SettingsStore.SetAsync(db, Key, text);
        // The seen moment is reset to the new licence's issue time. This lets a genuine newer
        // licence replace any later seen moment, and NowAsync still never judges it from before
        // its issue.
        await SettingsStore.SetAsync(db, SeenKey, body!.IssuedAt.ToUniversalTime().ToString("O"));
        // Keeping a proper licence lifts every pause this class records: a move, a hold or a
        // withdrawal.
        await db.Settings
            .Where(x => x.Key == MovedKey || x.Key == HeldKey || x.Key == WithdrawnKey)
            .ExecuteDeleteAsync();
        // Lets a warning be noted again on the next check.
        this._warnedOn = null;
        this.Note($"Licence renewed: until {body.ValidUntil:yyyy-MM-dd}");
        return true;
    }

    /// <summary>
    /// Keeps a licence an <see cref="ActivatedLicence"/> answer carried, with what a renewal
    /// needs, the distributor and its key.
    /// </summary>
    public async Task<bool> KeepAsync(ActivatedLicence activated)
    {
        // The renewal credentials, distributor and key details are stored only after the licence
        // itself was accepted, so a refused licence leaves the earlier ones in place.
        if (!await this.KeepAsync(activated.Licence))
        {
            return false;
        }

        await using var db = dbs.Create();
        await SettingsStore.SetAsync(db, RenewalKey,
            JsonSerializer.Serialize(new LicenceRenewal(activated.BaseUrl, activated.Renewal),
                Prilarex.Core.Json.Options));
        await this.KeepDistributorAsync(activated.DistributorName, activated.DistributorHelp);
        await this.KeepKeyInfoAsync(activated.Key);
        // Activation counts as a successful check and is recorded with the client clock.
        await this.NoteCheckAsync(true, LicenceService.CheckReceived);
        return true;
    }

    /// <summary>
    /// The credentials a licence was obtained with, or <c>null</c> if it never was.
    /// </summary>
    public async Task<LicenceRenewal?> RenewalAsync()
    {
        await using var db = dbs.Create();
        var text = await SettingsStore.GetAsync(db, LicenceService.RenewalKey);
        if (text is null)
        {
            return null;
        }

        try
        {
            var renewal = JsonSerializer.Deserialize<LicenceRenewal>(text, Prilarex.Core.Json.Options);
            // Credentials with an empty address or secret cannot renew anything, so they are
            // reported as absent.
            return renewal is { BaseUrl.Length: > 0, Secret.Length: > 0 } ? renewal : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Keeps who sold the licence from what the answer carried, clearing it if neither was.</summary>
    public async Task KeepDistributorAsync(string? name, string? help)
    {
        // An answer that carried neither field leaves any stored distributor untouched. Clearing
        // happens only when fields came but From rejects them.
        if (name is null && help is null)
        {
            return;
        }

        await using var db = dbs.Create();
        var who = LicenceDistributor.From(name, help);
        if (who is not null)
        {
            await SettingsStore.SetAsync(
                db,
                LicenceService.DistributorKey,
                JsonSerializer.Serialize(who, Prilarex.Core.Json.Options));
        }
        else
        {
            await db.Settings.Where(x => x.Key == LicenceService.DistributorKey).ExecuteDeleteAsync();
        }
    }

    /// <summary>Keeps which shop the licence is for, from the activation answer, for any reader to say plainly.</summary>
    public async Task KeepKeyInfoAsync(LicenceKeyInfo? info)
    {
        // A missing info object leaves the stored one in place.
        if (info is null)
        {
            return;
        }

        await using var db = dbs.Create();
        await SettingsStore.SetAsync(
            db,
            LicenceService.KeyInfoKey,
            JsonSerializer.Serialize(info, Prilarex.Core.Json.Options));
    }

    /// <summary>The shop the computer's licence key was issued for, or <c>null</c> before any were kept.</summary>
    public async Task<LicenceKeyInfo?> KeyInfoAsync()
    {
        await using var db = dbs.Create();
        var text = await SettingsStore.GetAsync(db, LicenceService.KeyInfoKey);
        if (text is null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<LicenceKeyInfo>(text, Prilarex.Core.Json.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Keeps how a proper check of the licence ended, from the answer received or not.</summary>
    public async Task NoteCheckAsync(bool ok, string outcome)
    {
        await using var db = dbs.Create();
        await SettingsStore.SetAsync(
            db,
            LicenceService.CheckedKey,
            JsonSerializer.Serialize(new LicenceCheck(clock.UtcNow, ok, outcome), Prilarex.Core.Json.Options));
    }

    /// <summary>How the last check of the licence ended, or <c>null</c> if one has not happened yet.</summary>
    public async Task<LicenceCheck?> LastCheckAsync()
    {
        await using var db = dbs.Create();
        var text = await SettingsStore.GetAsync(db, LicenceService.CheckedKey);
        if (text is null)
        {
            return null;
        }

        try
        {
            var check = JsonSerializer.Deserialize<LicenceCheck>(text, Prilarex.Core.Json.Options);
            // A stored check with no outcome counts as none. Times saved as local are converted,
            // and unmarked ones are taken as UTC, so callers always receive UTC.
            return check is { Outcome: not null }
                ? check with
                {
                    At = check.At.Kind == DateTimeKind.Local
                        ? check.At.ToUniversalTime()
                        : DateTime.SpecifyKind(check.At, DateTimeKind.Utc),
                }
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Who sold the computer's licence, or <c>null</c> before any answer carried it.</summary>
    public async Task<LicenceDistributor?> DistributorAsync()
    {
        await using var db = dbs.Create();
        var text = await SettingsStore.GetAsync(db, LicenceService.DistributorKey);
        if (text is null)
        {
            return null;
        }

        try
        {
            var who = JsonSerializer.Deserialize<LicenceDistributor>(text, Prilarex.Core.Json.Options);
            // The stored value goes through From again, so it meets the same rules as a freshly
            // kept one.
            return who is null ? null : LicenceDistributor.From(who.Name, who.Help);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Why a licence offered here is not this shop's licence: either it is not a
    /// licence, or it is for another shop or another computer.
    /// </summary>
    private string? Problem(LicenceBody? body, Guid store, Guid installation)
    {
        if (body is null)
        {
            return "it is not signed with a key this build knows, or it is damaged";
        }

        if (body.StoreId != store || body.InstallationId != installation)
        {
            return "it is another shop's or another installation's";
        }

        // An unbound licence skips the computer test, and a computer with no readable id does not
        // refuse a bound one.
        if (body.MachineId != "")
        {
            var here = this.MachineId();
            // Ids are compared without regard to case, matching the lower-cased form MachineId
            // returns.
            if (here is not null && !string.Equals(here, body.MachineId, StringComparison.OrdinalIgnoreCase))
            {
                return "it is for another computer";
            }
        }

        return null;
    }

    /// <summary>
    /// Activates the shop's licence <em>key</em> for this computer with Melrotro Prilarex Cloud,
    /// which answers with a licence for it. Refuses with a useful message if Melrotro Prilarex
    /// Cloud disagrees.
    /// </summary>
    public async Task<ActivatedLicence> ActivateAsync(string baseUrl, string typedKey, Guid store, Guid installation,
        string storeCode, string shopName, string ownerPhone, CancellationToken ct = default,
        string? deviceProof = null)
    {
        var (activated, held) = await this.TryActivateAsync(
            baseUrl, typedKey, store, installation, storeCode, shopName, ownerPhone, false, ct, deviceProof);
        // Unlike TryActivateAsync, an earlier setup holding the key becomes an exception carrying
        // its message.
        return activated ?? throw new PrilarexException(held.Error);
    }

    /// <summary>
    /// <see cref="ActivateAsync"/> that, instead of refusing, returns the description of an
    /// earlier setup on this computer that holds the key with an online backup.
    /// <c>startFresh</c> asks for a <em>new, empty</em> shop, chosen by the owner.
    /// </summary>
    public async Task<(ActivatedLicence? Activated, SamePcBackup Held)> TryActivateAsync(string baseUrl, string typedKey, Guid store,
        Guid installation, string storeCode, string shopName, string ownerPhone, bool startFresh,
        CancellationToken ct = default, string? deviceProof = null)
    {
        // A malformed key is refused before any network call.
        var body = LicenceKey.Normalise(typedKey)
            ?? throw new PrilarexException(
                "This licence key is not right: a letter is missing or mistyped. A licence key looks like "
                + "PRILAREX-XXXXX-XXXXX-XXXXX-XXXXX.");

        // Who this computer is, proved to Melrotro Prilarex Cloud: the proof given, else the
        // device token, else the kept renewal secret.
        var proof = deviceProof is { Length: > 0 } ? deviceProof : this.deviceToken?.Invoke();
        // An empty proof from the given value or the token falls back to the kept secret. The
        // proof may still be null.
        if (proof is null or { Length: 0 })
        {
            proof = (await this.RenewalAsync())?.Secret;
        }

        // This computer's own backup signing key, sent with the activation; it may be absent.
        string? verifier;
        await using (var vdb = dbs.Create())
        {
            verifier = (await BackupCrypto.LoadVerifierAsync(vdb))?.Value;
        }

        // A generous timeout: activation over a slow connection can take a while.
        using var client = this.http is null ? new HttpClient() : new HttpClient(this.http, false);
        client.Timeout = TimeSpan.FromSeconds(60);
        SyncClient.SayVersion(client);
        using var resp = await client.PostAsJsonAsync(
            baseUrl.TrimEnd('/') + "/api/v1/licence/activate",
            new LicenceActivation(
                LicenceKey.Format(body), store, installation, this.MachineId() ?? "",
                storeCode.Trim().ToUpperInvariant(), shopName.Trim(), ownerPhone, proof, verifier, startFresh),
            Prilarex.Core.Json.Options,
            ct);
        if (!resp.IsSuccessStatusCode)
        {
            // Melrotro Prilarex Cloud's own words for why, read leniently because the body is
            // sometimes empty. On a Conflict the code may be <c>same-pc-has-backup</c> — the
            // key is in use for an earlier setup on this computer — in which case the
            // caller is offered the fresh-shop path.
            string? message = null;
            string? refusalCode = null;
            SamePcBackup? held = null;
            try
            {
                var bodyJson = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
                if (bodyJson.TryGetProperty("error", out var e))
                {
                    message = e.GetString();
                }

                if (bodyJson.TryGetProperty("code", out var codeProp)
                    && codeProp.ValueKind == JsonValueKind.String)
                {
                    refusalCode = codeProp.GetString();
                }
                if (resp.StatusCode == HttpStatusCode.Conflict
                    && bodyJson.TryGetProperty("code", out var c)
                    && c.ValueKind == JsonValueKind.String && c.GetString() == "same-pc-has-backup")
                {
                    var h = JsonSerializer.Deserialize<SamePcBackup>(bodyJson, Prilarex.Core.Json.Options);
                    if (h is { Error: not null, ShopName: not null })
                    {
                        held = h;
                    }
                }
            }
            catch (Exception err) when (err is JsonException or NotSupportedException
                or InvalidOperationException or FormatException)
            {
                // no reason to give: the key was not activated, and says so
            }

            if (held is not null)
            {
                this.Note($"Licence key …{LicenceKey.Hint(body)} not moved here: an earlier setup of Melrotro Prilarex " +
                    "on this computer has it, with an online backup");
                return (null, held);
            }

            this.Note($"Licence key …{LicenceKey.Hint(body)} not activated: Prilarex Cloud answered {(int)resp.StatusCode}");
            // A Conflict without a code is reported as key reuse.
            var keyReuse = resp.StatusCode == HttpStatusCode.Conflict;
            throw new PrilarexException(
                !string.IsNullOrWhiteSpace(message)
                    ? message
                    : resp.StatusCode switch
                    {
                        HttpStatusCode.Conflict => "This licence key is in use on another computer, or on this computer before Windows was reinstalled. Ask Melrotro support to move it to this computer.",
                        HttpStatusCode.TooManyRequests => "Too many attempts. Wait ten minutes and try again.",
                        >= HttpStatusCode.InternalServerError => "The online service is not answering right now. Try again in a few minutes.",
                        _ => "The licence key could not be activated. Try again.",
                    },
                null,
                refusalCode ?? (keyReuse ? "key-in-use" : null));
        }

        LicenceActivationResponse? answer;
        try
        {
            answer = await resp.Content.ReadFromJsonAsync<LicenceActivationResponse>(Prilarex.Core.Json.Options, ct);
        }
        catch (Exception err) when (err is JsonException or NotSupportedException)
        {
            answer = null;
        }
        // A licence without a renewal secret could never be renewed, so both are required before
        // anything is returned.
        if (answer is not { Licence.Length: > 0, Renewal.Length: > 0 })
        {
            this.Note("A licence from Prilarex Cloud was not kept: the answer held no licence");
            throw new PrilarexException("Prilarex Cloud's answer was not a licence for this shop. Contact Melrotro support.");
        }

        // The licence is checked against this shop and computer here, before the caller stores it.
        // KeepAsync checks it again when storing.
        var why = this.Problem(Licence.Read(answer.Licence, this.keys), store, installation);
        if (why is not null)
        {
            this.Note($"A licence from Prilarex Cloud was not kept: {why}");
            throw new PrilarexException("Prilarex Cloud's answer was not a licence for this shop. Contact Melrotro support.");
        }

        var notice = answer.Notice;
        // A notice of whitespace-free text of any length marks a key reclaimed from an earlier
        // setup here. An empty notice counts as none.
        var restored = notice is { Length: > 0 } ? notice : null;
        this.Note($"Licence key …{LicenceKey.Hint(body)} activated for this computer" +
            (restored is null ? "" : " (it was in use for an earlier setup of Melrotro Prilarex on this computer)") +
            (startFresh ? " (a new, empty shop, chosen by the owner)" : ""));
        return (new ActivatedLicence(
            answer.Licence,
            answer.Renewal, baseUrl.TrimEnd('/'),
            restored, answer.DistributorName, answer.DistributorHelp, answer.Key), null);
    }

    /// <summary>
    /// This computer's stable id, trimmed and lower-cased, or <c>null</c> when there is none.
    /// Injected so the tests are not at the mercy of the machine they run on; absent, the
    /// real one is read from <see cref="MachineGuid"/>.
    /// </summary>
    public string? MachineId()
    {
        // An injected id source replaces the machine's own. The result is trimmed and lower-cased,
        // and an empty result becomes null.
        var raw = (this.machineId ?? MachineGuid.Read)()?.Trim().ToLowerInvariant();
        return raw is { Length: > 0 } ? raw : null;
    }

    /// <summary>
    /// How this installation's licence stands, including a held-back key, a restore on
    /// another computer and a withdrawn key. See <see cref="LicenceStatus"/>.
    /// </summary>
    public async Task<LicenceStatus> CheckAsync()
    {
        await using var db = dbs.Create();
        var status = await this.CheckLicenceAsync(db);

        // A shop that has not been set up, or a practice shop, is never held back, moved or
        // withdrawn.
        if (status.State is LicenceState.NoShop or LicenceState.Practice)
        {
            return status;
        }

        // Restored without a key: new bills are paused.
        if (status.State != LicenceState.Licensed)
        {
            var held = await SettingsStore.GetAsync(db, LicenceService.HeldKey);
            if (held is not null)
            {
                return status with { Expired = true, EndsSoon = false, HeldBack = held };
            }
        }

        // Restored on another computer: new bills pause a week after it was learned.
        if (PauseAfterRestoreElsewhere && status is { State: LicenceState.Licensed, Licence: { } licence })
        {
            var moved = await MovedAsync(db);
            if (moved is not null)
            {
                var pausesOn = moved.LearnedAt + RestoredElsewherePause;
                // New bills pause at whichever comes first: a week after the move was learned, or
                // the end of the licence. Example: learned 1 March with the licence valid until 5
                // March means a pause after 5 March, not after 8 March.
                var paused = status.Now > (pausesOn < licence.ValidUntil ? pausesOn : licence.ValidUntil);
                return status with
                {
                    Expired = paused,
                    EndsSoon = !paused,
                    RestoredElsewhereOn = moved.MovedAt,
                    PausesOn = pausesOn,
                };
            }
        }

        // Key withdrawn: new bills pause once the grace past the licence's end runs out.
        if (status is { State: LicenceState.Licensed, Licence: { } withdrawn }
            && await SettingsStore.GetAsync(db, LicenceService.WithdrawnKey) is not null)
        {
            var graceEnds = withdrawn.ValidUntil + LicenceKey.WithdrawnGrace;
            var ended = status.Now > graceEnds;
            return status with
            {
                HeldBack = "revoked",
                Expired = ended,
                EndsSoon = !ended && status.Now > withdrawn.ValidUntil,
                PausesOn = graceEnds,
            };
        }

        return status;
    }

    /// <summary>
    /// The licence on file read against this shop and this computer, with whether it has
    /// ended or ends soon, or the grace window when there is no licence.
    /// </summary>
    private async Task<LicenceStatus> CheckLicenceAsync(PrilarexDb db)
    {
        // FirstOrDefault rather than Single, because an installation with no shop yet must report
        // NoShop instead of throwing.
        var store = await db.Stores.AsNoTracking().FirstOrDefaultAsync();
        if (store is null)
        {
            return new LicenceStatus(LicenceState.NoShop, null, false, false, default, false);
        }

        if (store.IsDemo)
        {
            return new LicenceStatus(LicenceState.Practice, null, false, false, default, false);
        }

        var inst = await db.Installations.AsNoTracking().SingleAsync();
        // Only whether the setting exists matters here; it picks the wording of the end warning.
        var connected = await SettingsStore.GetAsync(db, "sync.melrotro") is not null;
        var text = await SettingsStore.GetAsync(db, LicenceService.Key);
        if (text is null)
        {
            return await this.WithoutLicenceAsync(db, connected);
        }

        var body = Licence.Read(text, this.keys);

        // Not really a licence, not for this shop, or not for this installation.
        if (body is null || body.StoreId != store.Id || body.InstallationId != inst.Id)
        {
            this.Note(body is null
                ? "Licence refused: not signed by Melrotro Prilarex Cloud's key, or damaged"
                : "Licence refused: it is another shop's or another installation's");

            return new LicenceStatus(LicenceState.Refused, null, false, false, default, connected);
        }

        var state = LicenceState.Licensed;
        // An empty machine id in the licence means it is bound to no computer, and it is accepted
        // anywhere.
        if (body.MachineId == "")
        {
            this.Note("Licence is not bound to a computer (it was issued to one without a MachineGuid)");
        }
        else
        {
            var here = this.MachineId();
            // With no id readable here, the binding cannot be tested, so the licence stands.
            if (here is null)
            {
                this.Note("This computer has no MachineGuid, so the licence is not checked against it");
            }
            else if (!string.Equals(here, body.MachineId, StringComparison.OrdinalIgnoreCase))
            {
                // Another computer's licence is still read for its dates, but the state becomes
                // Moved rather than Refused.
                state = LicenceState.Moved;
            }
        }

        // Both ending and ending-soon are judged against the rollback-proof now, not the raw
        // clock.
        var held = await this.NowAsync(db, body.IssuedAt, body.ValidUntil);
        var beyond = held > body.ValidUntil;
        // Example: a licence valid until 20 May is near from 13 May onward and beyond after 20
        // May.
        var nearer = !beyond && body.ValidUntil - held <= LicenceService.Warning;
        if (beyond || nearer)
        {
            var day = DateOnly.FromDateTime(held.ToLocalTime());
            if (this._warnedOn != day)
            {
                this._warnedOn = day;
                this.Note(LicenceService.EndWords(body.ValidUntil, connected));
            }
        }

        return new LicenceStatus(state, body, beyond, nearer, held, connected);
    }

    /// <summary>
    /// What this shop is with no licence: not linked or pending, and whether its grace has
    /// ended. The grace starts the first time the shop is seen without a licence, kept
    /// with a write-once insert so two installations starting together cannot both
    /// decide; the later one uses the date the earlier one recorded.
    /// </summary>
    private async Task<LicenceStatus> WithoutLicenceAsync(PrilarexDb db, bool connected)
    {
        var config = await SettingsStore.GetAsync(db, "sync.config");
        var state = config is null ? LicenceState.NotLinked : LicenceState.Pending;
        var since = LicenceService.Utc(await SettingsStore.GetAsync(db, LicenceService.SinceKey));
        // A missing or unreadable start is treated alike: a new start is proposed from the clock.
        if (since is null)
        {
            since = clock.UtcNow;
            var stored = await LicenceService.FirstAsync(
                db, LicenceService.SinceKey, since.Value.ToString("O"));
            // Another installation recorded the start first, so its date is used. If that text
            // cannot be read as a time, this caller's candidate stands.
            if (stored is not null)
            {
                since = LicenceService.Utc(stored) ?? since;
            }
            else
            {
                // The first-time note is written only by the installation whose insert won.
                this.Note(state != LicenceState.NotLinked
                    ? "This shop has no Melrotro Prilarex licence on this computer yet: Prilarex Sync gets it when the internet is on"
                    : $"This shop has no Melrotro Prilarex licence: new bills pause after {(since.Value + LicenceService.Warning).ToLocalTime():dd-MM-yyyy} until its licence key is entered");
            }
        }

        // Example: a pending shop first seen without a licence on 1 January has deadline 1 January
        // + 90 + 7 days = 8 April. A shop that is not linked gets only 1 January + 7 days = 8
        // January, so it is within the warning period from its first day.
        var deadline = since.Value + (state == LicenceState.Pending ? LicenceService.PendingQuiet : TimeSpan.Zero) + LicenceService.Warning;
        // The floor is the grace start, so a clock set before the shop was first seen without a
        // licence cannot lengthen the grace.
        var held = await this.NowAsync(db, since.Value, deadline);
        var beyond = held > deadline;
        var nearer = !beyond && deadline - held <= LicenceService.Warning;
        if (beyond || nearer)
        {
            var todayInstance = DateOnly.FromDateTime(held.ToLocalTime());
            // Warnings are noted at most once per local day on this instance. Clearing this field
            // elsewhere lets the next check warn again straight away.
            if (this._warnedOn != todayInstance)
            {
                this._warnedOn = todayInstance;
                this.Note(beyond
                    ? $"No Melrotro Prilarex licence ({state}): new bills are paused"
                    : $"No Melrotro Prilarex licence ({state}): new bills pause after {deadline.ToLocalTime():dd-MM-yyyy}");
            }
        }

        return new LicenceStatus(state, null, beyond, nearer, held, connected, deadline);
    }

    /// <summary>Reads a stored timestamp, or none if the text is not one.</summary>
    private static DateTime? Utc(string? text)
    {
        // RoundtripKind keeps the offset or Z that the "O" format writes, so the value converts to
        // UTC correctly. Null or unparsable text gives null.
        return DateTime.TryParse(text, null,
                DateTimeStyles.RoundtripKind, out var at)
            ? at.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// Now, moved forward to the newest the shop is known to have reached, but never past
    /// its end: the record of that, kept locally so that a clock set backwards —
    /// including on another computer, before the database reached this one — cannot
    /// reopen the window once it has been used. The sync client writes an outbox entry
    /// for every document it publishes, so the newest entry's date is one the shop has
    /// reached.
    /// </summary>
    private async Task<DateTime> NowAsync(PrilarexDb db, DateTime floor, DateTime end)
    {
        // The machine clock, unless it is behind a date the shop is known to have reached.
        var now = this.clock.UtcNow;

        // The floor a licence or grace starts at has been reached.
        if (floor > now)
        {
            now = floor;
        }

        // A clock set backwards cannot move now below this record.
        var seen = LicenceService.Utc(await SettingsStore.GetAsync(db, LicenceService.SeenKey));
        if (seen is { } s && s > now)
        {
            now = s;
        }

        // The newest outbox entry by sequence number, not by date, is the last document this shop
        // published. Its stamp is a moment the shop has reached, even if the database was carried
        // here from a computer whose clock ran ahead.
        var newest = await db.Outbox.AsNoTracking().OrderByDescending(o => o.Seq)
            .Select(o => o.CreatedAt).FirstOrDefaultAsync();
        if (newest is { } n)
        {
            // A stamp with no kind is taken as UTC, not local time, so it is not shifted by the
            // local offset.
            var at = n.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(n, DateTimeKind.Utc) : n.ToUniversalTime();

            // Taken only up to a day past the end, so a stamp from a clock set far ahead
            // cannot end a licence early.
            if (at > now && at <= end.AddDays(1))
            {
                now = at;
            }
        }

        // The first record of the seen moment goes through the write-once insert, so two
        // installations starting together do not both write it.
        if (seen is null)
        {
            await LicenceService.FirstAsync(db, LicenceService.SeenKey, now.ToString("O"));
        }
        else if (now - seen.Value >= TimeSpan.FromMinutes(10))
        {
            await SettingsStore.SetAsync(db, LicenceService.SeenKey, now.ToString("O"));
        }

        return now;
    }

    /// <summary>
    /// First writer wins: insert the candidate value, and on a duplicate-key conflict
    /// return what is already there. A <c>null</c> return means this caller won.
    /// </summary>
    private static async Task<string?> FirstAsync(PrilarexDb db, string key, string value)
    {
        try
        {
            // The insert relies on the settings key being unique. A second writer of the same key
            // fails here with a duplicate-key error.
            db.Settings.Add(new Setting { Key = key, Value = value });
            await db.SaveChangesAsync();
            return null;
        }
        catch (DbUpdateException)
        {
            // The failed entity is dropped from the tracker, or the next save on this context
            // would try the same insert again.
            db.ChangeTracker.Clear();
            var stored = await SettingsStore.GetAsync(db, key);
            if (stored is not null)
            {
                return stored;
            }

            // If the key is still absent, the failure was not a lost race, so the original error
            // is raised again.
            throw;
        }
    }
}
