/*
 * Turns an Excel or CSV report exported from older accounting software into import tables, either
 * one table of items or tables of customers and suppliers. Open reads the first 50 rows to turn
 * away supplier bill files, then replays them ahead of the remaining rows into ExportReport.Open,
 * which matches the sheet against the layouts the subclass gives in Stages. ReadTables then sends
 * the report to ItemsTable or PartyTables by the content of the matched layout. Dated marks each
 * table as holding current or year-start figures, going by the label of its quantity or balance
 * column and the report's dates. File, spreadsheet and layout failures reach the user as
 * PrilarexException messages that name the software.
 */
using System.Text.RegularExpressions;

using Prilarex.Core;

namespace Prilarex.Data.Services.Imports;

/// <summary>
/// Reads a report exported as Excel (a list of items, or a list of parties) from older accounting software.
/// What separates one program from another is its specs, handed in by the subclass.
/// </summary>
public abstract class ExcelExportReader : IOldSoftwareReader
{
    /// <summary>
    /// KindFromWords tests a text against this and SupplierWords together; "Sundry Debtors" matches
    /// only this one and so means Customers.
    /// </summary>
    private static readonly Regex CustomerWords = new(
        @"\b(sundry\s*debtors?|debtors?|customers?|receivables?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SupplierWords = new(
        @"\b(sundry\s*creditors?|creditors?|suppliers?|distributors?|payables?|vendors?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// IsBillFile needs the first cell of every non-blank row to match this, a single ASCII letter.
    /// </summary>
    private static readonly Regex OneRecordLetter = new("^[A-Za-z]$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures the number before a percent sign, so "GST 18 %" gives 18.
    /// </summary>
    private static readonly Regex Percents = new(@"([0-9]+(?:\.[0-9]+)?)\s*%", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches "GST @ 12" or "IGST@5"; a prefix such as the C in "CGST 9" leaves no word boundary
    /// before "gst", so it does not match.
    /// </summary>
    private static readonly Regex GstAt = new(
        @"\bi?gst\s*@?\s*([0-9]+(?:\.[0-9]+)?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A tax category such as "Nil Rated" or "Exempted" is read as a rate of 0.
    /// </summary>
    private static readonly Regex ZeroRated = new(
        @"\b(exempt(ed)?|nil(\s*rated)?|non[\s-]*gst)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Tested against normalized labels; such a column is read as current figures by FiguresAsOf
    /// and as not plain by IsPlain.
    /// </summary>
    private static readonly Regex ClosingLabel = new(@"^(cl|closing|current)", RegexOptions.CultureInvariant);

    /// <summary>The kind of the error raised when a list of parties does not say whether it holds customers or suppliers.</summary>
    public const string SideNotSaid = "party_side_not_said";

    /// <summary>How the software is called, for a sentence to people who already use it.</summary>
    protected abstract string Software { get; }

    /// <summary>The report layouts this software exports.</summary>
    protected abstract IReadOnlyList<IReadOnlyList<ExportSpec>> Stages { get; }

    /// <summary>What to tell the user to export from this software.</summary>
    protected abstract string WhatToExport { get; }

    /// <summary>Where this software's current figures come from, said when a file holds year-start figures.</summary>
    protected abstract string TodaysFigures { get; }

    /// <summary>
    /// Open throws PrilarexException for missing, unreadable, bill and unknown files, so each of
    /// those gives false here.
    /// </summary>
    public bool CanRead(string path)
    {
        try
        {
            var report = Open(path, out var nothingAbove);
            // A layout that is matched but holds neither items nor parties is declined, as is an
            // item list that looks typed by hand.
            return report.Spec.Content != ExportContent.Other && !IsListMadeByHand(report, nothingAbove);
        }
        catch (PrilarexException)
        {
            return false;
        }
    }

    /// <summary>
    /// True only when all of these hold: the header has only blank rows above it, the report has no
    /// dates, and it is an item list whose stock column label is neither opening nor closing.
    /// </summary>
    private static bool IsListMadeByHand(ExportReport report, bool nothingAbove) =>
        nothingAbove
        && report.DateFrom is null && report.DateTo is null
        && report.Spec.Content == ExportContent.Items && report.Columns.ContainsKey("stock")
        && IsPlain(report.Label("stock"));

    private static bool IsPlain(string label)
    {
        var normalized = ExportValues.Normalize(label);
        return !IsOpening(normalized) && !ClosingLabel.IsMatch(normalized);
    }

    public IReadOnlyList<SourceTable> Read(string path) => ReadTables(path, null);

    /// <summary>
    /// Reads a list of parties as the kind the user chose, Customers or Suppliers; anything else is an error.
    /// </summary>
    public IReadOnlyList<SourceTable> ReadAs(string path, ImportKind parties)
    {
        // A bad kind is a caller's mistake, so it is an ArgumentException and not a message for
        // the user.
        if (parties is not (ImportKind.Customers or ImportKind.Suppliers))
            throw new ArgumentException("Customers or Suppliers.", nameof(parties));
        return ReadTables(path, parties);
    }

    /// <summary>
    /// A null for parties lets the list's own title, file name or groups decide each party's side.
    /// </summary>
    private IReadOnlyList<SourceTable> ReadTables(string path, ImportKind? parties)
    {
        var report = Open(path);
        try
        {
            if (report.Spec.Content == ExportContent.Items)
                return [ItemsTable(report, path)];

            if (report.Spec.Content == ExportContent.Parties)
                return PartyTables(report, path, parties);
        }
        catch (SpreadsheetTooBigException) { throw TooBig(); }
        catch (SpreadsheetException) { throw Damaged(); }

        // Reached only when the layout fits but is neither Items nor Parties; the message names
        // the layout found.
        throw new PrilarexException(
            $"This file is {Software}'s {report.Spec.Name}, not a list of items or parties. "
            + $"Nothing has been changed. {WhatToExport}");
    }

    private PrilarexException TooBig() =>
        new($"This file is bigger than any {Software} export can be, so it is not read. "
            + $"Nothing has been changed. Choose the file you exported from {Software}.");

    private PrilarexException Damaged() =>
        new($"This file could not be opened as Excel. Nothing has been changed. "
            + $"Export it from {Software} again as Excel, then choose it here.");

    private ExportReport Open(string path) => Open(path, out _);

    private ExportReport Open(string path, out bool nothingAbove)
    {
        // Nullable so the finally closes the reader only while it still belongs here; once handed
        // to Concat it is set to null.
        System.Collections.Generic.IEnumerator<SheetRow>? rest = null;

        try
        {
            rest = Spreadsheet.ReadRows(path, 0).GetEnumerator();
            var head = new List<SheetRow>();
            // At most 50 rows are buffered, enough for the bill check and for nothingAbove.
            while (head.Count < 50 && rest.MoveNext())
                head.Add(rest.Current);

            if (IsBillFile(head))
                throw new PrilarexException(
                    "This is a bill file (one supplier's invoice), not a list of items or parties. "
                    + "Nothing has been changed. Bring it in from purchase entry, with Import supplier's bill.");

            // The buffered rows go first, so the report still sees the sheet from its first row.
            var report = ExportReport.Open(Concat(head, rest), Stages);
            // The reader now belongs to the Concat stream, which disposes it; without this the
            // finally would close it under the report.
            rest = null;
            // Only buffered rows are checked; with no rows above the header, All is true.
            nothingAbove = head.Where(r => r.Number < report.HeaderRow).All(r => r.Values.All(ExportValues.IsBlank));
            return report;
        }
        catch (SpreadsheetTooBigException) { throw TooBig(); }
        catch (SpreadsheetException) { throw Damaged(); }
        catch (ExportReportException)
        {
            // No layout in Stages fitted the sheet.
            throw new PrilarexException(
                $"This is not a {Software} list Prilarex knows. Nothing has been changed. {WhatToExport}");
        }
        catch (Exception oops) when (oops is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new PrilarexException($"Prilarex cannot find this file. Nothing has been changed. Choose the file again.");
        }
        catch (Exception oops) when (oops is IOException or UnauthorizedAccessException)
        {
            // The system's own message is kept in brackets so the cause stays visible.
            throw new PrilarexException(
                $"This file could not be opened. Nothing has been changed. Close it in Excel if it is open there, then choose it again. ({oops.Message})");
        }
        finally
        {
            rest?.Dispose();
        }
    }

    /// <summary>
    /// Because this is an iterator, its finally runs when enumeration ends or the enumerator is
    /// disposed, closing the reader.
    /// </summary>
    private static IEnumerable<SheetRow> Concat(List<SheetRow> head, System.Collections.Generic.IEnumerator<SheetRow> rest)
    {
        try
        {
            foreach (var row in head)
                yield return row;
            while (rest.MoveNext())
                yield return rest.Current;
        }
        finally
        {
            rest.Dispose();
        }
    }

    /// <summary>
    /// A bill file has one letter in the first column of every row that says something, starting with H.
    /// </summary>
    private static bool IsBillFile(List<SheetRow> head)
    {
        // A non-blank row whose first cell is empty gives "", which fails the one-letter test and
        // so rules out a bill file.
        var letters = head
            .Where(r => r.Values.Any(v => !ExportValues.IsBlank(v)))
            .Select(r => ExportValues.Text(r.Values.Length > 0 ? r.Values[0] : null) ?? "")
            .ToList();
        // Rows H, T, T, F pass; H followed by "Item" fails, as does a lone H row, since at least
        // two rows are needed.
        return letters.Count >= 2
            && letters[0].Equals("H", StringComparison.OrdinalIgnoreCase)
            && letters.All(OneRecordLetter.IsMatch)
            && letters.Skip(1).Any(f => f == "T" || f == "t" || f == "F" || f == "f");
    }

    /// <summary>
    /// Year-start tables carry the report's start date, which may be null, and the subclass's
    /// sentence on where current figures come from.
    /// </summary>
    private SourceTable Dated(SourceTable table, ExportReport report, string? field)
    {
        var (openings, openingsDate) = FiguresAsOf(report, field);

        return openings == OpeningsAsOf.Current
            ? table with { Openings = OpeningsAsOf.Current, OpeningsDate = null, CurrentFiguresFrom = "" }
            : table with { Openings = OpeningsAsOf.YearStart, OpeningsDate = openingsDate, CurrentFiguresFrom = TodaysFigures };
    }

    private static string Plain(decimal? value) => value is { } v ? ExportValues.Plain(v) : "";

    /// <summary>The same name with two spaces in it is two spellings of one name; the books keep one.</summary>
    private static string Collapse(string? text) =>
        string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Keeps ASCII digits only, so "3004 90" becomes "300490".
    /// </summary>
    private static string Digits(string? text) =>
        new((text ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>A barcode of nothing but zeros is no barcode.</summary>
    private static string Barcode(string? text)
    {
        var barcode = (text ?? "").Trim();
        // "000" gives "", while "0123" keeps its leading zero.
        return barcode.Trim('0') == "" ? "" : barcode;
    }

    /// <summary>
    /// What one piece cost: from the stock value over the quantity where the file gives both, else from a cost column.
    /// </summary>
    private static decimal? UnitCost(ExportLine line, bool fromValue)
    {
        // Stock is rounded before the zero test, so a quantity that rounds to 0 falls through to
        // the cost columns instead of dividing by zero.
        if (fromValue
            && line.Number("stock") is { } stock && Prilarex.Core.Rounding.Quantity(stock) != 0
            && line.Number("value") is { } value)
        {
            var quantity = Prilarex.Core.Rounding.Quantity(stock);
            var target = Prilarex.Core.Rounding.Money(value);
            var guess = Prilarex.Core.Rounding.UnitPrice(value / quantity);

            // the guess is tried first; then one step at a time to either side, for a price that gives back the value
            for (var step = 0; step <= 60; step++)
                foreach (var candidate in step == 0 ? new[] { guess } : [guess + step * 0.0001m, guess - step * 0.0001m])
                    if (candidate >= 0 && Prilarex.Core.Rounding.Money(quantity * candidate) == target)
                        return candidate;

            // No price within reach rounds back exactly, so the rounded quotient is kept.
            return guess;
        }

        // A zero cost counts as no cost, so the purchase price column is used instead, which may
        // be null too.
        return line.Number("cost") is { } cost && cost != 0
            ? cost
            : line.Number("purchase_price");
    }

    /// <summary>
    /// The combined rate: a GST column, CGST plus SGST, or what the tax category says.
    /// </summary>
    private static decimal? Gst(ExportLine line)
    {
        // A GST column wins over CGST and SGST; CGST 9 and SGST 9 with no GST column give 18.
        if (line.Number("gst") is { } gst)
            return gst;

        if (line.Number("cgst") is { } cgst && line.Number("sgst") is { } sgst)
            return cgst + sgst;

        return TaxCategoryRate(line.Text("tax_category"));
    }

    /// <summary>
    /// The rate a tax category names, such as „5%", „GST @ 12" or „Exempt"; none where it names no rate or more than one.
    /// </summary>
    public static decimal? TaxCategoryRate(string? text)
    {
        // Blank text names no rate.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Where the whole text reads as a percentage to ExportValues.TryPercent, that rate is
        // taken as it is.
        if (ExportValues.TryPercent(text, out var whole) && whole is { } rate)
            return rate;

        var percents = Percents.Matches(text);

        // "5% / 12%" gives null, "GST @ 5%" gives 5 through the percent test, "GST @ 12" gives 12,
        // and "Exempt" gives 0; a stated rate is always tried before the zero-rated words.
        return
            percents.Count > 1 ? null :
            percents.Count == 1 ? decimal.Parse(percents[0].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) :
            GstAt.Matches(text) is [var gst] ? decimal.Parse(gst.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) :
            GstAt.Matches(text).Count > 1 ? null :
            ZeroRated.IsMatch(text) ? 0m :
            null;
    }

    private SourceTable ItemsTable(ExportReport report, string path)
    {
        var columns = report.Columns;
        // A cost is worked out from stock and value only when both are opening columns or neither
        // is, so a year-start quantity is never divided into a current value.
        var takesValue = columns.ContainsKey("stock") && columns.ContainsKey("value")
            && IsOpening(report.Label("stock")) == IsOpening(report.Label("value"));
        var takesCost = takesValue || columns.ContainsKey("cost") || columns.ContainsKey("purchase_price");
        var takesGst = columns.ContainsKey("gst") || (columns.ContainsKey("cgst") && columns.ContainsKey("sgst"))
            || columns.ContainsKey("tax_category");

        var rows = new List<Dictionary<string, string>>();

        foreach (var line in report.Lines())
        {
            // "_row" keeps the sheet row as an invariant-culture number; names are collapsed so
            // spacing variants match.
            var row = new Dictionary<string, string> { ["_row"] = line.Row.ToString(System.Globalization.CultureInfo.InvariantCulture), ["name"] = Collapse(line.Text("name")) };

            // Output keys differ from column keys (code to sku, group to category, company to
            // brand), and a field is added only when its column exists, so an absent column is
            // absent, not blank.
            if (columns.ContainsKey("code")) row["sku"] = line.Text("code") ?? "";

            if (columns.ContainsKey("barcode")) row["barcode"] = Barcode(line.Text("barcode"));

            if (columns.ContainsKey("group")) row["category"] = line.Text("group") ?? "";
            if (columns.ContainsKey("company")) row["brand"] = line.Text("company") ?? "";
            if (columns.ContainsKey("rack")) row["rack"] = line.Text("rack") ?? "";

            // Trailing dots are dropped, so "Nos." becomes "Nos".
            if (columns.ContainsKey("unit"))
                row["unit"] = (line.Text("unit") ?? "").TrimEnd('.').Trim();

            if (columns.ContainsKey("sale_price")) row["sale"] = Plain(line.Number("sale_price"));
            if (columns.ContainsKey("mrp")) row["mrp"] = Plain(line.Number("mrp"));
            if (takesCost) row["cost"] = Plain(UnitCost(line, takesValue));
            if (takesGst) row["gst"] = Plain(Gst(line));
            if (columns.ContainsKey("cess")) row["cess"] = Plain(line.Number("cess"));

            if (columns.ContainsKey("hsn")) row["hsn"] = Digits(line.Text("hsn"));
            if (columns.ContainsKey("reorder")) row["reorder"] = Plain(line.Number("reorder"));
            if (columns.ContainsKey("stock")) row["stock"] = Plain(line.Number("stock"));

            rows.Add(row);
        }

        var figures = new Dictionary<string, decimal>();
        // The footer's stock value becomes a figure for the table alongside the rows.
        if (report.Footer.TryGetValue("value", out var stockValue))
            figures["stock_value"] = Prilarex.Core.Rounding.Money(stockValue);

        var table = new SourceTable(ImportKind.Items, Path.GetFileName(path), SourceName(report, path, "stock"), rows,
            [.. report.Problems, .. FooterProblems(report)], figures);
        // Without a stock column the table counts as current figures.
        return Dated(table, report, columns.ContainsKey("stock") ? "stock" : null);
    }

    /// <summary>
    /// Each footer total the report finds to differ from the sum of its rows becomes a problem on
    /// the footer row.
    /// </summary>
    private IEnumerable<ImportProblem> FooterProblems(ExportReport report) =>
        report.CheckFooter().Select(f => new ImportProblem(report.FooterRow, f.Total,
            ExportValues.Plain(f.Shown),
            $"{Software}'s own total of {report.Label(f.Total)} is {ExportValues.Plain(f.Shown)}, but the rows above it add up to {ExportValues.Plain(f.Computed)}. A row may be missing from the file: export it again from {Software}."));

    /// <summary>
    /// Customers or Suppliers where the words say one of them and not the other.
    /// </summary>
    private static ImportKind? KindFromWords(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var customer = CustomerWords.IsMatch(text);
        var supplier = SupplierWords.IsMatch(text);
        // Text naming both sides, such as "Debtors and Creditors", or neither, gives null.
        return customer != supplier ? customer ? ImportKind.Customers : ImportKind.Suppliers : null;
    }

    /// <summary>
    /// Blank becomes null, so the ??= in PartyTables keeps looking in later rows for the same
    /// party.
    /// </summary>
    private static string? NotEmpty(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static string DrCr(decimal balance)
    {
        var rounded = Prilarex.Core.Rounding.Money(balance);
        if (rounded == 0)
            return "0";
        // 1234.5 gives "1234.50 Dr", -80 gives "80.00 Cr", and anything rounding to zero gives
        // "0".
        return (rounded > 0 ? rounded : -rounded).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            + (rounded > 0 ? " Dr" : " Cr");
    }

    /// <param name="owner">What the user said the file is, if anything.</param>
    private IReadOnlyList<SourceTable> PartyTables(ExportReport report, string path, ImportKind? owner)
    {
        var columns = report.Columns;
        var hasGroup = columns.ContainsKey("group");
        var hasBalance = columns.ContainsKey("balance") || columns.ContainsKey("debit") || columns.ContainsKey("credit");
        // The first balance column found is the one whose label FiguresAsOf reads for the tables'
        // date.
        var balanceField = columns.ContainsKey("balance") ? "balance" : columns.ContainsKey("debit") ? "debit"
            : columns.ContainsKey("credit") ? "credit" : null;
        // The user's choice first, then the title, then the file name with non-letters as spaces
        // ("Sundry-Debtors" reads as "Sundry Debtors"), then title rows mentioning "sundry".
        var side = owner ?? KindFromWords(report.Title)
            ?? KindFromWords(Regex.Replace(Path.GetFileNameWithoutExtension(path), @"[^A-Za-z]+", " "))
            ?? KindFromWords(string.Join(" ", report.TitleRows.Where(t => t.Contains("sundry", StringComparison.OrdinalIgnoreCase))));
        // With a group column each row can say its own side, so only a list with neither is
        // refused; SideNotSaid marks this case apart from other errors.
        if (!hasGroup && side is null)
            throw new PrilarexException(
                $"This {Software} list does not say whether it lists customers (debtors) or suppliers (creditors). Nothing has been changed. Say which it is, then choose the file again.",
                code: SideNotSaid);

        // Parties are keyed by side and lower-cased name, so "Ram Traders" twice under one side
        // merges into one; order keeps first-seen order.
        var parties = new Dictionary<(ImportKind Side, string Key), Party>();
        var order = new List<(ImportKind Side, string Key)>();
        var problems = new List<ImportProblem>();

        foreach (var line in report.Lines())
        {
            var name = Collapse(line.Text("party"));
            ImportKind? whose = side;

            // A non-empty group cell sets the row's side even where the user chose one.
            if (hasGroup && line.Text("group") is { Length: > 0 } groupName)
            {
                whose = KindFromWords(groupName);

                if (whose is null)
                {
                    problems.Add(new ImportProblem(line.Row, "group", groupName,
                        $"{name} is in the group \"{groupName}\", not Sundry Debtors or Sundry Creditors, so it is not a customer or a supplier: left out."));
                    continue;
                }
            }

            if (whose is not { } sideOfParty)
            {
                problems.Add(new ImportProblem(line.Row, "group", "",
                    $"{name}: the list does not say whether this is a customer or a supplier, so it is left out."));
                continue;
            }

            var key = (sideOfParty, name.ToLowerInvariant());

            if (!parties.TryGetValue(key, out var party))
            {
                // The first row and first spelling of a name are the ones kept.
                parties[key] = party = new Party(line.Row, name);
                order.Add(key);
            }

            // Balances of merged rows add up; for each other field the first non-empty value wins.
            party.Balance += line.Number("balance") ?? 0;
            party.Mobile ??= NotEmpty(line.Text("mobile"));
            party.Gstin ??= NotEmpty(line.Text("gstin"));
            party.Address ??= NotEmpty(line.Text("address"));
            party.State ??= NotEmpty(line.Text("state"));
            party.Limit ??= line.Number("limit");
        }

        // Row problems are sorted by row, and footer problems follow after them.
        var found = report.Problems
            .Concat(problems).OrderBy(p => p.Row)
            .Concat(FooterProblems(report))
            .ToList();

        var tables = new List<SourceTable>();
        foreach (var kind in new[] { ImportKind.Customers, ImportKind.Suppliers })
        {
            var these = order.Where(o => o.Side == kind).ToList();
            // An empty kind is skipped, except where the list has no group column and its side is
            // this kind; then an empty table is still returned.
            if (these.Count == 0 && (hasGroup || side != kind))
                continue;

            // Supplier balances are negated unless the report marks signs itself, so an unmarked
            // 500 becomes "500.00 Cr".
            var signOfBalance = kind == ImportKind.Suppliers && !report.MarkedSign ? -1m : 1m;

            var rows = new List<Dictionary<string, string>>();
            foreach (var key in these)
            {
                var p = parties[key];
                var row = new Dictionary<string, string> { ["_row"] = p.Row.ToString(System.Globalization.CultureInfo.InvariantCulture), ["name"] = p.Name };
                if (hasBalance)
                    row["balance"] = DrCr(signOfBalance * p.Balance);
                if (columns.ContainsKey("mobile")) row["phone"] = p.Mobile ?? "";
                if (columns.ContainsKey("address")) row["address"] = p.Address ?? "";
                if (columns.ContainsKey("gstin"))
                    row["gstin"] = (p.Gstin ?? "").Replace(" ", "").ToUpperInvariant();
                if (columns.ContainsKey("state")) row["state"] = p.State ?? "";
                if (columns.ContainsKey("limit")) row["limit"] = Plain(p.Limit);
                rows.Add(row);
            }

            var figures = new Dictionary<string, decimal>();
            // Only a list without a group column has a footer for one side; an unmarked supplier
            // footer of 500 gives creditors 500, and a marked footer of -500 gives 500 as well.
            if (!hasGroup && report.Footer.TryGetValue("balance", out var balance))
            {
                if (kind == ImportKind.Customers)
                    figures["debtors"] = Prilarex.Core.Rounding.Money(signOfBalance * balance);
                else
                    figures["creditors"] = Prilarex.Core.Rounding.Money(-(signOfBalance * balance));
            }

            // Problems go only on the first table, so they are reported once.
            tables.Add(Dated(new SourceTable(kind, Path.GetFileName(path), SourceName(report, path, "balance"), rows,
                tables.Count == 0 ? found : [], figures), report, balanceField));
        }

        // Reached when a grouped list has no row in a debtors or creditors group.
        return tables.Count > 0
            ? tables
            : throw new PrilarexException($"This {Software} list has no customers or suppliers in it (no Sundry Debtors or Sundry Creditors). Nothing has been changed. {WhatToExport}");
    }

    private string SourceName(ExportReport report, string path, string valueField)
    {
        // Any extension other than .csv, in any case, is called Excel.
        var kind = Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? "CSV" : "Excel";
        var name = $"{Software} {report.Spec.Name} ({kind})";

        // The name says so when the figures come from an opening column, quoting that column's
        // label.
        if (report.Columns.ContainsKey(valueField) && IsOpening(report.Label(valueField)))
            name += $", {(valueField == "stock" ? "stock" : "balances")} from its {report.Label(valueField)} column";

        return name;
    }

    /// <summary>An opening column: its label starts with „op".</summary>
    private static bool IsOpening(string label) => ExportValues.Normalize(label).StartsWith("op", StringComparison.Ordinal);

    /// <summary>
    /// Tried in order: no field means current; an opening label means year-start from DateFrom; a
    /// closing label means current; a stock or outstanding layout with only an end date means
    /// current; anything else is year-start with no date.
    /// </summary>
    private static (OpeningsAsOf, DateOnly?) FiguresAsOf(ExportReport report, string? field)
    {
        if (field is null)
            return (OpeningsAsOf.Current, null);

        var label = ExportValues.Normalize(report.Label(field));

        if (IsOpening(label))
            return (OpeningsAsOf.YearStart, report.DateFrom);

        if (ClosingLabel.IsMatch(label))
            return (OpeningsAsOf.Current, null);

        if (report.DateTo is not null && report.DateFrom is null && report.Spec is StockSpec or OutstandingSpec)
            return (OpeningsAsOf.Current, null);

        return (OpeningsAsOf.YearStart, null);
    }

    /// <summary>
    /// Gathers the rows for one name and side; Row and Name come from the first of them.
    /// </summary>
    private sealed class Party
    {
        public Party(int row, string name) { Row = row; Name = name; }
        public int Row { get; }
        public string Name { get; }
        public decimal Balance { get; set; }
        public string? Mobile { get; set; }
        public string? Gstin { get; set; }
        public string? Address { get; set; }
        public string? State { get; set; }
        public decimal? Limit { get; set; }
    }
}

/// <summary>A file that fits none of the report layouts.</summary>
public sealed class ExportReportException(string message, string? kind = null, IReadOnlyList<string>? missing = null) : Exception(message)
{
    public string? Kind { get; } = kind;
    /// <summary>
    /// Never null: an empty list when none is given.
    /// </summary>
    public IReadOnlyList<string> Missing { get; } = missing ?? [];
}
