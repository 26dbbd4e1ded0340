/*
 * Carries a new store's details, owner login and device name; demo, tax-inclusive pricing and null
 * ids are defaults.
 */
using Prilarex.Core;

namespace Prilarex.Data.Services;

public sealed record StoreSetupRequest(
    string Code, string Name, string Address, string Phone,
    string Gstin, string StateCode, TaxRegime Regime,
    string OwnerName, string OwnerUsername, string OwnerPin, string DeviceName,
    bool IsDemo = false, PriceMode PriceMode = PriceMode.TaxInclusive,
    Guid? StoreId = null, Guid? InstallationId = null);
