namespace Prilarex.Presentation;

/// <summary>A label and value row of the licence information screens.</summary>
public sealed record LicenceInfoRow(string Label, string Value);
