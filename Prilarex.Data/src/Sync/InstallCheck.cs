namespace Prilarex.Data.Sync;

// What the install probe reports.
public interface IInstallProbe {
	// The data folder's access list, or null when it cannot be read.
	DataAcl? DataAcl();

	// The state of the daily backup service.
	ServiceCondition Service();
}

public sealed class WindowsInstallProbe : IInstallProbe {
	string dataDir;
	public WindowsInstallProbe(string dataDir) => this.dataDir = dataDir;

	public DataAcl? DataAcl() {
		// Reading the access list is Windows-only; a folder that cannot be read right now reports null.
		if (!OperatingSystem.IsWindows()) return null;
		// Only these failures read as unreadable; any other exception still reaches the caller.
		try { return ShopAccess.Read(dataDir); } catch (Exception e) when (e is UnauthorizedAccessException or IOException or InvalidOperationException or PlatformNotSupportedException) { return null; }
	}

	public ServiceCondition Service() => ServiceHealth.Query();
}

// What Am I OK shows as the Data folder line and the Daily backup service line.
public sealed class InstallCheck {
	IInstallProbe probe;
	bool service;
	Action<string>? log;
	/// <summary>
	/// Maps each line to the day it was last logged, so a new day logs it again.
	/// </summary>
	readonly Dictionary<string, DateOnly> _logged = [];
	/// <summary>
	/// Lines may run on more than one thread at once, and the dictionary is only touched under this
	/// lock.
	/// </summary>
	readonly object _gate = new();

	public const string NotLocked = "This shop's data is not locked to the shop's Windows account (Setup could not finish it). Run Setup again with the shop's Windows user name, or call support.";
	public const string ServiceDown = "Daily backup service is not running. Run Setup again, or call support.";

	// The sentence Setup closes on when its own re-check refuses.
	public const string SetupRefused = "This shop's data is not locked to the shop's Windows account (Setup could not finish it), so a shop cannot be set up here yet. Run Setup again with the shop's Windows user name, or call support.";

	// With `service` false the backup service is not checked.
	public InstallCheck(IInstallProbe probe, bool service = true, Action<string>? log = null) { this.probe = probe; this.service = service; this.log = log; }

	// True when the data folder's access list was read and it is not locked to the shop's own Windows account.
	public bool DataOpen() => probe.DataAcl() is { } acl && ShopAccess.Verify(acl) is not null;

	// Both lines or one, data folder first.
	public IReadOnlyList<string> Lines(DateOnly day) {
		var lines = new List<string>();

		// A folder whose access list cannot be read adds no line.
		if (probe.DataAcl() is { } acl && ShopAccess.Verify(acl) is { } detail) { lines.Add(NotLocked); Log(NotLocked, detail, day); }

		// Without the service check the service counts as not on Windows and adds no line.
		var service = this.service ? probe.Service() : ServiceCondition.NotWindows;
		// Only these three states add the line; NotWindows and any other state add none.
		if (service is ServiceCondition.NotInstalled or ServiceCondition.Stopped or ServiceCondition.Other) { lines.Add(ServiceDown); Log(ServiceDown, $"Prilarex Sync: {service}", day); }
		return lines;
	}

	// A day's log carries one line per exact failure, not a line per run; `_logged` holds a line once per day.
	void Log(string line, string detail, DateOnly day) {
		// The check and the write sit in one lock, so two calls on the same day log once. The log
		// call stays outside the lock.
		lock (_gate) { if (_logged.TryGetValue(line, out var last) && last == day) return; _logged[line] = day; }
		log?.Invoke($"{line} ({detail})");
	}
}
