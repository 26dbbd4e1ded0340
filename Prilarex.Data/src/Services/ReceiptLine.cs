namespace Prilarex.Data.Services;

/// <summary>One receipt row: optional formatting plus the text it carries.</summary>
public sealed record ReceiptLine(
    string Text, bool Bold = false, bool Center = false, bool Large = false,
    string? Qr = null, string? Caption = null);
