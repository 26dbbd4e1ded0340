/*
 * Records describing a sale return: the original document, each returned line with its quantity
 * and disposition, and how the refund is tendered and approved.
 */
namespace Prilarex.Data.Services;

public sealed record ReturnLineRequest(Guid OriginalLineId, decimal Qty,
  ReturnDisposition Disposition = ReturnDisposition.Restock,
  string Reason = "", decimal TypedFreeQty = 0);

public sealed record SaleReturnRequest
{
  /// <summary>
  /// Required members must be set in every object initializer, or the code does not compile.
  /// </summary>
  public required string IdempotencyKey { get; init; }
  public required Guid OriginalDocId { get; init; }
  public required IReadOnlyList<ReturnLineRequest> Lines { get; init; }
  public TenderMode RefundMode { get; init; }
  public Approval Approval { get; init; }
  public string Reason { get; init; } = "";
  public Guid? ExchangeLinkId { get; init; }
}
