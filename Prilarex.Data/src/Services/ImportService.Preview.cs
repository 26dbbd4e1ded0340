using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Prilarex.Data.Services.Imports;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// What a file contains, and what would get in or be left out.
/// </summary>
public sealed record ImportPreview(
    ImportKind Kind, string FileName, string FileHash,
    IReadOnlyList<string> Headers, Dictionary<string, int> Mapping,
    IReadOnlyList<ImportRowResult> Rows, bool AlreadyImported)
{
    /// <summary>
    /// A row counts as valid only with no errors and a non-skip action, so a skipped row with
    /// errors lands in both Invalid and Skipped.
    /// </summary>
    public int Valid => Rows.Count(r => r.Errors.Count == 0 && r.Action != "skip");
    /// <summary>
    /// Errors alone decide this, whatever the action, so Valid + Invalid + Skipped can exceed
    /// Rows.Count.
    /// </summary>
    public int Invalid => Rows.Count(r => r.Errors.Count > 0);
    /// <summary>
    /// Action strings are matched exactly and case-sensitively; a row marked "Skip" would count as
    /// neither skipped nor excluded from Valid.
    /// </summary>
    public int Skipped => Rows.Count(r => r.Action == "skip");

    /// <summary>
    /// What the stock/dues columns really mean (<see cref="Imports.OpeningsAsOf"/>),
    /// and the one date they hang on (null when there are no such openings).
    /// </summary>
    public OpeningsAsOf Openings { get; init; }
    /// <summary>
    /// Left null by default, so callers must handle a preview with no openings date even when
    /// Openings is set.
    /// </summary>
    public DateOnly? OpeningsDate { get; init; }

    /// <summary>
    /// Set when these figures replace a stock/account state Prilarex already has for
    /// those masters — a message to show before committing.
    /// </summary>
    public string CurrentFiguresFrom { get; init; } = "";

    /// <summary>
    /// Whether the importable quantity columns are meant as today's stock.
    /// </summary>
    public bool TodaysStock { get; init; }

    /// <summary>Rows an apply would use today's-stock figures for — only read when <see cref="TodaysStock"/>.</summary>
    public int TakeStock => Rows.Count(r => r.Action == "stock");

    /// <summary>Rows that are in the workbook but not in Prilarex — only read when <see cref="TodaysStock"/>.</summary>
    public int NotInPrilarex { get; init; }

    /// <summary>
    /// Rows that already count toward stock, and so are skipped.
    /// </summary>
    public int HaveStock { get; init; }

    /// <summary>
    /// Short confirmation line; empty when there's nothing worth flagging.
    /// </summary>
    public string Summary { get; init; } = "";
}

/// <summary>
/// What happened when a preview was confirmed — the raw SPs' single result row,
/// wearing types instead of brackets.
/// </summary>
public sealed record ImportOutcome(
    Guid BatchId, int Created, int Updated, int Skipped, int Errors,
    decimal OpeningStockValue, decimal OpeningDues, string OpeningDocNo);
