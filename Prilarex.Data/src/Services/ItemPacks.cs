namespace Prilarex.Data.Services;

/// <summary>
/// An item can have more than one pack, and Item Master shows only one of them in its Pack field:
/// the smallest factor, then its name. Every screen that picks the Pack field uses the same rule
/// through this class, so they all show the same pack.
/// </summary>
public static class ItemPacks
{
    /// <summary>The name of the field in which Item Master shows the pack.</summary>
    public const string Field = "Pack";

    /// <summary>
    /// Factor first, then the name ignoring case, so two packs of the same factor always fall the
    /// same way. With packs Box of 12 and Each of 1, Each is shown. An item with no packs shows
    /// null.
    /// </summary>
    public static ProductUnit? Shown(Product p) =>
        p.Units.OrderBy(u => u.Factor).ThenBy(u => u.Unit, StringComparer.OrdinalIgnoreCase).FirstOrDefault();

    /// <summary>The packs of <paramref name="p"/> other than the one <paramref name="shown"/>, and the
    /// barcodes that go with them — so a screen can say what it is about to leave behind.</summary>
    public static (IReadOnlyList<(string Unit, decimal Factor, decimal? SalePrice)> Packs,
        IReadOnlyList<(string Barcode, string Unit)> Codes) NotShown(Product p, string? shown)
    {
        // Matched ignoring case, as the shown pack is, so a pack differing only in case from the
        // shown one is counted as shown. With shown null, every pack is counted.
        var others = p.Units.Where(u => !string.Equals(u.Unit, shown, StringComparison.OrdinalIgnoreCase)).ToList();

        return (others.Select(u => (u.Unit, u.Factor, u.SalePrice)).ToList(),
            p.Barcodes.Where(b => b.Unit is { } unit &&
                others.Any(u => string.Equals(u.Unit, unit, StringComparison.OrdinalIgnoreCase)))
                .Select(b => (b.Code, b.Unit!)).ToList());
    }

    /// <summary>The words the screens use when they refuse a pack Item Master cannot show.</summary>
    public static string AlreadyAPack(string unit, decimal factor) =>
        $"This item already has the pack {unit} ({Pieces(factor)} pieces), which Item Master does not show here. Give this pack another name.";

    /// <summary>
    /// Lists the packs by factor, for instance "Box of 12, Each of 1.5", with up to three decimals
    /// and a dot whatever the computer's culture.
    /// </summary>
    public static string OlderForm(string name, IEnumerable<ProductUnit> packs) =>
        $"{name} has more than one pack ({string.Join(", ", packs.OrderBy(u => u.Factor).Select(u => $"{u.Unit} of {Pieces(u.Factor)}"))}). " +
        "Item Master on this computer shows one of them, so it cannot take a pack off, rename it or change its pieces. " +
        "Change only the rates and the pack's price here, or do it on a computer with Melrotro Prilarex 1.4.3 or later.";

    private static string Pieces(decimal factor) => factor.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
