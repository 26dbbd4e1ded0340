using Prilarex.Data.Services.Imports;

namespace Prilarex.Presentation;

/// <summary>
/// What the Data Import / Export screen says about the old programs: the question that opens
/// the list, each program's steps out, the names the screen calls them by, and the exports
/// Melrotro Prilarex itself makes. The steps are the readers' own guidance
/// (<see cref="MargExcelReader"/>, <see cref="BusyExcelReader"/>, <see cref="TallyXmlReader"/>),
/// so the screen and the reader never tell the shop two different things.
/// </summary>
/// <param name="Question">The line above the programs' names.</param>
/// <param name="Choices">One entry for each program, in the order they are offered.</param>
/// <param name="Exports">The exports the screen lists, by the ids <see cref="IDataExports"/> knows.</param>
/// <param name="Notice">The note under the menu.</param>
/// <param name="SaveWhere">Where to save the exported files so that Find finds them.</param>
public sealed record OldSoftwareGuide(
    string Question,
    IReadOnlyList<SoftwareSteps> Choices,
    IReadOnlyList<DataExport> Exports,
    string Notice,
    string SaveWhere)
{
    /// <summary>Each program's name by its <see cref="OldSoftware"/> name, for filling in
    /// <c>{Marg}</c>, <c>{Tally}</c> and the like in an export's words.</summary>
    public IReadOnlyDictionary<string, string> Names =>
        Choices.ToDictionary(c => c.Software.ToString(), c => c.Name);

    /// <summary>The steps for the program; a program with none of its own (or none named) gets
    /// the general ones.</summary>
    public SoftwareSteps For(OldSoftware software) =>
        Choices.FirstOrDefault(c => c.Software == software) ?? General;

    /// <summary>The steps for a program the guide does not name.</summary>
    public static readonly SoftwareSteps General = new(OldSoftware.None, "Another software", "the old software",
        "Export the item list and the list of customers and suppliers to Excel or CSV.",
        [new ExportWay("Lists to Excel", [
            "In the old software, open the list of items with their stock, and export it to Excel (or CSV).",
            "Do the same for the customers and for the suppliers, with their balances.",
            "Press Enter here: the columns are matched by their headings, and you can match the rest by hand."])],
        "Export the item list again with a GST % column.");

    /// <summary>The guide the screen uses unless it is given another.</summary>
    public static readonly OldSoftwareGuide Default = new(
        "Which software were you billing in?",
        [
            new(OldSoftware.Marg, "Marg", "Marg",
                "Export the stock, the outstanding list and the masters from Marg to Excel.",
                [new ExportWay("Reports to Excel", [
                    "In Marg, export Stock Status (or Current Stock), the Outstanding list, or Product Export / Ledger Export (Reports › Management Report › Utilities › Data Import/Export) to Excel.",
                    "For today's figures, export Stock Status (today's stock) and Outstanding › Party Wise (today's dues)."])],
                "In Marg, export Product Export again with the GST % column."),
            new(OldSoftware.Busy, "Busy", "Busy",
                "Export the list of items and the list of accounts from Busy to Excel.",
                [new ExportWay("Lists of masters to Excel", [
                    "In Busy, open the list of items or of accounts (Masters › List of Masters) and export it to Excel.",
                    "For today's figures, export the item list with its closing stock (Cl. Stock) and the account list with its closing balance (Cl. Bal.)."])],
                "In Busy, export the item list again with its GST columns."),
            new(OldSoftware.Tally, "Tally", "Tally",
                "Export the masters from Tally as XML; beside them, the Trial Balance and the Stock Summary as on the cut-over date.",
                [
                    new ExportWay("Masters", ["In Tally press Alt+E (Export), choose Masters, File Format: XML (Data Interchange), and export."]),
                    new ExportWay("Balances and stock as on the cut-over date", [TallyXmlReader.TrialBalanceSteps, TallyXmlReader.StockSummarySteps]),
                ],
                "In Tally, give the stock items their GST details and export the masters again (Alt+E › Masters)."),
        ],
        [
            new("items", "Items with stock (Excel)", false),
            new("customers", "Customers with dues (Excel)", false),
            new("suppliers", "Suppliers with dues (Excel)", false),
            new("registers", "Sales, returns, purchases, receipts and payments (Excel)", true),
            new("expenses", "Expenses (Excel)", true),
            new("everything", "Everything, a sheet for each list (Excel)", true),
            new("tally", "The books for Tally (XML)", true),
        ],
        "Nothing is changed in the old software: its files are only read.",
        "Save the files in Documents, Desktop or Downloads: Find looks there.");
}
