using System.Globalization;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Services.Exports;
using Prilarex.Data.Services.Imports;

namespace Prilarex.Presentation;

/// <summary>
/// What the stock and the party balances look like once a folder of export
/// files has been checked, and the rules for bringing them in.
///
/// The stock check and the jump start both ask the shop owner the same
/// questions, so they share this wording.  Reading is done by
/// <see cref="ImportService"/> and <see cref="OldSoftwareReaders"/>.
/// </summary>
public static class ImportCheck
{
    public const string StockValue = "stock_value";
    public const string Debtors = "debtors";
    public const string Creditors = "creditors";
    public const string OpeningDifferenceLabel = "Difference in opening balances";

    /// <summary>What the import box says when the file changes nothing.</summary>
    public const string ImportedBefore =
        "This exact file was imported before: importing it again changes nothing.";

    /// <summary>What a list shows while Melrotro Prilarex cannot yet read its columns.</summary>
    public const string MatchColumns = "F6: say which column is which.";

    /// <summary>How a supplier's bill is named as a source.</summary>
    public const string SupplierBillSource = "A supplier's bill";
    public const string SupplierBillQuestion = "This is a supplier's bill. Open it in Purchase entry (Alt+I)?";
    /// <summary>How today's stock for items already kept is named as a source.</summary>
    public const string TodaysStockSource = "today's stock for items already in Melrotro Prilarex";
    /// <summary>The route a supplier's bill is handed on with.</summary>
    public const string PurchaseBillRoute = "purchase-bill:";

    /// <summary>The question that opens <see cref="AskPartiesWords"/> and <see cref="AskPartiesLine"/>.</summary>
    public const string CustomersOrSuppliers = "Customers or suppliers?";

    /// <summary>What the check asks of a list of parties that does not say which side it is.</summary>
    public const string AskPartiesWords =
        $"{CustomersOrSuppliers} The file does not say. F4: once for Customers, twice for Suppliers. Nothing in it is imported until you say.";

    private const string NoColumn = "The file has no ";
    /// <summary>What the check says beside the rows of a list of suppliers: a bare figure is read as what the shop owes them.</summary>
    public const string PlainSupplierFigures =
        "A plain figure on a suppliers' list is read as what the shop owes them; write Dr in the file for an advance.";

    /// <summary>
    /// What the counts on the preview windows talk about: stock for an
    /// items list, balances for the other kinds.
    /// </summary>
    public static string YearStartWords(ImportKind kind) => kind == ImportKind.Items ? "The stock in this list is the year's start, not today's." : "The balances in this list are the year's start, not today's.";

    public static string AskPartiesLine(string fileName) => $"{CustomersOrSuppliers} {fileName} does not say. Highlight it (↑ ↓) and press F4: once for Customers, twice for Suppliers. Nothing in it is imported until you say.";

    public static string KindName(ImportKind k) => k switch { ImportKind.Items => "Items", ImportKind.Customers => "Customers", ImportKind.Suppliers => "Suppliers", _ => "Bank statement" };

    /// <summary>The same four sources, said as the thing a file is (<see cref="KindName"/> is what its sheet is called inside one).</summary>
    public static string ListName(ImportKind k) => k switch { ImportKind.Items => "A list of items", ImportKind.Customers => "A list of customers", ImportKind.Suppliers => "A list of suppliers", _ => "A bank statement" };

    /// <summary>
    /// Counts are shown in the Indian digit grouping the rest of the screen
    /// uses, so 124448 is 1,24,448 here too.
    /// </summary>
    static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// The grouping comes from the en-IN culture, which groups by three and then by two: 124448
    /// becomes 1,24,448. Exactly 1 takes the singular, and 0 takes the plural.
    /// </summary>
    public static string Of(int n, string one, string many) => n == 1 ? $"1 {one}" : $"{n.ToString("#,##,##0", India)} {many}";

    /// <summary>How many there are: "1 item", "1,24,448 customers".</summary>
    public static string Rows(ImportKind k, int n) => k switch { ImportKind.Items => Of(n, "item", "items"), ImportKind.Customers => Of(n, "customer", "customers"), ImportKind.Suppliers => Of(n, "supplier", "suppliers"), _ => Of(n, "bank line", "bank lines") };

