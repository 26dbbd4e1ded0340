/*
 * Finishes a successful online backup upload by building the next backup state from the pending
 * upload, then saving it, deleting the pending, due, too-big and elsewhere markers, possibly
 * emptying old bill payloads in the outbox, and adding an audit entry. The local upload file is
 * deleted afterwards and an Uploaded result is returned.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;
using Prilarex.Data.Services;

namespace Prilarex.Data.Sync;

public sealed partial class SyncClient
{
    /// <summary>
    /// The upload went through: the state row moves on, the pending markers
    /// go, and the audit log says what was sent. After a whole copy, with no
    /// online login set, bill copies in the outbox older than a week are emptied.
    /// </summary>
    async Task<OnlineBackupResult> DoneAsync(OnlinePendingUpload p, OnlineBackupState? state, OnlineRun run, CancellationToken ct)
    {
        // The update note appears only for a base upload over a prior state that has a VersionId
        // and whose coverage is not yet Fingerprint.
        var what = p.Kind == "base" && state is not null && state.VersionId.HasValue && state.Coverage != BackupCoverage.Fingerprint
            ? "the whole shop (first online backup after the update: a full copy)"
            : "the whole shop";

        // A delta over a known state keeps its base fields and adds its bytes to SinceBaseBytes,
        // checked so overflow throws. A base, or any upload with no prior state, starts fresh with
        // SinceBaseBytes equal to its own size, marked Fingerprint only for a base.
        OnlineBackupState next = p.Kind != "base" && state is not null
            ? state with
            {
                At = run.Now,
                Epoch = p.Epoch,
                Seq = p.ToSeq,
                Bytes = p.Bytes,
                SinceBaseBytes = checked(state.SinceBaseBytes + p.Bytes),
                AuditId = p.AuditId,
                DrawerId = p.DrawerId,
                SettingHashes = p.SettingHashes,
            }
            : new OnlineBackupState(run.Now, p.Epoch, p.ToSeq, p.Bytes, p.VersionId, p.TakenAt, p.Bytes, p.BaseSeq, 0L,
                p.KeyId, p.AuditId, p.DrawerId, p.SettingHashes, p.Kind == "base" ? BackupCoverage.Fingerprint : null);

        var cleared = 0;
        DateTime before;
        await using (var db = Dbs.Create())
        {
            await SettingsStore.SetAsync(db, "backup.online", JsonSerializer.Serialize(next, Prilarex.Core.Json.Options));
            // ExecuteDeleteAsync runs in the database at once, not with the later
            // SaveChangesAsync.
            await db.Settings
                .Where(x => x.Key == OnlinePendingKey || x.Key == OnlineDueKey || x.Key == OnlineTooBigKey || x.Key == OnlineElsewhereKey)
                .ExecuteDeleteAsync(ct);

            // Only a base upload with no online login setting stored empties outbox payloads.
            if (p.Kind == "base" && await SettingsStore.GetAsync(db, ConfigKey) == null)
            {
                // With run.Now at noon on the 10th, rows created before noon on the 3rd qualify if
                // they are also covered by the base and not yet empty.
                before = run.Now - TimeSpan.FromDays(7);
                cleared = await db.Outbox
                    .Where(o => o.EventType == "document.posted" && o.Seq <= p.BaseSeq && o.CreatedAt < before && o.PayloadJson != "")
                    .ExecuteUpdateAsync(u => u.SetProperty(o => o.PayloadJson, ""), ct);
            }

            // SingleAsync throws unless exactly one installation row exists.
            var installation = await db.Installations.AsNoTracking().SingleAsync(ct);
            db.AuditLogs.Add(new AuditLog
            {
                StoreId = installation.StoreId,
                At = run.Now,
                Action = "backup.online",
                EntityType = "Installation",
                EntityId = installation.Id,
                Details = (p.Kind == "base"
                              ? $"online backup uploaded: {what}, up to change #{p.ToSeq}"
                              : $"online backup uploaded: changes #{p.FromSeq} to #{p.ToSeq}")
                          + $", {p.Bytes} bytes, as of {p.TakenAt:O}"
                          + (cleared > 0 ? $"; {cleared} bill copies in the outbox cleared (the bills stay)" : ""),
            });
            // Saves the tracked audit row; the bulk statements above have already run.
            await db.SaveChangesAsync(ct);
        }

        // The upload file is removed only after the database work succeeded.
        TryDelete(Path.Combine(run.Backups.BackupDir, p.File));
        return new OnlineBackupResult(OnlineBackupOutcome.Uploaded,
            $"{(p.Kind == "base" ? what : $"changes #{p.FromSeq} to #{p.ToSeq}")}, {p.Bytes} bytes", p.Kind);
    }
}
