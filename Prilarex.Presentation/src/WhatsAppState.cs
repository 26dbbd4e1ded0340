namespace Prilarex.Presentation;

/// <summary>Whether WhatsApp is turned on and whether it is connected.</summary>
public sealed record WhatsAppState(bool Enabled, bool Connected);
