using Prilarex.Data;
using Prilarex.Data.Services.Exports;

namespace Prilarex.Presentation;

/// <summary>
/// The screen's <see cref="IDataExports"/> over the shop's <see cref="ExportService"/>: each id
/// of <see cref="OldSoftwareGuide.Exports"/> is one of the service's exports, written into the
/// chosen folder under a name that says what and for when.
/// </summary>
public sealed class DataExportsAdapter(ExportService exports) : IDataExports
{
    /// <summary>The ids this adapter makes; the guide lists only these.</summary>
    public static readonly IReadOnlyList<string> Ids =
        ["items", "customers", "suppliers", "registers", "expenses", "everything", "tally"];

    /// <inheritdoc/>
    public bool Has(string id) => Ids.Contains(id);

    /// <inheritdoc/>
    public async Task<ExportRun> ExportAsync(Session session, string id, DateOnly from, DateOnly to, string folder)
    {
        string In(string what, DateOnly a, DateOnly b) => Path.Combine(folder, ExportService.FileName(what, a, b, ExportFormat.Xlsx));
        // The masters and dues are as on the last day; the lists of vouchers cover the period.
        ExportResult done = id switch
        {
            "items" => await exports.ProductsAsync(session, to, In("Items", to, to)),
            "customers" => await exports.PartiesAsync(session, PartyKind.Customer, to, In("Customers", to, to)),
            "suppliers" => await exports.PartiesAsync(session, PartyKind.Supplier, to, In("Suppliers", to, to)),
            "registers" => await exports.RegistersAsync(session, from, to, In("Registers", from, to)),
            "expenses" => await exports.ExpensesAsync(session, from, to, In("Expenses", from, to)),
            "everything" => await exports.EverythingAsync(session, from, to, In("Everything", from, to)),
            "tally" => await exports.TallyAsync(session, new TallyExportRequest(from, to, folder)),
            _ => throw new PrilarexException("This export is not made here."),
        };
        // The notes follow the headline, so the screen says both in one line.
        var words = string.Join(" ", new[] { done.Words }.Concat(done.Notes).Where(w => w.Trim() != ""));
        return new ExportRun(done.Files, words);
    }
}
