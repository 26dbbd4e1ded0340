/*
 * Reads the latest release from the cloud endpoint at most once per shop day and keeps it in
 * settings as JSON. The manager-facing notice text is built from that stored value. The
 * AppServices overload of CheckAsync skips remote apps and resolves the time zone before calling
 * the lower-level check. ForAsync reads the stored release back and returns the notice only for
 * managers or above on a local app, and only when that version is newer than the running one.
 * Every failure ends quietly, giving either nothing stored or a null notice.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Sync;
namespace Prilarex.Presentation;
// `update.checked` holds the shop's day, so the check costs once per day and not once a second.
//
// An empty `update.latest` means there is nothing to tell; the notice stays silent.
public static class UpdateNotice
{
    public const string CheckedKey = "update.checked";
    public const string LatestKey = "update.latest";
    public const string NotesLink = "See what is new";

    /// <summary>The notice's text.</summary>
    public static string Line(string version)
        => $"A new version is ready: {version}. Your Melrotro support person installs it.";

    /// <summary>The server's own check: once a day.</summary>
    public static async Task CheckAsync(DbFactory dbs, IClock clock, string zone, HttpMessageHandler? handler, string baseUrl, CancellationToken ct = default)
    {
        try
        {
            var today = ShopTime.Today(clock, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            await using var db = dbs.Create();
            if (await SettingsStore.GetAsync(db, CheckedKey) == today) return;
            // The day is stored before the request, so a failed or timed-out request is not
            // retried until the next shop day.
            await SettingsStore.SetAsync(db, CheckedKey, today);
            // Passing false leaves the caller's handler alive after this client is disposed.
            using var http = handler is null ? new HttpClient() : new HttpClient(handler, false);
            http.Timeout = TimeSpan.FromSeconds(10);
            using var answer = await http.GetAsync(baseUrl.TrimEnd('/') + "/api/v1/latest", ct);
            if (!answer.IsSuccessStatusCode) return;
            var latest = await answer.Content.ReadFromJsonAsync<LatestRelease>(Json.Options, ct);
            if (latest is null) return;
            var release = LatestRelease.From(latest.Version, latest.NotesUrl, latest.Sha256);
            // A release without a version stores an empty string, which clears any earlier notice,
            // because ForAsync then returns null.
            await SettingsStore.SetAsync(db, LatestKey, release.Version is null ? "" : JsonSerializer.Serialize(release, Json.Options));
        }
        catch (Exception) { /* the notice runs unsupervised; it must never throw into the shop's keys */ }
    }

    public static async Task CheckAsync(AppServices app, string? baseUrl = null, CancellationToken ct = default)
    {
        if (app.IsRemote) return;
        string zone;
        try
        {
            // If the time zone cannot be read, the shop day is unknown, so the check is skipped.
            zone = await app.TimeZoneAsync();
        }
        catch (Exception) { return; }
        await CheckAsync(app.Dbs, app.Clock, zone, app.HttpHandler, baseUrl ?? OnlineDefaults.CloudUrl, ct);
    }

    public static async Task<(string Text, string? Notes)?> ForAsync(AppServices app, Session? who)
    {
        if (who is null || !who.IsAtLeast(UserRole.Manager) || app.IsRemote) return null;
        try
        {
            await using var db = app.Dbs.Create();
            var raw = await SettingsStore.GetAsync(db, LatestKey);
            if (string.IsNullOrEmpty(raw)) return null;
            var release = JsonSerializer.Deserialize<LatestRelease>(raw, Json.Options);
            // The notice appears only when the stored version is newer than the running one.
            if (release?.Version is not { } version || !AppVersions.IsNewer(version, app.RunningVersion)) return null;
            return (Line(version), LatestRelease.From(version, release.NotesUrl, null).NotesUrl);
        }
        catch (Exception) { return null; }
    }
}
