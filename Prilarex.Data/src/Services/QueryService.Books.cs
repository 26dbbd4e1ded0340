using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class QueryService
{
	/// <summary>
	/// What the books hold in cash in hand (1000) or the bank account (1010): every journal line of
	/// the account, whatever its date. Positive = debit balance; below zero means the books show
	/// more paid out of it than ever came in.
	/// </summary>
	public virtual async Task<decimal> MoneyInBooksAsync(string account)
	{
		if (account != "1000" && account != "1010")
			throw new PrilarexException("Only cash in hand or the bank account.");
		await using var db = dbs.Create();
		// SingleAsync throws if the account row is missing or its code is duplicated.
		var id = await db.Accounts.AsNoTracking().Where(a => a.Code == account).Select(a => a.Id).SingleAsync();
		var lines = await db.JournalLines.AsNoTracking().Where(l => l.AccountId == id)
			.Select(l => new { l.Debit, l.Credit }).ToListAsync();
		// Summed in memory: no lines give zero.
		return lines.Sum(l => l.Debit - l.Credit);
	}
}
