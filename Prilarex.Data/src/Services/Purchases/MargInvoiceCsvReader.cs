using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Prilarex.Core;

namespace Prilarex.Data.Services.Purchases;

/// <summary>
/// Reads a supplier's bill as Marg ERP writes it down, the Sales Purchase Invoice CSV.
/// <para>
/// Only a supplier's own bill is worth reading. Anything else is ruled out by its shape before any figure in it
/// is trusted: a heading line (H), item lines (T) and a total line (F), each with the number of values Marg writes.
/// </para>
/// <para>
/// A bill whose figures do not agree with each other (its items against its stated totals, its heading against
/// its own total line) is still read, and each difference is put down in words, naming the line or the figure
/// that does not add up.
/// </para>
/// </summary>
public sealed class MargInvoiceCsvReader
{
    /// <summary>A Marg bill heading is 53 values wide.</summary>
    public const int HeadingValues = 53;
    /// <summary>A Marg item line is 51 values wide.</summary>
    public const int ItemValues = 51;
    /// <summary>A Marg total line is 11 values wide.</summary>
    public const int TotalValues = 11;
    /// <summary>A bill is a text file: a supplier's comes to a few KB, and anything far larger is not one. The cap keeps the choice answering at once rather than reading a file it will not have.</summary>
    public const long MaxBytes = 5_000_000;

    /// <summary>Why a choice was refused, said so that the person picking a bill knows what the file would need to be.</summary>
    private const string NotThis = "This file is not a supplier's bill exported from Marg (invoice CSV): ";
    private const string ChooseAgain = " Choose the bill file the supplier sent.";

    /// <summary>A figure written to two decimals.</summary>
    private static readonly Regex Figure = new(@"-?\d+\.\d{2}(?!\d)", RegexOptions.CultureInvariant);

    /// <summary>A GSTIN: 2 digits, 5 letters, 4 digits, a letter, one more, Z, a check character.</summary>
    private static readonly Regex GstinShape = new(@"^\d{2}[A-Z]{5}\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]$", RegexOptions.CultureInvariant);

