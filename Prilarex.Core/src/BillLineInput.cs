namespace Prilarex.Core;

/// <summary>One line as the biller enters it — what an invoice row is before the desk totals it.</summary>
public sealed record BillLineInput
{
    /// <summary>Billed quantity in the line's own unit.</summary>
    public required decimal Qty { get; init; }

    /// <summary>Price per unit in the line's own unit — in the bill's <see cref="Prilarex.Core.BillInput.PriceMode"/>.</summary>
    public required decimal UnitPrice { get; init; }

    /// <summary>Line discount % of gross value. Percent or amount, never both.</summary>
    public decimal ItemDiscountPercent { get; init; }

    /// <summary>Line discount as an absolute amount. Percent or amount, never both.</summary>
    public decimal ItemDiscountAmount { get; init; }

    /// <summary>Second discount %, compounded on the first — e.g. a dealer's scheme after the rate discount.</summary>
    public decimal SecondDiscountPercent { get; init; }

    /// <summary>GST rate % — applied once per group. The product value stores rates 0-100.</summary>
    public decimal TaxRatePercent { get; init; }

    /// <summary>Cess rate % — distinct from GST. Stocked on the product as Compensation Cess.</summary>
    public decimal CessRatePercent { get; init; }

    /// <summary>Buy-X-get-Y free quantity, when the product (or this line) earns one.</summary>
    public BuyXGetY? Scheme { get; init; }

    /// <summary>False when the line is free goods or a worthless sample — no bill-level discount lands on it.</summary>
    public bool BillDiscountEligible { get; init; } = true;
}
