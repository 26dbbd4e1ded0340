using Microsoft.EntityFrameworkCore;
using Prilarex.Data;

namespace Prilarex.Data.Services;

/// <summary>The books' arithmetic: *net debit balance per account*, kept in one place so that
/// every report and balance sheet built on it computes the same figure.</summary>
internal static class Books {
    /// <summary>accountId → net debit balance; negative for a credit balance. `from`/`to` omitted,
    /// all time; `openingOnly` counts only the entries of opening documents; `account` narrows to
    /// one.</summary>
    public static async Task<Dictionary<Guid, decimal>> NetAsync(PrilarexDb db,
        DateOnly? from, DateOnly? to, bool openingOnly = false, Guid? account = null)
    {
        // Reads only, so nothing is tracked; the filters below stay part of one server-side query
        // until ToListAsync.
        var entries = db.JournalEntries.AsNoTracking();
        if (from is { } f) entries = entries.Where(e => e.BusinessDate >= f);
        if (to is { } t) entries = entries.Where(e => e.BusinessDate <= t);
        // The join keeps an entry only when its document is an opening document, so ordinary
        // postings in the same range drop out.
        if (openingOnly)
            entries = entries.Join(db.Documents.Where(d => d.Type == DocType.Opening),
                e => e.DocumentId, d => d.Id, (e, _) => e);

        var lines = db.JournalLines.AsNoTracking();
        if (account is { } a) lines = lines.Where(l => l.AccountId == a);

        // Lines whose entry was filtered out vanish here, which is how the date and opening limits
        // reach the lines.
        var rows = await lines.Join(entries, l => l.EntryId, e => e.Id,
            (l, _) => new { l.AccountId, l.Debit, l.Credit }).ToListAsync();
        // Debit minus credit per account: debits 500 and credits 120 give 380. Accounts with no
        // lines are absent, not zero.
        return rows.GroupBy(r => r.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Debit - x.Credit));
    }
}