    /// <summary>How many rows a plain list has; a bank statement's are plain lines.</summary>
    public static string ListRows(ImportKind k, int n) => k switch { ImportKind.Items => Of(n, "item", "items"), ImportKind.Customers or ImportKind.Suppliers => Rows(k, n), _ => Of(n, "line", "lines") };

    public static string Format(string path)
        => Path.GetExtension(path).ToLowerInvariant() switch { ".xls" or ".xlsx" => "Excel", ".csv" => "CSV", ".xml" => "XML", var e when e.Length > 1 => e[1..].ToUpperInvariant(), _ => "file" };

    // ---------------------------------------------------------------
    // Reading what is found: one line each, for the lists on screen.
    // ---------------------------------------------------------------

    /// <summary>
    /// A source's name, led by the old program's own name where the guide
    /// gives one and the source does not already start with it.
    /// </summary>
    public static string Named(OldSoftwareGuide guide, OldSoftware? software, string source)
    {
        // Tally is left out, and so is a guide with no name or a blank name for the program. The
        // source is then returned unchanged.
        if (software is not { } s || s == OldSoftware.Tally || !guide.Names.TryGetValue(s.ToString(), out var name) || name.Trim() == "")
            return source;
        // The name is not added when the source already starts with it, so it is never said twice.
        return source.StartsWith(name, StringComparison.OrdinalIgnoreCase) ? source : name + " " + source;
    }

    /// <summary>
    /// What one file is, said in the shop's own words.
    ///
    /// A bill of a supplier's is said as what Melrotro Prilarex proposes to do with it —
    /// Purchase entry opens with what it records.
    /// </summary>
    public static string Describe(FileLook l, OldSoftwareGuide guide)
    {
        // A bill is named before anything else, because Look never reads one.
        if (l.File.SupplierBill) return $"A supplier's bill ({Format(l.File.Path)}): Alt+I opens it in Purchase entry";
        if (l.TallyReport is { } index)
        {
            var title = index is TallyExport.TrialBalance ? "Trial Balance" : "Stock Summary";
            var said = index is TallyExport.TrialBalance ? "each party's balance" : "each item's stock";
            var reader = l.File.Reader?.Software;
            return $"{Named(guide, reader, title + " (" + Format(l.File.Path) + ")")}: {said} on the report's date. "
                + $"Tick it with {guide.For(reader ?? OldSoftware.Tally).Name}'s masters export (Space): they are read together.";
        }
        // Trouble comes before tables: a failed read has no tables to count.
        if (l.Trouble is not null) return l.Trouble;
        if (l.Tables is { Count: > 0 } tables) return string.Join("; ", tables.Select(t => $"{Named(guide, l.File.Reader?.Software, t.Source)}: {Rows(t.Kind, t.Rows.Count)}"));
        // Tables that were read but came back empty are said as such, and not as an unread export.
        if (l.Tables is not null) return $"An export with nothing in it ({Format(l.File.Path)})";
        if (l.File.Reader is { } via) return Named(guide, via.Software, "export (" + Format(l.File.Path) + ")");
        if (l.File.AskParties) return $"{CustomersOrSuppliers} A list of parties ({Format(l.File.Path)}): {Of(l.Rows, "party", "parties")}. The check asks which.";

        return l.File.Kind is { } k
            ? $"{ListName(k)} ({Format(l.File.Path)}): {ListRows(k, l.Rows)}"
            : Format(l.File.Path) + ": no column Melrotro Prilarex knows. The check asks which column is which.";
    }

    /// <summary>
    /// A row in a list of its own: the owner's name for it, else "Row N".
    /// </summary>
    public static string RowName(ImportRowResult r) => r.Values.GetValueOrDefault("name", "") is { Length: > 0 } n ? n : $"Row {r.RowNo}";

    /// <summary>
    /// A new item with no GST rate: held back, because an item with no GST
    /// would go in with a placeholder the owner must not live with.
    /// </summary>
    public static bool NoGst(ImportKind kind, ImportRowResult r) => kind == ImportKind.Items && r.Action == "create" && (!r.Values.TryGetValue("gst", out var gst) || gst.Trim() == "");

