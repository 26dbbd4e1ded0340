namespace Prilarex.Data.Services;

/// <summary>
/// One line of a supplier invoice: the product, quantities, rate and discounts, the batch details and any
/// new selling prices to apply.
/// </summary>
public sealed record PurchaseLineRequest
{
  public required Guid ProductId { get; init; }

  public string? Unit { get; init; }

  public required decimal Qty { get; init; }

  public decimal FreeQty { get; init; }

  public required decimal Rate { get; init; }

  public decimal DiscountPercent { get; init; }

  public decimal Discount2Percent { get; init; }

  public decimal? TaxRate { get; init; }

  public string BatchNo { get; init; } = "";

  public DateOnly? Expiry { get; init; }

  public decimal? Mrp { get; init; }

  public DateOnly? MfgDate { get; init; }

  public decimal? NewSalePrice { get; init; }

  public decimal? NewRateA { get; init; }

  public decimal? NewRateB { get; init; }

  public decimal? NewRateC { get; init; }

  /// <summary>
  /// Carried with the new selling prices to say whether they may stay above the line's Mrp.
  /// </summary>
  public bool KeepPricesAboveMrp { get; init; }

  public string SupplierItemCode { get; init; } = "";

  public TaxFigures? SupplierTax { get; init; }
}

/// <summary>
/// The posting for a supplier invoice. <see cref="PaidNow"/> may be empty (credit bill, nothing paid yet).
/// </summary>
public sealed record PurchaseRequest
{
  /// <summary>
  /// Names this posting so that a retried send of the same request can be matched to the first
  /// instead of recorded twice.
  /// </summary>
  public required string IdempotencyKey { get; init; }

  public required Guid SupplierId { get; init; }

  public required string SupplierInvoiceNo { get; init; }

  public DateOnly? SupplierInvoiceDate { get; init; }

  public DateOnly? BusinessDate { get; init; }

  public required IReadOnlyList<PurchaseLineRequest> Lines { get; init; }

  public decimal BillDiscountAmount { get; init; }

  public decimal OtherCharges { get; init; }

  /// <summary>
  /// Defaults to an empty list rather than null, so a request that omits it records a bill with no
  /// payment taken now.
  /// </summary>
  public IReadOnlyList<TenderRequest> PaidNow { get; init; } = [];

  /// <summary>
  /// When false, a second posting with the same supplier invoice number can be turned away; set it
  /// to post a genuine repeat number.
  /// </summary>
  public bool AllowDuplicateInvoiceNo { get; init; }

  public string Narration { get; init; } = "";

  /// <summary>
  /// Says whether each line's Rate already contains GST rather than having tax added on top.
  /// </summary>
  public bool RatesIncludeGst { get; init; }

  public TaxFigures? SupplierTax { get; init; }
}

/// <summary>
/// A purchase reversal: the original document and the lines being returned, with a reason.
/// </summary>
public sealed record PurchaseReturnRequest
{
  public required string IdempotencyKey { get; init; }

  public required Guid OriginalDocId { get; init; }

  public required IReadOnlyList<ReturnLineRequest> Lines { get; init; }

  public string Reason { get; init; } = "";
}