    /// <summary>Marg's own name for a bill's file: "sender_yyyymmdd_s(p)_no.csv", the sender's spaces written as _. A copy Windows keeps has a " (1)" after it.</summary>
    private static readonly Regex MargName = new(@"^(?<sender>.+)_(?<date>\d{8})_(?<type>[sp])_(?<no>[^_]+?)(?: \(\d+\))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Can this file be read as Marg writes a supplier's bill? A probe that never explains: it is how a folder
    /// of Marg's exports is sorted into bills and files that are not a bill, and it refuses a file rather than
    /// accepting one it cannot prove.
    /// </summary>
    public bool CanRead(string path)
    {
        // Structure returns null for a file of the right shape, so a false here only means the
        // layout failed, not any figure.
        try { return Structure(Records(path)) is null; }
        catch (Exception ex) when (ex is PrilarexException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Read one bill, or refuse it with the one reason Prilarex sees it: a file that is not a bill, a bill with a
    /// date or a figure Prilarex will not take.
    /// </summary>
    public MargInvoice Read(string path)
    {
        var records = Records(path);
        if (Structure(records) is { } refused)
        {
            throw new PrilarexException($"{NotThis}{refused}. Choose the bill file the supplier sent.");
        }

        var heading = records[0].Fields;
        var total = records[^1].Fields;
        var notes = new List<string>();
        var differences = new List<string>();

        var no = heading[2].Trim();
        if (no == "")
        {
            throw new PrilarexException(
                $"{NotThis}its heading has no bill number. Choose the bill file the supplier sent.");
        }
        // dd mm yyyy, as 8 digits.
        if (!DateOnly.TryParseExact(heading[3].Trim(), "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            throw new PrilarexException(
                $"The bill date '{heading[3].Trim()}' in this file is not a date (day, month, year as 8 digits). The file looks damaged: ask the supplier to send it again.");
        }

        // What the bill's file name vouches for: a name of Marg's own form only counts when its date and number
        // match the bill's own heading.
        var sender = "";
        var typed = '\0'; // The file name's type, used when the heading does not say.
        var named = MargName.Match(Path.GetFileNameWithoutExtension(path));
        // Date and number must both agree with the heading before the name's sender and type are
        // used; a name that merely has Marg's form gives neither.
        if (named.Success && named.Groups["date"].Value == date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                          && string.Equals(named.Groups["no"].Value, no, StringComparison.OrdinalIgnoreCase))
        {
            sender = named.Groups["sender"].Value.Replace('_', ' ').Trim();
            // The type group matches only s or p, so typed is S or P here, and stays '\0' when the
            // name does not vouch.
            typed = char.ToUpperInvariant(named.Groups["type"].Value[0]);
        }

        // The heading's own type (S or P) comes first; without it, the file name's.
        var extended = heading[26].Trim().ToUpperInvariant();
        // A heading with neither S nor P and a name that does not vouch leaves type as '\0'.
        var type = extended switch { "S" => 'S', "P" => 'P', _ => typed };

        // A purchase bill may carry the supplier's own bill number in its own field; it is the bill number then.
        var billNo = type == 'P' && heading[21].Trim() != "" ? heading[21].Trim() : no;
        var gstin = heading[13].Trim();
        var dash = gstin.IndexOf('-');
        // The state code is kept only as two digits right before a dash; stateName is everything
        // after the first dash, or the whole field when there is no dash.
        var stateCode = dash == 2 && char.IsDigit(gstin[0]) && char.IsDigit(gstin[1]) ? gstin[..2] : "";
        var stateName = dash >= 0 ? gstin[(dash + 1)..].Trim() : gstin;
        // Which field carries the supplier's GSTIN is found by its shape, never by position: exactly one
        // distinct value in the heading may have a GSTIN's shape, or none is taken.
        var carriers = heading.Select(v => v.Trim().ToUpperInvariant()).Where(v => GstinShape.IsMatch(v)).Distinct().ToList();
        var gstinText = carriers is [var only] ? only : "";

        // The bill's own summary figures, written together in one heading field.
        var figures = Figure.Matches(heading[33]).Select(m =>
            decimal.Parse(m.Value, NumberStyles.Number, CultureInfo.InvariantCulture)).ToList();
        // A layout with 15 figures carries three more at its start.
        if (figures.Count == 15)
        {
            figures = figures.Skip(3).ToList();
        }
        // Figures are taken from field 33 by pattern, so text between them is ignored; only
        // figures with exactly two decimals count.
        if (figures.Count != 12)
        {
            throw new PrilarexException(
                $"The totals in this bill's heading are not in the layout Prilarex knows (12 figures; this one has {figures.Count}), so the bill cannot be checked and is not imported. Enter it by hand.");
        }
        var net = Number(total[1], "the bill's total", records[^1].Number);
        var gst = Number(total[9], "the bill's GST", records[^1].Number);

        var lines = new List<MargInvoiceLine>();
        // Skip the heading and the total line; Structure has already proved every line between is
        // a 51-value T line.
        foreach (var (number, line) in records.Skip(1).Take(records.Count - 2))
        {
            // The item's name, or failing that the second box that carries it.
            var name = line[5].Trim();
            if (name == "")
            {
                name = line[39].Trim();
            }
            var label = name == "" ? $"Line {number}" : $"Line {number} ({name})";

            if (name == "")
            {
                // The GRN has to show an item's name: a nameless line is refused rather than typed blank.
                throw new PrilarexException(
                    $"{label}: the item has no name. The file looks damaged: ask the supplier to send it again.");
            }

            var qty = Number(line[20], "quantity", number, name);
            var rate = Number(line[14], "rate", number, name);
            var rateGst = Number(line[12], "GST %", number, name);

            // Prilarex takes only what the bill says was received.
            if (qty <= 0)
            {
                throw new PrilarexException(
                    $"{label}: the quantity is {Show(qty)}. Prilarex takes only items received; the file looks damaged.");
            }
            // Quantity is kept to 3 decimals: a figure wider than that is damage, not stock.
            if (Rounding.Quantity(qty) != qty)
            {
                throw new PrilarexException(
                    $"{label}: the quantity {Show(qty)} has more than 3 decimals.");
            }
            // A rate must be non-negative and at a unit price's own precision.
            if (rate < 0 || Rounding.UnitPrice(rate) != rate)
            {
                throw new PrilarexException(
                    $"{label}: the rate {Show(rate)} is not a rate Prilarex can take.");
            }
            if (!CatalogService.GstRates.Contains(rateGst))
            {
                throw new PrilarexException(
                    $"{label}: GST {Show(rateGst)}% is not a GST rate. The file looks damaged: ask the supplier to send it again.");
            }
            // The MRP from its own box, else from the second box that may carry it, else zero.
            var mrp = line[16].Trim() != "" ? Number(line[16], "MRP", number, name) :
                      line[8].Trim() != ""  ? Number(line[8], "MRP", number, name) : 0m;
            if (mrp < 0 || Rounding.UnitPrice(mrp) != mrp)
            {
                throw new PrilarexException(
                    $"{label}: the MRP {Show(mrp)} is not a price Prilarex can take.");
            }

            // An empty expiry or one of zeros is no date; a date that does not read is left blank and put down.
            DateOnly? expiry = null;
            var expiryText = line[9].Trim();
            // "00000000" and any all-zero text are treated as no expiry rather than reported.
            if (expiryText != "" && expiryText.Any(c => c != '0'))
            {
                if (DateOnly.TryParseExact(expiryText, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiryDate))
                {
                    expiry = expiryDate;
                }
                else
                {
                    differences.Add($"{label}: the expiry '{expiryText}' is not a date; it is left blank.");
                }
            }

            // The HSN as the bill writes it; a "-BLANK-" box or a value wider than an HSN is left out.
            var hsn = line[38].Trim();
            // An HSN longer than 10 characters is dropped silently, without a difference.
            if (hsn.Equals("-BLANK-", StringComparison.OrdinalIgnoreCase) || hsn.Length > 10)
            {
                hsn = "";
            }
            // The line's kind is a one-letter box; anything else is taken as goods (G).
            var composition = line[29].Trim().ToUpperInvariant();
            // Only a box of exactly one character is used as the kind; an empty or longer box
            // becomes G, which matters to LeftOut.
            var kind = composition is [var letter] ? letter : 'G';

            lines.Add(new MargInvoiceLine
            {
                FileLine = number,
                CompanyCode = line[1].Trim(),
                Company = line[2].Trim(),
                ItemCode = line[3].Trim(),
                Barcode = line[4].Trim(),
                Name = name,
                Mrp = mrp,
                GstRate = rateGst,
                Rate = rate,
                Qty = qty,
                Taxable = Number(line[25], "taxable value", number, name),
                Gst = Number(line[26], "GST", number, name),
                Kind = kind,
                Hsn = hsn,
                Expiry = expiry,
            });
        }

        // Whether the bill's rates include GST is decided by how its lines with GST fall rather than taken from a
        // caption. Lines with no GST satisfy both readings and decide nothing.
        var judged = lines.Where(l => l.Gst != 0).ToList();
        // A line counts for "rates include GST" when quantity × rate equals its Amount, and for
        // "rates before GST" when it equals its taxable value. Exactly one reading must find
        // support: both or neither throws.
        bool sumsBoth = judged.Any(l => Rounding.Money(l.Qty * l.Rate) == l.Amount);
        bool ratesBefore = judged.Any(l => Rounding.Money(l.Qty * l.Rate) == l.Taxable);
        // With no line carrying GST, judged is empty, ratesBefore stays false and the bill is read
        // as rates including GST.
        if (judged.Count > 0 && sumsBoth == ratesBefore)
        {
            throw new PrilarexException(
                "This bill's rates do not show whether they include GST (quantity × rate is not the taxable value, nor the taxable value + GST, on all its lines alike), so it is not imported. Enter it by hand.");
        }
        bool ratesIncludeGst = !ratesBefore;

        bool halvesFromPriceWithGst = true;
        foreach (var line in lines)
        {
            var label = $"Line {line.FileLine} ({line.Name})";

            var priced = Rounding.Money(line.Qty * line.Rate);
            if (ratesIncludeGst && priced != line.Amount)
            {
                differences.Add($"{label}: {Show(line.Qty)} × ₹{Inv.Inr(line.Rate)} = ₹{Inv.Inr(priced)}, but the bill shows taxable ₹{Inv.Inr(line.Taxable)} + GST ₹{Inv.Inr(line.Gst)} = ₹{Inv.Inr(line.Amount)}.");
            }
            if (!ratesIncludeGst && priced != line.Taxable)
            {
                differences.Add($"{label}: {Show(line.Qty)} × ₹{Inv.Inr(line.Rate)} = ₹{Inv.Inr(priced)}, but the bill shows taxable ₹{Inv.Inr(line.Taxable)}.");
            }

            var appliedTo = ratesIncludeGst ? line.Amount : line.Taxable;
            var halfOfRate = ratesIncludeGst
                ? Rounding.Money(appliedTo * line.GstRate / 2 / (100 + line.GstRate))
                : Rounding.Money(appliedTo * line.GstRate / 200);
            var whole = ratesIncludeGst
                ? Rounding.Money(appliedTo * line.GstRate / (100 + line.GstRate))
                : Rounding.Money(appliedTo * line.GstRate / 100);
            // HalvesFromPriceWithGst holds only when every line's GST equals twice a half rounded
            // to the paisa, as CGST and SGST each rounded. For example ₹105 at 5% gives a half of
            // ₹2.50, so GST must be ₹5.00.
            if (2 * halfOfRate != line.Gst)
            {
                halvesFromPriceWithGst = false;
            }
            // A line's GST is accepted if it matches either the two rounded halves or the whole
            // rounded once; only when both miss is a difference noted.
            if (2 * halfOfRate != line.Gst && whole != line.Gst)
            {
                differences.Add($"{label}: GST ₹{Inv.Inr(line.Gst)} is not {Show(line.GstRate)}% of ₹{Inv.Inr(appliedTo)} (it would be ₹{Inv.Inr(2 * halfOfRate)}).");
            }
        }

        var mrpValue = figures[3];
        var taxable = figures[4];
        // When rates are before GST, figures[5] is taken as the total without GST, so the total
        // line's GST is added to reach the total before round-off.
        var totalBeforeRoundOff = ratesIncludeGst ? figures[5] : figures[5] + gst;
        var notCharged = figures[7];
        var stated = taxable + gst;

        if (stated != totalBeforeRoundOff)
        {
            differences.Add($"The bill's taxable value ₹{Inv.Inr(taxable)} and GST ₹{Inv.Inr(gst)} come to ₹{Inv.Inr(stated)}, but its total before round-off is ₹{Inv.Inr(totalBeforeRoundOff)}.");
        }
        // The total passes if it is the pre-round-off figure rounded to the rupee, halves away
        // from zero, or that figure unrounded: ₹1,234.50 may read as ₹1,235 or ₹1,234.50.
        if (Math.Round(totalBeforeRoundOff, 0, MidpointRounding.AwayFromZero) != net && totalBeforeRoundOff != net)
        {
            differences.Add($"The bill's total ₹{Inv.Inr(net)} is not its ₹{Inv.Inr(totalBeforeRoundOff)} rounded to the rupee.");
        }

        var mrpOfItems = lines.Sum(l => l.Amount);
        if (mrpOfItems - totalBeforeRoundOff != notCharged)
        {
            differences.Add($"The bill's heading says its items come to ₹{Inv.Inr(notCharged)} more than its total; they come to ₹{Inv.Inr(mrpOfItems - totalBeforeRoundOff)} more.");
        }

        var residual = (
            Taxable: lines.Sum(l => l.Taxable) - taxable,
            Gst: lines.Sum(l => l.Gst) - gst,
            Mrp: lines.Sum(l => l.MrpValue) - mrpValue);
        IReadOnlyList<int> notChargedLines = Array.Empty<int>();
        decimal unexplained = 0;
        // Only when the items' taxable, GST and MRP sums all match the heading's is no search
        // made; any one differing starts the search for lines left out.
        if (residual != (0, 0, 0))
        {
            // A single agreeing set of lines turns the gap into a note; no set, or several, leaves
            // it as an unexplained difference.
            var found = LeftOut(lines, residual);
            if (found is not null)
            {
                notChargedLines = found;
                var leftOut = found.Sum(i => lines[i].Amount);
                notes.Add($"The bill's total, ₹{Inv.Inr(net)}, leaves out {found.Count} of its items worth ₹{Inv.Inr(leftOut)} (file line{(found.Count == 1 ? "" : "s")} {string.Join(", ", found.Select(i => lines[i].FileLine))}): by the bill's own figures they are not charged on it.");
            }
            else
            {
                unexplained = mrpOfItems - totalBeforeRoundOff;
                differences.Add(unexplained > 0
                    ? $"The bill's total before round-off, ₹{Inv.Inr(totalBeforeRoundOff)}, is ₹{Inv.Inr(unexplained)} less than its {Plural(lines.Count, "item")} (₹{Inv.Inr(mrpOfItems)}), and its figures do not show which items or why."
                    : $"The bill's total before round-off, ₹{Inv.Inr(totalBeforeRoundOff)}, is ₹{Inv.Inr(-unexplained)} more than its {Plural(lines.Count, "item")} (₹{Inv.Inr(mrpOfItems)}), and its figures do not show why.");
            }
        }

        return new MargInvoice
        {
            FileName = Path.GetFileName(path),
            BillNo = billNo,
            BillDate = date,
            BillType = type,
            Sender = sender,
            RatesIncludeGst = ratesIncludeGst,
            StateCode = stateCode,
            StateName = stateName,
            PartyCode = heading[28].Trim(),
            PartyName = heading[30].Trim(),
            PartyPhone = Phone(heading[31]),
            PartyGstin = gstinText,
            Lines = lines,
            MrpValue = mrpValue,
            Taxable = taxable,
            Gst = gst,
            NetBeforeRoundOff = totalBeforeRoundOff,
            Net = net,
            NotCharged = notCharged,
            UnknownFigure = figures[8],
            NotChargedLines = notChargedLines,
            Unexplained = unexplained,
            HalvesFromPriceWithGst = ratesIncludeGst && halvesFromPriceWithGst && lines.Count > 0,
            Notes = notes,
            Differences = differences,
        };
    }

    /// <summary>The taxable value, GST and MRP value of some lines together.</summary>
    internal static (decimal Taxable, decimal Gst, decimal Mrp) Sums(IEnumerable<MargInvoiceLine> ls) =>
        (ls.Sum(l => l.Taxable), ls.Sum(l => l.Gst), ls.Sum(l => l.MrpValue));

    /// <summary>
    /// The lines whose Taxable, Gst and MRP make up the residual between the bill's items and its own totals:
    /// the scheme lines (every line that is not goods), a single line, or the scheme lines with one goods line.
    /// Null when no such set fits, or more than one does.
    /// </summary>
    private static IReadOnlyList<int>? LeftOut(IReadOnlyList<MargInvoiceLine> lines, (decimal Taxable, decimal Gst, decimal Mrp) residual)
    {
        var found = new List<List<int>>();
        // Sets are kept sorted and without duplicates, so the same set reached by two routes still
        // counts once and does not make the answer ambiguous.
        void check(IEnumerable<int> set)
        {
            var sorted = set.Order().ToList();
            if (!found.Any(f => f.SequenceEqual(sorted)))
            {
                found.Add(sorted);
            }
        }

        // Every line not of kind G counts as a scheme line, whatever its letter.
        bool schemesOwnOrHandled(int n) => lines[n].Kind != 'G';
        MargInvoiceLine line(int n) => lines[n];
        var schemes = Enumerable.Range(0, lines.Count).Where(schemesOwnOrHandled).ToList();
        var schemeFigures = Sums(schemes.Select(line));
        if (schemes.Count > 0 && schemeFigures == residual)
        {
            check(schemes);
        }

        // What remains of the residual after the scheme lines, which one goods line must match for
        // "schemes plus one goods line" to fit.
        var goods = (Taxable: residual.Taxable - schemeFigures.Taxable,
            Gst: residual.Gst - schemeFigures.Gst, Mrp: residual.Mrp - schemeFigures.Mrp);
        for (var n = 0; n < lines.Count; n++)
        {
            var own = (lines[n].Taxable, lines[n].Gst, lines[n].MrpValue);
            if (own == residual)
            {
                check([n]);
            }
            if (schemes.Count > 0 && lines[n].Kind == 'G' && own == goods)
            {
                check(schemes.Append(n));
            }
        }

        // More than one distinct fitting set gives null, so the caller never has to pick between
        // readings.
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>One record per non-blank line, keeping the file's own line number so a report names the line a person sees.</summary>
    private static List<(int Number, List<string> Fields)> Records(string path)
    {
        // The whole file is read up front, sharing it with a program that still holds it open.
        byte[] raw;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                throw new PrilarexException($"The file {Path.GetFileName(path)} was not found. Choose it again.");
            }
            // The size is checked before reading so an oversized file is refused without loading
            // it.
            if (info.Length > MaxBytes)
            {
                throw new PrilarexException(
                    $"{NotThis}it is far larger than one bill. Choose the bill file the supplier sent.");
            }
            // FileShare.ReadWrite lets the file open while another program still has it open for
            // writing.
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var bytes = new MemoryStream();
            source.CopyTo(bytes);
            raw = bytes.ToArray();
        }
        catch (IOException)
        {
            throw new PrilarexException(
                $"The file {Path.GetFileName(path)} could not be read. If it is open in another program, close it and try again.");
        }
        catch (UnauthorizedAccessException)
        {
            throw new PrilarexException(
                $"Windows does not let Prilarex read {Path.GetFileName(path)}. Copy it to Documents and choose it there.");
        }
        // A zero byte marks a binary file; text exported as CSV has none, and this also rules out
        // UTF-16 text.
        if (Array.IndexOf(raw, (byte)0) >= 0)
        {
            throw new PrilarexException($"{NotThis}it is not a text file. Choose the bill file the supplier sent.");
        }

        // Latin-1 decodes every byte, so the text cannot fail to decode.
        var text = Encoding.Latin1.GetString(raw);
        var records = new List<(int, List<string>)>();
        var n = 0;
        // Splitting at '\n' and trimming a '\r' handles both Windows and Unix line ends, and n
        // counts blank lines too, so reported numbers match what an editor shows.
        foreach (var piece in text.Split('\n'))
        {
            n++;
            var line = piece.TrimEnd('\r');
            if (line.Trim() == "")
            {
                continue;
            }
            records.Add((n, Split(line)));
        }
        return records;
    }

    /// <summary>
    /// Why this file is not a bill as Marg writes one, or null when it is: a heading (H) of 53 values first,
    /// item lines (T) of 51 values, and a total line (F) of 11 values last.
    /// </summary>
    private static string? Structure(List<(int Number, List<string> Fields)> r)
    {
        if (r.Count == 0)
        {
            return "it is empty";
        }
        // Every record has at least one field, since Split always adds the last one, so Fields[0]
        // is always there.
        if (r[0].Fields[0].Trim() != "H")
        {
            return "its first line is not a bill heading (H)";
        }
        if (r[0].Fields.Count != HeadingValues)
        {
            return $"its heading has {r[0].Fields.Count} values, and a Marg bill heading has {HeadingValues}";
        }
        // Three records is the least a bill can be: heading, one item, total.
        if (r.Count < 3)
        {
            return "it has no items";
        }
        var total = r[^1];
        if (total.Fields[0].Trim() != "F")
        {
            return $"its last line (line {total.Number}) is not the bill's total (F): the file may be cut short";
        }
        if (total.Fields.Count != TotalValues)
        {
            return $"its total line has {total.Fields.Count} values, and a Marg bill's has {TotalValues}";
        }
        foreach (var (number, fields) in r.Skip(1).Take(r.Count - 2))
        {
            if (fields[0].Trim() != "T")
            {
                return $"line {number} is not an item (T)";
            }
            if (fields.Count != ItemValues)
            {
                return $"line {number} has {fields.Count} values, and a Marg bill's item line has {ItemValues}: the file may be damaged";
            }
        }
        return null;
    }

    /// <summary>
    /// One CSV record: fields split at commas, a field wrapped in " taken as one field with its quotes dropped,
    /// a doubled " inside it a literal ".
    /// </summary>
    private static List<string> Split(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c != '"')
                {
                    field.Append(c);
                }
                else if (i + 1 < line.Length && line[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else
                {
                    // After a closing quote, any further characters before the comma are appended
                    // to the same field.
                    quoted = false;
                }
                continue;
            }
            // A quote starts quoting only as a field's first character; a quote later in an
            // unquoted field is kept as text.
            if (c == '"' && field.Length == 0)
            {
                quoted = true;
                continue;
            }
            if (c == ',')
            {
                fields.Add(field.ToString());
                field.Clear();
                continue;
            }
            field.Append(c);
        }
        fields.Add(field.ToString());
        return fields;
    }

    /// <summary>A number as written in the file; a box left empty is zero.</summary>
    private static decimal Number(string s, string what, int line, string name = "")
    {
        var t = s.Trim();
        if (t == "")
        {
            return 0;
        }
        // NumberStyles.Number allows thousands commas and a sign, but a comma inside an unquoted
        // box would already have split it.
        if (decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
        {
            return value;
        }
        var label = name == "" ? $"Line {line}" : $"Line {line} ({name})";
        throw new PrilarexException(
            $"{label}: {what} '{t}' is not a number. The file looks damaged: ask the supplier to send it again.");
    }

    /// <summary>A figure at the precision it was written, trailing zeros dropped (0.5, 7.5, 100).</summary>
    private static string Show(decimal d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The phone's digits: twelve digits starting with the country code 91 lose it, eleven starting with 0
    /// lose the 0, and any other number is kept as its digits.
    /// </summary>
    private static string Phone(string s)
    {
        var digits = new string(s.Where(char.IsDigit).ToArray());
        // 12 digits starting 91 lose the country code and 11 starting 0 lose the trunk 0: "+91
        // 98xxxxxxxx" and "098xxxxxxxx" both give the same 10 digits.
        return digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal) ? digits[2..] :
            digits.Length == 11 && digits[0] == '0' ? digits[1..] :
            digits;
    }
    private static string Plural(int n, string what) => $"{n} {what}{(n == 1 ? "" : "s")}";
}
