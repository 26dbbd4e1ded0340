using System;

namespace Prilarex.Data.Services;

/// <summary>
/// The pre-warning note the Prilarex Log records the day a
/// <c>RESTORED_ELSEWHERE</c> lands on the Licenser's signed Revocation List.
/// The note is a human-readable hint of what the Licenser said and when, in
/// Prilarex's own wording — the terse <c>RESTORED_ELSEWHERE</c> token never
/// reaches the display.
/// </summary>
/// <param name="MovedAt">When the database moved (from the envelope — when the Licenser observed it).</param>
/// <param name="LearnedAt">When Prilarex first learned it (when the Revocation List arrived).</param>
public sealed record RestoredElsewhereNote(DateTime MovedAt, DateTime LearnedAt);
