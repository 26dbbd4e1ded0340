using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core.Sync;
using Prilarex.Data.Services;

namespace Prilarex.Data.Sync;

public sealed partial class SyncClient
{
    /// <summary>
    /// The till's place in Online Backup, or <c>null</c> when there is nothing to report. A
    /// backup that was too big, or one running on another till, is reported at once. Otherwise
    /// trouble is reported only once the backup is overdue by at least the stuck limit and
    /// posted receipts are still waiting to be sent.
    /// </summary>
    public static async Task<OnlineTrouble?> OnlineTroubleAsync(PrilarexDb db, DateTime now, CancellationToken ct = default)
    {
        // A too-big flag wins over the elsewhere flag and needs no overdue check; the till clock
        // is used as the report time.
        if (await SettingsStore.GetAsync(db, OnlineTooBigKey) != null)
            return new OnlineTrouble(true, now, false);
        if (await SettingsStore.GetAsync(db, OnlineElsewhereKey) != null)
            return new OnlineTrouble(false, now, true);

        var due = await SettingsStore.GetAsync(db, OnlineDueKey);
        // A missing or unparsable due time means nothing is reported, never an error.
        if (due == null || !DateTime.TryParse(due, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dueAt))
            return null;
        // Brought to UTC so the subtraction against now compares like with like.
        dueAt = Utc(dueAt);
        if (now - dueAt < Prilarex.Core.Sync.OnlineBackup.StuckAfter)
            return null;

        var state = ReadJson<OnlineBackupState>(await SettingsStore.GetAsync(db, "backup.online"));
        var since = state?.Seq ?? 0L;
        // Without ConfigKey set, anything after the last backed-up sequence counts; with it, only
        // still-pending outbox rows do.
        var candidates = await SettingsStore.GetAsync(db, ConfigKey) == null
            ? db.Outbox.Where(o => o.Seq > since)
            : db.Outbox.Where(o => o.Status == OutboxStatus.Pending);

        // Posted quotations don't count as waiting receipts.
        var waiting = await candidates.AnyAsync(o => o.EventType == "document.posted"
            && !db.Documents.Any(d => d.Id == o.EntityId && d.Type == DocType.Estimate), ct);
        return waiting ? new OnlineTrouble(false, state?.At ?? dueAt, false) : null;
    }
}
