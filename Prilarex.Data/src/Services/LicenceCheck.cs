using System;

namespace Prilarex.Data.Services;

/// <summary>
/// Discipline 18 — the outcome of a Licensing Agent check against the Licenser.
/// The client talks HTTP to the Licenser; every outcome is one of these branches — the
/// check passed, the Licenser was unreachable (an error, not a revoke), or the Licenser
/// said no (revoked or inactive) with the reason shown. <see cref="At"/> is when the check
/// ran, so the work can record it.
/// </summary>
/// <param name="At">When the check ran.</param>
/// <param name="Ok">Whether the Licensing Agent may serve.</param>
/// <param name="Outcome">A short wording for the UI/log — the reason on failure, "OK" on success.</param>
public sealed record LicenceCheck(DateTime At, bool Ok, string Outcome);
