using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services.Exports;

/// <summary>
/// Exports: the data the shop already keeps, written out in the open formats a CA reads.
/// Every export needs the owner to sign in.
/// </summary>
public class ExportService(DbFactory dbs, IClock clock)
{
    private readonly ReportService _reports = new(dbs);

    /// <summary>The lists a CA asks for: every sales, return, purchase, receipt and payment voucher in a period.</summary>
    public static readonly RegisterKind[] Registers =
        [RegisterKind.Sales, RegisterKind.SaleReturns, RegisterKind.Purchases, RegisterKind.Receipts, RegisterKind.Payments];

    /// <summary>The sheets of an Everything export, in order: the read-me sheet first, then the lists.</summary>
    public static readonly string[] EverythingSheets = ["Read me", "Items", "Customers", "Suppliers"
        , .. new[] { RegisterKind.Sales, RegisterKind.SaleReturns, RegisterKind.Purchases, RegisterKind.Receipts, RegisterKind.Payments }.Select(Title)
        , "Expenses", "Expenses by head", "Stock summary", "Trial balance", "GST summary", "Day book"];

    public const string OwnerOnly = "Exports need the owner to sign in.";

    public const string NotABackup = "This export is for reading and for your CA. It is not a backup: Melrotro Prilarex cannot be restored from it. To keep a copy of the shop, use Utilities › Backup now.";

    public const string RemoteWords = "Exports are made on the main computer (the Prilarex server). Open Data Import/Export there.";

    /// <summary>The portion each query is paged in, so a big shop is not held in one list.</summary>
    public const int PageSize = 500;

    internal DbFactory Dbs => dbs;
    internal IClock Clock => clock;

    private static void Owner(Session s)
    {
        if (!s.IsAtLeast(UserRole.Owner)) throw new PrilarexException(OwnerOnly);
    }

    private static void Period(DateOnly from, DateOnly to)
    {
        if (to < from) throw new PrilarexException("The 'to' date is before the 'from' date. Check the dates.", field: "From");
    }

    // ----- The translation: the sheet in the customer's own words -----
    //
    // The exported sheet is what the customer ports their records back through, so a
    // file that came out of an export must come back in without the mapping screen:
    // every export header is itself an accepted alias (Header), and the header names
    // below are the ones the customer already knows their data by.

    /// <summary>One column: the field the reader knows it as, the customer's own word for it, and how to print the value.</summary>
    private static readonly (string Key, string Header, ColKind Kind)[] ItemColumns =
    [
        ("name", "Item name", ColKind.Text),
        ("sku", "Item code", ColKind.Text),
        ("barcode", "Barcode", ColKind.Text),
        ("category", "Category", ColKind.Text),
        ("brand", "Company", ColKind.Text),
        ("rack", "Rack", ColKind.Text),
        ("unit", "Unit", ColKind.Text),
        ("sale", "Sale rate", ColKind.Money),
        ("mrp", "MRP", ColKind.Money),
        ("cost", "Purchase rate", ColKind.Money),
        ("gst", "GST %", ColKind.Percent),
        ("cess", "Cess %", ColKind.Percent),
        ("taxability", "GST type", ColKind.Text),
        ("hsn", "HSN", ColKind.Text),
        ("reorder", "Reorder level", ColKind.Qty),
        ("stock", "Closing stock", ColKind.Qty)
    ];

    /// <summary>The columns the export adds after the import columns, so the values are not lost either.</summary>
    private static readonly (string Header, ColKind Kind)[] ItemExtras =
    [
        ("Stock value", ColKind.Money),
        ("Other barcodes", ColKind.Text)
    ];

    /// <summary>The party columns. ({0} is the noun of the list: Customer or Supplier.)</summary>
    private static readonly (string Key, string Header, ColKind Kind)[] PartyColumns =
    [
        ("name", "{0}", ColKind.Text),
        ("phone", "Mobile", ColKind.Text),
        ("address", "Address", ColKind.Text),
        ("gstin", "GSTIN", ColKind.Text),
        ("balance", "Closing balance", ColKind.Text),
        ("limit", "Credit limit", ColKind.Money),
        ("state", "State code", ColKind.Text)
    ];

    /// <summary>The columns the export adds after the import columns.</summary>
    private static readonly (string Header, ColKind Kind)[] PartyExtras = [];

    /// <summary>The export header for an import key: the preferred wording when the import takes it, otherwise the field's first alias.</summary>
    public static string Header(ImportKind kind, string key, string preferred)
    {
        var field = ImportService.Fields[kind].FirstOrDefault(x => x.Key == key);
        if (field is null || field.Aliases.Length == 0) return preferred;
        // The preferred wording is compared in the same form the aliases are kept in: trimmed,
        // lower case, underscores turned to spaces. If it is not an alias, the first alias is
        // title-cased instead, so that the export header always reads back in through the import.
        if (!field.Aliases.Contains(preferred.Trim().ToLowerInvariant().Replace('_', ' ')))
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(field.Aliases[0]);
        return preferred;
    }

