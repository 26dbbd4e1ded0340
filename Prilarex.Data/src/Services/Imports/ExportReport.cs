using System.Globalization;
using System.Text.RegularExpressions;

namespace Prilarex.Data.Services.Imports;

/// <summary>
/// Opens a report at its header row, whatever sits above it: an exported report may carry lines
/// that say who, when and where before the grid starts, where a typist's spreadsheet carries only
/// the header.
///
/// <para>
/// The row is found by spelling rather than position. A kind's spec lists the labels it is written
/// under, and the first row near the top of the sheet whose cells match them is the head. Where the
/// line under the head holds only words, it is read as the head's second line.
/// </para>
/// </summary>
public sealed class ExportReport
{
    // How many rows from the top are searched for the head.
    private const int HeaderScanRows = 50;

    public ExportSpec Spec { get; }
    public string Kind => Spec.Kind;
    public IReadOnlyDictionary<string, int> Columns { get; }
    public int HeaderRow { get; }
    public IReadOnlyDictionary<int, string> Labels { get; }
    public string Title { get; private set; } = "";
    public IReadOnlyList<string> TitleRows { get; private set; } = [];
    public string ShopGstin { get; private set; } = "";
    public DateOnly? DateFrom { get; private set; }
    public DateOnly? DateTo { get; private set; }
    /// <summary>The shop's own totals, as printed. Empty where the export prints none.</summary>
    public Dictionary<string, decimal> Footer { get; private set; } = new();
    public Dictionary<string, decimal> Sums { get; private set; } = new();
    public List<ImportProblem> Problems { get; } = new();
    public int FooterRow { get; private set; }
    /// <summary>Body lines read.</summary>
    public int LineCount { get; private set; }
    /// <summary>
    /// True where the report carries a sign column, or an amount cell spells out its own sign.
    /// </summary>
    public bool MarkedSign { get; private set; }

    private ExportReport(
        ExportSpec spec,
        Dictionary<string, int> columns,
        int headerRow,
        IReadOnlyDictionary<int, string> labels,
        IEnumerable<SheetRow> rows
    )
    {
        Spec = spec;
        Columns = columns;
        HeaderRow = headerRow;
        Labels = labels;
        _rows = rows;
        // A sign column, or separate debit and credit columns, means amounts carry their sign from
        // the printed layout.
        MarkedSign = columns.ContainsKey("dr_cr") || columns.ContainsKey("debit") || columns.ContainsKey("credit");
    }

