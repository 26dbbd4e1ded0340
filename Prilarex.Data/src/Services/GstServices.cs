/*
 * Declares immutable records that carry party GST details for listing and editing, totals for a
 * CMP-08 return and per-supplier inward summaries for GSTR-4.
 */
namespace Prilarex.Data.Services;

public sealed record PartyGstRow(
    Guid Id,
    PartyKind Kind,
    string Name,
    string? Phone,
    string? Gstin,
    string? StateCode,
    string Type,
    string Supply,
    string Problem,
    long Version)
{
    public GstRegistration RegType { get; init; }
}

public sealed record PartyGstEdit(
    Guid Id,
    string? Gstin,
    string? StateCode,
    long Version)
{
    public GstRegistration? RegType { get; init; }
}

public sealed record Cmp08Return(
    string Gstin, DateOnly From, DateOnly To,
    decimal Rate, decimal Outward, decimal Taxable, decimal Exempt,
    decimal Cgst, decimal Sgst, int Bills,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Recomputed on every read from the two stored halves, so it cannot drift from them; e.g. Cgst
    /// 150 and Sgst 150 give 300.
    /// </summary>
    public decimal Tax => Cgst + Sgst;
    /// <summary>
    /// Derived on each access from the From and To dates.
    /// </summary>
    public string Name => GstCommon.PeriodName(From, To);
}

public sealed record Gstr4Inward(
    string Gstin, string Supplier, int Bills,
    decimal Taxable, decimal Igst, decimal Cgst, decimal Sgst, decimal Cess);
