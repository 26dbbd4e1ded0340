using System;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// A file that looks like an import source on the configured import link.
/// </summary>
/// <param name="Kind">What kind of import this file was detected as.</param>
/// <param name="MatchedColumns">
/// How many of <i>that kind's</i> required columns this file actually has.
/// </param>
public sealed record DiscoveredSource(
    string Path, ImportKind Kind, int MatchedColumns, DateTime Modified);