    private readonly IEnumerable<SheetRow> _rows;
    private static readonly Regex PeriodWords = new(@"period|from|\bto\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex PeriodSplit = new(@"period|from", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex AsOn = new(@"\bas\s*on\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex TitleWords = new(@"report|register|analysis|outstanding|stock", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The printed heading of the column a field landed under, or the field's own name where there
    /// is none.
    /// </summary>
    public string Label(string field)
    {
        return Columns.TryGetValue(field, out var i) && Labels.TryGetValue(i, out var label) ? label : field;
    }

    /// <summary>
    /// Walks the body, top to bottom. Yields what can be entered; the rows that could not be
    /// read are left in <see cref="Problems"/>, and what the total line printed is in
    /// <see cref="Footer"/> once it has been reached.
    /// </summary>
    public IEnumerable<ExportLine> Lines()
    {
        // Sums is reset on each call, so walking the body twice does not double the totals.
        var totals = Spec.TotalFields(Columns);
        Sums = totals.ToDictionary(t => t, _ => 0m);
        string? party = null;
        foreach (var row in _rows)
        {
            var (line, problem) = Map(row.Number, row.Values);
            // A row with a problem goes straight to the problem case unless it classifies as the
            // footer, whose printed word in a typed column is expected.
            var kind = Spec.Classify(Spec.Prepare(line));
            switch (problem is null || kind == "footer"
                    ? kind
                    : "line")
            {
                case "footer":
                    // Only the totals the footer line prints are kept; a blank total is left out
                    // rather than read as zero.
                    Footer = totals.Where(t => line.Number(t) is not null)
                        .ToDictionary(t => t, t => line.Number(t)!.Value);
                    // A later footer line replaces an earlier one, so the last total line printed
                    // is the one checked.
                    FooterRow = row.Number;
                    continue;
                case "heading":
                    // A heading row sets the party for the continuation rows under it until the
                    // next heading.
                    party = line.Text("party");
                    continue;
                case "line" when problem is not null:
                    Problems.Add(problem);
                    continue;
                case "line":
                    if (Columns.ContainsKey("party") && !line.Has("party"))
                        // a continuation row, printed where a person's name is not sits under the last named one.
                        line["party"] = party;
                    LineCount++;
                    // A blank amount adds nothing to the sum, the same as zero.
                    foreach (var t in totals) Sums[t] += line.Number(t).GetValueOrDefault();
                    yield return line;
                    continue;
            }
        }
    }

    /// <summary>
    /// A body field is kept the way it is printed and changed into its kind only where it is
    /// entered: the spec's shaping is indexed by field name, and a problem names the field
    /// alongside its printed label.
    /// </summary>
    private (ExportLine, ImportProblem?) Map(int number, object?[] values)
    {
        var line = new ExportLine(number);
        ImportProblem? problem = null;
        foreach (var column in Spec.Columns)
        {
            if (!Columns.TryGetValue(column.Field, out var at)) continue;
            var cell = at < values.Length ? values[at] : null;
            // A word giving the sign inside an amount cell marks the report as signed even with no
            // sign column.
            if (column.Type == "amount" && cell is string prose && ExportValues.DrCr.IsMatch(prose))
                MarkedSign = true;
            if (ExportValues.TryRead(column.Type, cell, out var read)) line[column.Field] = read;
            else
            {
                // A report fills the cell with a word where its system has nothing to print: the
                // field reads as null, and the row raises only its first problem.
                line[column.Field] = null;
                var shown = Convert.ToString(cell, CultureInfo.InvariantCulture) ?? "";
                // Only the first unreadable cell becomes the problem, but every failing field is
                // still set to null.
                problem ??= new(number, column.Field, shown,
                    $"'{shown}' under {Label(column.Field)} is not {Word(column.Type)}, so this row is left out.");
            }
        }
        return (line, problem);
    }

    private static string Word(string type) => type switch
    {
        "amount" => "an amount",
        "date" => "a date",
        _ => "a number",
    };

    /// <summary>
    /// Each of the printed totals that the body's own arithmetic does not reach: the total, what
    /// the body adds up to, and what the shop printed.
    /// </summary>
    public IReadOnlyList<(string Total, decimal Computed, decimal Shown)> CheckFooter()
    {
        // Differences under half a paisa are taken as rounding; for example 100.004 against 100.00
        // passes, and 100.005 does not.
        return Footer.Where(f => Math.Abs(Sums.GetValueOrDefault(f.Key) - f.Value) >= 0.005m)
            .Select(f => (f.Key, Sums.GetValueOrDefault(f.Key), f.Value)).ToList();
    }

    /// <summary>
    /// The export named, or the one the report's head spells out: the stages are tried in turn
    /// until one of their exports finds its head, and within a stage the export that matched the
    /// most columns wins.
    /// </summary>
    public static ExportReport Open(IEnumerable<SheetRow> rows, IReadOnlyList<IReadOnlyList<ExportSpec>> stages, string? kind = null)
    {
        // Only the first HeaderScanRows rows are pulled from the enumerator here; the rest stay
        // unread and are handed to the report through Chain, so a large sheet is never held whole
        // in memory.
        var enumerator = rows.GetEnumerator();
        var buffered = new List<SheetRow>();
        try
        {
            while (buffered.Count < HeaderScanRows && enumerator.MoveNext())
                buffered.Add(enumerator.Current);
        }
        catch
        {
            enumerator.Dispose();
            throw;
        }
        if (kind is not null)
        {
            var chosen = stages.SelectMany(s => s).FirstOrDefault(s => s.Kind == kind) ??
                throw new ArgumentException("No export kind '" + kind + "'.", nameof(kind));
            // Naming a kind skips the search across exports but still looks for that export's head
            // among the buffered rows.
            stages = [[chosen]];
        }
        (ExportSpec, int, Dictionary<string, int>)? best = null;
        foreach (var stage in stages)
        {
            foreach (var spec in stage)
            {
                var (at, columns) = FindHeader(spec, buffered);
                // two exports' heads are sometimes the same words at different depths, and the
                // one that matched more of the spec's own columns is the head the report printed.
                if (columns is not null && (best is null || columns.Count > best.Value.Item3.Count))
                    best = (spec, at, columns);
            }
            // A later stage is tried only where no export in this stage found its head, so an
            // earlier stage wins even where a later one would map more columns.
            if (best is not null) break;
        }
        if (best is null)
        {
            // The enumerator is disposed here because no report is returned to take it over.
            enumerator.Dispose();
            // With a kind given, stages holds only the chosen spec, so the required fields
            // reported are that spec's own.
            var spec = stages[0][0];
            throw new ExportReportException(
                "no header row with the expected columns", kind,
                spec.Columns.Where(c => c.Required).Select(c => c.Field).ToList());
        }
        var (headSpec, headerAt, mapping) = best.Value;
        var head = buffered[headerAt];
        var restBuf = buffered.Skip(headerAt + 1).ToList();
        var labels = new Dictionary<int, string>();
        for (int i = 0; i < head.Values.Length; i++)
            if (head.Values[i] is string caption && !string.IsNullOrWhiteSpace(caption))
                labels[i] = caption.Trim();
        if (restBuf.Count > 0 && OnlyLabels(restBuf[0].Values))
        {
            // The words the head's own cells leave unsaid: some shops head their columns in a
            // second line that says what kind of amount each one is. The merged words replace the
            // head's mapping only where they map at least as many columns.
            if (!UnderMapped(restBuf[0].Values, mapping))
            {
                var depth = MergeSubHeader(head.Values, restBuf[0].Values);
                var deeper = MapColumns(headSpec, depth);
                // On a tie the merged mapping wins, since the deeper words name the columns more
                // exactly.
                if (deeper.Count >= mapping.Count) mapping = deeper;
                string? over = null;
                for (int i = 0; i < Math.Max(head.Values.Length, restBuf[0].Values.Length); i++)
                {
                    if (i < head.Values.Length && head.Values[i] is string top && !string.IsNullOrWhiteSpace(top))
                        over = top.Trim();
                    if (i < restBuf[0].Values.Length && restBuf[0].Values[i] is string word && !string.IsNullOrWhiteSpace(word))
                        labels[i] = (over + " " + word.Trim()).Trim();
                }
                // The second heading line is dropped from the body only where it was used, so it
                // is never read as a line.
                restBuf.RemoveAt(0);
            }
        }
        headSpec.AfterHeader(mapping, labels);
        // From here the report owns the enumerator: Chain disposes it when the body walk ends or
        // is abandoned.
        var report = new ExportReport(headSpec, mapping, head.Number, labels, Chain(restBuf, enumerator));
        // Everything above the head is title; rows between the head and its second line are not
        // part of it.
        report.ReadTitle(buffered.Take(headerAt));
        return report;
    }

    private static IEnumerable<SheetRow> Chain(List<SheetRow> first, IEnumerator<SheetRow> rest)
    {
        // The using ties disposal to the iterator, so it runs only once Lines is enumerated or its
        // loop is left.
        using var enumerator = rest;
        foreach (var row in first) yield return row;
        while (enumerator.MoveNext()) yield return enumerator.Current;
    }

    /// <summary>The topmost buffered row whose cells match the export's labels, where it names them all.</summary>
    private static (int, Dictionary<string, int>?) FindHeader(ExportSpec spec, List<SheetRow> buffered)
    {
        for (int i = 0; i < buffered.Count; i++)
        {
            var labels = new Dictionary<string, int>();
            var values = buffered[i].Values;
            for (int j = 0; j < values.Length; j++)
                if (values[j] is string caption && !string.IsNullOrWhiteSpace(caption))
                    labels.TryAdd(ExportValues.Normalize(caption), j);
            var columns = MapColumns(spec, labels);
            if (spec.Complete(columns)) return (i, columns);
        }
        return (-1, null);
    }

    /// <summary>Each body column takes the first alias its head prints, so two names for one column cannot read it twice.</summary>
    private static Dictionary<string, int> MapColumns(ExportSpec spec, Dictionary<string, int> labels)
    {
        var mapping = new Dictionary<string, int>();
        var taken = new HashSet<int>();
        foreach (var column in spec.Columns)
            foreach (var alias in column.Aliases)
                if (labels.TryGetValue(alias, out var at) && taken.Add(at))
                {
                    mapping[column.Field] = at;
                    break;
                }
        return mapping;
    }

    /// <summary>
    /// A head's second line: every printed cell a word, and no amount or date among them. An
    /// empty cell proves nothing.
    /// </summary>
    private static bool OnlyLabels(object?[] values)
    {
        var filled = values.Where(v => !ExportValues.IsBlank(v)).ToList();
        // A row of blanks is not a heading line, so at least one filled cell is needed.
        return filled.Count > 0 && filled.All(v => v is string)
            && filled.All(v => !ExportValues.TryNumber(v, out _) && !ExportValues.TryDate(v, out _));
    }

    /// <summary>Whether the lower row prints anything under one of the mapped columns.</summary>
    private static bool UnderMapped(object?[] values, Dictionary<string, int> mapping)
    {
        return mapping.Values.Any(i => i < values.Length && !ExportValues.IsBlank(values[i]));
    }

    /// <summary>Each column's caption over the cell under it, and its own caption where it has one.</summary>
    private static Dictionary<string, int> MergeSubHeader(object?[] header, object?[] sub)
    {
        var merged = new Dictionary<string, int>();
        string? over = null;
        for (int i = 0; i < Math.Max(header.Length, sub.Length); i++)
        {
            var top = i < header.Length ? header[i] as string : null;
            var word = i < sub.Length ? sub[i] as string : null;
            // over carries a caption across the empty head cells to its right, so a merged caption
            // spanning several columns heads each word beneath it.
            if (!string.IsNullOrWhiteSpace(top)) over = top.Trim();
            if (!string.IsNullOrWhiteSpace(word))
                merged[ExportValues.Normalize(over + " " + word)] = i;
            if (!string.IsNullOrWhiteSpace(top)) merged.TryAdd(ExportValues.Normalize(top), i);
        }
        return merged;
    }

    /// <summary>The report's own words about itself, the period it covers, and the account it was drawn for.</summary>
    private void ReadTitle(IEnumerable<SheetRow> rows)
    {
        var captions = rows.SelectMany(r => r.Values).OfType<string>()
            .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList();
        TitleRows = captions;
        var gstins = captions.SelectMany(t => ExportValues.GstinInText.Matches(t.ToUpperInvariant())
            .Select(m => m.Groups[1].Value)).Where(Gst.Valid).ToHashSet();
        // A tax number is taken only where exactly one valid one appears above the head; two
        // different ones leave it empty.
        if (gstins.Count == 1) ShopGstin = gstins.Single();
        foreach (var caption in captions)
        {
            // Positions over the caption's own text.
            var dates = new List<(int At, DateOnly When)>();
            foreach (Match m in ExportValues.IsoDate.Matches(caption).Concat(ExportValues.DateText.Matches(caption)))
            {
                if (ExportValues.TryDate(m.Value, out var day) && day is { } d)
                    dates.Add((m.Index, d));
            }
            // Dates are ordered by where they stand in the caption, so the first printed is the
            // start of the period.
            var inOrder = dates.OrderBy(x => x.At).ThenBy(x => x.When).Select(x => x.When).ToList();
            if (inOrder.Count >= 2 && PeriodWords.IsMatch(caption))
            {
                DateFrom = inOrder[0]; DateTo = inOrder[1];
                // The title from a period caption does not replace one already found, while the
                // as-on and title-word cases below always overwrite it.
                if (Title == "") Title = PeriodSplit.Split(caption)[0].Trim(' ', ':', '-');
            }
            else if (inOrder.Count > 0 && AsOn.IsMatch(caption))
            {
                DateTo = inOrder[0];
                // An as-on date sets only the end of the period and leaves DateFrom as it was.
                Title = AsOn.Split(caption)[0].Trim(' ', ':', '-');
            }
            else if (inOrder.Count == 0 && TitleWords.IsMatch(caption))
                Title = caption;
        }

    }
}

/// <summary>India's states keyed by name, so a report's place column becomes its two-digit code.</summary>
public static class IndianStates
{
    private static readonly Regex NotLetter = new("[^a-z]", RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookahead stops a longer number from yielding its first two digits; "123" gives no code.
    /// </summary>
    private static readonly Regex LeadingCode = new(@"^\s*([0-9]{1,2})(?![0-9])", RegexOptions.CultureInvariant);

    private static readonly (string Code, string[] Names)[] States =
    [
        ("01", ["Jammu and Kashmir"]), ("02", ["Himachal Pradesh"]), ("03", ["Punjab"]),
        ("04", ["Chandigarh"]), ("05", ["Uttarakhand", "Uttaranchal"]), ("06", ["Haryana"]),
        ("07", ["Delhi", "New Delhi", "NCT of Delhi"]), ("08", ["Rajasthan"]), ("09", ["Uttar Pradesh"]),
        ("10", ["Bihar"]), ("11", ["Sikkim"]), ("12", ["Arunachal Pradesh"]), ("13", ["Nagaland"]),
        ("14", ["Manipur"]), ("15", ["Mizoram"]), ("16", ["Tripura"]), ("17", ["Meghalaya"]),
        ("18", ["Assam"]), ("19", ["West Bengal"]), ("20", ["Jharkhand"]), ("21", ["Odisha", "Orissa"]),
        ("22", ["Chhattisgarh", "Chattisgarh"]), ("23", ["Madhya Pradesh"]), ("24", ["Gujarat"]),
        ("25", ["Daman and Diu"]), ("26", ["Dadra and Nagar Haveli and Daman and Diu", "Dadra and Nagar Haveli"]),
        ("27", ["Maharashtra"]), ("28", ["Andhra Pradesh (Before Division)", "Andhra Pradesh Old"]),
        ("29", ["Karnataka"]), ("30", ["Goa"]), ("31", ["Lakshadweep"]), ("32", ["Kerala"]),
        ("33", ["Tamil Nadu"]), ("34", ["Puducherry", "Pondicherry"]),
        ("35", ["Andaman and Nicobar Islands", "Andaman and Nicobar"]), ("36", ["Telangana"]),
        ("37", ["Andhra Pradesh"]), ("38", ["Ladakh"]), ("97", ["Other Territory"]),
    ];

    private static readonly Dictionary<string, string> ByName = States
        .SelectMany(s => s.Names.Select(n => (Key(n), s.Code)))
        .ToDictionary(x => x.Item1, x => x.Item2);

    private static readonly HashSet<string> Codes = States.Select(s => s.Code).ToHashSet();

    /// <summary>
    /// Keys drop case, spaces and punctuation and read "&amp;" as "and", so "Jammu &amp; Kashmir"
    /// and "JAMMU AND KASHMIR" meet.
    /// </summary>
    private static string Key(string name) => NotLetter.Replace(name.ToLowerInvariant().Replace("&", "and"), "");

    /// <summary>The two-digit state code in the text, or null where there is none.</summary>
    public static string? CodeOf(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var leading = LeadingCode.Match(text);
        if (leading?.Success == true)
        {
            // A one-digit lead is padded, so "7 Delhi" gives "07".
            var code = int.Parse(leading.Groups[1].Value, CultureInfo.InvariantCulture).ToString("00", CultureInfo.InvariantCulture);
            // A leading number that is no known code gives null, with no fall back to the name
            // after it.
            return Codes.Contains(code) ? code : null;
        }
        return ByName.GetValueOrDefault(Key(text));
    }
}
