/*
 * Immutable records for settings used only by GST filings. The view record pairs them with the
 * store's tax regime, GSTIN and state.
 */
using Prilarex.Core;

namespace Prilarex.Data.Services;

// What only GST filings need - return situation, CA/our contact, composition rate.
public sealed record GstrSettings
{
    public GstFiling Filing { get; init; }
    public string CaName { get; init; } = "";
    public string CaFirm { get; init; } = "";
    public string CaPhone { get; init; } = "";
    public string CaEmail { get; init; } = "";
    /// <summary>
    /// Defaults to 1 when not set.
    /// </summary>
    public decimal CompositionRate { get; init; } = 1;
}

public sealed record GstrSettingsView(
    GstrSettings Settings,
    TaxRegime Regime,
    string Gstin,
    string StateCode,
    string State,
    string Words);
