/*
 * Contracts the presentation layer uses for shop devices and data import. A scale is read in
 * kilograms, and the label printer and cash drawer each report success as a bool. The importer
 * builds an ImportPreview from a table, a file path with an optional column mapping, or today's
 * stock, and CommitAsync writes a preview under a session.
 */
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Services.Imports;
namespace Prilarex.Presentation;

public interface IScale
{
    Task<decimal?> ReadKgAsync(CancellationToken ct = default);
}

public interface ILabelPrinter
{
    Task<bool> PrintAsync(IReadOnlyList<LabelModel> labels, LabelLayout layout, string printerName, bool choosePrinter, CancellationToken ct = default);
}

public interface ICashDrawer { Task<bool> OpenAsync(CancellationToken ct = default); }

public interface IOldSoftwareImporter
{
    Task<ImportPreview> PreviewAsync(SourceTable table);
    Task<ImportPreview> PreviewAsync(ImportKind kind, string path, Dictionary<string, int>? mapping = null);
    Task<ImportPreview> PreviewTodaysStockAsync(SourceTable table);
    /// <summary>
    /// CommitAsync takes an ImportPreview such as one produced by the PreviewAsync or
    /// PreviewTodaysStockAsync calls above.
    /// </summary>
    Task<ImportOutcome> CommitAsync(Session session, ImportPreview preview, DateOnly? cutOver, bool mastersOnly = false);
}