    /// <summary>The headers of the item export, every one an alias of its field in ImportService, so the file comes straight back in.</summary>
    public static IReadOnlyList<string> ItemHeaders() =>
        [.. ItemColumns.Select(c => Header(ImportKind.Items, c.Key, c.Header)), .. ItemExtras.Select(e => e.Header)];

    /// <summary>The headers of the party export, in the wording of the Customers or Suppliers import.</summary>
    public static IReadOnlyList<string> PartyHeaders(PartyKind kind) =>
    [
        .. PartyColumns.Select(c => Header(kind == PartyKind.Customer ? ImportKind.Customers : ImportKind.Suppliers,
            c.Key, c.Header == "{0}" ? (kind == PartyKind.Customer ? "Customer" : "Supplier") : c.Header)),
        .. PartyExtras.Select(e => e.Header)
    ];

    /// <summary>The kind of import a file belongs to, or none when the sheet's first row is no export header of Prilarex's at all.</summary>
    /// <remarks>
    /// Checks the whole row rather than a key header, and the check stops at the first difference.
    /// </remarks>
    public static ImportKind? ListKind(string path)
    {
        var ext = Path.GetExtension(path);
        if (!ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".csv", StringComparison.OrdinalIgnoreCase)) return null;
        List<string> headers;
        // Any failure to read the file means "not an export", and nothing is thrown, so a damaged
        // or locked file simply falls through to the mapping screen.
        try { headers = [.. ImportService.ReadTable(path).Item1]; }
        catch (Exception) { return null; }
        // A row that starts with all of the headers counts as a match, and any extra columns after
        // them are allowed. Items are checked first; the customer and supplier rows differ only in
        // their first header.
        bool Is(IReadOnlyList<string> ours) => headers.Count >= ours.Count
            && ours.Select((h, i) => string.Equals(h, headers[i].Trim(), StringComparison.OrdinalIgnoreCase)).All(same => same);
        if (Is(ItemHeaders())) return ImportKind.Items;
        if (Is(PartyHeaders(PartyKind.Customer))) return ImportKind.Customers;
        if (Is(PartyHeaders(PartyKind.Supplier))) return ImportKind.Suppliers;
        return null;
    }

    // ----- Items with stock -----

    public async Task<ExportResult> ProductsAsync(Session s, DateOnly asOf, string path
        , ExportFormat format = ExportFormat.Xlsx, CancellationToken ct = default)
    {
        Owner(s);
        var notes = new List<string>();
        var rows = await WriteFileAsync(path, format,
            w => WriteProductsAsync(w, asOf, notes, format == ExportFormat.Xlsx, ct));
        return new ExportResult([path], rows, $"{rows} items with stock as on {asOf:dd-MM-yyyy} saved in {path}.", notes);
    }

    /// <summary>The same list written to a stream, for a device that takes the file over a network.</summary>
    public async Task<ExportResult> ProductsAsync(Session s, DateOnly asOf, Stream output
        , ExportFormat format = ExportFormat.Xlsx, CancellationToken ct = default)
    {
        Owner(s);
        var notes = new List<string>();
        int rows;
        using (var w = TableWriter.Open(output, format, leaveOpen: true)) rows = await WriteProductsAsync(w, asOf, notes, format == ExportFormat.Xlsx, ct);
        return new ExportResult([], rows, $"{rows} items with stock as on {asOf:dd-MM-yyyy}.", notes);
    }

    private async Task<int> WriteProductsAsync(ITableWriter w, DateOnly asOf, List<string> notes, bool title, CancellationToken ct)
    {
        var headers = ItemHeaders();
        // A spreadsheet gives the title its own row, so the header is on row 2; a text file has no
        // title, so the header is on row 1.
        w.AddSheet("Items", [.. ItemColumns.Select(c => c.Kind), .. ItemExtras.Select(e => e.Kind)], title ? 2 : 1);
        if (title) w.WriteTitle($"Items with stock as on {asOf:dd-MM-yyyy}", headers.Count);
        w.WriteRow(headers.Cast<object>().ToList(), true);

        int rows = 0, belowZero = 0;
        for (int page = 0; ; page++)
        {
            ct.ThrowIfCancellationRequested();
            // A fresh context is opened for each page, so no page's rows stay tracked or held once
            // that page is written.
            await using var db = dbs.Create();
            var products = await db.Products.AsNoTracking().Include(p => p.Category).Include(p => p.Barcodes)
                .Where(p => p.Active).OrderBy(p => p.NameLower).ThenBy(p => p.Id)
                .Skip(page * PageSize).Take(PageSize).AsSplitQuery().ToListAsync(ct);
            if (products.Count == 0) break;

            // One grouped read for the whole page rather than one each, so the export of a
            // large catalogue is bounded and a cancelled export stops at the next page.
            var stock = await StockAsOfAsync(db, products.Select(p => p.Id).ToList(), asOf, ct);
            foreach (var p in products)
            {
                // An item with no saleable movement up to the date reads 0 quantity and 0 value.
                var (qty, value) = stock.GetValueOrDefault(p.Id);
                if (qty < 0) belowZero++;
                // The rate on hand, as Stocks › Stock ledger (item) shows it; the last purchase rate for a line no purchase has brought in.
                decimal valueRate = qty > 0 ? Rounding.UnitPrice(value / qty) : p.LastPurchaseCost;
                // The barcodes, one per line, the item's own code first.
                var codes = p.Barcodes.Where(b => b.Unit is null).Select(b => b.Code)
                    .Concat(p.Barcodes.Where(b => b.Unit is not null).Select(b => b.Code)).ToList();
                w.WriteRow(
                [
                    p.Name, p.Sku, codes.FirstOrDefault() ?? "", p.Category?.Name ?? "", p.Brand, p.Rack, p.BaseUnit,
                    p.SalePrice, p.Mrp, valueRate, p.TaxRate, p.CessRate, ItemRules.SupplyName(p.GstSupply), p.Hsn,
                    p.ReorderLevel, qty, value,
                    string.Join(" ", codes.Skip(1))   // the extra barcodes
                ]);
                rows++;
            }
            // A page shorter than PageSize is the last one, which saves one empty query. The
            // paging stays stable because the name order is broken by Id.
            if (products.Count < PageSize) break;
        }
        if (belowZero > 0) notes.Add($"{belowZero} item(s) show stock below zero. Count them and correct the stock: a new Prilarex shop does not take an item with stock below zero.");
        return rows;
    }

    /// <summary>Each listed item's saleable stock as on a date: the quantity and its value.</summary>
    private static async Task<Dictionary<Guid, (decimal Qty, decimal Value)>> StockAsOfAsync(PrilarexDb db, List<Guid> ids
        , DateOnly asOf, CancellationToken ct)
    {
        // The movement log carries its own qty and value, so the balance at a date is
        // its sum: no per-product replay, one grouped read for any number of products.
        var movements = await db.StockMovements.AsNoTracking()
            .Where(m => ids.Contains(m.ProductId) && m.Location == StockLocation.Saleable && m.BusinessDate <= asOf)
            .Select(m => new { m.ProductId, m.Qty, m.Value }).ToListAsync(ct);
        return movements.GroupBy(m => m.ProductId).ToDictionary(
            g => g.Key, g => (Qty: g.Sum(m => m.Qty), Value: g.Sum(m => m.Value)));
    }

    // ----- Customers and suppliers with dues -----

    public async Task<ExportResult> PartiesAsync(Session s, PartyKind kind, DateOnly asOf, string path
        , ExportFormat format = ExportFormat.Xlsx, CancellationToken ct = default)
    {
        Owner(s);
        var rows = await WriteFileAsync(path, format, w => WritePartiesAsync(w, kind, asOf, format == ExportFormat.Xlsx, ct));
        string noun = kind == PartyKind.Customer ? "customers" : "suppliers";
        return new ExportResult([path], rows, $"{rows} {noun} with dues as on {asOf:dd-MM-yyyy} saved in {path}.", []);
    }

    /// <summary>The balance the way a CA reads it: what they owe you carries Dr, what you owe them Cr, 0.00 for a settled party.</summary>
    public static string DrCr(PartyKind kind, decimal due) => due == 0 ? "0.00"
        : $"{Math.Abs(due).ToString("0.00", CultureInfo.InvariantCulture)}" +
          (kind == PartyKind.Customer == due > 0 ? " Dr" : " Cr");

    private async Task<int> WritePartiesAsync(ITableWriter w, PartyKind kind, DateOnly asOf, bool title, CancellationToken ct)
    {
        var headers = PartyHeaders(kind);
        w.AddSheet(kind == PartyKind.Customer ? "Customers" : "Suppliers", [.. PartyColumns.Select(c => c.Kind), .. PartyExtras.Select(e => e.Kind)], title ? 2 : 1);
        if (title) w.WriteTitle($"{(kind == PartyKind.Customer ? "Customers" : "Suppliers")} with dues as on {asOf:dd-MM-yyyy}", headers.Count);
        w.WriteRow(headers.Cast<object>().ToList(), true);

        Guid account;
        // The customer and supplier control accounts are found by their code. SingleAsync throws
        // if the code is missing or appears twice, before any row is written.
        await using (var first = dbs.Create())
            account = await first.Accounts.AsNoTracking()
                .Where(a => a.Code == (kind == PartyKind.Customer ? "1100" : "2000")).Select(a => a.Id).SingleAsync(ct);
        int rows = 0;
        for (int page = 0; ; page++)
        {
            ct.ThrowIfCancellationRequested();
            await using var db = dbs.Create();
            var parties = await db.Parties.AsNoTracking().Where(p => p.Kind == kind)
                .OrderBy(p => p.Name).ThenBy(p => p.Id).Skip(page * PageSize).Take(PageSize).ToListAsync(ct);
            if (parties.Count == 0) break;

            var ids = parties.Select(p => (Guid?)p.Id).ToList();
            var sums = await db.JournalLines.AsNoTracking()
                .Where(l => l.AccountId == account && ids.Contains(l.PartyId))
                .Join(db.JournalEntries.Where(e => e.BusinessDate <= asOf),
                    l => l.EntryId, e => e.Id, (l, _) => new { l.PartyId, l.Debit, l.Credit })
                .ToListAsync(ct);
            // PartyId cannot be null here, because the query above kept only lines whose party is
            // in the page's ids. A customer's balance is debit less credit, and a supplier's is
            // credit less debit, so a positive figure is always the due the usual way round.
            var balances = sums.GroupBy(l => l.PartyId!.Value).ToDictionary(
                g => g.Key, g => kind == PartyKind.Customer ? g.Sum(l => l.Debit - l.Credit) : g.Sum(l => l.Credit - l.Debit));

            foreach (var p in parties)
            {
                decimal bal = balances.GetValueOrDefault(p.Id);
                // A deactivated party with a non-zero balance is still listed, so an open due
                // never drops out of the list.
                if (!p.Active && bal == 0) continue;    // a deactivated, settled party is not a due
                w.WriteRow([p.Name, p.Phone, p.Address, p.Gstin, DrCr(kind, bal), p.CreditLimit, p.StateCode]);
                rows++;
            }
            if (parties.Count < PageSize) break;
        }
        return rows;
    }

    // ----- A register, or every voucher, for a period -----

    public static string Title(RegisterKind kind) => kind switch
    {
        RegisterKind.Sales => "Sale register",
        RegisterKind.SaleReturns => "Sale returns",
        RegisterKind.Purchases => "Purchase register",
        RegisterKind.Receipts => "Receipts",
        RegisterKind.Payments => "Payments",
        RegisterKind.Expenses => "Expenses",
        RegisterKind.StockSummary => "Stock summary",
        _ => kind.ToString()
    };

    /// <summary>The report a register export is taken from: the same table the Reports page shows.</summary>
    public async Task<ReportTable> RegisterTableAsync(RegisterKind kind, DateOnly from, DateOnly to) => kind switch
    {
        RegisterKind.Sales => await VoucherRegisterAsync(from, to, [DocType.Sale]),
        RegisterKind.SaleReturns => await VoucherRegisterAsync(from, to, [DocType.SaleReturn]),
        RegisterKind.Purchases => await VoucherRegisterAsync(from, to, [DocType.Purchase, DocType.PurchaseReturn]),
        RegisterKind.Receipts => await VoucherRegisterAsync(from, to, [DocType.Receipt]),
        RegisterKind.Payments => await VoucherRegisterAsync(from, to, [DocType.Payment]),
        RegisterKind.Expenses => await ExpenseTableAsync(from, to),
        RegisterKind.StockSummary => await StockSummaryAsync(from, to),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    public async Task<ExportResult> RegistersAsync(Session s, DateOnly from, DateOnly to, string path, CancellationToken ct = default)
    {
        Owner(s);
        Period(from, to);
        var tables = new List<(RegisterKind Kind, ReportTable Table)>();
        foreach (var kind in Registers) { ct.ThrowIfCancellationRequested(); tables.Add((kind, await RegisterTableAsync(kind, from, to))); }
        int rows = await WriteFileAsync(path, ExportFormat.Xlsx, w =>
        {
            int n = 0;
            // Every table is read before the file is opened, so a failed query never leaves a file
            // half written.
            foreach (var (kind, table) in tables) n += WriteTable(w, table, Title(kind), true);
            return Task.FromResult(n);
        });
        return new ExportResult([path], rows, $"{string.Join(", ", Registers.Select(Title))} from {from:dd-MM-yyyy} to {to:dd-MM-yyyy}: {rows} rows saved in {path}, a sheet each.", []);
    }

    public async Task<ExportResult> RegisterAsync(Session s, RegisterKind kind, DateOnly from, DateOnly to
        , string path, ExportFormat format = ExportFormat.Xlsx, CancellationToken ct = default)
    {
        Owner(s);
        Period(from, to);
        var table = await RegisterTableAsync(kind, from, to);
        ct.ThrowIfCancellationRequested();
        // The title row is written only in the spreadsheet form, because a text file carries a
        // single table that starts at its header.
        int rows = await WriteFileAsync(path, format, w => Task.FromResult(WriteTable(w, table, Title(kind), format == ExportFormat.Xlsx)));
        return new ExportResult([path], rows, $"{Title(kind)} {from:dd-MM-yyyy} to {to:dd-MM-yyyy}: {rows} rows saved in {path}.", []);
    }

    // ----- Expenses: the vouchers as written, and the same books by head -----

    /// <summary>
    /// Expense vouchers over the period, one per row, exactly as they were entered.
    /// </summary>
    /// <remarks>
    /// The spreadsheet form adds a second sheet with the same vouchers totalled by head.
    /// </remarks>
    public async Task<ExportResult> ExpensesAsync(Session s, DateOnly from, DateOnly to, string path
        , ExportFormat format = ExportFormat.Xlsx, CancellationToken ct = default)
    {
        Owner(s);
        Period(from, to);
        var table = await ExpenseTableAsync(from, to);
        ct.ThrowIfCancellationRequested();
        int rows = await WriteFileAsync(path, format, w =>
        {
            int n = WriteTable(w, table, "Expenses", format == ExportFormat.Xlsx);
            // The by-head book is a sheet of its own, and only in the spreadsheet form:
            // a text file has one table, and its rows are the vouchers themselves.
            if (format == ExportFormat.Xlsx) WriteTable(w, ByHead(table), "By head", true);
            return Task.FromResult(n);
        });
        return new ExportResult([path], rows, $"Expenses {from:dd-MM-yyyy} to {to:dd-MM-yyyy}: {rows} vouchers saved in {path}.", []);
    }

    /// <summary>Writes a report table as a sheet: the title when asked for, the column names, the rows, and the totals row when it has one. Returns the number of rows.</summary>
    public static int WriteTable(ITableWriter w, ReportTable t, string sheet, bool title)
    {
        w.AddSheet(sheet, t.Columns.Select(c => c.Kind).ToList(), title ? 2 : 1);
        if (title) w.WriteTitle(t.Title, t.Columns.Count);
        w.WriteRow(t.Columns.Select(c => (object)c.Name).ToList(), true);
        foreach (var row in t.Rows) w.WriteRow(row.Cells);
        if (t.Totals is { } totals) w.WriteRow(totals, true);
        return t.Rows.Count;
    }

    /// <summary>
    /// Every voucher of the given kinds in the period, one per row in the order they were numbered: the
    /// party, the taxable value and its GST, the total and how it was paid. Cancelled vouchers are listed
    /// and left out of the totals, the way the expense list keeps them.
    /// </summary>
    private async Task<ReportTable> VoucherRegisterAsync(DateOnly from, DateOnly to, DocType[] types)
    {
        await using var db = dbs.Create();
        var vouchers = await db.Documents.AsNoTracking().Include(d => d.Tenders)
            .Where(d => types.Contains(d.Type) && d.BusinessDate >= from && d.BusinessDate <= to)
            .OrderBy(d => d.BusinessDate).ThenBy(d => d.Series).ThenBy(d => d.Number).ToListAsync();
        var table = new ReportTable
        {
            Title = $"{string.Join(" and ", types.Select(DocTypes.Name))} {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = [
                new("Date", ColKind.Date), new("No.", ColKind.Text), new("Type", ColKind.Text), new("Party", ColKind.Text),
                new("GSTIN", ColKind.Text), new("Taxable", ColKind.Money), new("GST", ColKind.Money), new("Total", ColKind.Money),
                new("Paid by", ColKind.Text), new("Narration", ColKind.Text), new("Status", ColKind.Text)
            ],
            Basis = "Vouchers as they were saved. Cancelled vouchers are listed and left out of the totals."
        };
        foreach (var d in vouchers)
            table.Rows.Add(new ReportRow([d.BusinessDate, d.DocNo, DocTypes.Name(d.Type), d.PartyName, d.PartyGstin,
                d.Taxable, d.Cgst + d.Sgst + d.Igst + d.Cess, d.Total,
                string.Join("+", d.Tenders.Where(x => x.Amount != 0).Select(x => x.Mode.ToString())), d.Narration,
                d.Status == DocStatus.Cancelled ? "CANCELLED" : ""], d.Id));
        // Column 10 is Status; 5, 6 and 7 are Taxable, GST and Total, in the order of the Columns above.
        var live = table.Rows.Where(r => (string?)r.Cells[10] != "CANCELLED").ToList();
        table.Totals = ["Total", $"{live.Count} vouchers", null, null, null,
            live.Sum(r => (decimal)r.Cells[5]!), live.Sum(r => (decimal)r.Cells[6]!), live.Sum(r => (decimal)r.Cells[7]!),
            null, null, "excl. cancelled"];
        return table;
    }

    /// <summary>The expense vouchers of the period as one table, with a total that leaves out the cancelled ones.</summary>
    public async Task<ReportTable> ExpenseTableAsync(DateOnly from, DateOnly to)
    {
        await using var db = dbs.Create();
        var vouchers = await db.Documents.AsNoTracking().Include(d => d.Tenders)
            .Where(d => d.Type == DocType.Expense && d.BusinessDate >= from && d.BusinessDate <= to)
            .OrderBy(d => d.BusinessDate).ThenBy(d => d.Number).ToListAsync();
        var table = new ReportTable
        {
            Title = $"Expenses {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = [
                new("Date", ColKind.Date), new("No.", ColKind.Text), new("Head", ColKind.Text),
                new("Amount", ColKind.Money), new("Paid by", ColKind.Text), new("Narration", ColKind.Text),
                new("Status", ColKind.Text)
            ],
            Basis = "Expense vouchers (Accounts › Expense). Cancelled vouchers are listed and left out of the total."
        };
        foreach (var d in vouchers)
            table.Rows.Add(new ReportRow([d.BusinessDate, d.DocNo, d.ExpenseHead != "" ? d.ExpenseHead : d.PartyName, d.Total,
                string.Join("+", d.Tenders.Where(x => x.Amount != 0).Select(x => x.Mode.ToString())), d.Narration,
                d.Status == DocStatus.Cancelled ? "CANCELLED" : ""], d.Id));
        // Column 6 is Status and column 3 is Amount, both in the order of the Columns above. If
        // those columns are reordered, these indexes and the ones in ByHead must change to match.
        var live = table.Rows.Where(r => (string?)r.Cells[6] != "CANCELLED").ToList();
        // The count and the amount both leave out cancelled vouchers, while the rows themselves
        // still list them.
        table.Totals = ["Total", $"{live.Count} expenses", null, live.Sum(r => (decimal)r.Cells[3]!), null, null, "excl. cancelled"];
        return table;
    }

    /// <summary>The expense vouchers of a period totalled by head: one row per head with the count of its vouchers and their amount, cancelled ones left out.</summary>
    public static ReportTable ByHead(ReportTable expenses)
    {
        var table = new ReportTable
        {
            Title = expenses.Title.Replace("Expenses", "Expenses by head"),
            Columns = [new("Head", ColKind.Text), new("Vouchers", ColKind.Int), new("Amount", ColKind.Money)]
        };
        // Heads are grouped exactly as written but sorted without regard to case, so "Fuel" and
        // "fuel" end up as two separate rows.
        foreach (var row in expenses.Rows.Where(r => (string?)r.Cells[6] != "CANCELLED")
            .GroupBy(r => (string)r.Cells[2]!).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            table.Rows.Add(new ReportRow([row.Key, row.Count(), row.Sum(r => (decimal)r.Cells[3]!)]));
        table.Totals = ["Total", table.Rows.Sum(r => (int)r.Cells[1]!), table.Rows.Sum(r => (decimal)r.Cells[2]!)];
        return table;
    }

    // ----- Stock summary for a period -----

    /// <summary>Each saleable item's stock at the start, the movement during, and the stock at the end of the period, at the moving weighted-average cost.</summary>
    public async Task<ReportTable> StockSummaryAsync(DateOnly from, DateOnly to)
    {
        // One streamed pass over the saleable movements up to the end of the period: those
        // before it make the opening stock, those within it go in or out by their sign.
        var asOfs = new Dictionary<Guid, decimal[]>(); // qty, value at the period start; then in, in value, out, out value
        await using (var before = dbs.Create())
        {
            await foreach (var m in before.StockMovements.AsNoTracking().Where(m => m.Location == StockLocation.Saleable && m.BusinessDate <= to)
                .Select(m => new { m.ProductId, m.Qty, m.Value, m.BusinessDate }).AsAsyncEnumerable())
            {
                if (!asOfs.TryGetValue(m.ProductId, out var a)) asOfs[m.ProductId] = a = new decimal[6];
                // A movement dated before the period goes only into the opening stock; one inside
                // the period is sorted into in or out by the sign of its quantity. A zero-quantity
                // movement with a non-negative value counts as received, and one with a negative
                // value as delivered.
                if (m.BusinessDate < from) { a[0] += m.Qty; a[1] += m.Value; }                                   // the opening stock
                else if (m.Qty > 0 || (m.Qty == 0 && m.Value >= 0)) { a[2] += m.Qty; a[3] += m.Value; }          // received
                else { a[4] -= m.Qty; a[5] -= m.Value; }                                                          // delivered
            }
        }

        await using var db = dbs.Create();
        var products = await db.Products.AsNoTracking().OrderBy(p => p.NameLower).ThenBy(p => p.Id)
            .Select(p => new { p.Id, p.Sku, p.Name, p.BaseUnit, p.Active }).ToListAsync();
        ReportTable t = new()
        {
            Title = $"Stock summary {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns =
            [
                new("Code", ColKind.Text), new("Item", ColKind.Text), new("Unit", ColKind.Text),
                new("Opening qty", ColKind.Qty), new("Opening value", ColKind.Money),
                new("In qty", ColKind.Qty), new("In value", ColKind.Money),
                new("Out qty", ColKind.Qty), new("Out value", ColKind.Money),
                new("Closing qty", ColKind.Qty), new("Closing value", ColKind.Money)
            ],
            Basis = "Saleable stock at moving weighted-average cost, as Stocks › Stock ledger (item) shows it. Damaged and expired goods are written off."
        };
        foreach (var p in products)
        {
            // An item with no saleable movement up to the end of the period is listed with zeros
            // only while it is active; an inactive one with movements is still listed, so its
            // closing stock is not lost from the totals.
            if (!asOfs.TryGetValue(p.Id, out var v)) { if (!p.Active) continue; v = new decimal[6]; }
            // The closing figures are worked out, not read: opening plus in less out. For example,
            // opening 10 at 500, in 4 at 220, out 6 at 310 closes at 8 and 410.
            t.Rows.Add(new ReportRow([p.Sku, p.Name, p.BaseUnit, v[0], v[1], v[2], v[3], v[4], v[5], v[0] + v[2] - v[4], v[1] + v[3] - v[5]], null, p.Id));
        }
        decimal Sum(int c) => t.Rows.Sum(r => (decimal)r.Cells[c]!);
        // Quantity columns are left without a total because the items are in different units; only
        // the value columns are summed.
        t.Totals = ["Total", $"{t.Rows.Count} items", null, null, Sum(4), null, Sum(6), null, Sum(8), null, Sum(10)];
        return t;
    }

    // ----- Everything: every list for a period, one sheet each -----

    /// <summary>Items and people as at the end of the period, and every register for it, in one written pass.</summary>
    public async Task<ExportResult> EverythingAsync(Session s, DateOnly from, DateOnly to, string path, CancellationToken ct = default)
    {
        Owner(s);
        Period(from, to);
        var notes = new List<string>();
        Store store;
        // FirstAsync throws when no store row exists, and that happens before any file is created.
        await using (var db = dbs.Create()) store = await db.Stores.AsNoTracking().FirstAsync(ct);

        // Only row-per-record sheets are added to n. The by-head, trial balance and GST sheets are
        // totals, so they are not counted.
        int rows = await WriteFileAsync(path, ExportFormat.Xlsx, async w =>
        {
            w.AddSheet("Read me", [ColKind.Text, ColKind.Text]);
            w.WriteRow([$"Melrotro Prilarex: everything export"], true);
            w.WriteRow(["Shop", store.Name]);
            w.WriteRow(["Period", $"{from:dd-MM-yyyy} to {to:dd-MM-yyyy}"]);
            w.WriteRow(["Masters and dues as on", $"{to:dd-MM-yyyy}"]);
            w.WriteRow(["Made on", ShopTime.Now(clock, store.TimeZone).ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture)]);
            w.WriteRow(["Not a backup", NotABackup]);
            w.WriteRow(["Sheets", string.Join(", ", EverythingSheets.Skip(1))]);
            int n = 0;
            // Items and dues are taken as on the last day of the period, which is the date the
            // read-me sheet states.
            n += await WriteProductsAsync(w, to, notes, true, ct);
            n += await WritePartiesAsync(w, PartyKind.Customer, to, true, ct);
            n += await WritePartiesAsync(w, PartyKind.Supplier, to, true, ct);
            foreach (var kind in Registers) { ct.ThrowIfCancellationRequested(); n += WriteTable(w, await RegisterTableAsync(kind, from, to), Title(kind), true); }
            var expenses = await ExpenseTableAsync(from, to);
            n += WriteTable(w, expenses, "Expenses", true);
            WriteTable(w, ByHead(expenses), "Expenses by head", true);
            n += WriteTable(w, await StockSummaryAsync(from, to), "Stock summary", true);
            WriteTable(w, await _reports.TrialBalanceAsync(to), "Trial balance", true);
            WriteTable(w, await _reports.TaxSummaryAsync(from, to), "GST summary", true);
            n += WriteTable(w, await _reports.DayBookAsync(from, to), "Day book", true);
            return n;
        });
        return new ExportResult([path], rows, $"Everything from {from:dd-MM-yyyy} to {to:dd-MM-yyyy} saved in {path}, a sheet for each list. {NotABackup}", notes);
    }

    // ----- The books for Tally -----

    /// <summary>The books for the period, written as a file Tally imports.</summary>
    public async Task<ExportResult> TallyAsync(Session s, TallyExportRequest r, CancellationToken ct = default)
    {
        Owner(s);
        Period(r.From, r.To);
        return await new TallyExport(this, r).RunAsync(ct);
    }

    /// <summary>What the books may be called on this shop: Prilarex's ledgers, the renames already in force, and every expense head by name.</summary>
    /// <remarks>
    /// The expense heads are the customer's own words for what they spend on (Fuel, Rent),
    /// each one a ledger the file brings the numbers in under, and each one renameable too.
    /// </remarks>
    public async Task<IReadOnlyList<TallyLedgerName>> TallyNamesAsync()
    {
        await using var db = dbs.Create();
        var renames = await TallyBooks.LoadRenamesAsync(db);
        var list = TallyBooks.Ledgers.Select(l => new TallyLedgerName(l.Key, l.PrilarexName,
            renames.GetValueOrDefault(l.Key, l.Name), l.Group, renames.ContainsKey(l.Key))).ToList();
        var heads = await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocType.Expense).Select(d => d.ExpenseHead).Distinct().ToListAsync();
        foreach (var head in heads.Where(h => h.Trim() is not "").Select(h => h.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(h => h, StringComparer.OrdinalIgnoreCase))
        {
            string key = TallyBooks.ExpenseKey(head);
            list.Add(new TallyLedgerName(key, "Expense head: " + head,
                renames.GetValueOrDefault(key, TallyBooks.ExpenseName(head)), "Indirect Expenses", renames.ContainsKey(key)));
        }
        return list;
    }

    /// <summary>Puts a shop's choice of ledger names away. An empty name, or one back to Prilarex's own, puts the ledger back to its default name; a name of its own goes in its place. A Tally group's name is refused.</summary>
    public async Task SaveTallyNamesAsync(Session s, IReadOnlyDictionary<string, string?> names)
    {
        Owner(s);
        await using var db = dbs.Create();
        var renames = await TallyBooks.LoadRenamesAsync(db);
        var heads = (await db.Documents.AsNoTracking().Where(d => d.Type == DocType.Expense)
                .Select(d => d.ExpenseHead).Distinct().ToListAsync())
            .Select(h => TallyBooks.ExpenseKey(h.Trim())).ToHashSet(StringComparer.Ordinal);
        var changes = new List<string>();
        foreach (var (key, raw) in names)
        {
            // A key that is not one of Prilarex's ledgers is accepted only as "expense:" followed by a
            // head already used on some expense voucher; the default name is built from the part
            // after that prefix.
            string? def = TallyBooks.DefaultName(key) ?? (heads.Contains(key) ? TallyBooks.ExpenseName(key["expense:".Length..]) : null);
            if (def is null) throw new PrilarexException($"'{key}' is not a Prilarex account.");
            string name = (raw ?? "").Trim();
            // Control characters and the bidirectional embedding, override and isolate marks are
            // refused, because they would be hidden inside a name that is written out to Tally.
            if (name.Any(c => char.IsControl(c) || c is '\u202a' or '\u202b' or '\u202c' or '\u202d' or '\u202e' or '\u2066' or '\u2067' or '\u2068' or '\u2069'))
                throw new PrilarexException("The ledger name has hidden or control characters (for example a line break). Type it again.", field: "TallyName");
            if (name.Length > 100)
                throw new PrilarexException("A Tally ledger name can have at most 100 characters.", field: "TallyName");
            if (TallyBooks.IsTallyGroup(name))
                throw new PrilarexException($"'{name}' is a Tally group. Give the ledger its own name.", field: "TallyName");
            // An empty name, or one equal to the default, removes the rename instead of storing a
            // copy of the default. Only real changes are recorded.
            if (name == "" || name == def) { if (renames.Remove(key)) changes.Add($"{key}: back to {def}"); }
            else
            {
                // A ledger Tally adds to the cost of the goods keeps Prilarex's name.
                if (TallyBooks.Ledgers.Any(l => l.Key == key && l.CostOfStock))
                    throw new PrilarexException($"The ledger '{def}' keeps Prilarex's name in Tally: the export asks TallyPrime to add this freight to the cost of the goods, and under another name that would change your CA's own ledger. Leave this name as it is.", field: "TallyName");
                if (renames.GetValueOrDefault(key) != name) { renames[key] = name; changes.Add($"{key}: {name}"); }
            }
        }
        // When nothing changed, neither the setting nor the audit log is written.
        if (changes.Count == 0) return;
        await using var scope = await PostingScope.BeginAsync(db, s, clock);
        // The whole rename map is written at once, so the keys that were not sent in keep their
        // earlier names.
        await SettingsStore.SetAsync(db, "export.tally.ledgers", JsonSerializer.Serialize(renames));
        scope.Audit("export.tally.names", "Setting", null, string.Join("; ", changes));
        await scope.CommitAsync();
    }

    /// <summary>Writes the export to a temporary file, then puts it at the place the user asked for: a failed or cancelled export leaves the old file as it was, and never an empty one.</summary>
    internal static async Task<int> WriteFileAsync(string path, ExportFormat format, Func<ITableWriter, Task<int>> body)
    {
        string full = Path.GetFullPath(path);
        string? dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temporary file sits beside the target so that the final move stays on the same
        // volume.
        string part = full + ".part";
        try
        {
            int rows;
            await using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            using (var w = TableWriter.Open(fs, format, leaveOpen: true)) rows = await body(w);
            // The target is replaced only after the body has finished, so a cancelled export
            // leaves the earlier file untouched.
            File.Move(part, full, overwrite: true);
            return rows;
        }
        catch { TryDelete(part); throw; }
    }

    internal static void TryDelete(string path)
    {
        // Clean-up failures are swallowed so that the original exception is the one that reaches
        // the caller.
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>A sensible file name for an export for a period.</summary>
    public static string FileName(string what, DateOnly from, DateOnly to, ExportFormat format)
        => Safe(from == to ? $"{what} {from:dd-MM-yyyy}" : $"{what} {from:dd-MM-yyyy} to {to:dd-MM-yyyy}") + TableWriter.Extension(format);

    /// <summary>Makes a shop's wording of an export heading safe to use as a file name: a slash in it would read as a folder.</summary>
    internal static string Safe(string name) => new(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? '-' : c).ToArray());
}
