namespace Prilarex.Data;

/// <summary>A human description of an HSN code, for tooltips only (HSN 3.8). Prilarex does no tax-rate
/// classification from it: the code is a FALLBACK only, and GST % stays the per-product truth until an
/// owner configures a table. This copy exists so the offline item editor can hover-explain and check a
/// code without a server round trip.</summary>
public static class HsnInfo
{
    /// <summary>A short description for a code's 2-digit chapter; "" when the code is blank or not numeric,
    /// and a clear "unknown" line for a numeric code outside the table below (e.g. textile 52-63). Never
    /// a price, never a stock figure, never a tax rate (an HSN is never an identifier).</summary>
    public static string Describe(string hsn)
    {
        var code = hsn.Trim();
        // Only the first two characters have to be digits, so "17AB" still reports chapter 17.
        if (code.Length < 2 || !code[..2].All(char.IsAsciiDigit)) return "";
        return Chapters.TryGetValue(code[..2], out var name)
            ? $"Chapter {code[..2]}: {name}"
            : $"Chapter {code[..2]} is not in Prilarex's short list of kirana chapters. Check the code on the supplier's bill.";
    }

    /// <summary>Why an HSN code cannot be saved; null when it is blank or 4, 6 or 8 digits.</summary>
    public static string? Problem(string hsn)
    {
        var code = hsn.Trim();
        // Blank may be saved; any other value must be exactly 4, 6 or 8 ASCII digits.
        if (code == "" || (code.Length is 4 or 6 or 8 && code.All(char.IsAsciiDigit))) return null;
        return "HSN must be 4, 6 or 8 digits (as on the supplier's bill), e.g. 1701 for sugar. Leave it empty if you do not know it.";
    }

    /// <summary>
    /// Keys are two-digit strings with a leading zero, matched against the code's first two
    /// characters.
    /// </summary>
    private static readonly Dictionary<string, string> Chapters = new()
    {
        ["04"] = "Dairy produce; birds' eggs; natural honey; edible products of animal origin, not elsewhere specified or included",
        ["07"] = "Edible vegetables and certain roots and tubers",
        ["08"] = "Edible fruit and nuts; peel of citrus fruit or melons",
        ["09"] = "Coffee, tea, maté and spices",
        ["10"] = "Cereals",
        ["11"] = "Products of the milling industry; malt; starches; inulin; wheat gluten",
        ["12"] = "Oil seeds and oleaginous fruits; miscellaneous grains, seeds and fruit; industrial or medicinal plants; straw and fodder",
        ["15"] = "Animal, vegetable or microbial fats and oils and their cleavage products; prepared edible fats; animal or vegetable waxes",
        ["17"] = "Sugars and sugar confectionery",
        ["18"] = "Cocoa and cocoa preparations",
        ["19"] = "Preparations of cereals, flour, starch or milk; pastrycooks' products",
        ["20"] = "Preparations of vegetables, fruit, nuts or other parts of plants",
        ["21"] = "Miscellaneous edible preparations",
        ["22"] = "Beverages, spirits and vinegar",
        ["25"] = "Salt; sulphur; earths and stone; plastering materials, lime and cement",
        ["30"] = "Pharmaceutical products",
        ["33"] = "Essential oils and resinoids; perfumery, cosmetic or toilet preparations",
        ["34"] = "Soap, organic surface-active agents, washing preparations, lubricating preparations, artificial waxes, prepared waxes, polishing or scouring preparations, candles and similar articles, modelling pastes, \"dental waxes\" and dental preparations with a basis of plaster",
        ["36"] = "Explosives; pyrotechnic products; matches; pyrophoric alloys; certain combustible preparations",
        ["38"] = "Miscellaneous chemical products",
        ["39"] = "Plastics and articles thereof",
        ["48"] = "Paper and paperboard; articles of paper pulp, of paper or of paperboard",
        ["96"] = "Miscellaneous manufactured articles",
    };
}
