/*
 * Records describe a sale to post (lines, tenders, discounts, points, delivery and customer) and
 * the outcome returned, including total and change.
 */
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public sealed record SaleRequest
{
    public required string IdempotencyKey { get; init; }
    public DateOnly? BusinessDate { get; init; }
    public Guid? PartyId { get; init; }
    /// <summary>
    /// Walk-in fields default to empty strings, though the nullable type still lets a caller pass
    /// null explicitly.
    /// </summary>
    public string? WalkInName { get; init; } = "";
    public string? WalkInMobile { get; init; } = "";
    public string? WalkInAddress { get; init; } = "";
    public string? WalkInStateCode { get; init; } = "";
    public required IReadOnlyList<SaleLineRequest> Lines { get; init; }
    public decimal BillDiscountPercent { get; init; }
    public decimal BillDiscountAmount { get; init; }
    /// <summary>
    /// Defaults to an empty list, so omitting tenders yields no payments rather than null.
    /// </summary>
    public IReadOnlyList<TenderRequest> Tenders { get; init; } = [];
    public decimal RedeemPoints { get; init; }
    public DeliveryRequest? Delivery { get; init; }
    public Approval? Approval { get; init; }
    public string? Narration { get; init; }
    public Guid? ExchangeLinkId { get; init; }
}

public sealed record PostResult(Guid DocumentId, string DocNo, decimal Total, decimal Change, bool WasDuplicate);
