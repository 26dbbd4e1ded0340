namespace Prilarex.Data.Services;

/// <summary>
/// Discipline 18 — how to reach the Licenser for an Online Licence renewal.
/// The Licenser client talks HTTP to the Licenser service at <see cref="BaseUrl"/>
/// and authenticates with <see cref="Secret"/>.
/// </summary>
/// <param name="BaseUrl">The base address of the Licenser service.</param>
/// <param name="Secret">The shared secret presented to the Licenser.</param>
public sealed record LicenceRenewal(string BaseUrl, string Secret);
