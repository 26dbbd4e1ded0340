namespace Prilarex.Data.Services;

/// <summary>The logbook's filters: the dates from and to, the operator, and the time of day.</summary>
public sealed record LogbookQuery(DateOnly From, DateOnly To, string User = "", TimeOnly? FromTime = null, TimeOnly? ToTime = null);
