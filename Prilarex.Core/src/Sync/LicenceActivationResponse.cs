/*
 * Holds an activation result: licence, expiry time and renewal, plus optional notice, distributor
 * and key details.
 */
namespace Prilarex.Core.Sync;

using System;

public sealed record LicenceActivationResponse(
    string Licence,
    DateTime ValidUntil,
    string Renewal,
    string? Notice = null,
    string? DistributorName = null,
    string? DistributorHelp = null,
    LicenceKeyInfo? Key = null);
