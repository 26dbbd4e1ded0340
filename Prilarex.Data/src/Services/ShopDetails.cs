/*
 * Immutable shop contact and GST details; Gst.Problem cites its Gstin and StateCode names.
 */
using Prilarex.Core;

namespace Prilarex.Data.Services;

public sealed record ShopDetails(string Name, string Address, string Phone, TaxRegime Regime, string Gstin, string StateCode);
