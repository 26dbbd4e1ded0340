using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Prilarex.Data.Services;

public partial class ReportService
{
    /// <summary>
    /// Lists the sale bills and sale returns in the range, posted or since cancelled, together with
    /// the cancellations in the range that name an original bill. Each cancellation is paired with that bill.
    /// </summary>
    internal static async Task<List<BookSale>> BookSalesAsync(PrilarexDb db, DateOnly from, DateOnly to)
    {
        var book = await db.Documents
            .AsNoTracking()
            .Include(d => d.Lines)
            .Where(d => d.BusinessDate >= from && d.BusinessDate <= to &&
                        (d.Type == DocType.Sale || d.Type == DocType.SaleReturn) &&
                        (d.Status == DocStatus.Posted || d.Status == DocStatus.Cancelled))
            .ToListAsync();

        var returns = await db.Documents
            .AsNoTracking()
            .Where(d => d.BusinessDate >= from && d.BusinessDate <= to &&
                        d.Type == DocType.Cancellation &&
                        d.OriginalDocId != null)
            .ToListAsync();

        var inPeriod = book.Select(b => b.Id).ToHashSet();

        var pairs = await SalesService.ModifyPairsAsync(db, book);

        // The set returned by ModifyPairsAsync is extended here with the ids to leave out, and the
        // filter below reads the same set.
        var leaveOut = pairs.Item1;

        // A return whose original bill falls in the same range removes that bill from the list, so
        // the sale and its return are not both shown as open sales.
        foreach (var b in returns.Where(r => inPeriod.Contains(r.OriginalDocId!.Value)))
        {
            leaveOut.Add(b.OriginalDocId!.Value);
            // The return goes with its bill: left in, it would be paired with no bill at all.
            leaveOut.Add(b.Id);
        }

        // Only originals outside the range need another query; bills inside the range are already
        // loaded in book.
        var earlierIds = returns.Select(c => c.OriginalDocId!.Value).Where(id => !inPeriod.Contains(id)).Distinct().ToList();
        // The query is skipped when there are no earlier ids, so an empty range costs no round
        // trip.
        var earlier = earlierIds.Count == 0
            ? []
            : await db.Documents.AsNoTracking().Include(d => d.Lines)
                .Where(d => earlierIds.Contains(d.Id)
                            && (d.Type == DocType.Sale || d.Type == DocType.SaleReturn))
                .ToDictionaryAsync(d => d.Id);

        // Rows are ordered by date, then by the posting time of the return if there is one, or
        // else of the bill. EntryId breaks any remaining ties.
        return book
            .Where(b => !leaveOut.Contains(b.Id))
            .Select(b => new BookSale(b, null))
            .Concat(
                // A cancellation of anything but a sale or a sale return has no bill here and stays out.
                returns.Where(b => !leaveOut.Contains(b.Id) && earlier.ContainsKey(b.OriginalDocId!.Value))
                    .Select(b => new BookSale(earlier.GetValueOrDefault(b.OriginalDocId!.Value)!, b))
            )
            .OrderBy(x => x.Date).ThenBy(x => x.Cancellation?.PostedAt ?? x.Bill.PostedAt).ThenBy(x => x.EntryId)
            .ToList();
    }

#if false // Left out of the build: another version of the register's accounts view, RegisterAsync(kind, from, to) (ReportService.Accounts.cs), built on a query layer this project does not have (TableFromQuery, PgQueryBuilder, bt<,,>, BookSettings, EventLogEntry, ReportTableColumn).
    /// <summary>
    /// Builds one row per account opened on or before upto. Accounts with a null opening date never
    /// appear.
    /// </summary>
    public async Task<ReportTable> GetBookSalesTotals(DateOnly upto)
    {
        using var db = new PrilarexDb();

        var accs = await db.Accounts.AsNoTracking()
            .Where(a => a.OpeningDate != null && a.OpeningDate <= upto)
            .ToListAsync();

        List<bt<Guid, decimal, decimal>> totalSales;

        var sales = new TableFromQuery()
            .Setup(out var y)
            .Select(out var y1,y, new
            {
                y.Account_Id,
                Debit = y.Debit_base,
                Credit = y.Credit_base,
            })
            .From(y1, out var y2)
            .Where(new { y.Document_Id, Type = 1 }, y2)
            .Build();

        var salesReturns = new TableFromQuery()
            .Setup(out var r)
            .Select(out var r1,r, new
            {
                r.Account_Id,
                Debit = r.Debit_base,
                Credit = r.Credit_base,
            })
            .From(r1, out var r2)
            .Where(new { r.Document_Id, Type = 2 }, r2)
            .Build();

        var sql = new TableFromQuery()
            .Select(new { Account_Id = "Account_Id", Debit = $"SUM(Debit)", Credit = $"SUM(Credit)" })
            .From(new PgQueryBuilder[] { new PgNamedQueryBuilder(sales, "sal"), new PgNamedQueryBuilder(salesReturns, "ret") }, out var y3)
            .Group(new []{new {y3.Account_Id}}, y3)
            .Build();

        Console.WriteLine(sql.Query);

        await using (EventLogEntry.Track($"report: total sales for book sales report"))
            totalSales = await db.DbConnection
                .QueryAsync<bt<Guid, decimal, decimal>>(sql.Query, sql.Parameters)
                .ContinueOnAnyContext();

        Dictionary<Guid, decimal[]> data;
        Dictionary<Guid, (decimal noTax, decimal tax, string desc)> taxes;

        // With GST, the totals are split into an amount without tax and a tax entry for each
        // account.
        if (BookSettings.Ledger.GstOk)
        {
            var (result, calcTaxes) = SalesService.InterpretTaxTotals(totalSales);
            data = result;
            taxes = calcTaxes.Select(c => new KeyValuePair<Guid, (decimal, decimal, string)>(c.Key, (c.Value.noTax, c.Value.tax, c.Value.taxDescription))).ToDictionary();
        }
        else
        {
            // Without GST, each account keeps its summed debit and credit in that order.
            data = totalSales.Select(c => new KeyValuePair<Guid, decimal[]>(c.Item1, [c.Item2, c.Item3])).ToDictionary();
            taxes = [];
        }

        // The array has one slot per column that applies: code and title, then tax rate only when
        // GST is on, plugin only when some account has one, and amount last. That gives 3 to 5
        // columns.
        var cols = new ReportTableColumn[2 + ((BookSettings.Ledger.GstOk) ? 1 : 0) + (accs.Any(c => c.Plugin != null) ? 1 : 0) + 1];
        // Codes are cut to at most 10 characters and titles to at most 35, so shorter values pass
        // through unchanged.
        cols[0] = new() { Name = "USER", // 10%
                        Description = "Unique code for account",
                        Format = ReportCellFormat.String,
                        Expression = c => accs[c.Row].Code[..Math.Min(10, accs[c.Row].Code.Length)] };

        cols[1] = new() { Name = "ACCOUNT TITLE", // 35%
                        Description = "Name of account",
                        Format = ReportCellFormat.LargeString,
                        Expression = c => accs[c.Row].Name[..Math.Min(35, accs[c.Row].Name.Length)] };

        if (BookSettings.Ledger.GstOk)
        {
            cols[2] = new() { Name = "TAX RATE", // 6%
                            Description = "Tax rate for the account",
                            Format = ReportCellFormat.Decimal,
                            Expression = c => taxes.TryGetValue(accs[c.Row].Id, out var tax) ? tax.tax : 0 };
        }

        if (accs.Any(c => c.Plugin != null))
        {
            // Counting from the end keeps the plugin column just before the amount, whether or not
            // the tax column is present.
            cols[^2] = new() { Name = "PLUGIN", // 15%
                             Description = "Plugin data associated with the account",
                             Format = ReportCellFormat.String,
                             Expression = c => accs[c.Row].Plugin };
        }

        cols[^1] = new() { Name = "AMOUNT", // 16% no tax 10%
                         Description = "Amount of sales in the period",
                         Format = ReportCellFormat.Money,
                         Footer = true,
                         Expression = c =>
                         {
                             var acc = accs[c.Row];

                             if (data.TryGetValue(acc.Id, out var sale))
                             {
                                 // With tax on, an account that has a tax entry shows its amount
                                 // without tax. Any other account shows the first total, which is
                                 // the summed debit.
                                 if (!taxes.TryGetValue(accs[c.Row].Id, out var tax)) return sale[0];

                                 return tax.noTax;
                             }

                             return 0;
                         } };

        return new ReportTable
        {
            Columns = cols,
            Rows = accs.Count,
        };
    }
#endif
}
