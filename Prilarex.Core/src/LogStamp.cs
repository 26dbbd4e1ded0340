using System.Globalization;

namespace Prilarex.Core;

/// <summary>The one shape a log timestamp takes.</summary>
public static class LogStamp
{
    /// <summary>
    /// For example <c>2026-08-09T09:30:38.2102094+05:30</c>. ISO 8601;
    /// <c>DateTimeOffset.TryParse(string)</c> accepts it as-is.
    /// </summary>
    public const string Format = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffzzz";

    /// <summary>The stamp followed by one space.</summary>
    public const string ConsoleFormat = Format + "' '";

    /// <summary>
    /// Invariant culture keeps the digits and separators the same on any machine locale.
    /// </summary>
    public static string Of(DateTimeOffset at) => at.ToString(Format, CultureInfo.InvariantCulture);
}
