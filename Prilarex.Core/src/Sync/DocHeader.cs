using System;

namespace Prilarex.Core.Sync;

/// <summary>
/// One document header row together with its identifying metadata, passed as one immutable record.
/// Revision, PartyGstin, RefDate, Regime, PriceMode, Supply, IdempotencyKey, WalkInAddress,
/// WalkInStateCode and ExchangeLinkId default to null so callers can construct a DocHeader
/// without supplying the optional fields.
/// </summary>
public sealed record DocHeader(
    Guid Id,
    string Type,
    string Series,
    string Fy,
    int Number,
    string DocNo,
    DateOnly BusinessDate,
    DateTime PostedAt,
    Guid UserId,
    Guid? PartyId,
    string? PartyName,
    string? RefNo,
    string Status,
    Guid? OriginalDocId,
    decimal Gross,
    decimal ItemDiscount,
    decimal SchemeDiscount,
    decimal BillDiscount,
    decimal Taxable,
    decimal Cgst,
    decimal Sgst,
    decimal Igst,
    decimal Cess,
    decimal OtherCharges,
    decimal RoundOff,
    decimal Total,
    decimal CostTotal,
    decimal LoyaltyEarned,
    decimal LoyaltyRedeemed,
    string? ExpenseHead,
    string? Narration,
    int? Revision = null,
    string? PartyGstin = null,
    DateOnly? RefDate = null,
    string? Regime = null,
    string? PriceMode = null,
    string? Supply = null,
    string? IdempotencyKey = null,
    string? WalkInAddress = null,
    string? WalkInStateCode = null,
    Guid? ExchangeLinkId = null);