    /// <summary>
    /// Which rows Melrotro Prilarex brings in when a list is imported: those with no
    /// error and, for items, a GST rate.
    /// </summary>
    public static ImportPreview Keep(ImportPreview p) => p with { Rows = p.Rows.Where(r => r.Errors.Count == 0 && r.Action != "error" && !NoGst(p.Kind, r)).ToList() };

    /// <summary>
    /// Whether a preview carries any amounts for the opening balances.
    /// </summary>
    public static bool HasOpenings(ImportPreview p) => p.Kind switch
    {
        ImportKind.Items => p.Rows.Any(r => r.Action is "create" or "stock" or "lot" && Amount(r.Values, "stock") > 0),
        ImportKind.Customers or ImportKind.Suppliers => p.Rows.Any(r => r.Action == "create" && Amount(r.Values, "balance") != 0),
        _ => false,
    };

    /// <summary>
    /// How many rows came in as MRP lots of an item.
    ///
    /// Returns (rows, items) — the number of rows that took part, and
    /// how many distinct items they were lots of.  (0, 0) when none did.
    /// </summary>
    public static (int Rows, int Items) Merged(CheckedTable t)
    {
        var p = t.ToImport;
        if (p is null) return (0, 0);
        var groups = p.Rows.Where(r => r.Action == "lot").GroupBy(r => r.LotOf).ToList();
        // Each group is the lot rows of one item, plus the row they were merged into, hence the
        // +1. For example, 98 lot rows spread over 113 items count as 98 + 113 = 211 rows into 113
        // items.
        return (groups.Sum(g => g.Count() + 1), groups.Count);
    }

    /// <summary>
    /// " · Merged as MRP lots: 211 rows into 113 items", or "" when no rows
    /// were merged.
    /// </summary>
    public static string MergedCount(CheckedTable t)
    {
        var (rows, items) = Merged(t);
        return rows == 0 ? "" : $" · Merged as MRP lots: {rows} rows into {items} item{(items == 1 ? "" : "s")}";
    }

    /// <summary>
    /// The notes on the items that had lots merged into them, for the window
    /// to say beside the rows.  Empty when nothing was merged.
    /// </summary>
    public static IReadOnlyList<string> MergedLines(CheckedTable t)
    {
        var p = t.ToImport;
        if (p is null) return [];
        var lots = p.Rows.Where(r => r.Action == "lot").Select(r => r.LotOf).ToHashSet();
        // The item rows that lots were merged into are found by their RowNo, which is the LotOf of
        // at least one lot row.
        return p.Rows.Where(r => r.Action is "create" or "stock" && lots.Contains(r.RowNo))
            .Select(r => $"Row {r.RowNo}: {r.Note}")
            .ToList();
    }

    /// <summary>
    /// What a line of a preview says, for the shop's screen rather than for
    /// Melrotro Prilarex: "Column 'gst' not mapped" becomes "The file has no gst column",
    /// and a line led by a field's key is led by its label instead.
    /// </summary>
    public static string Plain(ImportKind kind, string message)
    {
        if (message.StartsWith("Column '", StringComparison.Ordinal) && message.EndsWith("' not mapped", StringComparison.Ordinal))
            return NoColumn + message[8..^12] + " column";

        // Only a key followed by ":" or a space counts. That keeps one key from matching the start
        // of a longer key or of an ordinary word.
        foreach (var f in ImportService.Fields[kind])
            if (message.StartsWith(f.Key + ":", StringComparison.Ordinal) || message.StartsWith(f.Key + " ", StringComparison.Ordinal))
                return f.Label + message[f.Key.Length..];

        return message;
    }

