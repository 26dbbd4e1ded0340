/*
 * Holds the pending lot question: item, unit, its lots, and which list shows.
 */
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

public sealed partial class ChallanViewModel
{
    private sealed record LotAsk(IndexedProduct Item, string? Unit, IReadOnlyList<LotRow> Lots, bool Others);
}
