using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prilarex.Core.Sync;

/// <summary>The payload of an upsert_store event, also the body of POST /api/setup.
/// <see cref="StateCode"/> is required because it drives intra/inter-state on every
/// sale; the rest carry defaults and can be set afterwards.</summary>
public sealed record StorePayload(
    Guid Id, string Code, string Name, string StateCode,
    string? Gstin, string Regime, string TimeZone, bool IsDemo);
