/*
 * Sealed positional records carry loyalty, delivery and day close or reopen data; each compares by
 * value and exposes its constructor parameters as init-only properties.
 */
using System;

namespace Prilarex.Core.Sync;

public sealed record DocLoyalty(Guid Id, Guid PartyId, string Kind, decimal Points, decimal Value, DateOnly BusinessDate, DateOnly? ExpiresOn);
public sealed record DocDelivery(Guid Id, string? Address, string? Phone, string? Notes);
/// <summary>
/// Difference is stored as passed in, next to ExpectedCash and CountedCash; nothing here computes
/// it or checks it against them.
/// </summary>
public sealed record DayClosePayload(Guid Id, DateOnly BusinessDate, decimal ExpectedCash, decimal CountedCash, decimal Difference, string TenderTotalsJson, DateTime ClosedAt);
public sealed record DayReopenPayload(Guid Id, DateOnly BusinessDate, DateTime ReopenedAt);
public sealed record DeliveryPayload(Guid Id, Guid DocumentId, string Status, string? AssignedTo, DateTime UpdatedAt);
