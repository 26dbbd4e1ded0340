/*
 * Declares immutable records that carry party edit input, same-name item matches, party pick
 * filters, and a pick result pairing an optional cash figure with a party list.
 */
using Prilarex.Data;

namespace Prilarex.Data.Services;

public sealed record PartyEdit(
    Guid? Id, PartyKind Kind, string Name, string Phone,
    string Address = "", string Gstin = "", string StateCode = "",
    decimal CreditLimit = 0, bool Active = true, PriceLevel? RateLevel = null)
{
    public GstRegistration RegType { get; init; }
    /// <summary>
    /// These nullable strings default to empty strings, so a null appears only when a caller sets
    /// it explicitly.
    /// </summary>
    public string? Area { get; init; } = "";
    public string? Route { get; init; } = "";
    public string? Phone2 { get; init; } = "";
    public string? Email { get; init; } = "";
    public int CreditDays { get; init; }
    public bool SameNameOk { get; init; }
}

public sealed record SameNameItem(Guid Id, string Sku, string Name, bool Removed);

public sealed record PartyPickQuery(
    PartyKind Kind, string Text = "", bool BalanceOnly = false, bool ByName = false,
    bool WithCash = false, string? Area = "", int Take = 500);

public sealed record PartyPickList(decimal? Cash, IReadOnlyList<Party> Parties);
