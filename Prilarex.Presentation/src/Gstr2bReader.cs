using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// Reads the GSTR-2B JSON the buyer downloads from the GST portal (as it comes, or inside the zip
/// the portal sometimes gives) onto a <see cref="Gstr2bFile"/>.
/// </summary>
public static class Gstr2bReader
{
    /// <summary>The parts of the 2B that hold invoices and notes from suppliers; the rest (ISD,
    /// imports) are only counted into the notes, as there is nothing in the books to match them with.</summary>
    private static readonly string[] Matched = ["b2b", "b2ba", "cdnr", "cdnra"];

    /// <summary>Reads the file at <paramref name="path"/>; a file that is not a GSTR-2B is refused
    /// with words the buyer can act on.</summary>
    public static Gstr2bFile Read(string path)
    {
        var name = Path.GetFileName(path);
        try
        {
            using var json = Open(path);
            var root = json.RootElement;
            // The portal's download wraps everything in "data"; an offline tool's copy may not.
            var data = root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : root;
            if (!data.TryGetProperty("rtnprd", out _) && !data.TryGetProperty("docdata", out _))
                throw new PrilarexException($"{name} is not a GSTR-2B downloaded from the GST portal. Choose the GSTR-2B JSON file.", "File");
            var docs = new List<Gstr2bDoc>();
            var other = new List<string>();
            if (data.TryGetProperty("docdata", out var taken)) Sections(taken, false, docs, other);
            // Documents rejected on the Invoice Management System come in their own part.
            if (data.TryGetProperty("docRejdata", out var rejected)) Sections(rejected, true, docs, other);
            return new Gstr2bFile
            {
                Gstin = Text(data, "gstin"),
                Period = Text(data, "rtnprd"),
                Version = Text(data, "version"),
                GeneratedOn = Text(data, "gendt"),
                FileName = name,
                Documents = docs,
                OtherEntries = other,
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or FormatException or InvalidOperationException)
        {
            throw new PrilarexException($"{name} could not be read as a GSTR-2B: {ex.Message} Download it again from the GST portal.", "File");
        }
    }

    /// <summary>The JSON itself, or the first JSON file inside a zip.</summary>
    private static JsonDocument Open(string path)
    {
        if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            return JsonDocument.Parse(File.ReadAllBytes(path));
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            ?? throw new PrilarexException($"{Path.GetFileName(path)} holds no GSTR-2B JSON file.", "File");
        using var s = entry.Open();
        return JsonDocument.Parse(s);
    }

    private static void Sections(JsonElement part, bool rejected, List<Gstr2bDoc> docs, List<string> other)
    {
        foreach (var section in part.EnumerateObject())
        {
            if (!Matched.Contains(section.Name))
            {
                var count = section.Value.ValueKind == JsonValueKind.Array ? section.Value.GetArrayLength() : 1;
                other.Add($"The 2B's {section.Name.ToUpperInvariant()} part ({count} entr{(count == 1 ? "y" : "ies")}) is not matched with the books.");
                continue;
            }
            if (section.Value.ValueKind != JsonValueKind.Array) continue;
            var notes = section.Name.StartsWith("cdnr", StringComparison.Ordinal);
            foreach (var supplier in section.Value.EnumerateArray())
            {
                if (!supplier.TryGetProperty(notes ? "nt" : "inv", out var list) || list.ValueKind != JsonValueKind.Array) continue;
                foreach (var x in list.EnumerateArray())
                    docs.Add(Doc(section.Name, notes, rejected, supplier, x));
            }
        }
    }

    private static Gstr2bDoc Doc(string section, bool notes, bool rejected, JsonElement supplier, JsonElement x) => new()
    {
        // A note says in "typ" whether it is a credit (C) or a debit (D) note.
        Kind = !notes ? Gstr2bDocKind.Invoice
            : Text(x, "typ").Equals("D", StringComparison.OrdinalIgnoreCase) ? Gstr2bDocKind.DebitNote : Gstr2bDocKind.CreditNote,
        Section = section,
        SupplierGstin = Text(supplier, "ctin"),
        SupplierName = Text(supplier, "trdnm"),
        SupplierPeriod = Text(supplier, "supprd"),
        Number = Text(x, notes ? "ntnum" : "inum"),
        Date = Date(Text(x, "dt")) ?? default,
        OriginalNumber = Text(x, notes ? "ontnum" : "oinum"),
        OriginalDate = Date(Text(x, notes ? "ontdt" : "oidt")),
        Value = Amount(x, "val"),
        Pos = Text(x, "pos"),
        Taxable = Amount(x, "txval"),
        Igst = Amount(x, "igst"),
        Cgst = Amount(x, "cgst"),
        Sgst = Amount(x, "sgst"),
        Cess = Amount(x, "cess"),
        ReverseCharge = Text(x, "rev").Equals("Y", StringComparison.OrdinalIgnoreCase),
        // Only an explicit "N" takes the ITC away; a 2B that leaves it out means it is available.
        ItcAvailable = !Text(x, "itcavl").Equals("N", StringComparison.OrdinalIgnoreCase),
        Rejected = rejected,
        Reason = Text(x, "rsn"),
    };

    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            _ => "",
        } : "";

    /// <summary>The portal writes amounts as numbers; a copy edited elsewhere may have them as text.</summary>
    private static decimal Amount(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.Number ? v.TryGetDecimal(out var n)
            : decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out n)) ? n : 0m;

    /// <summary>The portal's dates are dd-mm-yyyy.</summary>
    private static DateOnly? Date(string s) =>
        DateOnly.TryParseExact(s, "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
}
