namespace Prilarex.Data.Services;

/// <summary>One return column's cash + credit amounts.</summary>
public sealed record GstHeadAmount(string Head, decimal Cash, decimal Credit = 0m);

/// <summary>
/// Request to post net GST accrual, or to record a refund of reversed ITC,
/// for one tax period.
/// </summary>
public sealed record GstVoucherRequest
{
    /// <summary>Unique per operation.</summary>
    public required string IdempotencyKey { get; init; }

    /// <summary>Refund of reversed ITC (receivable), instead of an accrual.</summary>
    public required bool Refund { get; init; }

    /// <summary>GST control account; defaults to 1010.</summary>
    public string Account { get; init; } = "1010";

    /// <summary>First day of the tax period, e.g. <c>new DateOnly(2026, 4, 1)</c>.</summary>
    public required DateOnly Period { get; init; }

    /// <summary>Amounts per return head.</summary>
    public required IReadOnlyList<GstHeadAmount> Heads { get; init; }

    /// <summary>Challan CPIN; pass together with <see cref="BusinessDate"/> on deposit.</summary>
    public string Challan { get; init; } = "";

    /// <summary>Deposit date; null when not given.</summary>
    public DateOnly? BusinessDate { get; init; }

    /// <summary>Optional narration.</summary>
    public string Narration { get; init; } = "";
}

/// <summary>CGST, SGST, IGST and cess amounts plus input credit.</summary>
public sealed record GstPosition(
    decimal Cgst, decimal Sgst, decimal Igst, decimal Cess, decimal Input);
