namespace Prilarex.Core;

/// <summary>One line as the desk totals it: its value, each discount, the taxable value and every tax head.</summary>
public sealed record BillLineResult
{
    /// <summary>Quantity times unit price, free units included, in the bill's price mode.</summary>
    public decimal Gross { get; init; }

    /// <summary>Units the line's buy-X-get-Y scheme gives free out of its quantity.</summary>
    public decimal FreeQty { get; init; }

    /// <summary>The free units' worth at the line's unit price.</summary>
    public decimal SchemeDiscount { get; init; }

    /// <summary>The line discount, percent and amount, with the second discount compounded on it.</summary>
    public decimal ItemDiscount { get; init; }

    /// <summary>This line's share of the bill-level discount.</summary>
    public decimal BillDiscount { get; init; }

    /// <summary>The value GST is charged on.</summary>
    public decimal Taxable { get; init; }

    /// <summary>Central GST, charged on an intra-state supply.</summary>
    public decimal Cgst { get; init; }

    /// <summary>State GST, charged on an intra-state supply.</summary>
    public decimal Sgst { get; init; }

    /// <summary>Integrated GST, charged on an inter-state supply.</summary>
    public decimal Igst { get; init; }

    /// <summary>Compensation cess, charged apart from GST.</summary>
    public decimal Cess { get; init; }

    /// <summary>Taxable value plus every tax head: what the line adds to the bill.</summary>
    public decimal LineTotal { get; init; }

    /// <summary>Every tax head of the line together, cess included.</summary>
    public decimal TaxTotal => Cgst + Sgst + Igst + Cess;
}
