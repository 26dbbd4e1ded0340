namespace Prilarex.Data.Services;

/// <summary>One taxable item with today's rate pair and its pending new pair.</summary>
public sealed record GstScheduleItem(Guid ProductId, string Name, decimal OldRate, string OldHsn,
    decimal? NewRate, string NewHsn);

/// <summary>How many items carry a pending new rate, and what the words confirmation reads.</summary>
public sealed record GstBulkPreview(IReadOnlyList<GstBulkLine> Lines, int WillChange, string Words);

/// <summary>The result of saving (and maybe applying) a schedule.</summary>
public sealed record GstBulkResult(Guid ScheduleId, bool AppliedNow, int Items, DateOnly EffectiveFrom, string Words);

/// <summary>
/// One bulk-sheet row; a non-null Skip marks the row as skipped. Unlike GstScheduleItem, NewRate is
/// never null here, so every row carries a new rate pair.
/// </summary>
public sealed record GstBulkLine(Guid ProductId, string Sku, string Name, string Category, string Brand,
    decimal OldRate, string OldHsn, decimal NewRate, string NewHsn, string? Skip = null);