    /// <summary>
    /// The rows Melrotro Prilarex could not bring in, for the import window to name:
    /// the reader's own errors first, then each refused row, grouped when a
    /// reason is the same for more than three of them.
    /// </summary>
    public static IReadOnlyList<string> ErrorLines(CheckedTable t)
    {
        List<(int Row, string? Name, string Message)> lines = [];
        // The reader's own errors have no row name, so they print as "Row N: message".
        if (t.Table is { } source) lines.AddRange(source.Problems.Where(p => p.Kind == ProblemKind.Error).Select(p => (p.Row, (string?)null, p.Message)));

        if (t.Preview is { } pv)
        {
            foreach (var r in pv.Rows.Where(r => r.Errors.Count > 0))
            {
                var errors = r.Errors.Select(e => Plain(pv.Kind, e)).ToList();
                // A missing column already explains why its field is empty.
                var missing = errors.Where(e => e.StartsWith(NoColumn, StringComparison.Ordinal) && e.EndsWith(" column", StringComparison.Ordinal))
                    .Select(e => e[NoColumn.Length..^" column".Length] + " is empty").ToHashSet();
                // An "X is empty" line is dropped only when the same row also says the file has no
                // X column, so a missing column is reported once and not twice.
                errors.RemoveAll(missing.Contains);
                lines.Add((r.RowNo, r.Values.GetValueOrDefault("name", "") is { Length: > 0 } n ? n : null, string.Join("; ", errors)));
            }
        }

        List<string> refused = [];
        foreach (var g in lines.GroupBy(l => l.Message))
        {
            var n = g.Count();
            // More than three rows refused for the same reason are folded into one line naming at
            // most five row numbers. For example, 7 rows give "7 rows (2, 4, 9, 11, 15, …):
            // reason"; three or fewer are listed one by one with their names.
            if (n > 3)
                refused.Add($"{n} rows ({string.Join(", ", g.Take(5).Select(x => x.Row))}{(n > 5 ? ", …" : "")}): {g.Key}");
            else
                refused.AddRange(g.Select(l => $"Row {l.Row}: {(l.Name is not null ? l.Name + ": " : "")}{l.Message}"));
        }

        return refused;
    }

    private static decimal Amount(Dictionary<string, string> v, string key)
        => ImportService.TryAmount(v.GetValueOrDefault(key, ""), out var d) ? d : 0m;

    /// <summary>
    /// How many errors the reader found in a table.
    /// </summary>
    public static int ErrorCount(SourceTable? t) => t?.Problems.Count(p => p.Kind == ProblemKind.Error) ?? 0;

    /// <summary>
    /// The notes beside a table: the plain-supplier-figures line where it
    /// applies, then the reader's own notices — bar the difference in opening
    /// balances, which is shown among the totals.  A table read as today's
    /// stock gets no notices.
    /// </summary>
    public static IReadOnlyList<string> NoteLines(CheckedTable t)
    {
        List<string> summary = [];
        if (t.Preview is { } pv && ImportService.PlainSupplierFigures(pv)) summary.Add(PlainSupplierFigures);
        // A table read as today's stock keeps only the supplier-figures line, and none of the
        // reader's notices.
        if (t.Table is not { } table || t.TodaysStock) return summary;
        var difference = DifferenceNote(table);
        // The difference note is left out by reference, because it is shown among the totals.
        return [.. summary, .. table.Problems.Where(n => n.Kind == ProblemKind.Note && !ReferenceEquals(n, difference)).Select(n => n.Message)];
    }

    /// <summary>
    /// The note a table carries for the difference in its opening balances,
    /// or null when it has none.
    /// </summary>
    public static ImportProblem? DifferenceNote(SourceTable? t)
        => t?.Problems.FirstOrDefault(p => p.Field == "opening_difference");

    /// <summary>
    /// Whether any row of the table opens something — for the confirmation
    /// to name once, rather than counting per row.
    /// </summary>
    public static bool HasOpeningFigures(SourceTable t) => t.Kind switch
    {
        ImportKind.Items => t.Rows.Any(r => Amount(r, "stock") > 0),
        ImportKind.Customers or ImportKind.Suppliers => t.Rows.Any(r => Amount(r, "balance") != 0),
        _ => false,
    };

    /// <summary>
    /// One of Tally's two reports without the other would put the balances
    /// and the stock on two different days, so it is said and nothing read.
    /// Null unless the masters export comes with exactly one of them.
    /// </summary>
    public static string? TallyHalfSet(IReadOnlyCollection<TallyExport> kinds, string software)
        => kinds.Contains(TallyExport.Masters) && kinds.Contains(TallyExport.TrialBalance) != kinds.Contains(TallyExport.StockSummary)
            ? $"Tick both {software} reports (Trial Balance and Stock Summary) with the masters export, or neither. With one alone, the balances and the stock would be of two different days. Nothing was read."
            : null;

