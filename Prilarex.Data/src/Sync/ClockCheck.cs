namespace Prilarex.Data.Sync;

// The shop computer's own clock. A bill's date and time come from this computer, and the cloud tells the shop how far its clock is off. This check reports a clock the shop has to set right itself.
public static class ClockCheck {
	public static readonly TimeSpan MaxOffset = TimeSpan.FromMinutes(5);

	// A clock running behind the last sale would put a new bill's date before it in the bill history.
	public static readonly TimeSpan BehindGrace = TimeSpan.FromMinutes(1);

	public const string Advice = "Set the clock right in Windows, or call support. Melrotro Prilarex does not change it.";

	public const string RightAgain = "This computer's clock is right again: within 5 minutes of Prilarex Cloud's clock and not behind the last bill.";

	/// <summary>
	/// Bills are dated after the last bill first, then the cloud offset; the first failing check is
	/// the only warning, and an empty string means no warning.
	/// </summary>
	public static string Warning(DateTime utcNow, long? cloudOffsetMs, DateTime? lastBillUtc, string timeZone) {
		var clock = FormatShopTime(utcNow, timeZone);
		// A last bill up to one minute ahead of this clock is allowed. The stored time is treated
		// as UTC whatever its Kind.
		if (lastBillUtc is { } last && utcNow < DateTime.SpecifyKind(last, DateTimeKind.Utc) - BehindGrace)
			return $"This computer's clock ({clock}) is behind the last bill ({FormatShopTime(last, timeZone)}). New bills would get an earlier date. {Advice}";
		// A positive offset reads as slow and a negative one as fast. Exactly five minutes off
		// still passes.
		if (cloudOffsetMs is { } offset && Math.Abs((double)offset) > MaxOffset.TotalMilliseconds)
			return $"This computer's clock is {FormatDuration(Math.Abs((double)offset))} {(offset > 0 ? "slow" : "fast")}. Bills take their date and time from it. {Advice}";
		return "";
	}

	static string FormatShopTime(DateTime utc, string timeZone) => ShopTime.Local(utc, timeZone).ToString("dd-MM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
	static string FormatDuration(double milliseconds) {
		// An invariant "0" so the text reads the same wherever it is shown.
		var invariant = System.Globalization.CultureInfo.InvariantCulture;
		// Under 120 minutes shows minutes, under 48 hours shows hours, else days. For example
		// 7,200,000 ms is 120 minutes, so it shows "2 hours".
		var minutes = milliseconds / 60_000;
		if (minutes < 120) return Math.Round(minutes, MidpointRounding.AwayFromZero).ToString("0", invariant) + " minutes";
		var hours = minutes / 60;
		if (hours < 48) return Math.Round(hours, MidpointRounding.AwayFromZero).ToString("0", invariant) + " hours";
		return Math.Round(hours / 24, MidpointRounding.AwayFromZero).ToString("0", invariant) + " days";
	}
}
