using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Prilarex.Data.Services.Exports;

/// <summary>
/// An Excel workbook (.xlsx): a zip of Office Open XML parts, one worksheet per <see cref="AddSheet"/>.
/// Each sheet is written into the zip as its rows come, so a long register is never held whole in memory.
/// A column's kind sets how its figures show (money with two places, dates as dd-mm-yyyy); text is
/// written inline, so the file needs no shared-strings part.
/// </summary>
public sealed class XlsxWriter : ITableWriter
{
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PackageRelations = "http://schemas.openxmlformats.org/package/2006/relationships";

    // Excel refuses a workbook whose cell holds more text than this, or whose sheet name is longer than 31.
    private const int MaxCellText = 32767;
    private const int MaxSheetName = 31;

    // Number formats: the built-in ones by id, and the custom ones from 164 on, as the format requires.
    private const int General = 0, WholeNumber = 3, Money = 4, Quantity = 164, Day = 165, Percent = 166, DayAndTime = 167;
    private static readonly (int Id, string Code)[] CustomFormats =
    [
        (Quantity, "#,##0.###"), (Day, "dd-mm-yyyy"), (Percent, "0.##\"%\""), (DayAndTime, "dd-mm-yyyy hh:mm"),
    ];

    // The cell styles, in the order the styles part lists them: each number format twice, plain and bold.
    private static readonly int[] Formats = [General, Money, Quantity, Day, WholeNumber, Percent, DayAndTime];

    private readonly ZipArchive _zip;
    private readonly List<string> _sheets = [];
    private XmlWriter? _sheet;
    private IReadOnlyList<ColKind>? _kinds;
    private readonly List<string> _merged = [];
    private int _row;
    private bool _disposed;

