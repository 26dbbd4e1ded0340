namespace Prilarex.Presentation;

/// <summary>
/// What a counter sends to pair with the shop's server (<c>api/device/pair</c>): the one-time
/// code shown at the server PC, and the name this counter goes by there.
/// </summary>
public sealed record PairRequestDto(string Code, string Name);
