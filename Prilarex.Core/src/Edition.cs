using System.Reflection;

namespace Prilarex.Core;

/// <summary>What this build of the software is.</summary>
public static class Edition
{
    /// <summary>The mark a demonstration build carries.</summary>
    public const string DemoMark = "demo";

    /// <summary>True when the build carries the demonstration mark in its assembly metadata.</summary>
    public static bool IsDemo { get; } =
        typeof(Edition).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .Any(a => a.Key == "PrilarexEdition" && a.Value == DemoMark);
}
