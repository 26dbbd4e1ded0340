namespace Prilarex.Data.Services;

/// <summary>The stock barcode page's checks, the ones that keep a scan meaning one thing: its own words, shared by the page and by what
/// saved the product. "One piece" stands for the item's Unit: when the item has no Unit either, the words stay vaguer than they are.</summary>
public static class PackBarcode
{
    /// <summary>A product page's form field that carries the stock page's intent to the server ("save this barcode on this pack; the
    /// unit is in another field"): named where it is written and where it is read.</summary>
    public const string Field = "PackBarcode";

    public static string Twice(string code) => $"Barcode {code} is on the piece and on the pack. Keep it in one: a scan sells either one piece or one pack.";
    /// <summary>
    /// When the unit is empty, the message names no pack and suggests filling Packing instead.
    /// </summary>
    public static string NoPack(string code, string unit) => unit != ""
        ? $"Barcode {code} is for the pack {unit}, which this item does not have. Fill Packing with {unit} first."
        : "Barcode " + code + " is for the pack, but this item has no pack. Fill Packing (e.g. BOX of 12) first, or put the barcode with the item's own.";

    /// <summary>Whether the barcodes a save asked for are on the item afterwards (code AND unit, both trimmed), so a
    /// barcode the save refused is never said to have saved. Null when every one of them is there, or there were none to ask.
    /// The unit is compared ignoring case, the code exactly.</summary>
    public static string? NotSaved(string name, IEnumerable<(string, string)> asked, IEnumerable<Barcode> saved)
    {
        // The saved list is read once here, because it is searched again for every barcode that
        // was asked for.
        var have = saved.ToList();
        // The Code and Unit are trimmed before comparing, so " 890 " asked for matches a saved
        // "890".
        var missing = asked.Select(a => (Code: a.Item1.Trim(), Unit: a.Item2.Trim()))
            .Where(a => a.Code != "" && !have.Any(b => b.Code == a.Code && string.Equals(b.Unit, a.Unit, StringComparison.OrdinalIgnoreCase)))
            .Select(a => a.Code).ToList();
        // Missing codes are listed in the order they were asked, and a code asked for twice is
        // listed twice.
        return missing.Count == 0 ? null : $"{name} is saved, but not the barcode on its pack ({string.Join(", ", missing)}). {Remote.ServerConnection.OlderMainComputer}";
    }
}