    /// <summary>
    /// Whether the file also wants the books' own date, for saying
    /// what its stock and its balances are as on: only for a file that opens
    /// something and names no date at all.
    /// </summary>
    public static bool NeedsBooksFrom(SourceTable? t)
        => t is { Openings: OpeningsAsOf.YearStart, OpeningsDate: null } && HasOpeningFigures(t);

    /// <summary>
    /// What a row's stock is worth: the quantity times the cost price, or its
    /// selling price (else its MRP) where there is no cost.
    /// </summary>
    public static decimal StockValueOf(Dictionary<string, string> v)
    {
        var qty = Rounding.Quantity(Amount(v, "stock"));
        // Zero or negative stock is worth nothing, so it adds nothing to the stock value.
        if (qty <= 0) return 0;
        var rate = Rounding.UnitPrice(Amount(v, "cost"));
        // The fallback is the sale price when above zero, else the MRP. For example, 4 units with
        // no cost and a sale price of 25 are worth 100.
        if (rate <= 0) rate = Rounding.UnitPrice(Amount(v, "sale") > 0 ? Amount(v, "sale") : Amount(v, "mrp"));
        return Rounding.Money(qty * rate);
    }

    /// <summary>
    /// The money the imports would place if brought in as they stand —
    /// stock value, debtors and creditors — beside the totals the old
    /// program's own reports give for the same, and the difference in
    /// opening balances where the reports show one.
    /// </summary>
    public static IReadOnlyList<TotalLine> Totals(IEnumerable<CheckedTable> tables)
    {
        var all = tables.ToList();
        // What the file's rows place, with only the grand lines the old
        // book can speak to.
        var prilarex = new Dictionary<string, decimal> { [StockValue] = 0m, [Debtors] = 0m, [Creditors] = 0m };
        var shown = new HashSet<string>();
        foreach (var ok in all.Where(t => t.ToImport is not null))
            foreach (var (key, amount) in ImportService.Totals(ok.ToImport!))
                if (prilarex.ContainsKey(key)) { shown.Add(key); prilarex[key] += amount; }

        // The old book's own totals, each table counted once.
        var old = all.Where(t => t.Table is not null).Select(t => t.Table!).Distinct<SourceTable>(ReferenceEqualityComparer.Instance)
            .SelectMany(t => t.SourceTotals).GroupBy(x => x.Key).ToDictionary(g => g.Key, g => g.Sum(x => x.Value));

        // A total is listed when the rows place it or the old reports give it. A missing old
        // figure is null, not zero, so "not given" stays apart from "given as nothing".
        List<TotalLine> lines = new[] { (StockValue, "Stock value"), (Debtors, "Customers owe the shop (debtors)"), (Creditors, "The shop owes suppliers (creditors)") }
            .Where(x => shown.Contains(x.Item1) || old.ContainsKey(x.Item1))
            .Select(x => new TotalLine(x.Item1, x.Item2, prilarex[x.Item1], old.TryGetValue(x.Item1, out var o) ? o : null))
            .ToList();

        // A difference is shown only when the old reports give one that is not zero. Its own
        // figure is 0 and it is marked ShownOnly, because the rows place nothing for it.
        if (old.TryGetValue("opening_difference", out var gap) && gap != 0)
            lines.Add(new TotalLine("opening_difference", OpeningDifferenceLabel, 0m, gap) { ShownOnly = true, Words = all.Select(t => DifferenceNote(t.Table)?.Message).FirstOrDefault(m => m is not null) ?? "" });

        return lines;
    }

    /// <summary>
    /// Whether a file has one of the extensions exports are saved with:
    /// CSV, Excel or XML.
    /// </summary>
    static bool Exported(string f) => f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
        || f.EndsWith(".xls", StringComparison.OrdinalIgnoreCase)
        || f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
        || f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Classifies one file: a bill of a supplier's, one of Melrotro Prilarex's own
    /// list exports, an old program's export, or else a plain list of the
    /// kind it was found as.
    /// </summary>
    public static FoundFile Classify(string path, DateTime modified, ImportKind? kind, OldSoftwareReaders readers) =>
        readers.IsSupplierBill(path) ? new FoundFile(path, modified, null, null, true, false, false)
          : ExportService.ListKind(path) is { } exported ? new FoundFile(path, modified, exported, null, false, true, false)
          : readers.For(path) is { } reader ? new FoundFile(path, modified, null, reader, false, false, false)
          : new FoundFile(path, modified, kind, null, false, false, false);

