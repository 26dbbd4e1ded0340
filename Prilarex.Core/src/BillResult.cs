namespace Prilarex.Core;

/// <summary>The desk's totals for a whole bill: the worked lines in billing order, their sums and the round-off.</summary>
public sealed record BillResult
{
    /// <summary>The worked lines, in the same order as the input's lines.</summary>
    public required IReadOnlyList<BillLineResult> Lines { get; init; }

    /// <summary>The lines' gross value, free units included.</summary>
    public decimal Gross { get; init; }

    /// <summary>The worth of the free units the schemes gave.</summary>
    public decimal SchemeDiscount { get; init; }

    /// <summary>The line discounts together.</summary>
    public decimal ItemDiscount { get; init; }

    /// <summary>The bill-level discount, as spread over the lines.</summary>
    public decimal BillDiscount { get; init; }

    /// <summary>The value GST is charged on, all lines together.</summary>
    public decimal Taxable { get; init; }

    /// <summary>Central GST, charged on an intra-state supply.</summary>
    public decimal Cgst { get; init; }

    /// <summary>State GST, charged on an intra-state supply.</summary>
    public decimal Sgst { get; init; }

    /// <summary>Integrated GST, charged on an inter-state supply.</summary>
    public decimal Igst { get; init; }

    /// <summary>Compensation cess, charged apart from GST.</summary>
    public decimal Cess { get; init; }

    /// <summary>The sum of the line totals, before the round-off.</summary>
    public decimal SubTotal { get; init; }

    /// <summary>What snaps the subtotal to the round-off step; negative when it takes money off.</summary>
    public decimal RoundOff { get; init; }

    /// <summary>What the buyer pays: subtotal plus round-off.</summary>
    public decimal Total { get; init; }

    /// <summary>Every discount on the bill: scheme, line and bill-level together.</summary>
    public decimal TotalDiscount => SchemeDiscount + ItemDiscount + BillDiscount;
}
