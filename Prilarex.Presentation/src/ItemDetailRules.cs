using PrilarexCore = Prilarex.Core;

namespace Prilarex.Presentation;

/// <summary>
/// The settings and rights that decide what the item panel shows.
/// </summary>
public sealed record ItemDetailRules(
    bool SeesCost,
    PrilarexCore.TaxRegime Regime,
    PrilarexCore.PriceMode PriceMode,
    bool BatchesOn,
    bool SchemesOn,
    DateOnly Today);
