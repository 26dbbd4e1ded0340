/*
 * Builds the ledger list and hands out store barcodes. The ledger list merges active parties with
 * selected general-ledger accounts, whose balances are summed from journal lines, and sorts the
 * result by name. Barcode issue steps a stored "ean" counter inside a posting scope until it
 * yields a code that is not already taken.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// Catalogue reads and maintenance: ledger parties, products, counters.
/// </summary>
public partial class CatalogService : ServiceBase
{
    /// <summary>Every active ledger party with its current balance — customers, suppliers and, for owners, the cash/bank accounts.</summary>
    public virtual async Task<IReadOnlyList<PartyListRow>> LedgerListAsync(Session s)
    {
        var rows = new List<PartyListRow>();
        await using var db = Dbs.Create();
        var parties = await db.Parties.AsNoTracking().Where(p => p.Active).ToListAsync();
        foreach (var p in parties)
        {
            // Customer balances keep their stored sign and every other kind is negated, so a
            // stored 250 shows as -250 for a supplier.
            var bal = p.Kind == PartyKind.Customer ? p.Balance : -p.Balance;
            rows.Add(new PartyListRow(p.Name,
                p.Kind == PartyKind.Customer ? LedgerGroup.Customer : LedgerGroup.Supplier, bal)
            {
                PartyId = p.Id,
                Phone = p.Phone,
                Phone2 = p.Phone2,
                Address = p.Address,
                Area = p.Area,
                Route = p.Route,
                Gstin = p.Gstin,
                StateCode = p.StateCode,
                CreditLimit = p.CreditLimit
            });
        }

        // GL accounts other than the two control accounts, balances from the journal: Owner/Admin only.
        var owner = s.IsAtLeast(UserRole.Owner);
        var control = await db.Accounts.AsNoTracking().Where(a => a.Code != "1100" && a.Code != "2000").ToListAsync();
        // For a non-owner this list is empty, so no journal lines are loaded and no account rows
        // are added.
        control = control.Where(a => owner && a.Code is "1000" or "1010" or "3000" or "4000").ToList();
        var ids = control.Select(a => a.Id).ToList();
        var movement = db.JournalLines.AsNoTracking().Where(l => ids.Contains(l.AccountId))
                                      .Select(l => new { l.AccountId, l.Debit, l.Credit });
        // Debits minus credits are summed in memory per account, and an account with no lines
        // falls back to 0.
        var totals = (await movement.ToListAsync())
            .GroupBy(l => l.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Debit - l.Credit));
        foreach (var a in control)
            rows.Add(new PartyListRow(a.Name,
                a.Code == "1000" ? LedgerGroup.Cash : a.Code == "1010" ? LedgerGroup.Bank : LedgerGroup.Account,
                totals.GetValueOrDefault(a.Id)) { AccountCode = a.Code });

        // Party and account rows are sorted together, ignoring case.
        return rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The next store-assigned EAN-13 that no product uses yet.</summary>
    public virtual async Task<string> NewStoreBarcodeAsync(Session s)
    {
        await using var db = Dbs.Create();
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        // A missing counter is created starting at 1.
        var c = await db.Counters.FindAsync("ean")
                ?? db.Counters.Add(new Counter { Key = "ean", Next = 1 }).Entity;
        string what;
        do
        {
            // This uses Next and then increments it, so Next 5 tries code 5 and leaves 6. Overflow
            // throws instead of wrapping.
            what = Labels.InStoreEan13(checked(c.Next++));
        } while (await ScanCodes.TakenAsync(db, what));
        // The advanced counter is committed only after a free code is found.
        await scope.CommitAsync();
        return what;
    }
}
