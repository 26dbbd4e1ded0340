namespace Prilarex.Presentation;

/// <summary>
/// One write of the calculator into a box: the text it puts there, and whether that text replaces
/// what the box holds (the box was just entered) rather than going on after it.
/// </summary>
/// <param name="text">The figure the calculator hands back, as text.</param>
/// <param name="fresh">True when the box's own text gives way to the written one.</param>
public record struct Calculator(string text, bool fresh);
