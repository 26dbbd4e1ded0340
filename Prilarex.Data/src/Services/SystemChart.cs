using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>
/// Boot-time chart seeder for the system accounts. Inserts any missing Acc.* code with its AccountType,
/// flagged as a system account.
///
/// Idempotent: skips codes already present. Does not modify or delete existing rows.
/// </summary>
public static class SystemChart
{
	public static async Task EnsureAccountsAsync(PrilarexDb db, CancellationToken ct = default)
	{
		var have = await db.Accounts.AsNoTracking().Select(a => a.Code).ToListAsync(ct);
		var missing = Acc.All.Where(a => !have.Contains(a.Code)).ToList();
		// Returning early when no codes are missing skips both the save and the extension seeding,
		// so extension accounts are only seeded on a run that added at least one base account.
		if (missing.Count == 0) return;
		foreach (var (code, name, type) in missing)
		{
			db.Accounts.Add(new Account
			{
				Id       = Guid.CreateVersion7(),
				Code     = code,
				Name     = name,
				Type     = type,
				IsSystem = true,
			});
		}
		// All missing accounts are saved in one call, so a failure inserts none of them.
		await db.SaveChangesAsync(ct);
		// Domain extension accounts, seeded after the base chart.
		await ChartSeed.EnsureAsync(db);
	}
}
