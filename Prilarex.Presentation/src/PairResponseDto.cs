namespace Prilarex.Presentation;

/// <summary>
/// The server's answer to a pairing: the device token this counter signs its calls with, and
/// the server's own id, kept so a counter can tell its server from another.
/// </summary>
public sealed record PairResponseDto(string Token, Guid ServerId);
