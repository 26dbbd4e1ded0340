/*
 * Builds two report tables: home delivery orders joined to their documents, and a day book of
 * every document in a date range. Each method opens its own context from Dbs, reads without
 * tracking, and turns the results into ReportTable rows keyed by document id. Before building
 * rows, the day book also gets the shop time zone, account names when any document passes
 * OpenedByCode, and journal debit sums for documents passing NoTotal.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Prilarex.Data;

namespace Prilarex.Data.Services;

/// <summary>Builds the report tables.</summary>
public partial class ReportService
{
    /// <summary>Home delivery orders, most recently updated first, optionally for one status.</summary>
    public virtual async Task<ReportTable> Delivery(DeliveryStatus? status)
    {
        await using var db = Dbs.Create();
        var query = from o in db.DeliveryOrders.AsNoTracking()
                    join d in db.Documents on o.DocumentId equals d.Id
                    select new { o, d };
        // A null status keeps every status; the pattern unwraps the nullable so the filter
        // compares against a plain value.
        if (status is { } st)
            query = query.Where(x => x.o.Status == st);
        // Ordering comes before Take, so the 500 most recently updated orders are kept and older
        // ones are silently left out.
        var list = await query.OrderByDescending(x => x.o.UpdatedAt).Take(500).ToListAsync();
        var book = new ReportTable
        {
            Title = "Home delivery orders",
            Columns =
            [
                new("Bill"),
                new("Date", ColKind.Date),
                new("Customer"),
                new("Phone"),
                new("Address"),
                new("Amount", ColKind.Money),
                new("Status"),
                new("Delivery by"),
            ],
        };
        foreach (var x in list)
        {
            // Values follow the column order above; the second argument ties the row to its
            // document.
            book.Rows.Add(new(new object?[]
            {
                x.d.DocNo, x.d.BusinessDate, x.d.PartyName, x.o.Phone, x.o.Address, x.d.Total,
                x.o.Status.ToString(), x.o.AssignedTo,
            }, x.d.Id));
        }
        return book;
    }

    /// <summary>The day book for a period, one row per document.</summary>
    public virtual async Task<ReportTable> DayBookAsync(DateOnly from, DateOnly to)
    {
        await using var db = Dbs.Create();
        var docs = await db.Documents.AsNoTracking()
            .Where(d => d.BusinessDate >= from && d.BusinessDate <= to)
            .OrderBy(d => d.PostedAt).ToListAsync();
        var zone = await ShopTime.ZoneNameAsync(db);
        // Documents opened by account code carry the code as party name; it is shown as the account's name.
        Dictionary<string, string>? names = docs.Any(OpenedByCode)
            ? await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Code, a => a.Name)
            : null;
        // Documents without a total show the sum of their journal debits, reversals left out.
        var bare = docs.Where(NoTotal).Select(d => d.Id).ToList();
        // When no document passes NoTotal, no query runs and debits stays null.
        var debits = bare.Count == 0 ? null : await (from e in db.JournalEntries.AsNoTracking()
            where bare.Contains(e.DocumentId) && e.ReversalOfId == null
            join l in db.JournalLines on e.Id equals l.EntryId
            select new { e.DocumentId, l.Debit }).ToListAsync();
        // Debits are summed per document: lines of 100 and 50 give 150. A document with no lines
        // gets no key and shows 0 below.
        var dayBook = debits == null ? null : debits.GroupBy(x => x.DocumentId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Debit));
        var book = new ReportTable
        {
            Title = $"Day book {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns =
            [
                new("Date", ColKind.Date),
                new("Time"),
                new("Type"),
                new("No."),
                new("Party / details"),
                new("Amount", ColKind.Money),
                new("Status"),
            ],
        };
        foreach (var d in docs)
        {
            // The code is replaced only when an account with that code exists; otherwise the
            // stored party name is shown.
            var party = names != null && OpenedByCode(d) && names.TryGetValue(d.PartyName, out var n) ? n : d.PartyName;
            // Amount: journal debits for NoTotal documents; otherwise an opening document with
            // Total 0 and CostTotal 1200 shows 1200, and any other document shows Total.
            book.Rows.Add(new(new object?[]
            {
                d.BusinessDate, ShopTime.Local(d.PostedAt, zone).ToString("HH:mm", CultureInfo.InvariantCulture),
                DocTypes.Name(d.Type), d.DocNo, party,
                (dayBook != null && NoTotal(d)
                    ? dayBook.GetValueOrDefault(d.Id) : d.Type == DocType.Opening && d.Total == 0 ? d.CostTotal : d.Total),
                d.Status == DocStatus.Cancelled ? "CANCELLED" : "",
            }, d.Id));
        }
        return book;
    }
}