    /// <summary>Starts a workbook on the stream; the stream is closed with the writer unless leaveOpen.</summary>
    public XlsxWriter(Stream output, bool leaveOpen = false)
        => _zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen, Encoding.UTF8);

    /// <summary>
    /// Starts the next sheet. The kinds set each column's number format and width; freezeRows keeps that
    /// many rows at the top in view while the rest scroll.
    /// </summary>
    public void AddSheet(string name, IReadOnlyList<ColKind>? kinds = null, int freezeRows = 0)
    {
        EndSheet();
        _sheets.Add(SheetName(name));
        _kinds = kinds;
        _row = 0;
        _merged.Clear();
        var entry = _zip.CreateEntry($"xl/worksheets/sheet{_sheets.Count}.xml", CompressionLevel.Optimal);
        var w = _sheet = Xml(entry);
        w.WriteStartElement("worksheet", Main);
        w.WriteAttributeString("xmlns", "r", null, Relations);
        if (freezeRows > 0)
        {
            w.WriteStartElement("sheetViews", Main);
            w.WriteStartElement("sheetView", Main);
            w.WriteAttributeString("workbookViewId", "0");
            w.WriteStartElement("pane", Main);
            w.WriteAttributeString("ySplit", freezeRows.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("topLeftCell", "A" + (freezeRows + 1).ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("activePane", "bottomLeft");
            w.WriteAttributeString("state", "frozen");
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
        }
        // Excel shows ##### for a date or a figure wider than its column, so those columns are made wide
        // enough for what their kind prints; text columns keep Excel's own width.
        if (kinds is not null && kinds.Any(k => Width(k) > 0))
        {
            w.WriteStartElement("cols", Main);
            for (var i = 0; i < kinds.Count; i++)
            {
                if (Width(kinds[i]) is not (> 0 and var width)) continue;
                var at = (i + 1).ToString(CultureInfo.InvariantCulture);
                w.WriteStartElement("col", Main);
                w.WriteAttributeString("min", at);
                w.WriteAttributeString("max", at);
                w.WriteAttributeString("width", width.ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("customWidth", "1");
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        w.WriteStartElement("sheetData", Main);
    }

    /// <summary>The title across the first row's width columns, in bold.</summary>
    public void WriteTitle(string title, int width)
    {
        var row = _row + 1;
        WriteRow([title], true);
        if (width > 1)
            _merged.Add($"A{row}:{Column(width - 1)}{row}");
    }

    /// <summary>
    /// One row: figures as numbers in their column's format, dates and times as Excel days, a yes/no as
    /// Yes or No, everything else as text. A null cell is left empty.
    /// </summary>
    public void WriteRow(IReadOnlyList<object?> cells, bool bold = false)
    {
        // A row before any sheet starts one, the way a CSV file takes its first row.
        if (_sheet is null) AddSheet("Sheet1");
        var w = _sheet!;
        _row++;
        var r = _row.ToString(CultureInfo.InvariantCulture);
        w.WriteStartElement("row", Main);
        w.WriteAttributeString("r", r);
        for (var i = 0; i < cells.Count; i++)
        {
            var value = cells[i];
            if (value is null) continue;
            var kind = _kinds is not null && i < _kinds.Count ? _kinds[i] : ColKind.Text;
            w.WriteStartElement("c", Main);
            w.WriteAttributeString("r", Column(i) + r);
            switch (value)
            {
                case decimal or int or long or short or byte or double or float:
                    Style(w, FormatOf(kind), bold);
                    w.WriteElementString("v", Main, Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
                case DateOnly day:
                    Style(w, Day, bold);
                    w.WriteElementString("v", Main, Serial(day.ToDateTime(TimeOnly.MinValue)));
                    break;
                case DateTime moment:
                    Style(w, moment.TimeOfDay == TimeSpan.Zero ? Day : DayAndTime, bold);
                    w.WriteElementString("v", Main, Serial(moment));
                    break;
                default:
                    var text = value is bool flag ? (flag ? "Yes" : "No") : ExportText.Clean(Convert.ToString(value, CultureInfo.InvariantCulture));
                    if (text.Length > MaxCellText) text = text[..MaxCellText];
                    Style(w, General, bold);
                    w.WriteAttributeString("t", "inlineStr");
                    w.WriteStartElement("is", Main);
                    w.WriteStartElement("t", Main);
                    // Leading or trailing spaces are kept only when the text says so.
                    if (text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[^1])))
                        w.WriteAttributeString("xml", "space", null, "preserve");
                    w.WriteString(text);
                    w.WriteEndElement();
                    w.WriteEndElement();
                    break;
            }
            w.WriteEndElement();
        }
        w.WriteEndElement();
    }

    /// <summary>Closes the last sheet and writes the parts that list the sheets, then the zip.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // A workbook must have a sheet, even when nothing was written.
        if (_sheets.Count == 0) AddSheet("Sheet1");
        EndSheet();
        WriteWorkbook();
        WriteStyles();
        WritePackage();
        _zip.Dispose();
    }

    private void EndSheet()
    {
        if (_sheet is not { } w) return;
        w.WriteEndElement(); // sheetData
        if (_merged.Count > 0)
        {
            w.WriteStartElement("mergeCells", Main);
            w.WriteAttributeString("count", _merged.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var range in _merged)
            {
                w.WriteStartElement("mergeCell", Main);
                w.WriteAttributeString("ref", range);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        w.WriteEndElement(); // worksheet
        w.WriteEndDocument();
        w.Dispose();
        _sheet = null;
    }

    private void WriteWorkbook()
    {
        using (var w = Xml(_zip.CreateEntry("xl/workbook.xml", CompressionLevel.Optimal)))
        {
            w.WriteStartElement("workbook", Main);
            w.WriteAttributeString("xmlns", "r", null, Relations);
            w.WriteStartElement("sheets", Main);
            for (var i = 0; i < _sheets.Count; i++)
            {
                w.WriteStartElement("sheet", Main);
                w.WriteAttributeString("name", _sheets[i]);
                w.WriteAttributeString("sheetId", (i + 1).ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("id", Relations, "rId" + (i + 1).ToString(CultureInfo.InvariantCulture));
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
        }
        using (var w = Xml(_zip.CreateEntry("xl/_rels/workbook.xml.rels", CompressionLevel.Optimal)))
        {
            w.WriteStartElement("Relationships", PackageRelations);
            for (var i = 0; i < _sheets.Count; i++)
                Relationship(w, "rId" + (i + 1).ToString(CultureInfo.InvariantCulture),
                    Relations + "/worksheet", $"worksheets/sheet{i + 1}.xml");
            // The styles take the id after the last sheet's.
            Relationship(w, "rId" + (_sheets.Count + 1).ToString(CultureInfo.InvariantCulture), Relations + "/styles", "styles.xml");
            w.WriteEndElement();
        }
    }

    private void WriteStyles()
    {
        using var w = Xml(_zip.CreateEntry("xl/styles.xml", CompressionLevel.Optimal));
        w.WriteStartElement("styleSheet", Main);
        w.WriteStartElement("numFmts", Main);
        w.WriteAttributeString("count", CustomFormats.Length.ToString(CultureInfo.InvariantCulture));
        foreach (var (id, code) in CustomFormats)
        {
            w.WriteStartElement("numFmt", Main);
            w.WriteAttributeString("numFmtId", id.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("formatCode", code);
            w.WriteEndElement();
        }
        w.WriteEndElement();
        // Font 0 is the plain one, font 1 the bold one.
        w.WriteStartElement("fonts", Main);
        w.WriteAttributeString("count", "2");
        foreach (var boldFont in new[] { false, true })
        {
            w.WriteStartElement("font", Main);
            if (boldFont) w.WriteElementString("b", Main, null);
            w.WriteStartElement("sz", Main);
            w.WriteAttributeString("val", "11");
            w.WriteEndElement();
            w.WriteStartElement("name", Main);
            w.WriteAttributeString("val", "Calibri");
            w.WriteEndElement();
            w.WriteEndElement();
        }
        w.WriteEndElement();
        // Excel requires the first two fills to be none and gray125.
        w.WriteStartElement("fills", Main);
        w.WriteAttributeString("count", "2");
        foreach (var pattern in new[] { "none", "gray125" })
        {
            w.WriteStartElement("fill", Main);
            w.WriteStartElement("patternFill", Main);
            w.WriteAttributeString("patternType", pattern);
            w.WriteEndElement();
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteStartElement("borders", Main);
        w.WriteAttributeString("count", "1");
        w.WriteStartElement("border", Main);
        foreach (var side in new[] { "left", "right", "top", "bottom", "diagonal" })
            w.WriteElementString(side, Main, null);
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteStartElement("cellStyleXfs", Main);
        w.WriteAttributeString("count", "1");
        Xf(w, 0, 0, false);
        w.WriteEndElement();
        w.WriteStartElement("cellXfs", Main);
        w.WriteAttributeString("count", (Formats.Length * 2).ToString(CultureInfo.InvariantCulture));
        foreach (var format in Formats)
        {
            Xf(w, format, 0, true);
            Xf(w, format, 1, true);
        }
        w.WriteEndElement();
        w.WriteStartElement("cellStyles", Main);
        w.WriteAttributeString("count", "1");
        w.WriteStartElement("cellStyle", Main);
        w.WriteAttributeString("name", "Normal");
        w.WriteAttributeString("xfId", "0");
        w.WriteAttributeString("builtinId", "0");
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
    }

    private void WritePackage()
    {
        using (var w = Xml(_zip.CreateEntry("[Content_Types].xml", CompressionLevel.Optimal)))
        {
            const string types = "http://schemas.openxmlformats.org/package/2006/content-types";
            w.WriteStartElement("Types", types);
            Default(w, types, "rels", "application/vnd.openxmlformats-package.relationships+xml");
            Default(w, types, "xml", "application/xml");
            Override(w, types, "/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
            for (var i = 0; i < _sheets.Count; i++)
                Override(w, types, $"/xl/worksheets/sheet{i + 1}.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
            Override(w, types, "/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
            w.WriteEndElement();
        }
        using (var w = Xml(_zip.CreateEntry("_rels/.rels", CompressionLevel.Optimal)))
        {
            w.WriteStartElement("Relationships", PackageRelations);
            Relationship(w, "rId1", Relations + "/officeDocument", "xl/workbook.xml");
            w.WriteEndElement();
        }
    }

    private static XmlWriter Xml(ZipArchiveEntry entry)
    {
        var w = XmlWriter.Create(entry.Open(), new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            CloseOutput = true,
            // Text that XML cannot carry is dropped by ExportText.Clean; this refuses anything left.
            CheckCharacters = true,
        });
        w.WriteStartDocument(true);
        return w;
    }

    private static void Relationship(XmlWriter w, string id, string type, string target)
    {
        w.WriteStartElement("Relationship", PackageRelations);
        w.WriteAttributeString("Id", id);
        w.WriteAttributeString("Type", type);
        w.WriteAttributeString("Target", target);
        w.WriteEndElement();
    }

    private static void Default(XmlWriter w, string ns, string extension, string type)
    {
        w.WriteStartElement("Default", ns);
        w.WriteAttributeString("Extension", extension);
        w.WriteAttributeString("ContentType", type);
        w.WriteEndElement();
    }

    private static void Override(XmlWriter w, string ns, string part, string type)
    {
        w.WriteStartElement("Override", ns);
        w.WriteAttributeString("PartName", part);
        w.WriteAttributeString("ContentType", type);
        w.WriteEndElement();
    }

    private static void Xf(XmlWriter w, int format, int font, bool cell)
    {
        w.WriteStartElement("xf", Main);
        w.WriteAttributeString("numFmtId", format.ToString(CultureInfo.InvariantCulture));
        w.WriteAttributeString("fontId", font.ToString(CultureInfo.InvariantCulture));
        w.WriteAttributeString("fillId", "0");
        w.WriteAttributeString("borderId", "0");
        if (cell)
        {
            w.WriteAttributeString("xfId", "0");
            if (format != General) w.WriteAttributeString("applyNumberFormat", "1");
            if (font != 0) w.WriteAttributeString("applyFont", "1");
        }
        w.WriteEndElement();
    }

    // The style index of a format, plain or bold, as cellXfs lists them.
    private static void Style(XmlWriter w, int format, bool bold)
    {
        var index = Array.IndexOf(Formats, format) * 2 + (bold ? 1 : 0);
        if (index > 0) w.WriteAttributeString("s", index.ToString(CultureInfo.InvariantCulture));
    }

    // A figure's format by its column: a count has no places, money two, a quantity up to three.
    private static int FormatOf(ColKind kind) => kind switch
    {
        ColKind.Money or ColKind.DrCr => Money,
        ColKind.Qty => Quantity,
        ColKind.Int => WholeNumber,
        ColKind.Percent => Percent,
        ColKind.Date => Day,
        _ => General,
    };

    private static int Width(ColKind kind) => kind switch
    {
        ColKind.Date => 12,
        ColKind.Money or ColKind.DrCr => 15,
        ColKind.Qty => 12,
        _ => 0,
    };

    // Excel's day number: days since 1899-12-30, the time of day as the fraction.
    private static string Serial(DateTime moment)
        => moment.ToOADate().ToString("R", CultureInfo.InvariantCulture);

    // The column letters of a zero-based index: 0 is A, 25 is Z, 26 is AA.
    private static string Column(int index)
    {
        var letters = new StringBuilder();
        for (var n = index + 1; n > 0; n = (n - 1) / 26)
            letters.Insert(0, (char)('A' + (n - 1) % 26));
        return letters.ToString();
    }

    // A name Excel takes: none of []:*?/\, at most 31 characters, not blank, and not one already used.
    private string SheetName(string name)
    {
        var clean = new string(ExportText.Clean(name).Select(c => "[]:*?/\\".Contains(c) ? ' ' : c).ToArray()).Trim().Trim('\'');
        if (clean == "") clean = "Sheet";
        if (clean.Length > MaxSheetName) clean = clean[..MaxSheetName];
        var unique = clean;
        for (var n = 2; _sheets.Contains(unique, StringComparer.OrdinalIgnoreCase); n++)
        {
            var suffix = $" ({n})";
            unique = (clean.Length + suffix.Length > MaxSheetName ? clean[..(MaxSheetName - suffix.Length)] : clean) + suffix;
        }
        return unique;
    }
}
