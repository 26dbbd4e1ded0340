namespace Prilarex.Core;

/// <summary>
/// QR label settings: whether labels are printed, and the caption printed with them.
/// </summary>
public sealed record QrConfig(
    bool   Print,
    string Caption);
