#nullable enable

using System.Collections.Generic;

namespace Prilarex.Core;

/// <summary>The whole desk: lines, bill-level discount, and how the bill is being taxed for this party.</summary>
public sealed record BillInput
{
    /// <summary>The bill's lines, in billing order.</summary>
    public required IReadOnlyList<BillLineInput> Lines { get; init; }

    /// <summary>Bill-level discount % — after every line total and the bill's charges. Percent or amount, never both.</summary>
    public decimal BillDiscountPercent { get; init; }

    /// <summary>Bill-level discount as an absolute amount — after every line total and the bill's charges.</summary>
    public decimal BillDiscountAmount { get; init; }

    /// <summary>How the bill is taxed — in-state intra (CGST+SGST), in-state RCM (ITC claimed), or inter-state IGST.</summary>
    public TaxRegime Regime { get; init; }

    /// <summary>Whether the entered rate is exclusive of tax or an inclusive final price.</summary>
    public PriceMode PriceMode { get; init; }

    /// <summary>What SupplyType the bill takes. Regular prompts the desk for IntraState vs InterState.</summary>
    public SupplyType Supply { get; init; }

    /// <summary>Round-off snap step: 1 for whole rupees (≤2 dp), 0.1 for tenths (≤1 dp), 0 for no round-off.</summary>
    public decimal RoundOffStep { get; init; } = 1m;

    /// <summary>
    /// CGST/SGST treatment for the whole bill — the sales split on a <see cref="Regime"/> CGST_SGST bill,
    /// or the ITC split on a Rcm bill. Out of scope for an IGST bill; defaults to <see cref="GstSplit.EqualHalves"/>.
    /// </summary>
    public GstSplit Split { get; init; } = GstSplit.EqualHalves;
}
