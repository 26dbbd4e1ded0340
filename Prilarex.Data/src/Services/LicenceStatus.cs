using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>The licence state as every screen reads it — computed once, so no two screens can
/// disagree about whether the operator's work is at risk.</summary>
public sealed record LicenceStatus(
    LicenceState State,
    LicenceBody? Licence = null,
    bool Expired = false,
    bool EndsSoon = false,
    DateTime Now = default,
    bool Connected = false,
    DateTime? Deadline = null,
    DateTime? RestoredElsewhereOn = null,
    DateTime? PausesOn = null,
    string? HeldBack = null);
