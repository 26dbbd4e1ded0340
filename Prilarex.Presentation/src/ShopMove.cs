/*
 * Moves this PC's local shop database to a server and records the outcome in the "migration.state"
 * setting. RunAsync first migrates the local schema, writes a "migrating" marker, and notes the
 * store id and the newest outbox event. It then backs up the database and posts the backup file to
 * the server. If the server reports the upload as reconciled, the PC is marked moved at once.
 * Otherwise, including when the backup or upload fails, the server is asked whether it already
 * holds the store up to that event. The marker is cleared only when the server has no copy and is
 * not busy; every other outcome leaves it as it is.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// Moves THIS PC's shop to the server. The PC counts
/// as moved only when the server confirms it holds this store's copy.
/// </summary>
public static class ShopMove
{
    /// <summary>
    /// Only checks that the database file exists, not what it contains.
    /// </summary>
    public static bool HasLocalShop(AppPaths paths) => File.Exists(paths.Database);

    /// <summary>
    /// Only a "migrated|" prefix counts as moved, so a leftover "migrating|" marker makes this
    /// false.
    /// </summary>
    public static bool IsMoved(AppPaths paths)
        => PostingScope.MovedState(paths.Database)?.StartsWith("migrated|") == true;

    public static async Task<(bool Ok, string Note)> RunAsync(
        AppPaths paths, ServerConnection server, string migrationCode, IClock clock)
    {
        {
            var dbs = new DbFactory(paths.Database);
            await SetupService.MigrateAsync(dbs);

            // Mark the move as started and note the store and the newest event this PC holds.
            Guid storeId;
            long tipSeq;
            Guid? tipEventId;
            await using (var db = dbs.Create())
            {
                var state = await SettingsStore.GetAsync(db, "migration.state");
                // An already-moved shop returns success without uploading again. A "migrating|"
                // marker from an interrupted run is overwritten below, and the move is retried.
                if (state?.StartsWith("migrated|") == true)
                    return (true, "This shop was already moved to the server.");
                // Written before any upload, so the marker survives whenever the outcome cannot be
                // settled. Only the branch where nothing reached the server removes it.
                await SettingsStore.SetAsync(db, "migration.state", $"migrating|counter|{clock.UtcNow:O}");
                // SingleAsync throws if the database holds no store or more than one.
                var store = await db.Stores.AsNoTracking().SingleAsync();
                storeId = store.Id;
                var tip = await db.Outbox.AsNoTracking().OrderByDescending(o => o.Seq)
                    .Select(o => new { o.Seq, o.EventId }).FirstOrDefaultAsync();
                // An empty outbox gives seq 0 and no event id, so the check query below leaves out
                // the event parameter.
                tipSeq = tip?.Seq ?? 0;
                tipEventId = tip?.EventId;
            }

            // A failed backup or upload still lets the check below ask the server what it holds.
            string? trouble = null;
            try
            {
                var bk = await new BackupService(dbs, clock, paths.Backups).CreateAsync("pre-migration");
                var path = Path.Combine(paths.Backups, bk.File);
                using var req = new HttpRequestMessage(HttpMethod.Post, "api/admin/migrate")
                {
                    Content = new StreamContent(File.OpenRead(path)),
                };
                // The call gets a thirty-minute timeout, because the whole backup file is sent in
                // one request.
                var raw = await server.SendRawAsync(req, migrationCode, TimeSpan.FromMinutes(30));
                using var doc = System.Text.Json.JsonDocument.Parse(raw);
                if (doc.RootElement.GetProperty("ok").GetBoolean())
                    return await MarkMovedAsync(dbs, doc.RootElement.GetProperty("company").GetString()!, clock);
                // The "problems" element is added to the note as its raw JSON text.
                trouble = "The server's copy did not reconcile: " +
                    doc.RootElement.GetProperty("problems").ToString();
            }
            catch (Exception e) when (e is PrilarexException or IOException or HttpRequestException
                or TaskCanceledException or System.Text.Json.JsonException)
            {
                // The message is kept, so each failure note below can say what went wrong with the
                // upload.
                trouble = e.Message;
            }

            // Ask the server whether it already holds this store up to the local tip,
            // whatever happened above.
            MoveCheckDto? check;
            try
            {
                // The server gets the store id, the local tip sequence and, when present, the tip
                // event id, and compares them with what it holds.
                check = await server.GetAsync<MoveCheckDto>(
                    $"api/admin/moved?store={storeId}&seq={tipSeq}" +
                    (tipEventId is { } evId ? $"&event={evId}" : ""));
            }
            catch (Exception e) when (e is PrilarexException or IOException or HttpRequestException
                or TaskCanceledException or System.Text.Json.JsonException)
            {
                return (false, $"Not confirmed: {trouble} The server could not be asked whether " +
                    "it has the shop, so this PC stays locked (no bills here) until the move is " +
                    "confirmed. When the server is reachable, get a new migration code and run " +
                    "the move again.");
            }

            // A full match marks the PC moved even if the upload above failed, for example when an
            // earlier run's upload arrived but its reply was lost.
            if (check is { Found: true, Matches: true })
                return await MarkMovedAsync(dbs, check.Company, clock);
            // The migrating marker stays, and the retry needs a new migration code.
            if (check!.Busy)
                return (false, $"The server is still copying a shop. This PC stays locked; " +
                    "wait a few minutes, get a new migration code and run the move again.");

            // The server holds this store, but its copy lacks the local tip, so the marker stays
            // to keep the local bills from diverging further.
            if (check.Found)
                return (false, $"The server already has this shop ({check.Company}) from a " +
                    "different copy that does not contain this PC's latest bills. This PC stays " +
                    "locked so nothing is lost; call support (docs/MULTIUSER-SETUP.md, recovery).");

            // Nothing reached the server: clear the marker so this PC's shop works as before.
            await using (var db = dbs.Create())
            {
                // The setting row is deleted rather than rewritten, so IsMoved and the first check
                // in RunAsync see no state at all.
                await db.Settings.Where(x => x.Key == "migration.state").ExecuteDeleteAsync();
            }
            // When the upload raised nothing, trouble is null and adds nothing to the note.
            return (false, $"Not moved; this PC's shop works as before. {trouble}");
        }
    }

    private static async Task<(bool Ok, string Note)> MarkMovedAsync(DbFactory dbs, string company, IClock clock)
    {
        await using var db = dbs.Create();
        // The format is migrated|server|company|time. IsMoved and RunAsync only test the
        // "migrated|" prefix.
        await SettingsStore.SetAsync(db, "migration.state", $"migrated|server|{company}|{clock.UtcNow:O}");
        return (true, $"Moved to the server as company {company}. This PC is now a counter; " +
                      "the old data is kept read-only.");
    }
}
