using Prilarex.Core;

namespace Prilarex.Data.Services.Imports;

// Marg's report exports.
//
// Marg's product export is the file a product catalogue comes in
// from. The stock report is its stock at a date; the outstanding
// report, its receivables and payables.
public static class MargSpecs
{
    // Marg's stock report.
    public static readonly StockSpec Stock = new();

    // Marg's purchase book.
    public static readonly PurchaseSpec Purchases = new();

    // Marg's sales book.
    public static readonly SaleSpec Sales = new();

    /// <summary>
    /// Marg's outstanding report: receivables and payables at a date, read with the same columns
    /// the ledger exports use.
    /// </summary>
    public static readonly OutstandingSpec Outstanding = new();

    // The product export: the stock report's columns, with stock and
    // value also found under their opening names, and stock not
    // required.
    public static readonly ItemListSpec Products = new(
        "product",
        "Product Export",
        [.. StockSpec.StockColumns.Select(c => c.Field == "stock" ? c with
        {
            Aliases = [.. c.Aliases, "openingstock", "opstock",
                "openingqty", "opqty", "opening"],
            Required = false
        } : c.Field == "value" ? c with
        {
            Aliases = [.. c.Aliases, "openingvalue", "opvalue"]
        } : c)]);

    // Marg's ledger export, with the outstanding report's columns.
    public static readonly PartyListSpec Ledgers = new(
        "ledger", "Ledger Export",
        OutstandingSpec.OutstandingColumns, true);

    // Marg's plain ledger list, under the same heading.
    public static readonly PartyListSpec PartyList = new(
        "ledger_list", "Ledger Export",
        OutstandingSpec.OutstandingColumns, false);

    // The exports in stages: the reports and exports first, the plain
    // ledger list on its own after them.
    public static readonly IReadOnlyList<IReadOnlyList<ExportSpec>> Stages =
        new ExportSpec[][]
        {
            [Stock, Purchases, Sales, Ledgers, Outstanding, Products],
            [PartyList]
        };
}

// Marg's export, from an Excel file through the one field-mapping
// flow.
public sealed class MargExcelReader : ExcelExportReader
{
    // Who the export comes from, for the guidance shown.
    protected override string Software => "Marg";

    // Marg's exports, in the stages they are read in.
    protected override IReadOnlyList<IReadOnlyList<ExportSpec>> Stages => MargSpecs.Stages;

    // What Marg calls the reports to export.
    protected override string WhatToExport =>
        "In Marg, export Stock Status (or Current Stock), the Outstanding list, or "
        + "Product Export / Ledger Export (Reports › Management Report › Utilities › Data "
        + "Import/Export) to Excel, and choose that file.";

    // Marg's guidance for today's figures.
    protected override string TodaysFigures =>
        "For today's figures, export Stock Status (today's stock) and Outstanding › Party "
        + "Wise (today's dues) from Marg to Excel, and choose those files.";
}
