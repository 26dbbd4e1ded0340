/*
 * Reads an accounting program's XML exports and turns them into source tables of items, customers
 * and suppliers. Read sorts the chosen files with Parse, which streams each one through Open and
 * either collects its masters into a TallyFile or keeps its report lines as Balances or Stock. It
 * requires exactly one masters export and allows at most one Trial Balance and one Stock Summary.
 * Tables then runs Check, builds item rows with GST resolved up the stock groups, and sorts
 * ledgers by walking their group parents. Dated entries are chosen by Latest against the _today
 * fixed at construction, so the same file can give different prices or rates on different days.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Prilarex.Core;

namespace Prilarex.Data.Services.Imports;

/// <summary>
/// Tally's own XML export (Alt+E, "XML (Data Interchange)"): the masters, and beside them the
/// Trial Balance and the Stock Summary as on the cut-over date.
///
/// The masters bring every stock item with its HSN, GST % and prices, and every ledger under
/// Sundry Debtors or Sundry Creditors as a customer or a supplier, with its opening balance.
/// Where the Trial Balance or the Stock Summary is chosen too, the balances or the stock are
/// taken from it instead, as on the cut-over date.
///
/// GST %: an item's IGST or, failing it, its CGST + SGST, from the entry for any state before
/// a named one. An item that takes its GST from its stock group or the company inherits it up
/// its stock groups.
/// </summary>
public sealed partial class TallyXmlReader : IOldSoftwareReader
{
    /// <summary>
    /// Set as the source label on every table Tables returns.
    /// </summary>
    public const string SourceName = "Tally masters (XML)";

    /// <summary>How each report is exported from Tally.</summary>
    public const string TrialBalanceSteps =
        "Tally's Trial Balance as on the cut-over date (Gateway of Tally "
        + "› Display More Reports › Trial Balance; Alt+F2 (Period): up to the cut-over date; "
        + "F5 (Ledger-wise), every time: Tally does not remember it and opens the Trial Balance "
        + "group-wise again; Alt+E (Export) › Current, File Format: XML (Data Interchange); "
        + "E (Export))";

    /// <summary>
    /// Becomes CurrentFiguresFrom on the items table when no Stock Summary is chosen, telling the
    /// user how to export one.
    /// </summary>
    public const string StockSummarySteps =
        "Tally's Stock Summary as on the cut-over date (Gateway of Tally › Stock Summary; "
        + "Alt+F2 (Period): up to the cut-over date; F5 (Stock Item-wise), every time: Tally "
        + "does not remember it and opens the Stock Summary group-wise again; Alt+E (Export) "
        + "› Current, File Format: XML (Data Interchange); E (Export))";

    /// <summary>
    /// Key in the customers table's totals; it holds OpeningDifference's result whenever a Trial
    /// Balance is chosen, zero included.
    /// </summary>
    public const string OpeningDifferenceTotal = "opening_difference";

    // How names are compared.
    private const StringComparison Ic = StringComparison.OrdinalIgnoreCase;

    // A value that begins with this character is not taken as a name, and is stripped from
    // the start of a system value.
    private const char Marker = '\u0004';

    // The tags of the masters this reader knows.
    private static readonly HashSet<string> MasterTags = new(StringComparer.Ordinal)
        { "STOCKITEM", "LEDGER", "GROUP", "STOCKGROUP", "UNIT" };

    /// <summary>
    /// A Trial Balance line with this name is never matched to a ledger and is reported only as a
    /// note, so the stock it stands for is not counted a second time.
    /// </summary>
    private const string OpeningStockLine = "Opening Stock";
    /// <summary>
    /// A Trial Balance line with this name is left out of OpeningDifference's sum and out of the
    /// unmatched-line warnings.
    /// </summary>
    private const string DifferenceLine = "Difference in opening balances";

    /// <summary>
    /// Looked up once, when the type is first used; First throws if Acc.All has no "3100" entry,
    /// and then no member of this class can be used.
    /// </summary>
    private static readonly string DifferenceAccount =
        Acc.All.First(a => a.Item1 == "3100").Item2 + " (3100)";

    /// <summary>
    /// Names treated as built-in groups: Check refuses a Trial Balance with one of them as a line,
    /// and SideOf does not report a parent with one of these names as missing from the file.
    /// </summary>
    private static readonly HashSet<string> ReservedGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        "Primary", "Branch / Divisions", "Capital Account", "Current Assets", "Current Liabilities",
        "Direct Expenses", "Direct Incomes", "Fixed Assets", "Indirect Expenses", "Indirect Incomes",
        "Investments", "Loans (Liability)", "Misc. Expenses (ASSET)", "Purchase Accounts",
        "Sales Accounts", "Suspense A/c", "Bank Accounts", "Bank OD A/c", "Bank OCC A/c",
        "Cash-in-Hand", "Deposits (Asset)", "Duties & Taxes", "Loans & Advances (Asset)",
        "Provisions", "Reserves & Surplus", "Secured Loans", "Stock-in-Hand", "Sundry Creditors",
        "Sundry Debtors", "Unsecured Loans",
    };

    /// <summary>
    /// Tried in this order by DateOf with the invariant culture, so "20240401" and "1-Apr-2024"
    /// both give 1 April 2024.
    /// </summary>
    private static readonly string[] DateFormats =
        { "yyyyMMdd", "d-MMM-yyyy", "d-MMM-yy", "yyyy-MM-dd", "dd-MM-yyyy" };

    /// <summary>
    /// CheckCharacters is off so the character references that ControlCharEscaper writes are
    /// accepted; a DTD makes the reader throw XmlException, which callers turn into None, false or
    /// NotTally; CloseInput lets disposing the reader close the escaper and the file.
    /// </summary>
    private static readonly XmlReaderSettings Settings = new()
    {
        CheckCharacters = false,
        DtdProcessing = DtdProcessing.Prohibit,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        IgnoreWhitespace = true,
        CloseInput = true,
    };

    /// <summary>
    /// Registers the code pages so that Sniff's Encoding.GetEncoding can return a declared
    /// single-byte encoding such as windows-1252, which the runtime does not know without this
    /// provider.
    /// </summary>
    static TallyXmlReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// The day Latest compares entry dates with; giving a date to the constructor fixes which dated
    /// prices, rates and addresses count as in force.
    /// </summary>
    private readonly DateOnly _today;

    public TallyXmlReader(DateOnly? today = null) =>
        _today = today ?? DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Financial years begin on 1 April: 15 March 2025 gives 1 April 2024, and 1 April 2025 gives 1
    /// April 2025.
    /// </summary>
    public static DateOnly FinancialYearStart(DateOnly day) =>
        new(day.Month >= 4 ? day.Year : day.Year - 1, 4, 1);

    /// <summary>
    /// Uses the file's last write time in local time, so re-saving or copying a file can move the
    /// proposal into another financial year.
    /// </summary>
    public static DateOnly ProposedBooksFrom(string mastersPath) =>
        FinancialYearStart(DateOnly.FromDateTime(File.GetLastWriteTime(mastersPath)));

    /// <summary>
    /// Text shown when the masters carry no BOOKSFROM; it quotes the proposed day as dd-MM-yyyy.
    /// </summary>
    public static string ProposalWords(string file, DateOnly proposed) =>
        $"{file} does not say the day the books begin in Tally, and its opening stock and balances are as on that day. "
        + $"Prilarex proposes {proposed.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}, 1 April of the financial year the file was saved in. This is only a proposal: "
        + "check \"Books beginning from\" in Tally (Alt+K Company › Alter), then confirm this date or type the right one. Nothing is brought in before you do.";

    /// <summary>
    /// Which of Tally's exports a file is, told from its first elements: a master makes it the
    /// masters, DSPACCINFO the Trial Balance and DSPSTKINFO the Stock Summary.
    /// </summary>
    public static TallyExport ExportOf(string path)
    {
        // Reads element by element without building a tree, so a large file is classified from its
        // head alone.
        try
        {
            using var xml = Open(path);
            var elements = 0;
            // At most 5000 elements are looked at; a file whose first telling element lies further
            // in counts as None.
            while (xml.Read() && elements < 5000)
            {
                // Only elements count toward the limit; text, comments and other nodes are skipped
                // for free.
                if (xml.NodeType != XmlNodeType.Element) continue;
                elements++;
                // The first telling element decides, so a file that starts with masters counts as
                // masters even if report elements follow.
                if (MasterTags.Contains(xml.LocalName)) return TallyExport.Masters;
                if (xml.LocalName == "DSPACCINFO") return TallyExport.TrialBalance;
                if (xml.LocalName == "DSPSTKINFO") return TallyExport.StockSummary;
            }
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException)
        {
            // Not XML at all, or not there: nothing for any of Tally's exports to say about it.
        }
        // Reached for an unreadable file and for a file whose first 5000 elements hold none of the
        // telling tags.
        return TallyExport.None;
    }

    public IReadOnlyList<SourceTable> Read(IReadOnlyList<string> paths)
    {
        // An empty list is refused up front so that files[0] is safe in the checks below.
        if (paths.Count == 0)
            throw new PrilarexException("Choose Tally's masters export (in Tally: Alt+E › Masters).");

        // Parse throws for any file that is none of the three kinds, so every entry here has a
        // kind.
        var files = paths.Select(Parse).ToList();
        var masters = files.Where(f => f.Kind == TallyExport.Masters).ToList();
        var balances = files.Where(f => f.Kind == TallyExport.TrialBalance).ToList();
        var stock = files.Where(f => f.Kind == TallyExport.StockSummary).ToList();

        // With no masters every file is a report, so files[0] is a Trial Balance or a Stock
        // Summary and the message names which.
        if (masters.Count == 0)
            throw new PrilarexException(files[0].Kind == TallyExport.TrialBalance
                ? files[0].File + " is Tally's Trial Balance: it has each ledger's balance but not who "
                  + "is a customer or a supplier. Choose it together with Tally's masters export "
                  + "(Alt+E › Masters)."
                : files[0].File + " is Tally's Stock Summary: it has each item's stock but not its GST, "
                  + "HSN and prices. Choose it together with Tally's masters export (Alt+E › Masters).");

        // Twice names only the first two files of the kind, however many were chosen.
        if (masters.Count > 1)
            throw Twice(masters, "Tally masters exports", "Choose one of them, the newest.");
        if (balances.Count > 1)
            throw Twice(balances, "Trial Balances", "Choose the one as on the cut-over date.");
        if (stock.Count > 1)
            throw Twice(stock, "Stock Summaries", "Choose the one as on the cut-over date.");

        // Reports that were not chosen are passed as null, and Tables then keeps the figures from
        // the masters.
        return Tables(masters[0], balances.FirstOrDefault(), stock.FirstOrDefault());
    }

    /// <summary>
    /// Reads one chosen file whole: the masters it holds, or the lines of its Trial Balance or Stock
    /// Summary. Tally writes each report line's name (DSPACCNAME) just before its figures, so a name is
    /// kept until the figures after it are read. The first telling element decides the kind, as in
    /// <see cref="ExportOf"/>; a file that is none of the three is refused.
    /// </summary>
    private Parsed Parse(string path)
    {
        // Only the file name is kept, for messages; the full path is not stored.
        var parsed = new Parsed(Path.GetFileName(path));
        try
        {
            using var xml = Open(path);
            // Holds the display name of the last DSPACCNAME until the DSPACCINFO or DSPSTKINFO
            // after it; it is reset after use so a line without its own name gets "" rather than
            // the previous line's name.
            var name = "";
            // Positions the reader on the root element so the loop below starts on an element.
            xml.MoveToContent();
            // The loop does not call Read on every pass, because ReadFrom and
            // ReadElementContentAsString already leave the reader on the node after the element.
            while (!xml.EOF)
            {
                if (xml.NodeType != XmlNodeType.Element)
                {
                    xml.Read();
                    continue;
                }
                // Kind is set only by the first telling element; later elements of another kind
                // are still collected, but they do not change it.
                switch (xml.LocalName)
                {
                    case var tag when MasterTags.Contains(tag):
                        // ReadFrom moves the reader past the element, so the loop goes on after it.
                        var master = (XElement)XNode.ReadFrom(xml);
                        if (parsed.Kind == TallyExport.None) parsed.Kind = TallyExport.Masters;
                        Add(parsed.Raw, master);
                        break;
                    // The display name may be nested at any depth inside the DSPACCNAME element,
                    // so Deep searches all its descendants.
                    case "DSPACCNAME":
                        name = Deep((XElement)XNode.ReadFrom(xml), "DSPDISPNAME");
                        break;
                    case "DSPACCINFO":
                        var account = (XElement)XNode.ReadFrom(xml);
                        if (parsed.Kind == TallyExport.None) parsed.Kind = TallyExport.TrialBalance;
                        // The amount is signed, Cr positive and Dr negative, by
                        // TrialBalanceAmount.
                        parsed.Balances.Add(new ClosingBalance(name, TrialBalanceAmount(account)));
                        name = "";
                        break;
                    case "DSPSTKINFO":
                        var item = (XElement)XNode.ReadFrom(xml);
                        if (parsed.Kind == TallyExport.None) parsed.Kind = TallyExport.StockSummary;
                        // Quantity, rate and value are kept as raw text; StockOf parses them once
                        // the item's unit is known from the masters.
                        parsed.Stock.Add(new ClosingStock(name, Deep(item, "DSPCLQTY"), Deep(item, "DSPCLRATE"), Deep(item, "DSPCLAMTA")));
                        name = "";
                        break;
                    // Only the first BOOKSFROM that parses as a date is kept; an unparseable one
                    // leaves BooksFrom null, so a later one can still set it.
                    case "BOOKSFROM":
                        // Only a company master carries it; a masters export usually does not, and the
                        // user is then asked for the day.
                        parsed.BooksFrom ??= DateOf(Clean(xml.ReadElementContentAsString()));
                        break;
                    // Read steps into an unknown element rather than past it, so masters and
                    // report lines nested in wrapper elements such as ENVELOPE are still reached.
                    default:
                        xml.Read();
                        break;
                }
            }
        }
        catch (XmlException)
        {
            // Only XML errors become NotTally; file-access errors pass on to the caller unchanged.
            throw NotTally(parsed.File);
        }
        // A well-formed XML file with no master and no report line is refused in the same way.
        if (parsed.Kind == TallyExport.None) throw NotTally(parsed.File);
        return parsed;
    }

    /// <summary>
    /// Callers pass a list with at least two files, so files[1] is always there.
    /// </summary>
    private static PrilarexException Twice(List<Parsed> files, string what, string choose) =>
        new($"{files[0].File} and {files[1].File} are both {what}. {choose}");

    /// <summary>
    /// Accepts a file if its first element is ENVELOPE or one of its first 5000 elements is a
    /// master, so a report is recognised only by its ENVELOPE root.
    /// </summary>
    public bool CanRead(string path)
    {
        try
        {
            using var xml = Open(path);
            var elements = 0;
            while (xml.Read() && elements < 5000)
            {
                if (xml.NodeType != XmlNodeType.Element) continue;

                // Tally wraps its exports in an ENVELOPE root.
                if (elements++ == 0 && xml.LocalName == "ENVELOPE") return true;
                if (MasterTags.Contains(xml.LocalName)) return true;
            }
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException)
        {
            // Not a readable XML file. Not Tally's then.
        }
        return false;
    }

    /// <summary>
    /// Reads a single file as a one-file list, which therefore must be a masters export.
    /// </summary>
    public IReadOnlyList<SourceTable> Read(string path) => Read([path]);

    /// <summary>
    /// Cr positive, Dr negative: a line with Dr 1,500.00 and no Cr gives 0 − 1500 = −1500, and a
    /// line with neither gives 0. The absolute values make the sign come from the column the figure
    /// sits in, not from the figure itself.
    /// </summary>
    private static decimal TrialBalanceAmount(XElement info) =>
        Math.Abs(Number(Deep(info, "DSPCLCRAMTA")).GetValueOrDefault())
        - Math.Abs(Number(Deep(info, "DSPCLDRAMTA")).GetValueOrDefault());

    /// <summary>
    /// The error for any chosen file that cannot be read as one of the three exports.
    /// </summary>
    private static PrilarexException NotTally(string file) =>
        new(file + " is not a Tally XML export. In Tally press Alt+E (Export), choose Masters and the "
            + "XML (Data Interchange) format; in Marg use the Tally/Busy export. Then choose the file it saves.");

    private static XmlReader Open(string path)
    {
        // FileShare.ReadWrite lets a file still held open by another program be read.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
        try
        {
            // Sniff reads up to 512 bytes, so the stream is rewound before the real reader starts.
            var encoding = Sniff(stream);
            stream.Position = 0;
            // The StreamReader is told to detect byte order marks, so a BOM takes precedence over
            // the sniffed encoding.
            return XmlReader.Create(
                new ControlCharEscaper(new StreamReader(stream, encoding, true, 65536)), Settings);
        }
        catch
        {
            // On any failure before the reader exists, the stream is disposed here; once created,
            // the XmlReader owns it through CloseInput.
            stream.Dispose();
            throw;
        }
    }

    private static Encoding Sniff(Stream s)
    {
        // 512 bytes are enough to reach the encoding attribute of the XML declaration at the start
        // of a file.
        Span<byte> buffer = stackalloc byte[512];
        var read = s.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        var head = buffer[..read];

        // Byte order marks first: FF FE is UTF-16 little-endian, FE FF is big-endian and EF BB BF
        // is UTF-8.
        if (read >= 2 && head[0] == 0xFF && head[1] == 0xFE) return Encoding.Unicode;
        if (read >= 2 && head[0] == 0xFE && head[1] == 0xFF) return Encoding.BigEndianUnicode;
        if (read >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) return new UTF8Encoding(false);
        // With no BOM, a zero second byte after a non-zero first byte, as in '<' followed by 0,
        // points to little-endian UTF-16; the reverse pattern points to big-endian.
        if (read >= 2 && head[0] != 0 && head[1] == 0) return Encoding.Unicode;
        if (read >= 2 && head[0] == 0 && head[1] != 0) return Encoding.BigEndianUnicode;

        // The head is decoded as ASCII only to find the declared encoding name, which is written
        // in ASCII characters.
        var declared = DeclaredEncoding().Match(Encoding.ASCII.GetString(head));
        // Declared names starting with "utf" are not looked up: they fall through to UTF-8 without
        // a BOM.
        if (declared.Success && !declared.Groups[1].Value.StartsWith("utf", Ic))
        {
            try
            {
                return Encoding.GetEncoding(declared.Groups[1].Value);
            }
            catch (ArgumentException)
            {
                // An encoding .NET does not know: read it as UTF-8.
            }
        }
        // The default for a file with no BOM, no zero-byte pattern and no usable declaration.
        return new UTF8Encoding(false);
    }

    private void Add(TallyFile raw, XElement e)
    {
        // The attribute is looked for in upper case and then in mixed case; an element with ACTION
        // Delete adds nothing, even if the same name appeared earlier.
        var action = e.Attribute("ACTION") ?? e.Attribute("Action");
        if (SysValue(action?.Value ?? "").Equals("Delete", Ic)) return;

        // Computed once for every master kind; a nameless master is skipped or kept as each case
        // below decides.
        var name = NameOf(e);
        switch (e.Name.LocalName)
        {
            case "GROUP":
                // A group already held with a parent is kept, so a later duplicate replaces only a
                // record that had no parent.
                if (name == "" || raw.Groups.TryGetValue(name, out var group) && group.Parent != "") return;
                // The reserved name lets SideOf recognise a renamed built-in group by what it
                // stands for.
                raw.Groups[name] = new GroupRec(ParentOf(e), Clean(e.Attribute("RESERVEDNAME")?.Value ?? ""));
                return;

            case "STOCKGROUP":
                if (name == "") return;
                // As with groups, the first record wins once it has a parent, a GST rate or an HSN
                // code.
                if (raw.StockGroups.TryGetValue(name, out var stockGroup)
                    && (stockGroup.Parent != "" || stockGroup.Gst.Rate is not null || stockGroup.Gst.Hsn != ""))
                    return;
                raw.StockGroups[name] = new StockGroupRec(ParentOf(e), GstOf(e));
                return;

            case "STOCKITEM":
                // The counter advances for every item element, duplicates and nameless ones
                // included, so Row is the element's place among the file's items.
                var item = ItemOf(e, name, ++raw.ItemNo);
                // Names are matched without regard to case through ItemAt; a repeated item fills
                // the gaps of the first one instead of adding a row.
                if (name != "" && raw.ItemAt.TryGetValue(name, out var itemAt))
                {
                    Merge(raw.Items[itemAt], item);
                    return;
                }
                // A nameless item is added without an index entry, so each nameless item stays a
                // separate row and Tables reports it.
                if (name != "") raw.ItemAt[name] = raw.Items.Count;
                raw.Items.Add(item);
                return;

            case "LEDGER":
                // Ledgers follow the same numbering, merging and index rules as items.
                var ledger = LedgerOf(e, name, ++raw.LedgerNo);
                if (name != "" && raw.LedgerAt.TryGetValue(name, out var ledgerAt))
                {
                    Merge(raw.Ledgers[ledgerAt], ledger);
                    return;
                }
                if (name != "") raw.LedgerAt[name] = raw.Ledgers.Count;
                raw.Ledgers.Add(ledger);
                return;
        }
    }

    /// <summary>
    /// Keeps the first record's figures and takes from the later one only what the first lacks.
    /// </summary>
    private static void Merge(ItemRec first, ItemRec again)
    {
        // A value is copied only where the first record's value is missing or blank.
        foreach (var (key, value) in again.Values)
            if (first.Values.GetValueOrDefault(key, "") == "")
                first.Values[key] = value;
        if (first.Parent == "") first.Parent = again.Parent;
        // GST facts move only when the first record has neither a rate nor an HSN code and the
        // later one has one of them.
        if (first.Gst.Rate is null && first.Gst.Hsn == "" && (again.Gst.Rate is not null || again.Gst.Hsn != ""))
            first.Gst = again.Gst;
        first.OpeningQty ??= again.OpeningQty;
        first.OpeningRate ??= again.OpeningRate;
        first.StandardCost ??= again.StandardCost;
        // A non-zero stock value is kept; zero counts as missing.
        if (first.StockValue == 0) first.StockValue = again.StockValue;
        // Once a merged quantity is known and non-zero, any unit problem is dropped; otherwise the
        // first problem found is kept. Example: first qty null with a problem, again qty 5 →
        // OpeningQty 5 and no problem.
        first.StockProblem = first.OpeningQty is null or 0m ? first.StockProblem ?? again.StockProblem : null;
    }

    private static void Merge(LedgerRec first, LedgerRec again)
    {
        foreach (var (key, value) in again.Values)
            if (first.Values.GetValueOrDefault(key, "") == "")
                first.Values[key] = value;
        if (first.Parent == "") first.Parent = again.Parent;
        // A zero balance counts as missing and is taken from the later record.
        if (first.Balance == 0) first.Balance = again.Balance;
    }

    private ItemRec ItemOf(XElement e, string name, int row)
    {
        // Aliases are all names other than the main one, compared and de-duplicated without regard
        // to case.
        var aliases = Names(e).Where(a => !a.Equals(name, Ic)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Part numbers may sit directly on the item or inside PARTNO.LIST wrappers; both are read.
        var partNos = Kids(e, "PARTNO")
            .Concat(Kids(e, "PARTNO.LIST").SelectMany(l => Kids(l, "PARTNO")))
            .Select(x => Clean(x.Value))
            .Where(s => s != "")
            .ToList();
        var mailingNames = Kids(e, "MAILINGNAME.LIST")
            .SelectMany(l => Kids(l, "MAILINGNAME"))
            .Select(x => Clean(x.Value));
        // The barcode is the first string that passes the GTIN check, looking at part numbers
        // first, then aliases, then mailing names.
        var barcode = partNos.Concat(aliases).Concat(mailingNames).FirstOrDefault(IsGtin) ?? "";
        // The SKU prefers an alias over a part number, skips the barcode and anything over 40
        // characters, and is "" when none fits.
        var sku = aliases.Concat(partNos).FirstOrDefault(a => a != barcode && a.Length <= 40) ?? "";
        var unit = Value(e, "BASEUNITS");
        var batches = Kids(e, "BATCHALLOCATIONS.LIST").ToList();

        // An item-level opening quantity takes precedence; batches are summed only when it is
        // blank.
        var openingText = Value(e, "OPENINGBALANCE");
        decimal? qty = null;
        var badQty = "";
        if (openingText != "")
        {
            // Quantity returns null when no part of the text is in the item's unit; the text is
            // then kept for the problem message.
            qty = Quantity(openingText, unit);
            if (qty is null) badQty = openingText;
        }
        else if (batches.Count > 0)
        {
            foreach (var batch in batches)
            {
                var batchText = Value(batch, "OPENINGBALANCE");
                // Blank batches are skipped; if every batch is blank, qty stays null.
                if (batchText == "") continue;
                var batchQty = Quantity(batchText, unit);
                // One unreadable batch discards the whole batch total, so a part-summed quantity
                // is never used.
                if (batchQty is null)
                {
                    badQty = batchText;
                    qty = null;
                    break;
                }
                qty = qty.GetValueOrDefault() + batchQty.Value;
            }
        }

        // As with quantity, the item's own value takes precedence and batches are the fallback.
        var value = Number(Value(e, "OPENINGVALUE"));
        // The null seed makes the sum null when no batch value parses, and a real total (zero
        // included) otherwise.
        if (value is null && batches.Count > 0)
            value = batches
                .Select(b => Number(Value(b, "OPENINGVALUE")))
                .Where(v => v.HasValue)
                .Aggregate((decimal?)null, (sum, v) => sum.GetValueOrDefault() + v);

        // A zero or missing rate is derived from value and quantity: value −2500 with qty 10 gives
        // 2500 / 10 = 250, rounded by Rounding.UnitPrice.
        var rate = Positive(Abs(Number(Value(e, "OPENINGRATE"))));
        if (rate is null && qty is { } q && q != 0 && value is { } v && v != 0)
            rate = Rounding.UnitPrice(Math.Abs(v) / Math.Abs(q));

        // The value's sign follows the quantity: qty −5 with value 500 gives −500, and a null qty
        // counts as not negative. With no value, qty × rate is used; with neither, it stays 0.
        var stockValue = 0m;
        if (value is { } total) stockValue = qty < 0 ? -Math.Abs(total) : Math.Abs(total);
        else if (qty is { } quantity && rate is { } price) stockValue = quantity * price;

        // The standard price list in force takes precedence; the price levels are the fallback.
        var sale = LatestRate(e, "STANDARDPRICELIST.LIST") ?? PriceLevelRate(e);
        var item = new ItemRec
        {
            Row = row,
            Name = name,
            Parent = ParentOf(e),
            Gst = GstOf(e),
            StockValue = stockValue,
            OpeningQty = qty,
            OpeningRate = rate,
            StandardCost = LatestRate(e, "STANDARDCOSTLIST.LIST"),
            Values = new Dictionary<string, string>
            {
                ["sku"] = sku,
                ["barcode"] = barcode,
                ["unit"] = unit,
                ["sale"] = Format(sale),
                ["mrp"] = Format(Mrp(e)),
            },
        };
        // The problem keeps the item's Row and is reported by Tables unless a Stock Summary
        // replaces the masters' stock.
        if (badQty != "")
            item.StockProblem = new ImportProblem(row, "stock", badQty,
                $"{name}: opening stock \"{badQty}\" is not in the item's unit ({(unit == "" ? "none given" : unit)}), "
                + "so it was left out. Enter it at Masters › Opening stock & balances.");
        return item;
    }

    private decimal? Mrp(XElement e)
    {
        // The MRP entry in force is chosen by FROMDATE. Within it, an entry for any state is
        // preferred; OrderBy is stable, so among equals the first in the file wins.
        var entry = Latest(Kids(e, "MRPDETAILS.LIST"), "FROMDATE");
        var rate = entry is null
            ? null
            : Kids(entry, "MRPRATEDETAILS.LIST").OrderBy(x => IsAnyState(SysValue(x, "STATENAME")) ? 0 : 1).FirstOrDefault();
        // Zero and negative MRPs become null after Abs and Positive, so only a positive rate is
        // kept.
        return rate is null ? null : Positive(Abs(Number(Value(rate, "MRPRATE"))));
    }

    private decimal? LatestRate(XElement e, string list)
    {
        var entry = Latest(Kids(e, list), "DATE");
        // Returns the positive RATE of the entry in force by DATE, or null.
        return entry is null ? null : Positive(Abs(Number(Value(entry, "RATE"))));
    }

    private decimal? PriceLevelRate(XElement e)
    {
        // Entries are grouped by price level name without regard to case; entries without a level
        // fall into one group with the key "".
        var levels = Kids(e, "FULLPRICELIST.LIST")
            .GroupBy(x => Value(x, "PRICELEVEL"), StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A single level is used whatever its name; with several, the first whose name contains
        // "retail" is used, and null when none does.
        var level = levels.Count == 1 ? levels[0] : levels.FirstOrDefault(l => l.Key.Contains("retail", Ic));
        var entry = level is null ? null : Latest(level, "DATE");
        // Only the first PRICELEVELLIST.LIST of the entry in force is read.
        var rate = entry is null ? null : Kids(entry, "PRICELEVELLIST.LIST").FirstOrDefault();
        return rate is null ? null : Positive(Abs(Number(Value(rate, "RATE"))));
    }

    private GstFacts GstOf(XElement e)
    {
        // The HSN is taken from the HSN details in force, then from the GST details in force, then
        // from the element itself.
        var hsnEntry = Latest(Kids(e, "HSNDETAILS.LIST"), "APPLICABLEFROM");
        var gstEntry = Latest(Kids(e, "GSTDETAILS.LIST"), "APPLICABLEFROM");
        var hsn = hsnEntry is null ? "" : Value(hsnEntry, "HSNCODE");
        if (hsn == "" && gstEntry is not null) hsn = Value(gstEntry, "HSNCODE");
        if (hsn == "") hsn = Value(e, "HSNCODE");

        // Not Applicable yields no rate and no inheritance, so ResolveGst will not fill the rate
        // from the groups.
        if (SysValue(e, "GSTAPPLICABLE").Equals("Not Applicable", Ic))
            return new GstFacts(null, false, null, hsn);
        // With no GST details, the rate is unknown but may be inherited from the stock groups.
        if (gstEntry is null)
            return new GstFacts(null, true, null, hsn);

        var taxability = SysValue(gstEntry, "TAXABILITY");
        // The details for any state are preferred over the first named state.
        var state = Kids(gstEntry, "STATEWISEDETAILS.LIST")
            .OrderBy(x => IsAnyState(SysValue(x, "STATENAME")) ? 0 : 1)
            .FirstOrDefault();
        decimal? igst = null, cgst = null, sgst = null, cess = null;
        if (state is not null)
        {
            // Rate heads are read from both list names, and a later head of the same kind
            // overwrites an earlier one.
            foreach (var head in Kids(state, "RATEDETAILS.LIST").Concat(Kids(state, "GSTRATEDETAILS.LIST")))
            {
                var rate = Number(Value(head, "GSTRATE"));
                // Heads are matched in upper case, so both short and long head names of either
                // case map to the same tax.
                switch (SysValue(head, "GSTRATEDUTYHEAD").ToUpperInvariant())
                {
                    case "IGST":
                    case "INTEGRATED TAX":
                        igst = rate;
                        break;
                    case "CGST":
                    case "CENTRAL TAX":
                        cgst = rate;
                        break;
                    case "SGST":
                    case "SGST/UTGST":
                    case "UTGST":
                    case "STATE TAX":
                        sgst = rate;
                        break;
                    case "CESS":
                        var valuation = SysValue(head, "GSTRATEVALUATIONTYPE");
                        // Cess is kept only when it is value-based or has no valuation type.
                        if (valuation == "" || valuation.Equals("Based on Value", Ic)) cess = rate;
                        break;
                }
            }
        }

        // Exempt, nil-rated and non-GST items get rate 0 and do not inherit, whatever rates were
        // listed.
        if (taxability.Equals("Exempt", Ic) || taxability.Equals("Nil Rated", Ic) || taxability.Equals("Non-GST", Ic))
            return new GstFacts(0m, false, null, hsn);

        // IGST is preferred; otherwise CGST + SGST when both are present: CGST 9 and SGST 9 give
        // 18. Only one of the two gives null.
        var total = igst ?? (cgst is null || sgst is null ? null : cgst + sgst);
        // A lifted null or zero total fails this test and falls through to the source check.
        if (total > 0)
            return new GstFacts(total, false, cess > 0 ? cess : null, hsn);

        // A source naming the company or a stock group means the rate comes from above; so do a
        // blank source, rate and taxability together. Any other case leaves the rate unknown and
        // stops inheritance.
        var source = SysValue(gstEntry, "SRCOFGSTDETAILS");
        var inherits = source.Contains("Company", Ic)
            || source.Contains("Stock Group", Ic)
            || source == "" && total is null && taxability == "";
        return new GstFacts(null, inherits, null, hsn);
    }

    private LedgerRec LedgerOf(XElement e, string name, int row)
    {
        // Amount gives Dr negative and Cr positive.
        var opening = Amount(Value(e, "OPENINGBALANCE"));
        // Bill allocations are summed and used only when the ledger's own opening balance is
        // missing or zero.
        var bills = Kids(e, "BILLALLOCATIONS.LIST").Sum(b => Amount(Value(b, "OPENINGBALANCE")).GetValueOrDefault());

        var mailing = Latest(Kids(e, "LEDMAILINGDETAILS.LIST"), "APPLICABLEFROM");
        // The mailing details in force give the address lines; if they have none, the ledger's own
        // ADDRESS.LIST is used.
        var lines = mailing is null ? new List<string>() : AddressLines(mailing);
        if (lines.Count == 0) lines = AddressLines(e);
        var state = First(mailing is null ? "" : Value(mailing, "STATE"), Value(e, "LEDSTATENAME"), Value(e, "STATENAME"));
        var pin = First(mailing is null ? "" : Value(mailing, "PINCODE"), Value(e, "PINCODE"));
        // State and PIN are appended only if no address line already contains them, without regard
        // to case; when both are new they share one line.
        var tail = string.Join(" ", new[] { state, pin }.Where(x => x != "" && !lines.Any(l => l.Contains(x, Ic))));
        if (tail != "") lines.Add(tail);

        var registration = Latest(Kids(e, "LEDGSTREGDETAILS.LIST"), "APPLICABLEFROM");
        // The GSTIN is taken from the registration in force, then from either of two fields on the
        // ledger; spaces are then removed and letters upper-cased.
        var gstin = First(registration is null ? "" : Value(registration, "GSTIN"), Value(e, "PARTYGSTIN"), Value(e, "GSTREGISTRATIONNUMBER"));
        // The first non-blank of mobile, phone and any contact's phone number is used.
        var phone = First(
            Value(e, "LEDGERMOBILE"),
            Value(e, "LEDGERPHONE"),
            Kids(e, "CONTACTDETAILS.LIST").Select(c => Value(c, "PHONENUMBER")).FirstOrDefault(p => p != "") ?? "");

        // Row is the ledger's place among the file's ledgers, used in problem messages.
        return new LedgerRec
        {
            Row = row,
            Name = name,
            Parent = ParentOf(e),
            Balance = opening is null or 0m ? bills : opening.Value,
            Values = new Dictionary<string, string>
            {
                ["phone"] = phone,
                ["address"] = string.Join(", ", lines),
                ["gstin"] = new string(gstin.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant(),
                ["limit"] = Format(Positive(Abs(Amount(Value(e, "CREDITLIMIT"))))),
            },
        };
    }

    /// <summary>
    /// Joins ADDRESS elements from every ADDRESS.LIST, cleaned, blanks dropped, in file order.
    /// </summary>
    private static List<string> AddressLines(XElement e) =>
        Kids(e, "ADDRESS.LIST")
            .SelectMany(l => Kids(l, "ADDRESS"))
            .Select(x => Clean(x.Value))
            .Where(s => s != "")
            .ToList();

    /// <summary>
    /// Walks up a ledger's parent groups until one tells the side. Each group's own name is checked
    /// first, then its reserved name, so a renamed built-in group still counts. Example: a parent
    /// whose own parent is Sundry Debtors gives Customer at the second step.
    /// </summary>
    private static Side SideOf(TallyFile raw, string parent, out string missing)
    {
        missing = "";
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var group = parent;
        // The seen set stops a loop of groups naming each other as parents; "" (the top) also ends
        // the walk.
        while (group != "" && seen.Add(group))
        {
            raw.Groups.TryGetValue(group, out var rec);
            var side = ReservedSide(group);
            if (side == Side.Other && rec is not null) side = ReservedSide(rec.Reserved);
            if (side != Side.Other) return side;
            // A group not in the file ends the walk as Other; it is reported as missing only when
            // its name is not built-in.
            if (rec is null)
            {
                if (!ReservedGroups.Contains(group)) missing = group;
                return Side.Other;
            }
            group = rec.Parent;
        }
        return Side.Other;
    }

    /// <summary>
    /// Compared in upper case, so the built-in names match in any case.
    /// </summary>
    private static Side ReservedSide(string group) => group.ToUpperInvariant() switch
    {
        "SUNDRY DEBTORS" => Side.Customer,
        "SUNDRY CREDITORS" => Side.Supplier,
        "CASH-IN-HAND" => Side.Cash,
        "BANK ACCOUNTS" or "BANK OD A/C" or "BANK OCC A/C" => Side.Bank,
        _ => Side.Other,
    };

    private IReadOnlyList<SourceTable> Tables(Parsed masters, Parsed? balanceSheet, Parsed? stockSheet)
    {
        var raw = masters.Raw;
        var file = masters.File;
        // Check runs first and throws before any table is built.
        Check(masters, balanceSheet, stockSheet);
        var tables = new List<SourceTable>();

        var itemRows = new List<Dictionary<string, string>>();
        var itemProblems = new List<ImportProblem>();
        // The first Stock Summary line for a name wins; names are matched without regard to case.
        var closingStock = new Dictionary<string, ClosingStock>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in stockSheet?.Stock ?? new List<ClosingStock>())
            closingStock.TryAdd(line.Name, line);
        var stockMatched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The total stock value includes nameless items and Stock Summary lines with no master,
        // though neither gets a row.
        var stockValue = 0m;

        foreach (var item in raw.Items)
        {
            var qty = item.OpeningQty;
            var rate = item.OpeningRate;
            var value = item.StockValue;
            var problem = item.StockProblem;
            // With a Stock Summary all opening figures from the masters are dropped, and an item
            // absent from the summary gets no stock.
            if (stockSheet is not null)
            {
                qty = null;
                rate = null;
                value = 0;
                problem = null;
                if (item.Name != "" && closingStock.TryGetValue(item.Name, out var stockLine))
                {
                    stockMatched.Add(stockLine.Name);
                    (qty, rate, value, problem) = StockOf(stockLine, item.Values["unit"], item.Row, item.Name);
                }
            }
            // Added before the name check, so a nameless item's value still counts toward
            // stock_value.
            stockValue += value;

            if (item.Name == "")
            {
                itemProblems.Add(new ImportProblem(item.Row, "name", "", "An item in the file has no name, so it was left out."));
                continue;
            }
            if (problem is not null) itemProblems.Add(problem);

            // With stock on hand and a known rate, that rate is the cost; otherwise standard cost,
            // then rate, then the masters' opening rate. Example: no stock, standard cost 80, rate
            // 75 → 80.
            var cost = qty > 0 && rate is not null ? rate : item.StandardCost ?? rate ?? item.OpeningRate;
            // GST rate, cess and HSN may come from the stock groups above the item.
            var (gst, cess, hsn) = ResolveGst(raw, item);
            var row = new Dictionary<string, string>
            {
                ["name"] = item.Name,
                ["sku"] = item.Values["sku"],
                ["barcode"] = item.Values["barcode"],
                ["category"] = item.Parent,
                ["unit"] = item.Values["unit"],
                ["sale"] = item.Values["sale"],
                ["mrp"] = item.Values["mrp"],
                ["cost"] = Format(cost),
                ["gst"] = Format(gst),
                ["hsn"] = hsn,
                ["stock"] = qty is null or 0m ? "" : Format(qty),
            };
            // The cess column is added only for a positive cess.
            if (cess > 0) row["cess"] = Format(cess);
            itemRows.Add(row);
        }

        if (stockSheet is not null)
        {
            // A Stock Summary line that matched no item is valued with an empty unit, so any
            // quantity part is accepted, and it is reported with row 0.
            foreach (var extra in stockSheet.Stock.Where(x => !stockMatched.Contains(x.Name)))
            {
                stockValue += StockOf(extra, "", 0, extra.Name).Value;
                itemProblems.Add(new ImportProblem(0, "name", extra.Name,
                    $"{extra.Name} is in Tally's Stock Summary ({stockSheet.File}) but not in {file}, so its stock was left out. "
                    + "Export the masters again (Alt+E › Masters) and choose both files."));
            }
        }

        // The items table is added only when it has rows or problems.
        if (itemRows.Count > 0 || itemProblems.Count > 0)
            tables.Add(new SourceTable(ImportKind.Items, file, SourceName, itemRows, itemProblems,
                new Dictionary<string, decimal> { ["stock_value"] = Rounding.Money(stockValue) })
            {
                // Stock Summary figures are current and carry no date; masters figures are as on
                // the books-from day, which may be null, and the steps tell how to export the
                // summary.
                Openings = stockSheet is not null ? OpeningsAsOf.Current : OpeningsAsOf.YearStart,
                OpeningsDate = stockSheet is not null ? null : masters.BooksFrom,
                CurrentFiguresFrom = stockSheet is null ? StockSummarySteps : "",
            });

        var customers = new List<Dictionary<string, string>>();
        var suppliers = new List<Dictionary<string, string>>();
        var ledgerProblems = new List<ImportProblem>();
        var closingBalances = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // First Trial Balance line per name wins, matched without regard to case.
        foreach (var line in balanceSheet?.Balances ?? new List<ClosingBalance>())
            closingBalances.TryAdd(line.Name, line.Amount);
        var balanceMatched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fromTrialBalance = balanceSheet is not null;
        var debtors = 0m;
        var creditors = 0m;

        foreach (var ledger in raw.Ledgers)
        {
            var balance = ledger.Balance;
            // With a Trial Balance every ledger starts at 0 and takes only its matched line, so
            // masters opening balances are never used.
            if (fromTrialBalance)
            {
                balance = 0;
                if (ledger.Name != "" && closingBalances.TryGetValue(ledger.Name, out var closing))
                {
                    balance = closing;
                    // Matched names include cash and bank ledgers, since matching happens before
                    // the side is known, so their lines are not reported again as unmatched.
                    balanceMatched.Add(ledger.Name);
                }
            }

            // Ledgers whose groups lead to none of the four known sides, and are not missing a
            // group, are left out without a message.
            switch (SideOf(raw, ledger.Parent, out var missing))
            {
                case Side.Customer:
                    if (ledger.Name != "")
                    {
                        customers.Add(PartyRow(ledger, balance));
                        // Customer balances are Dr negative, so subtracting adds what is owed:
                        // −1200 (Dr) raises debtors by 1200.
                        debtors -= balance;
                    }
                    break;
                case Side.Supplier:
                    if (ledger.Name != "")
                    {
                        suppliers.Add(PartyRow(ledger, balance));
                        // Supplier balances are Cr positive, so creditors add them directly.
                        creditors += balance;
                    }
                    break;
                case Side.Cash:
                    // Cash and bank balances are never imported; a non-zero one only raises a
                    // problem.
                    if (balance != 0)
                        ledgerProblems.Add(new ImportProblem(ledger.Row, "balance", DrCr(balance), fromTrialBalance
                            ? $"{ledger.Name}: cash {DrCr(balance)} in Tally's Trial Balance is not taken from it. Enter the cash in the drawer at Masters › Opening stock & balances."
                            : $"{ledger.Name}: opening cash {DrCr(balance)} is not taken from this file. Enter the cash in the drawer at Masters › Opening stock & balances."));
                    break;
                case Side.Bank:
                    if (balance != 0)
                        ledgerProblems.Add(new ImportProblem(ledger.Row, "balance", DrCr(balance), fromTrialBalance
                            ? $"{ledger.Name}: bank balance {DrCr(balance)} in Tally's Trial Balance is not taken from it. Prilarex does not keep bank balances from an import."
                            : $"{ledger.Name}: opening bank balance {DrCr(balance)} is not taken from this file. Prilarex does not keep bank balances from an import."));
                    break;
                case Side.Other:
                    // A ledger whose walk ended at a group absent from the file is reported, since
                    // its side cannot be told.
                    if (missing != "")
                        ledgerProblems.Add(new ImportProblem(ledger.Row, "group", missing,
                            $"{ledger.Name} is in the group \"{missing}\", which is not in this file, so Prilarex cannot tell a customer from a supplier. "
                            + "Export the masters again with \"Include dependent masters\" set to Yes."));
                    break;
            }
        }

        var totals = new Dictionary<string, decimal> { ["debtors"] = Rounding.Money(debtors) };
        if (balanceSheet is not null)
        {
            // Only non-zero lines that matched no ledger are reported; the difference line is
            // skipped without a message.
            foreach (var line in balanceSheet.Balances.Where(x => x.Amount != 0 && !balanceMatched.Contains(x.Name)))
            {
                if (line.Name.Equals(OpeningStockLine, Ic))
                    ledgerProblems.Add(new ImportProblem(0, "name", line.Name,
                        $"{line.Name} ({Words(line.Amount)}) in Tally's Trial Balance is the stock on the day the books began, not a ledger. "
                        + "Prilarex takes the stock item by item from Tally's Stock Summary, never from this line, so nothing is counted twice.")
                    { Kind = ProblemKind.Note });
                else if (!line.Name.Equals(DifferenceLine, Ic))
                    ledgerProblems.Add(new ImportProblem(0, "name", line.Name,
                        $"{line.Name} ({DrCr(line.Amount)}) is in Tally's Trial Balance ({balanceSheet.File}) but not in {file}, so Prilarex cannot tell "
                        + "what it is and its balance was left out. Export the masters again (Alt+E › Masters) and choose both files."));
            }

            // Recorded in totals even when it is zero; a note is added only when it is not.
            var difference = OpeningDifference(balanceSheet);
            totals[OpeningDifferenceTotal] = difference;
            if (difference != 0)
                ledgerProblems.Add(new ImportProblem(0, OpeningDifferenceTotal, DrCr(difference),
                    $"Tally leaves its line \"{DifferenceLine}\" and the totals out of the Trial Balance it exports ({balanceSheet.File}), "
                    + $"so its Dr and Cr do not match on their own. Worked out from its lines, the difference in opening balances is {Words(difference)}. "
                    + $"In Prilarex that difference is the account {DifferenceAccount}, where every opening figure brought in is balanced.")
                { Kind = ProblemKind.Note });
        }

        var openings = fromTrialBalance ? OpeningsAsOf.Current : OpeningsAsOf.YearStart;
        var openingsDate = fromTrialBalance ? null : masters.BooksFrom;
        var currentFrom = fromTrialBalance ? "" : TrialBalanceSteps;

        // The customers table also carries problems about suppliers, cash, bank and groups, so it
        // is added when there are problems even with no customers.
        if (customers.Count > 0 || ledgerProblems.Count > 0)
            tables.Add(new SourceTable(ImportKind.Customers, file, SourceName, customers, ledgerProblems, totals)
            {
                Openings = openings,
                OpeningsDate = openingsDate,
                CurrentFiguresFrom = currentFrom,
            });
        // The suppliers table carries no problems of its own.
        if (suppliers.Count > 0)
            tables.Add(new SourceTable(ImportKind.Suppliers, file, SourceName, suppliers, Array.Empty<ImportProblem>(),
                new Dictionary<string, decimal> { ["creditors"] = Rounding.Money(creditors) })
            {
                Openings = openings,
                OpeningsDate = openingsDate,
                CurrentFiguresFrom = currentFrom,
            });
        return tables;
    }

    /// <summary>Tally opens both reports group-wise every time; a report that names no ledger is from another company.</summary>
    private static void Check(Parsed masters, Parsed? balanceSheet, Parsed? stockSheet)
    {
        // Names in both reports are matched against the masters without regard to case.
        var raw = masters.Raw;
        if (balanceSheet is not null)
        {
            // A line named like a group from the masters or a built-in group means the report was
            // exported group-wise.
            var group = balanceSheet.Balances
                .FirstOrDefault(b => raw.Groups.ContainsKey(b.Name) || ReservedGroups.Contains(b.Name));
            if (group is not null)
                throw new PrilarexException(
                    $"{balanceSheet.File} shows groups (such as {group.Name}), not each ledger: Tally "
                    + "opens the Trial Balance group-wise every time. Open it, press F5 (Ledger-wise), "
                    + "then export it again (Alt+E › Current).");
            // No line naming any ledger means the report does not belong with these masters.
            if (!balanceSheet.Balances.Any(b => raw.LedgerAt.ContainsKey(b.Name)))
                throw new PrilarexException(
                    $"{balanceSheet.File} has none of the ledgers in {masters.File}. "
                    + "Export both from the same company in Tally.");
        }
        if (stockSheet is not null)
        {
            // A line named like a stock group means the summary was exported group-wise.
            var group = stockSheet.Stock.FirstOrDefault(s => raw.StockGroups.ContainsKey(s.Name));
            if (group is not null)
                throw new PrilarexException(
                    $"{stockSheet.File} shows stock groups (such as {group.Name}), not each item: Tally "
                    + "opens the Stock Summary group-wise every time. Open it, press F5 (Stock Item-wise), "
                    + "then export it again (Alt+E › Current).");
            // No line naming any item means the summary does not belong with these masters.
            if (!stockSheet.Stock.Any(s => raw.ItemAt.ContainsKey(s.Name)))
                throw new PrilarexException(
                    $"{stockSheet.File} has none of the items in {masters.File}. "
                    + "Export both from the same company in Tally.");
        }
    }

    private static (decimal? Qty, decimal? Rate, decimal Value, ImportProblem? Problem) StockOf(
        ClosingStock line, string unit, int row, string name)
    {
        // An empty unit accepts any part of the quantity; an empty quantity text gives null with
        // no problem.
        var qty = Quantity(line.Qty, unit);
        ImportProblem? problem = null;
        // A problem is raised only when there was text that could not be read in the item's unit.
        if (qty is null && line.Qty != "")
            problem = new ImportProblem(row, "stock", line.Qty,
                $"{name}: stock \"{line.Qty}\" in Tally's Stock Summary is not in the item's unit ({(unit == "" ? "none given" : unit)}), "
                + "so it was left out. Enter it at Masters › Opening stock & balances.");

        // Rate and value are derived as in ItemOf: a missing rate comes from value / qty, and the
        // value's sign follows the quantity.
        var value = Number(line.Value);
        var rate = Positive(Abs(Number(line.Rate)));
        if (rate is null && qty is { } q && q != 0 && value is { } v && v != 0)
            rate = Rounding.UnitPrice(Math.Abs(v) / Math.Abs(q));

        var total = 0m;
        if (value is { } amount) total = qty < 0 ? -Math.Abs(amount) : Math.Abs(amount);
        else if (qty is { } quantity && rate is { } price) total = quantity * price;

        return (qty, rate, total, problem);
    }

    private static (decimal? Rate, decimal? Cess, string Hsn) ResolveGst(TallyFile raw, ItemRec it)
    {
        // Starts from the item's own facts and climbs only while a rate is to be inherited or the
        // HSN is blank.
        var rate = it.Gst.Rate;
        var cess = it.Gst.Cess;
        var hsn = it.Gst.Hsn;
        var inherit = rate is null && it.Gst.Inherits;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var group = it.Parent;
        // The walk stops at the top, at a group not in the file, or on a loop of groups.
        while ((inherit || hsn == "") && group != "" && seen.Add(group) && raw.StockGroups.TryGetValue(group, out var rec))
        {
            if (inherit)
            {
                // The first group with a rate supplies it along with its cess, and inheritance
                // ends there.
                if (rec.Gst.Rate is not null)
                {
                    rate = rec.Gst.Rate;
                    cess = rec.Gst.Cess;
                    inherit = false;
                }
                else if (!rec.Gst.Inherits)
                {
                    inherit = false;
                }
            }
            // The HSN comes from the nearest group that has one, even after the rate is settled.
            if (hsn == "") hsn = rec.Gst.Hsn;
            group = rec.Parent;
        }
        return (rate, cess, hsn);
    }

    /// <summary>
    /// The balance is written as DrCr text, blank for zero; the other values are those stored by
    /// LedgerOf.
    /// </summary>
    private static Dictionary<string, string> PartyRow(LedgerRec l, decimal balance) => new()
    {
        ["name"] = l.Name,
        ["phone"] = l.Values["phone"],
        ["address"] = l.Values["address"],
        ["gstin"] = l.Values["gstin"],
        ["balance"] = DrCr(balance),
        ["limit"] = l.Values["limit"],
    };

    /// <summary>
    /// Negates the sum of all lines but the difference line: Dr −5000 and Cr 3000 sum to −2000,
    /// giving 2000, a Cr difference.
    /// </summary>
    private static decimal OpeningDifference(Parsed balanceSheet) =>
        Rounding.Money(-balanceSheet.Balances
            .Where(b => !b.Name.Equals(DifferenceLine, Ic))
            .Sum(b => b.Amount));

    /// <summary>
    /// The magnitude goes through Inv.Inr and the sign becomes the suffix: negative is Dr and zero
    /// or positive is Cr.
    /// </summary>
    private static string Words(decimal signed) =>
        Inv.Inr(Math.Abs(signed)) + (signed < 0 ? " Dr" : " Cr");

    /// <summary>
    /// −1200.5 gives "1200.50 Dr", 300 gives "300.00 Cr" and 0 gives "".
    /// </summary>
    private static string DrCr(decimal signed) =>
        signed < 0 ? (-signed).ToString("0.00", CultureInfo.InvariantCulture) + " Dr"
        : signed > 0 ? signed.ToString("0.00", CultureInfo.InvariantCulture) + " Cr"
        : "";

    /// <summary>
    /// Direct children only, matched by local name so any namespace is ignored.
    /// </summary>
    private static IEnumerable<XElement> Kids(XElement e, string tag) =>
        e.Elements().Where(x => x.Name.LocalName == tag);

    private static string Clean(string s)
    {
        s = s.Trim();
        // A value that starts with the marker, after trimming, is treated as no value at all.
        return s.Length != 0 && s[0] != Marker ? s : "";
    }

    /// <summary>
    /// Keeps the text after the marker, trimmed, for fields compared with fixed words such as
    /// Delete or Exempt.
    /// </summary>
    private static string SysValue(string s) => s.Trim().TrimStart(Marker).Trim();

    /// <summary>
    /// Only the first child with the tag is read, even if it is blank.
    /// </summary>
    private static string SysValue(XElement e, string tag) =>
        SysValue(Kids(e, tag).FirstOrDefault()?.Value ?? "");

    /// <summary>
    /// The first child with the tag whose cleaned text is not blank, or "".
    /// </summary>
    private static string Value(XElement e, string tag) =>
        Kids(e, tag).Select(x => Clean(x.Value)).FirstOrDefault(s => s != "") ?? "";

    /// <summary>
    /// The first non-blank argument, or "" when all are blank.
    /// </summary>
    private static string First(params string[] values) =>
        values.FirstOrDefault(v => v != "") ?? "";

    /// <summary>
    /// Like Value but searches descendants at any depth, in document order.
    /// </summary>
    private static string Deep(XElement e, string tag) =>
        e.Descendants().Where(x => x.Name.LocalName == tag).Select(x => Clean(x.Value)).FirstOrDefault(v => v != "") ?? "";

    /// <summary>
    /// Exact match only: text in none of the DateFormats gives null.
    /// </summary>
    private static DateOnly? DateOf(string s) =>
        DateOnly.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day
            : null;

    /// <summary>
    /// A blank state name counts as any state.
    /// </summary>
    private static bool IsAnyState(string state) => state == "" || state.Equals("Any", Ic);

    /// <summary>
    /// The NAME attribute takes precedence, then the first name in the name lists, then a NAME
    /// child.
    /// </summary>
    private static string NameOf(XElement e) =>
        First(Clean(e.Attribute("NAME")?.Value ?? ""), Names(e).FirstOrDefault() ?? "", Value(e, "NAME"));

    /// <summary>
    /// Names come from NAME.LIST and from NAME.LIST inside LANGUAGENAME.LIST, in that order.
    /// </summary>
    private static List<string> Names(XElement e) =>
        Kids(e, "NAME.LIST")
            .Concat(Kids(e, "LANGUAGENAME.LIST").SelectMany(l => Kids(l, "NAME.LIST")))
            .SelectMany(l => Kids(l, "NAME"))
            .Select(x => Clean(x.Value))
            .Where(s => s != "")
            .ToList();

    private static string ParentOf(XElement e)
    {
        var parent = Value(e, "PARENT");
        // "Primary" marks the top of the tree and is stored as "", which ends the walks in SideOf
        // and ResolveGst.
        return parent.Equals("Primary", Ic) ? "" : parent;
    }

    /// <summary>
    /// The entry in force today: the newest one dated up to today or, where every entry is
    /// dated later, the earliest of those.
    /// </summary>
    private XElement? Latest(IEnumerable<XElement> entries, string dateTag)
    {
        // Null only when there are no entries; otherwise some entry is always returned.
        XElement? best = null;
        var bestDate = DateOnly.MinValue;
        var bestFuture = false;
        foreach (var entry in entries)
        {
            // An undated or unparseable entry counts as dated MinValue: it loses to any dated past
            // entry but beats any future one.
            var date = DateOf(Value(entry, dateTag)) ?? DateOnly.MinValue;
            var future = date > _today;
            bool take;
            // A past entry always replaces a future best, and a future entry never replaces a past
            // best.
            if (best is null || bestFuture && !future) take = true;
            else if (bestFuture != future) take = false;
            else take = future ? date < bestDate : date >= bestDate;
            if (take)
            {
                best = entry;
                bestDate = date;
                bestFuture = future;
            }
        }
        return best;
    }

    private static decimal? Number(string s)
    {
        // Commas, whitespace and currency symbols are removed before parsing: "₹ 1,250.50/Nos"
        // becomes "1250.50/Nos".
        var digits = new string(s.Where(c =>
            c != ','
            && !char.IsWhiteSpace(c)
            && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.CurrencySymbol).ToArray());
        // Only the leading number is parsed and any trailing text is ignored, so "12 Nos" gives
        // 12; text without a leading number gives null.
        var match = LeadingNumber().Match(digits);
        return match.Success
            && decimal.TryParse(match.Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var d)
            ? d
            : null;
    }

    private static decimal? Amount(string s)
    {
        if (s == "") return null;
        // Only the text after the last '=' is read; with no '=', LastIndexOf gives −1 and the
        // whole text is read.
        var text = s[(s.LastIndexOf('=') + 1)..].Trim();
        var sign = 0;
        // A trailing Dr makes the amount negative and a trailing Cr positive, in any case;
        // "1,500.00 Dr" gives −1500.
        if (text.EndsWith("Dr", Ic))
        {
            text = text[..^2];
            sign = -1;
        }
        else if (text.EndsWith("Cr", Ic))
        {
            text = text[..^2];
            sign = 1;
        }
        var n = Number(text);
        // With no Dr or Cr the number keeps its own sign.
        return n is not null && sign != 0 ? sign * Math.Abs(n.Value) : n;
    }

    private static decimal? Quantity(string s, string unit)
    {
        // Each part between '=' signs is tried in order; the first whose unit matches the item's
        // unit, or where either unit is blank, wins. "10 Box = 120 Nos" with unit Nos gives 120.
        foreach (var part in s.Split('='))
        {
            var match = QuantityParts().Match(part);
            if (!match.Success) continue;
            // Group 1 is the number, which may hold commas that Number then strips; group 2 is the
            // rest of the part, taken as the unit.
            var partUnit = match.Groups[2].Value.Trim();
            if (partUnit == "" || unit == "" || partUnit.Equals(unit, Ic))
                return Number(match.Groups[1].Value);
        }
        return null;
    }

    /// <summary>
    /// Keeps null as null.
    /// </summary>
    private static decimal? Abs(decimal? d) => d is { } v ? Math.Abs(v) : null;

    /// <summary>
    /// Zero, negative and null all become null.
    /// </summary>
    private static decimal? Positive(decimal? d) => d > 0 ? d : null;

    /// <summary>
    /// Up to four decimals with trailing zeros dropped: 12.5000 gives "12.5", and null gives "".
    /// </summary>
    private static string Format(decimal? d) =>
        d?.ToString("0.####", CultureInfo.InvariantCulture) ?? "";

    private static bool IsGtin(string s)
    {
        // Only 8, 12, 13 or 14 ASCII digits can be a GTIN.
        if (s.Length is not (8 or 12 or 13 or 14) || !s.All(char.IsAsciiDigit)) return false;
        var sum = 0;
        // Weights alternate 3 and 1, starting with 3 on the digit left of the check digit and
        // moving left.
        for (int i = s.Length - 2, weight = 3; i >= 0; i--, weight = 4 - weight)
            sum += (s[i] - '0') * weight;
        // For "12345670" the weighted sum is 60, so the check digit must be (10 − 0) % 10 = 0,
        // which it is.
        return (10 - sum % 10) % 10 == s[^1] - '0';
    }

    /// <summary>
    /// Accepts forms such as "5", "-5.", "5.25" and ".5" at the start of the text.
    /// </summary>
    [GeneratedRegex(@"^[-+]?(\d+(\.\d*)?|\.\d+)", RegexOptions.CultureInvariant)]
    private static partial Regex LeadingNumber();

    /// <summary>
    /// The number may be followed by any text, which becomes the unit.
    /// </summary>
    [GeneratedRegex(@"^\s*([-+]?[\d,]*\.?\d+)\s*(.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex QuantityParts();

    /// <summary>
    /// Captures the name in the encoding attribute of the XML declaration, in single or double
    /// quotes.
    /// </summary>
    [GeneratedRegex(@"encoding\s*=\s*[""']([A-Za-z0-9._:-]+)[""']", RegexOptions.CultureInvariant)]
    private static partial Regex DeclaredEncoding();

    /// <summary>The masters read from one export.</summary>
    private sealed class TallyFile
    {
        /// <summary>
        /// Counters for Row numbers; they advance for every item or ledger element, duplicates
        /// included.
        /// </summary>
        public int ItemNo;
        public int LedgerNo;
        public readonly List<ItemRec> Items = [];
        public readonly List<LedgerRec> Ledgers = [];
        /// <summary>
        /// Index into Items and Ledgers by name, case-insensitive; nameless records have no entry.
        /// </summary>
        public readonly Dictionary<string, int> ItemAt = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> LedgerAt = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Groups and stock groups by name, used by SideOf, ResolveGst and Check.
        /// </summary>
        public readonly Dictionary<string, GroupRec> Groups = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, StockGroupRec> StockGroups = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One of the chosen files, with what only the report in it can tell.</summary>
    private sealed class Parsed(string file)
    {
        /// <summary>
        /// File name only, as shown in messages.
        /// </summary>
        public readonly string File = file;
        /// <summary>
        /// None until the first telling element is read.
        /// </summary>
        public TallyExport Kind;
        public readonly TallyFile Raw = new();
        /// <summary>
        /// Null when the file carries no readable BOOKSFROM.
        /// </summary>
        public DateOnly? BooksFrom;
        public readonly List<ClosingBalance> Balances = [];
        public readonly List<ClosingStock> Stock = [];
    }

    /// <summary>One line of Tally's Trial Balance: Cr positive, Dr negative.</summary>
    private sealed record ClosingBalance(string Name, decimal Amount);

    /// <summary>One item of Tally's Stock Summary as on the cut-over date.</summary>
    private sealed record ClosingStock(string Name, string Qty, string Rate, string Value);

    /// <summary>
    /// Reserved is the built-in name carried by the group, or "" when it has none.
    /// </summary>
    private sealed record GroupRec(string Parent, string Reserved);

    private sealed record StockGroupRec(string Parent, GstFacts Gst);

    /// <summary>
    /// Rate null means unknown; Inherits tells ResolveGst to look for it in the stock groups.
    /// </summary>
    private sealed record GstFacts(decimal? Rate, bool Inherits, decimal? Cess, string Hsn);

    private sealed class ItemRec
    {
        /// <summary>
        /// The item's place among the file's items, used in problem messages.
        /// </summary>
        public int Row;
        public decimal? OpeningQty;
        public decimal? OpeningRate;
        public decimal? StandardCost;
        public decimal StockValue;
        public ImportProblem? StockProblem;
        public string Name = "";
        public string Parent = "";
        /// <summary>
        /// Holds sku, barcode, unit, sale and mrp as text, all filled by ItemOf.
        /// </summary>
        public Dictionary<string, string> Values = new();
        /// <summary>
        /// The default lets an item built without GST facts inherit from its groups.
        /// </summary>
        public GstFacts Gst = new(null, true, null, "");
    }

    private sealed class LedgerRec
    {
        public int Row;
        /// <summary>
        /// Dr negative, Cr positive.
        /// </summary>
        public decimal Balance;
        public string Name = "";
        public string Parent = "";
        /// <summary>
        /// Holds phone, address, gstin and limit as text, all filled by LedgerOf.
        /// </summary>
        public Dictionary<string, string> Values = new();
    }

    /// <summary>
    /// Passes control characters that XML does not allow on as character references, which the
    /// reader accepts with CheckCharacters off.
    /// </summary>
    private sealed class ControlCharEscaper(TextReader inner) : TextReader
    {
        /// <summary>
        /// Each chunk read from the inner reader is translated whole into _pending.
        /// </summary>
        private readonly char[] _chunk = new char[16384];
        private readonly StringBuilder _out = new();
        private string _pending = "";
        /// <summary>
        /// The next unread position in _pending.
        /// </summary>
        private int _at;

        /// <summary>
        /// Reads and translates chunks until there is unread text or the inner reader ends.
        /// </summary>
        private bool Fill()
        {
            while (_at >= _pending.Length)
            {
                var read = inner.Read(_chunk, 0, _chunk.Length);
                if (read == 0) return false;
                _out.Clear();
                for (var i = 0; i < read; i++)
                {
                    var c = _chunk[i];
                    // Tab, line feed and carriage return are the only characters below space that
                    // XML allows; the rest become character references such as "&#4;".
                    if (c < ' ' && c is not ('\t' or '\n' or '\r'))
                        _out.Append("&#").Append(((int)c).ToString(CultureInfo.InvariantCulture)).Append(';');
                    else
                        _out.Append(c);
                }
                _pending = _out.ToString();
                _at = 0;
            }
            return true;
        }

        /// <summary>
        /// Peek and Read share the translated buffer, so an escape such as "&amp;#4;" is returned
        /// one character at a time.
        /// </summary>
        public override int Peek() => Fill() ? _pending[_at] : -1;

        public override int Read() => Fill() ? _pending[_at++] : -1;

        public override int Read(char[] buffer, int index, int count)
        {
            // Returns no more than what is left of the current translated chunk, which TextReader
            // callers accept.
            if (count == 0 || !Fill()) return 0;
            var n = Math.Min(count, _pending.Length - _at);
            _pending.CopyTo(_at, buffer, index, n);
            _at += n;
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing also closes the StreamReader and so the file.
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }

    private enum Side
    {
        /// <summary>
        /// The default: ledgers under groups outside the four sides below are not imported.
        /// </summary>
        Other,
        Customer,
        Supplier,
        Cash,
        Bank,
    }
}
