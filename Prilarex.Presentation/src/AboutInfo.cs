using System.Reflection;

namespace Prilarex.Presentation;

/// <summary>The about line: the copyright, when the assembly has one, then the product and its version.</summary>
public static class AboutInfo
{
    public static string LineFor(string? copyright, string version)
    {
        var c = copyright?.Trim();
        return (c is { Length: > 0 } ? c + " · " : "") + "Melrotro Prilarex " + version;
    }

    public static string Version { get; } = typeof(AboutInfo).Assembly.GetName().Version?.ToString(3) ?? "";

    public static string Line { get; } =
        LineFor(typeof(AboutInfo).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright, Version);
}