    /// <summary>
    /// Whether a found file is offered: not if it is in the shop's export
    /// folder, unless it is one of Melrotro Prilarex's own lists, or the folder
    /// is not set or cannot be read as a path.
    /// </summary>
    public static bool Offered(FoundFile f, string exportFolder)
    {
        // Melrotro Prilarex's own lists are always offered, even from the export folder. So is every file
        // when no export folder is set.
        if (f.PrilarexList || string.IsNullOrWhiteSpace(exportFolder)) return true;
        try
        {
            // The trailing separator, so that "…/Melrotro Prilarex exports" and
            // "…/Melrotro Prilarex exports two" are not the same folder.
            var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(exportFolder)) + Path.DirectorySeparatorChar;
            // Both paths are made full before comparing, and the comparison ignores case, so
            // relative and mixed-case forms of the same folder still match.
            return !Path.GetFullPath(f.Path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return true; }
    }

    /// <summary>
    /// Looks for the lists, the bills, and the old programs' exports in the
    /// given folders, newest first.  The stock check (F3) and the jump start
    /// both show this one list.
    /// </summary>
    public static IReadOnlyList<FoundFile> Find(IEnumerable<string> folders, OldSoftwareReaders readers, int maxFiles = 200)
    {
        var folderList = folders.ToList();
        List<FoundFile> found = [.. ImportService.Discover(folderList, maxFiles).Select(d => Classify(d.Path, d.Modified, d.Kind, readers))];
        if (readers.Any)
            foreach (var folder in folderList.Where(Directory.Exists))
            {
                // An old program's exports may sit a folder or two below
                // the folder searched, so each is searched two deep.
                List<string> files;
                // The limit applies to each folder on its own, so up to maxFiles per folder may be
                // looked at. Inaccessible folders are skipped instead of ending the walk.
                try { files = [.. Directory.EnumerateFiles(folder, "*.*", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true }).Where(Exported).Take(maxFiles)]; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                foreach (var path in files)
                {
                    // A file already found by the first pass is not classified twice. Paths are
                    // compared without regard to case.
                    if (found.Any(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
                    var f = Classify(path, File.GetLastWriteTimeUtc(path), null, readers);
                    // In the deeper search, plain spreadsheets are dropped. Only an old program's
                    // export, a supplier's bill or one of Melrotro Prilarex's own lists is kept.
                    if (f.Reader is not null || f.SupplierBill || f.PrilarexList)
                        found.Add(f);
                }
            }
        // The two passes are merged first and sorted last, so newest first holds across both.
        return [.. found.OrderByDescending(f => f.Modified)];
    }

    /// <summary>
    /// Reads what each file says, so that the name on screen is a fact about it
    /// rather than the look of its name: an old program's export is read by
    /// its reader, any other list by its columns and its row count.
    /// </summary>
    /// <param name="read">
    /// Whether an old program's export is read; if <c>false</c>, it is only named.
    /// </param>
    public static FileLook Look(FoundFile f, bool read = true)
    {
        var name = Path.GetFileName(f.Path);
        if (f.SupplierBill) return new FileLook(f, null, 0, null);
        if (f.Reader is { } via)
        {
            if (!read) return new FileLook(f, null, 0, null);

            // Tally's Trial Balance and Stock Summary are read together with
            // its masters export, not on their own.
            var tallyXml = via.Reader is TallyXmlReader;
            // A Tally Trial Balance or Stock Summary is only named here and never read alone. It
            // is read later with the masters export.
            if (tallyXml && TallyXmlReader.ExportOf(f.Path) is (TallyExport.StockSummary or TallyExport.TrialBalance) and var report)
                return new FileLook(f, null, 0, null) { TallyReport = report };

            try { return new FileLook(f, via.Reader.Read(f.Path), 0, null); }
            catch (PrilarexException e) when (e.Code == "party_side_not_said") { return AskedAsPlainList(f) ?? new FileLook(f, null, 0, e.Message); }
            catch (PrilarexException e) { return new FileLook(f, null, 0, e.Message); }
            catch (Exception e) when (Unreadable(e)) { return new FileLook(f, null, 0, Trouble(e, name, null)); }
        }

        try
        {
            var (headers, rows) = ImportService.ReadTable(f.Path);
            ImportKind? k = f.Kind ?? KindOf(headers);
            // A list of parties that does not say which side it is: the check
            // asks (F4), reading it meanwhile as customers.
            if (k is ImportKind.Customers or ImportKind.Suppliers && !f.PrilarexList)
            {
                var said = ImportService.PartySide(f.Path);
                // An unsaid side is read as customers for now, and AskParties makes the check ask
                // (F4) before anything is imported.
                return new FileLook(f with { Kind = said ?? ImportKind.Customers, AskParties = said is null }, null, rows.Count, null);
            }
            return new FileLook(f with { Kind = k }, null, rows.Count, null);
        }
        catch (Exception e) when (Unreadable(e)) { return new FileLook(f, null, 0, Trouble(e, name, null)); }
    }

    /// <summary>
    /// The outcome of reading a file as a plain list once its program's reader
    /// could not tell which side its parties are on: the look when it reads as
    /// a list of customers or suppliers, else null.
    /// </summary>
    public static FileLook? AskedAsPlainList(FoundFile f)
    {
        var look = Look(f with { Reader = null });
        return look.Trouble is null && look.File.Kind is ImportKind.Customers or ImportKind.Suppliers ? look : null;
    }

    /// <summary>
    /// Decides what a spreadsheet is by its columns: of the kinds whose
    /// required columns are all found, with at least two columns matched,
    /// the one that matches most.  Suppliers are never chosen here — a list
    /// of parties is read as customers and its side is asked.
    /// </summary>
    public static ImportKind? KindOf(IReadOnlyList<string> headers)
    {
        // Suppliers are left out so that customers and suppliers, which share columns, never tie.
        // The side is asked instead.
        var best = ImportService.Fields.Where(k => k.Key != ImportKind.Suppliers)
            .Select(k => (Kind: k.Key, Cols: ImportService.AutoMap(k.Key, headers), Fields: k.Value))
            .Where(x => x.Fields.Where(f => f.Required).All(f => x.Cols.ContainsKey(f.Key))
                && x.Cols.Count >= 2)
            .OrderByDescending(x => x.Cols.Count)
            .FirstOrDefault();
        // When no kind qualifies, FirstOrDefault gives the default tuple, whose Cols is null. That
        // stands for "no kind".
        return best.Cols is null ? null : best.Kind;
    }

    /// <summary>
    /// A file that could not be read at all: missing, held open in another
    /// program, or not one of the spreadsheets and exports Melrotro Prilarex reads.
    /// </summary>
    public static bool Unreadable(Exception e) => e is IOException or UnauthorizedAccessException or InvalidDataException or FormatException or System.Xml.XmlException or ExcelDataReader.Exceptions.HeaderException;

    /// <summary>
    /// Owner words for what went wrong while reading a file: held open
    /// elsewhere, or damaged or not an export Melrotro Prilarex knows.
    /// </summary>
    public static string Trouble(Exception e, string fileName, string? software)
        => e is IOException or UnauthorizedAccessException
            ? $"Melrotro Prilarex could not open {fileName}. If it is open in Excel, close it there, then press F3 or Enter again."
            : $"Melrotro Prilarex could not read {fileName}: it is damaged or not an export it knows. Export it again{(software is null ? "" : " from " + software)}, then press F3.";

    // ---------------------------------------------------------------
    // The folders a find is made in.
    // ---------------------------------------------------------------

    /// <summary>
    /// The folders a find looks through by default: the desktop, the
    /// documents and the downloads, both as Windows names them and as they
    /// sit under the profile folder.
    /// </summary>
    public static IReadOnlyList<string> DefaultFolders()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Folders Windows cannot name come back empty and are dropped. The profile paths often
        // equal the Windows ones, so duplicates are removed without regard to case.
        return [.. new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.Combine(profile, "Desktop"),
            Path.Combine(profile, "Documents"),
            Path.Combine(profile, "Downloads"),
        }.Where(f => f != "").Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Where Melrotro Prilarex's own list saves go.
    /// </summary>
    public static string DefaultExportFolder() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Melrotro Prilarex exports");
}
