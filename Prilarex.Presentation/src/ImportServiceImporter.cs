using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Services.Imports;

namespace Prilarex.Presentation;

/// <summary>
/// The import screen's <see cref="IOldSoftwareImporter"/> over the shop's own
/// <see cref="ImportService"/>: the screen previews and commits through this, so a test or the
/// counter can hand it another importer.
/// </summary>
public sealed class ImportServiceImporter(ImportService imports) : IOldSoftwareImporter
{
    /// <summary>Checks a table an old program's export was read into.</summary>
    public Task<ImportPreview> PreviewAsync(SourceTable table) => imports.PreviewAsync(table);

    /// <summary>Checks a plain list of the kind, with the columns matched as given.</summary>
    public Task<ImportPreview> PreviewAsync(ImportKind kind, string path, Dictionary<string, int>? mapping = null)
        => imports.PreviewAsync(kind, path, mapping);

    /// <summary>Checks a list of today's stock for the items already brought in.</summary>
    public Task<ImportPreview> PreviewTodaysStockAsync(SourceTable table) => imports.PreviewTodaysStockAsync(table);

    /// <summary>Brings the checked rows in; the cut-over date is the day the openings stand on.</summary>
    public Task<ImportOutcome> CommitAsync(Session session, ImportPreview preview, DateOnly? cutOver, bool mastersOnly = false)
        => imports.CommitAsync(session, preview, cutOver, mastersOnly);
}
