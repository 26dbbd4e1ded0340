/*
 * Turns an uploaded or on-disk spreadsheet into numbered rows of cell values, choosing the reader
 * from the leading bytes: an Excel zip package, a binary Excel file, or text read as CSV. Every
 * path checks the byte limits in SpreadsheetLimits before unpacking, and ends each row in Checked,
 * which enforces the row-number and column-count bounds. Format detection, sheet selection and
 * opening happen as soon as a ReadRows overload is called. Rows are produced lazily, so a damaged
 * sheet body fails only while it is being enumerated. Damage from the zip, XML, decoder or binary
 * reader is rethrown as SpreadsheetException.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace Prilarex.Data.Services.Imports;

public static class Spreadsheet
{
    /// <summary>
    /// Reads the whole file into memory at this call, so a missing or oversized file fails here
    /// rather than on the first row.
    /// </summary>
    public static IEnumerable<SheetRow> ReadRows(string path, int sheet = 0, SpreadsheetLimits? limits = null)
    {
        var l = limits ?? SpreadsheetLimits.Default;
        return Rows(ReadFile(path, l), sheet, l);
    }

    public static IEnumerable<SheetRow> ReadRows(byte[] data, int sheet = 0, SpreadsheetLimits? limits = null)
        => Rows(data, sheet, limits ?? SpreadsheetLimits.Default);

    /// <summary>
    /// For an xlsx workbook with two sheets of the same name, the first one in the workbook's order
    /// is read; a CSV ignores the sheet argument.
    /// </summary>
    public static IEnumerable<SheetRow> ReadRows(byte[] data, string sheet, SpreadsheetLimits? limits = null)
        => Rows(data, sheet, limits ?? SpreadsheetLimits.Default);

    // the names of the sheets a workbook has, in order: [""] for a CSV
    public static IReadOnlyList<string> SheetNames(byte[] data, SpreadsheetLimits? limits = null)
    {
        var l = limits ?? SpreadsheetLimits.Default;
        // The same size check as Rows, made before any format is sniffed or any zip is opened.
        if (data.Length > l.FileBytes) throw TooBigFile(l);
        return Sniff(data) switch
        {
            "xlsx" => new XlsxBook(data, l).Sheets().Select(s => s.Name).ToList(),
            "xls" => XlsSheetNames(data),
            _ => [""],
        };
    }

    // "A" is 0, "AA" is 26, Excel's column letters
    public static int ColumnIndex(string reference)
    {
        // The regex must match the whole string, so lowercase letters are accepted and uppercased
        // below, and the digits may be missing ("B" alone is column 1).
        var m = CellReference.Match(reference);
        if (!m.Success) throw new SpreadsheetException($"'{Cut(reference)}' is not a cell reference");
        var n = 0;
        // Base-26 with no zero digit: "AA" gives 1*26+1 = 27, then minus one gives 26; "XFD" gives
        // 24*676+6*26+4 = 16384, so 16383. Three letters at most keep this far from overflow.
        foreach (var c in m.Groups[1].Value.ToUpperInvariant()) n = n * 26 + (c - 'A' + 1);
        return n - 1;
    }

    /// <summary>
    /// The sheet is either an int index or a string name. This method is not an iterator, so a bad
    /// format or a missing xlsx or xls sheet throws when ReadRows is called.
    /// </summary>
    private static IEnumerable<SheetRow> Rows(byte[] data, object sheet, SpreadsheetLimits limits)
    {
        if (data.Length > limits.FileBytes) throw TooBigFile(limits);
        return Sniff(data) switch
        {
            "xlsx" => new XlsxBook(data, limits).IterRows(sheet),
            "xls" => XlsRows(data, sheet, limits),
            _ => CsvRows(data, limits),
        };
    }

    // a part that unpacks to more than its header says is stopped as it is read
    private sealed class CappedStream(Stream inner, long limit) : Stream
    {
        /// <summary>
        /// Total bytes handed out so far; it is also what Position reports.
        /// </summary>
        private long _read;

        /// <summary>
        /// Adds the size of each read and throws as soon as the running total passes the limit,
        /// even partway through a buffer.
        /// </summary>
        private int Count(int n)
        {
            _read += n;
            if (_read > limit) throw new SpreadsheetException("a part of the file unpacks to more than the file says it does");
            return n;
        }

        /// <summary>
        /// Both Read overloads go through Count, so neither array nor span callers can read past
        /// the limit.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));
        public override int Read(Span<byte> buffer) => Count(inner.Read(buffer));
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// Disposing this stream also disposes the entry stream it wraps.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    // the namespaces a workbook's sheet element may use for its relationship id: transitional and strict
    private static readonly string[] RelationshipNamespaces =
        ["http://schemas.openxmlformats.org/officeDocument/2006/relationships",
         "http://purl.oclc.org/ooxml/officeDocument/relationships"];

    /// <summary>
    /// Matches the _xHHHH_ escape that an Excel file uses for characters XML cannot hold; four hex
    /// digits exactly.
    /// </summary>
    private static readonly Regex EscapedChar = new("_x([0-9A-Fa-f]{4})_", RegexOptions.CultureInvariant);
    // a whole reference, not its prefix: "A1B2" and "ROW3" name no cell
    private static readonly Regex CellReference = new("^([A-Za-z]{1,3})[0-9]*\\z", RegexOptions.CultureInvariant);

    static Spreadsheet()
    {
        // Windows-1252, used by the CSV fallback, is only available through Encoding.GetEncoding
        // once this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    // a .zip is not a workbook until it says it is one
    private sealed class XlsxBook
    {
        private readonly SpreadsheetLimits _limits;
        private readonly string _workbook;
        /// <summary>
        /// Keyed by the lowercased full entry name; when two entries differ only in case, the later
        /// one in the archive wins.
        /// </summary>
        private readonly Dictionary<string, ZipArchiveEntry> _parts = new(StringComparer.Ordinal);

        public XlsxBook(byte[] data, SpreadsheetLimits limits)
        {
            _limits = limits;
            ZipArchive archive;
            try
            {
                // A read-only MemoryStream over the caller's bytes, so the array is not copied and
                // cannot be written.
                archive = new ZipArchive(new MemoryStream(data, false), ZipArchiveMode.Read);
            }
            catch (Exception e) when (IsDamage(e))
            {
                throw new SpreadsheetException("damaged or not an Excel file", e);
            }
            // Lowercasing here, together with Key, makes every later part lookup case-insensitive.
            foreach (var entry in archive.Entries) _parts[entry.FullName.ToLowerInvariant()] = entry;
            _workbook = FindWorkbook();
        }

        /// <summary>
        /// Relationship targets may be absolute ("/xl/workbook.xml"); stripping the slash lets them
        /// match the stored names.
        /// </summary>
        private static string Key(string part) => part.TrimStart('/').ToLowerInvariant();

        private bool Has(string? part) => part != null && _parts.ContainsKey(Key(part));

        private Stream Open(string part, long limit)
        {
            var entry = _parts[Key(part)];
            // The declared unpacked size is checked against the caller's limit for this kind of
            // part before anything is inflated.
            if (entry.Length > limit)
                throw new SpreadsheetTooBigException($"{part} unpacks to {entry.Length} bytes, more than {limit}");
            // Ratio check for small packed parts that unpack large: with Ratio 100, a part packed
            // to 1,000 bytes may declare up to 100,000; more than that fails once the size is also
            // above RatioFrom. Max(…, 1) avoids dividing by a zero packed length.
            if (entry.Length > _limits.RatioFrom && entry.Length > _limits.Ratio * Math.Max(entry.CompressedLength, 1))
                throw new SpreadsheetTooBigException($"{part} is packed {entry.Length / Math.Max(entry.CompressedLength, 1)} times");
            try
            {
                // the header's length may lie, so what unpacks is counted against it too
                return new CappedStream(entry.Open(), entry.Length);
            }
            catch (Exception e) when (IsDamage(e))
            {
                throw new SpreadsheetException($"damaged part {part}", e);
            }
        }

        private XElement Parse(string part)
        {
            // The whole part becomes an XDocument, so only parts capped by OtherBytes are parsed
            // this way; sheets and shared strings are streamed instead.
            using var stream = Open(part, _limits.OtherBytes);
            try
            {
                using var reader = XmlReader.Create(stream, XmlSettings());
                // A document with no root element counts as damage too.
                return XDocument.Load(reader).Root ?? throw new SpreadsheetException($"damaged part {part}: it is empty");
            }
            catch (Exception e) when (IsDamage(e))
            {
                throw new SpreadsheetException($"damaged part {part}: {e.Message}", e);
            }
        }

        // the non-empty parts of a path, joined by slashes
        private static string Join(params string[] parts) => string.Join('/', parts.Where(p => p != ""));

        /// <summary>
        /// Resolves "." and ".." segments: "xl/worksheets/../styles.xml" becomes "xl/styles.xml",
        /// and a ".." above the top is dropped, so "../../a" becomes "a".
        /// </summary>
        private static string NormalizePath(string path)
        {
            var kept = new List<string>();
            foreach (var part in path.Split('/'))
            {
                if (part is "" or ".") continue;
                if (part == "..") { if (kept.Count > 0) kept.RemoveAt(kept.Count - 1); }
                else kept.Add(part);
            }
            return string.Join('/', kept);
        }

        // Id, Type, Target for every relationship of a part, in the file's own order
        private List<(string Id, string Type, string Target)> Relationships(string part)
        {
            // The relationships file sits in a _rels folder next to the part: "xl/workbook.xml"
            // maps to "xl/_rels/workbook.xml.rels", and the package itself ("") maps to
            // "_rels/.rels".
            var slash = part.LastIndexOf('/');
            var directory = slash < 0 ? "" : part[..slash];
            var path = Join(directory, "_rels", part[(slash + 1)..] + ".rels");
            var rules = new List<(string Id, string Type, string Target)>();
            // A part without a relationships file has no relationships, which is not an error.
            if (!Has(path)) return rules;
            foreach (var rel in Parse(path).Elements())
            {
                var target = (string?)rel.Attribute("Target") ?? "";
                // External links and empty targets name no part in this archive, so they are
                // skipped.
                if ((string?)rel.Attribute("TargetMode") == "External" || target == "") continue;
                // A target with a leading slash is taken from the package root; any other target
                // is relative to the part's own folder.
                var resolved = target.StartsWith('/') ? target.TrimStart('/') : NormalizePath(Join(directory, target));
                var type = (string?)rel.Attribute("Type") ?? "";
                // Only the last segment of the type URI is kept, so the transitional and strict
                // namespaces both give plain names such as "worksheet".
                rules.Add(((string?)rel.Attribute("Id") ?? "", type[(type.LastIndexOf('/') + 1)..], resolved));
            }
            return rules;
        }

        // the package's workbook relationship, else the usual name, else the first part named so
        private string FindWorkbook()
        {
            // The package-level relationships are searched first for an officeDocument target that
            // really exists in the archive.
            foreach (var rel in Relationships(""))
            {
                var (_, type, target) = rel;
                if (type == "officeDocument" && Has(target)) return target;
            }
            if (Has("xl/workbook.xml")) return "xl/workbook.xml";
            // Last resort: any entry ending in workbook.xml, sorted ordinally so the choice does
            // not depend on archive order.
            var names = _parts.Values.Select(e => e.FullName).Where(n => n.EndsWith("workbook.xml", StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.Ordinal).ToList();
            if (names.Count == 0) throw new SpreadsheetException("no workbook in the file");
            return names[0];
        }

        // [(Name, part)] in the order the book keeps them; a book without an index falls back to the parts present
        public List<(string Name, string Part)> Sheets()
        {
            // The workbook's relationships map each sheet's relationship id to the part that holds
            // it.
            var rules = Relationships(_workbook);
            var book = Parse(_workbook);
            var result = new List<(string, string)>();
            // Descendants, not direct children, so sheet elements are found wherever the workbook
            // nests them.
            foreach (var sheet in book.Descendants().Where(e => e.Name.LocalName == "sheet"))
            {
                // The relationship id attribute is accepted in either namespace listed in
                // RelationshipNamespaces.
                var relId = sheet.Attributes().FirstOrDefault(a => RelationshipNamespaces.Contains(a.Name.NamespaceName) && a.Name.LocalName == "id")?.Value;
                // The last relationship with that id wins. With no match, the default tuple has a
                // null Type and is rejected below, as are sheets that are not worksheets or whose
                // part is absent.
                var rule = rules.LastOrDefault(r => r.Id == relId);
                if (relId != null && rule.Type == "worksheet" && Has(rule.Target))
                    result.Add(((string?)sheet.Attribute("name") ?? "", rule.Target));
            }
            if (result.Count == 0)
            {
                // no index: the sheets that are present, as a packaged workbook puts them next to itself
                var directory = _workbook.LastIndexOf('/');
                // Fallback by file name: for "xl/workbook.xml" the prefix is
                // "xl/worksheets/sheet", matched against the lowercased keys.
                var prefix = Join(directory < 0 ? "" : _workbook[..directory], "worksheets/sheet").ToLowerInvariant();
                var pattern = new Regex("^" + Regex.Escape(prefix) + "([0-9]{1,6})\\.xml$", RegexOptions.CultureInvariant);
                result =
                [
                    .. _parts
                        .Select(p => (Match: pattern.Match(p.Key), p.Value.FullName))
                        .Where(x => x.Match.Success)
                        .Select(x => (Number: int.Parse(x.Match.Groups[1].Value, CultureInfo.InvariantCulture), Part: x.FullName))
                        .OrderBy(x => x.Number).ThenBy(x => x.Part, StringComparer.Ordinal)
                        .Select(x => ($"Sheet{x.Number}", x.Part))
                ];
            }
            if (result.Count == 0) throw new SpreadsheetException("the workbook has no sheets");
            return result;
        }

        private List<string> SharedStrings()
        {
            // With no matching relationship, FirstOrDefault yields the default tuple, whose Target
            // is null, which triggers the usual-name fallback below.
            var part = Relationships(_workbook).FirstOrDefault(r => r.Type == "sharedStrings" && Has(r.Target)).Target;
            if (part == null)
            {
                var directory = _workbook.LastIndexOf('/');
                part = Join(directory < 0 ? "" : _workbook[..directory], "sharedStrings.xml");
                if (!Has(part)) return [];
            }
            var result = new List<string>();
            // each string is read on its own, never the whole part as one document
            using var stream = Open(part, _limits.StringsBytes);
            try
            {
                using var reader = XmlReader.Create(stream, XmlSettings());
                // XNode.ReadFrom moves the reader past the element it reads, so Read is called
                // only for nodes that are skipped.
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "si")
                        result.Add(RichText((XElement)XNode.ReadFrom(reader)));
                    else reader.Read();
                }
            }
            catch (Exception e) when (IsDamage(e))
            {
                throw new SpreadsheetException($"damaged shared strings: {e.Message}", e);
            }
            return result;
        }

        public IEnumerable<SheetRow> IterRows(object sheet)
        {
            // Not an iterator: sheet lookup, the shared strings and the sheet's size checks all
            // run when ReadRows is called.
            var sheets = Sheets();
            string part;
            if (sheet is string name)
            {
                var match = sheets.Where(s => s.Name == name).ToList();
                if (match.Count == 0) throw new SpreadsheetException($"no sheet named '{Cut(name)}'");
                part = match[0].Part;
            }
            else
            {
                // Any sheet argument that is not a string must be the int from the public
                // overloads.
                var i = (int)sheet;
                if (i < 0 || i >= sheets.Count) throw new SpreadsheetException($"the workbook has {sheets.Count} sheet(s)");
                part = sheets[i].Part;
            }
            var shared = SharedStrings();
            // The stream is owned by ReadSheet's XmlReader, which closes it when enumeration ends.
            return ReadSheet(Open(part, _limits.SheetBytes), shared);
        }

        // one row element at a time: the sheet is never in memory whole
        private IEnumerable<SheetRow> ReadSheet(Stream stream, List<string> shared)
        {
            using var reader = XmlReader.Create(stream, XmlSettings());
            // The last row number seen, so a row without an r attribute continues from it; the
            // first such row becomes row 1.
            var previous = 0;
            while (true)
            {
                SheetRow? row = null;
                try
                {
                    row = NextRow(reader, shared, previous);
                }
                catch (Exception e) when (IsDamage(e))
                {
                    throw new SpreadsheetException($"damaged sheet: {e.Message}", e);
                }
                // A null row means the reader reached the end of the sheet.
                if (row == null) break;
                previous = row.Value.Number;
                yield return row.Value;
            }
        }

        private SheetRow? NextRow(XmlReader reader, List<string> shared, int previous)
        {
            while (!reader.EOF)
            {
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "row")
                {
                    reader.Read();
                    continue;
                }
                return Row((XElement)XNode.ReadFrom(reader), shared, previous);
            }
            return null;
        }

        private SheetRow Row(XElement row, List<string> shared, int previous)
        {
            var r = (string?)row.Attribute("r");
            int number;
            if (string.IsNullOrEmpty(r)) number = previous + 1;
            else
            {
                // Only plain ASCII digits are allowed, so signs, spaces and decimals are rejected
                // before parsing.
                if (!r.All(char.IsAsciiDigit)) throw new SpreadsheetException($"row '{Cut(r)}' is not a row number");
                // past Rows' decimal digits, before a sheet number too big for int can wrap
                if (r.Length > _limits.Rows.ToString(CultureInfo.InvariantCulture).Length)
                    throw new SpreadsheetTooBigException($"row {Cut(r)}...: a sheet has rows 1 to {_limits.Rows}");
                number = int.Parse(r, CultureInfo.InvariantCulture);
            }
            var cells = new List<object?>();
            // Starts at -1 so that a first cell without a reference lands in column 0.
            var index = -1;
            foreach (var cell in row.Elements())
            {
                if (cell.Name.LocalName != "c") continue;
                // an r absent means the next column, Excel's own rule
                var reference = (string?)cell.Attribute("r");
                // The column advances even for cells that turn out empty below, so later
                // unreferenced cells keep their place.
                index = string.IsNullOrEmpty(reference) ? index + 1 : Spreadsheet.ColumnIndex(reference!);
                // a cell past the last column is an error, not a table that wide
                if (index >= _limits.Columns) throw new SpreadsheetTooBigException($"row {number} has a cell beyond column XFD");
                var value = CellValue(cell, shared);
                // A cell with no usable value leaves its column null and does not lengthen the
                // row.
                if (value == null) continue;
                while (cells.Count <= index) cells.Add(null);
                cells[index] = value;
            }
            return Spreadsheet.Checked(number, [.. cells], _limits);
        }

        private string Text(string text)
        {
            // Every piece of cell text passes through here, so one oversized run fails even when
            // the joined text would too.
            if (text.Length > _limits.TextChars)
                throw new SpreadsheetException("a cell's text is longer than a spreadsheet's can be");
            return text;
        }

        private string RichText(XElement element)
        {
            // a phonetic run (furigana) is not part of the text
            var text = new StringBuilder();
            foreach (var node in element.Descendants())
            {
                if (node.Name.LocalName != "t") continue;
                // Runs under an rPh element are skipped; all other t elements are joined in
                // document order.
                if (node.Parent?.Name.LocalName != "rPh") text.Append(Text(node.Value));
            }
            // The joined text is checked again because several runs can together pass the limit.
            return Unescape(Text(text.ToString()));
        }

        private object? CellValue(XElement cell, List<string> shared)
        {
            // A cell without a t attribute is numeric.
            var type = (string?)cell.Attribute("t") ?? "n";
            string? raw = null;
            foreach (var node in cell.Elements())
            {
                var name = node.Name.LocalName;
                if (name == "v") raw = Text(node.Value);
                else if (name == "is")
                {
                    var text = RichText(node);
                    // Inline rich text returns at once, and empty text counts as no value.
                    return text == "" ? null : text;
                }
            }
            // A cell with no v element, such as a styled blank, yields no value whatever its type.
            if (raw == null) return null; // no value at all
            // A shared-string index that does not parse, falls outside the list, or points at an
            // empty string gives null. A boolean is true only for "1" or "true"; error cells give
            // null; any other type is parsed as a number.
            return type switch
            {
                "s" => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                    && n >= 0 && n < shared.Count && shared[n] != ""
                    ? shared[n] : null,
                "str" or "inlineStr" => Unescape(raw) is { Length: > 0 } text ? text : null,
                "b" => raw.Trim() is "1" or "true",
                "e" => null,
                "d" => DateValue(raw),
                _ => Number(raw),
            };
        }

        private static object? DateValue(string text)
        {
            // a trailing Z is dropped: the date is kept as written
            var value = text.Trim();
            // A trailing Z is removed before parsing, so the time is not shifted into local time
            // and its Kind stays unspecified.
            if (value.EndsWith('Z')) value = value[..^1];
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : null;
        }
    }

    /// <summary>
    /// Each _xHHHH_ becomes the one character with that code: "_x0041_" becomes "A". Text without
    /// "_x" is returned untouched without running the regex.
    /// </summary>
    private static string Unescape(string text)
        => !text.Contains("_x", StringComparison.Ordinal) ? text
        : EscapedChar.Replace(text, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());

    // at most the first twenty characters, for a message
    private static string Cut(string text) => text.Length <= 20 ? text : text[..20];

    // a form feed or a vertical tab is whitespace to a text file too
    private static bool IsAsciiSpace(byte b) => b is 0x09 or 0x0A or 0x0B or 0x0C or 0x0D or 0x20;

    private static object? Number(string text)
    {
        // Float allows a sign, a decimal point, an exponent and surrounding spaces: "1E3" gives
        // 1000. Text that does not parse or overflows decimal yields null, not an error.
        if (!decimal.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return null;
        return d;
    }

    /// <summary>
    /// The exceptions that mean malformed input; anything else escapes unwrapped.
    /// </summary>
    private static bool IsDamage(Exception e)
        => e is XmlException or InvalidDataException or IOException or DecoderFallbackException;

    /// <summary>
    /// Shared by every format: row numbers must lie in 1..Rows and a row may hold at most Columns
    /// values.
    /// </summary>
    private static SheetRow Checked(int number, object?[] values, SpreadsheetLimits limits)
    {
        if (number <= 0 || number > limits.Rows)
            throw new SpreadsheetTooBigException($"row {number}: a sheet has rows 1 to {limits.Rows}");
        if (values.Length > limits.Columns)
            throw new SpreadsheetTooBigException($"row {number} has {values.Length} columns: a sheet has at most {limits.Columns}");
        return new SheetRow(number, values);
    }

    /// <summary>
    /// A DTD makes the reader throw an XmlException, which IsDamage turns into a
    /// SpreadsheetException. CloseInput lets disposing the reader also dispose the CappedStream
    /// under it.
    /// </summary>
    private static XmlReaderSettings XmlSettings() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        CloseInput = true,
    };

    private static IExcelDataReader OpenXls(byte[] data)
    {
        try
        {
            // The binary reader reads from a read-only stream over the caller's array.
            return ExcelReaderFactory.CreateBinaryReader(new MemoryStream(data, false));
        }
        catch (Exception e) when (e is not SpreadsheetException and not OutOfMemoryException)
        {
            throw new SpreadsheetException($"damaged .xls file: {e.Message}", e);
        }
    }

    private static IReadOnlyList<string> XlsSheetNames(byte[] data)
    {
        using var reader = OpenXls(data);
        var names = new List<string>();
        try
        {
            // The reader starts on the first sheet, so the do-while records that name before
            // moving on with NextResult.
            do names.Add(reader.Name ?? "");
            while (reader.NextResult());
        }
        catch (Exception e) when (e is not SpreadsheetException and not OutOfMemoryException)
        {
            throw new SpreadsheetException($"damaged .xls file: {e.Message}", e);
        }
        return names;
    }

    // the reader is moved to the sheet up front, so a wrong sheet fails before the first row is asked for
    private static IEnumerable<SheetRow> XlsRows(byte[] data, object sheet, SpreadsheetLimits limits)
    {
        // On success the reader's ownership passes to XlsSheet, which disposes it; every failure
        // path here disposes it first.
        var reader = OpenXls(data);
        try
        {
            var index = 0;
            // By index, each NextResult moves one sheet on: asking for sheet 2 advances twice. In
            // a two-sheet book the second advance fails and reports "2 sheet(s)". A negative index
            // never matches and reports the count the same way.
            while (sheet is string name ? reader.Name != name : index != (int)sheet)
            {
                if (!reader.NextResult())
                    throw new SpreadsheetException(sheet is string missing
                        ? $"no sheet named '{Cut(missing)}'"
                        : $"the workbook has {index + 1} sheet(s)");
                index++;
            }
        }
        catch (Exception e) when (e is not SpreadsheetException and not OutOfMemoryException)
        {
            reader.Dispose();
            throw new SpreadsheetException($"damaged .xls file: {e.Message}", e);
        }
        catch
        {
            // The module's own exceptions and out-of-memory still dispose the reader before they
            // propagate.
            reader.Dispose();
            throw;
        }
        return XlsSheet(reader, limits);
    }

    private static IEnumerable<SheetRow> XlsSheet(IExcelDataReader reader, SpreadsheetLimits limits)
    {
        using (reader)
        {
            // Rows are numbered by how many the reader has returned, starting at 1, not by any
            // number stored in the file.
            var number = 0;
            while (true)
            {
                object?[]? values;
                try
                {
                    // Only the read itself is wrapped, so the yield below stays outside the try.
                    values = reader.Read() ? XlsValues(reader) : null;
                }
                catch (Exception e) when (e is not SpreadsheetException and not OutOfMemoryException)
                {
                    throw new SpreadsheetException($"damaged .xls file: {e.Message}", e);
                }
                if (values == null) break;
                number++;
                yield return Checked(number, values, limits);
            }
        }
    }

    /// <summary>
    /// Values of any type not listed, such as an empty cell, give null and do not lengthen the row,
    /// so the array ends at the last real value.
    /// </summary>
    private static object?[] XlsValues(IExcelDataReader reader)
    {
        var values = new List<object?>();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            object? value = reader.GetValue(i) switch
            {
                double d => FromDouble(d),
                float f => FromDouble(f),
                int n => (decimal)n,
                DateTime dt => dt,
                bool b => b,
                string s => s,
                _ => null,
            };
            if (value == null) continue;
            while (values.Count <= i) values.Add(null);
            values[i] = value;
        }
        return [.. values];
    }

    // the shortest text that round-trips, as a decimal where one can hold it
    private static object FromDouble(double d)
    {
        // "R" gives text that parses back to the same double, so 0.1 becomes 0.1m rather than its
        // binary expansion; a value beyond decimal's range, such as 1E+300, is returned as that
        // text.
        var text = d.ToString("R", CultureInfo.InvariantCulture);
        if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return text;
        return value;
    }

    private static IEnumerable<SheetRow> CsvRows(byte[] data, SpreadsheetLimits limits)
    {
        string text;
        try
        {
            // The throwing UTF-8 decoder fails on any invalid sequence instead of substituting
            // characters, which triggers the fallback.
            text = new UTF8Encoding(false, true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            // not UTF-8: taken for Windows-1252
            text = Encoding.GetEncoding(1252).GetString(data);
        }
        // A leading byte-order mark is dropped so it does not stick to the first field.
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        // Only the first 8192 characters are sampled for the delimiter, so a large file is not
        // split just to guess it.
        return CsvSheet(text, SniffDelimiter(text.Length > 8192 ? text[..8192] : text), limits);
    }

    /// <summary>
    /// Each quote flips the state, so a doubled quote inside a quoted field flips twice and leaves
    /// it quoted.
    /// </summary>
    private static int CountOutsideQuotes(string line, char delimiter)
    {
        var count = 0;
        var quoted = false;
        foreach (var c in line)
        {
            if (c == '"') quoted = !quoted;
            else if (c == delimiter && !quoted) count++;
        }
        return count;
    }

    // the delimiter that splits the first lines most alike, a comma when none does
    private static char SniffDelimiter(string sample)
    {
        // Up to 20 non-empty lines, with Windows line endings trimmed.
        var lines = sample.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).Take(20).ToList();
        var best = ',';
        var bestScore = 0;
        foreach (var candidate in ",;\t|")
        {
            if (lines.Count == 0) break;
            var counts = lines.Select(l => CountOutsideQuotes(l, candidate)).ToList();
            // A candidate absent from the first line cannot be the delimiter.
            if (counts[0] == 0) continue;
            // Lines agreeing with the first line's count weigh most, then the count itself: three
            // lines "a;b;c" give 3*1000+2 = 3002 for the semicolon.
            var score = counts.Count(n => n == counts[0]) * 1000 + Math.Min(counts[0], 999);
            // Strictly greater, so on a tie the earlier candidate in ",;\t|" is kept.
            if (score > bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// Empty fields become null, but unlike the Excel readers the row keeps its full width.
    /// </summary>
    private static object?[] CsvValues(List<string> row) => row.Select(v => v == "" ? null : (object?)v).ToArray();

    private static IEnumerable<SheetRow> CsvSheet(string text, char delimiter, SpreadsheetLimits limits)
    {
        var number = 0;
        var row = new List<string>();
        var value = new StringBuilder();
        // Whether the reader is inside a quoted field.
        var quoted = false;
        // a field has begun, empty or not
        var started = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote is one literal quote and a single quote closes
                // the field; delimiters and line breaks are kept as text.
                if (c != '"') value.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    value.Append('"');
                    i++;
                }
                else quoted = false;
            }
            else if (c == '"' && value.Length == 0)
            {
                // A quote opens quoting only at the start of a field; one in the middle of
                // unquoted text is kept as a literal.
                quoted = true;
                started = true;
            }
            else if (c == delimiter)
            {
                // Even an empty field counts as started, so "a," ends with a second, empty field.
                row.Add(value.ToString());
                value.Clear();
                started = true;
            }
            else if (c is '\n' or '\r')
            {
                // A CR LF pair ends one row; a lone CR or LF also ends a row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                // "a,\n" gives [a, null], because the delimiter started a second field. A blank
                // line gives a row with no values, and it still takes a row number.
                if (started || value.Length > 0) row.Add(value.ToString());
                number++;
                yield return Checked(number, CsvValues(row), limits);
                row.Clear();
                value.Clear();
                started = false;
            }
            else
            {
                value.Append(c);
                started = true;
            }
        }
        // Text that does not end with a line break still gives its last row; a trailing break
        // gives no extra empty row.
        if (started || value.Length > 0 || row.Count > 0)
        {
            row.Add(value.ToString());
            number++;
            yield return Checked(number, CsvValues(row), limits);
        }
    }

    private static byte[] ReadFile(string path, SpreadsheetLimits limits)
    {
        // shared, so the file takes no claim on whoever wrote it
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // A first check against the reported length, so a large file is refused before it is
        // copied.
        if (stream.Length > limits.FileBytes) throw TooBigFile(limits);
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        // the length the file last reported may be wrong, and what arrived is what is checked
        if (ms.Length > limits.FileBytes) throw TooBigFile(limits);
        return ms.ToArray();
    }

    /// <summary>
    /// The limit is shown in whole megabytes, rounded down: 10,485,760 bytes prints as 10.
    /// </summary>
    private static SpreadsheetTooBigException TooBigFile(SpreadsheetLimits limits)
        => new($"the file is more than {limits.FileBytes >> 20} MB");

    /// <summary>
    /// Detection uses the leading bytes only: a zip header is taken for xlsx and the eight
    /// OleSignature bytes for xls, before anything is read as text.
    /// </summary>
    private static string Sniff(byte[] data)
    {
        // a .zip may be a real workbook or no workbook at all
        if (data.Length >= 4 && data[0] == 0x50 && data[1] == 0x4B && data[2] == 0x03 && data[3] == 0x04) return "xlsx";
        if (data.Length >= 8 && data.AsSpan(0, 8).SequenceEqual(OleSignature)) return "xls";
        // Skips leading ASCII whitespace to find the first byte that shows what the text starts
        // with.
        var at = 0;
        while (at < data.Length && IsAsciiSpace(data[at])) at++;
        // a UTF-16 file has NULs, an HTML or XML file opens with '<'
        if (at == data.Length || data[..Math.Min(4096, data.Length)].Contains((byte)0)
            || at < data.Length && at < 512 && (data[at] == '<'
                || at + 3 < data.Length && data[at] == 0xEF && data[at + 1] == 0xBB && data[at + 2] == 0xBF && data[at + 3] == '<'))
            throw new SpreadsheetException("not an Excel or CSV file");
        return "csv";
    }

    /// <summary>
    /// Compared against the first eight bytes of the data in Sniff.
    /// </summary>
    private static readonly byte[] OleSignature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];
}
