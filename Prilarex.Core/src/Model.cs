namespace Prilarex.Core;

/// <summary>Intra-state supplies split tax into CGST and SGST; inter-state supplies
/// charge IGST. The state codes come from the seller's GSTIN, never the device.</summary>
public enum SupplyType { IntraState = 0, InterState = 1 }

/// <summary>Money is never a float, and tax rates ride along as integer basis points
/// (a 5% rate is 500). The rule for every computed amount is half-up rounding in these
/// fixed scales. Picked to outlast a century: no Indian retail price, line total, or
/// tax amount gets within orders of magnitude of the headroom a long offers.</summary>
public static class Scales
{
    /// <summary>
    /// Money amounts at scale 2 and unit prices at scale 4 count different decimal places, so one
    /// must be rescaled before the two are added or compared.
    /// </summary>
    public const int Money = 2;
    // 2: whole paise.
    public const int UnitPrice = 4;
    // 4: quarter-paise, for the rare per-piece prices below one paise.
    public const int Quantity = 3;
    // 3: kg/m with three decimal places — grams, centimetres.
    public const int Rate = 2;
    // 2: basis points. A 5% rate is 500 basis points.
    public const int Points = 2;
}

/// <summary>How a line's stickered price relates to its taxable value: the price
/// already includes tax (the normal shelf price) or the tax is added on top.</summary>
public enum PriceMode { TaxInclusive = 0, TaxExclusive = 1 }

/// <summary>Under an inter-state supply the whole rate is one IGST charge; under an
/// intra-state supply it splits as either two equal halves (CGST and SGST) or the
/// ceil/floor spelling (CGST rounded up, SGST taking the floor) some software prints.
/// Fed by a store setting.</summary>
public enum GstSplit
{
    /// <summary>
    /// The numbers are pinned so that reordering or inserting members does not change what an
    /// existing store setting means.
    /// </summary>
    EqualHalves = 0,
    /// <summary>
    /// Odd paise go to CGST: a tax of 501 paise gives CGST 251 and SGST 250, and the halves still
    /// sum to the whole tax.
    /// </summary>
    TaxThenHalves = 1,
}

/// <summary>GST and billing treatment for the store: a regular taxpayer, a composition
/// dealer (no tax on bills), or unregistered (no GSTIN at all). Fed by a store setting;
/// changing regime enters the event log, so history is never restated.</summary>
public enum TaxRegime { Regular = 0, Composition = 1, Unregistered = 2 }
