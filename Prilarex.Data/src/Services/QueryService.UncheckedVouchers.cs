/*
 * Builds the owner-only unchecked-vouchers report for a date range. It resolves an optional
 * username to a checker id, fetches unticked documents through VoucherChecks.Unticked and turns
 * each into a row with debit and credit sides and a drill to the document.
 */
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class QueryService
{
    public virtual async Task<ReportTable> UncheckedVouchersAsync(Session s, DateOnly from, DateOnly to, string? user = null)
    {
        OwnerOnly(s, "Unchecked vouchers");
        // A reversed range is swapped rather than rejected, so 10th to 1st becomes 1st to 10th.
        if (to < from) (from, to) = (to, from);
        await using var db = dbs.Create();
        // restricted to one user's worklist? a name that matches no user shows nothing
        Guid? checker = null;
        var wanted = user?.Trim().ToLowerInvariant();
        // A null, empty or whitespace-only name leaves checker null, so no user filter applies.
        if (wanted is { Length: > 0 })
            checker = await db.Users.AsNoTracking()
                .Where(u => u.Username == wanted)
                .Select(u => (Guid?)u.Id)
                .FirstOrDefaultAsync() ?? Guid.Empty;
        var docs = await VoucherChecks.Unticked(db, from, to, checker).ToListAsync();
        return new ReportTable
        {
            Title = $"Unchecked vouchers {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = new[] { new ReportColumn("Date", ColKind.Date), new ReportColumn("No."),
                new ReportColumn("Party"), new ReportColumn("Remark"), new ReportColumn("Debit", ColKind.Money),
                new ReportColumn("Credit", ColKind.Money), new ReportColumn("Type"), new ReportColumn("Total", ColKind.Money) },
            Rows = docs.Select(d => {
                // An opening document whose Total is zero shows its CostTotal instead.
                var amt = d.Type == DocType.Opening && d.Total == 0 ? d.CostTotal : d.Total;
                var (debit, credit) = VoucherChecks.Sides(d.Type, amt);
                // The party column falls back to the expense head when the party name is empty.
                return new ReportRow(new object?[] { d.BusinessDate, d.DocNo,
                    d.PartyName != "" ? d.PartyName : d.ExpenseHead,
                    d.Narration, debit, credit,
                    DocTypes.Name(d.Type), amt }, DrillDocId: d.Id);
            }).ToList()
        };
    }
}
