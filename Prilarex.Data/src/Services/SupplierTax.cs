using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// The GST a supplier shows on their bill, and what Prilarex works out from the
/// rates and GST % typed. Typing the bill as the supplier wrote it must let
/// you put exactly what their bill shows; shops' GST software round a
/// cumulative-exact figure to the rupee, so either one can be the number.
/// </summary>
public sealed record TaxFigures(decimal Cgst, decimal Sgst, decimal Igst,
                                decimal Cess = 0)
{
    /// <summary>Nothing entered; Prilarex works the tax out itself.</summary>
    public static readonly TaxFigures None = new(0, 0, 0, 0);

    /// <summary>
    /// Cess is part of the total, so price-included lines give up cess from their amount too.
    /// </summary>
    public decimal Total => Cgst + Sgst + Igst + Cess;
}

/// <summary>
/// The pure rule behind supplier-billed tax: the
/// check, the split read off one line's GST, and putting figures onto lines.
/// </summary>
public static class SupplierTax
{
    /// <summary>
    /// One line's typed GST can be this far (₹1.00) from what the rates and
    /// GST % entered give: a supplier's bill rounds the tax once.
    /// </summary>
    public const decimal LineTolerance = 1.00m;

    /// <summary>
    /// What a cumulative-exact bill can be away from each per-item figure:
    /// about two paise a line, and at least ₹1.00.
    /// </summary>
    public static decimal BillTolerance(int lines) => 1.00m + 0.02m * lines;

    /// <summary>The figures a worked line has.</summary>
    public static TaxFigures Of(BillLineResult b) => new(b.Cgst, b.Sgst, b.Igst, b.Cess);

    public static TaxFigures Of(BillResult b) => new(b.Cgst, b.Sgst, b.Igst, b.Cess);

    /// <summary>
    /// GST typed as one figure is split the way purchase bills show it: halved
    /// into CGST and SGST for an in-state supplier, IGST for
    /// another state bill.
    /// </summary>
    public static TaxFigures Split(decimal gst, SupplyType supply, decimal cess = 0)
    {
        if (supply == SupplyType.InterState)
            return new(0, 0, gst, cess);
        // Halve and round to money, then give SGST the remainder so the two always add back to the
        // typed figure exactly; e.g. ₹10.05 splits as CGST ₹5.02 or ₹5.03 and SGST the other,
        // never both rounded up.
        var c = Rounding.Money(gst / 2);
        return new(c, gst - c, 0, cess);
    }

    /// <summary>
    /// The mistakes that would otherwise sell as wrong tax: less than zero, a
    /// non-zero IGST and CGST/SGST at once, the wrong type for the supplier's
    /// state, or a figure more than the tolerance besides what the rates say.
    /// </summary>
    public static string? Check(string what, TaxFigures typed, TaxFigures worked,
                                SupplyType supply, decimal tolerance)
    {
        if (typed.Cgst < 0 || typed.Sgst < 0 || typed.Igst < 0 || typed.Cess < 0)
            return $"{what}: GST cannot be less than zero.";
        // The type check comes before the tolerance check, so a figure under the wrong head is
        // reported as that and not as a gap.
        if (supply == SupplyType.IntraState && typed.Igst != 0)
            return $"{what}: IGST ₹{Inv.Inr(typed.Igst)} is typed, but this supplier " +
                   "is in your state, so their bill has CGST and SGST. Type " +
                   "those, or put the supplier's state right in the supplier list.";
        if (supply == SupplyType.InterState && (typed.Cgst != 0 || typed.Sgst != 0))
            return $"{what}: CGST and SGST are typed, but this supplier is in " +
                   "another state, so their bill has IGST. Type that, or put " +
                   "the supplier's state right in the supplier list.";
        // Each head is compared alone; a CGST high by ₹0.80 and an SGST low by ₹0.80 both pass at
        // ₹1.00 tolerance even though they do not cancel in the check.
        foreach (var (name, entered, kit) in new (string, decimal, decimal)[]
        {
            ("CGST", typed.Cgst, worked.Cgst), ("SGST", typed.Sgst, worked.Sgst),
            ("IGST", typed.Igst, worked.Igst), ("Cess", typed.Cess, worked.Cess),
        })
        {
            var gap = Math.Abs(entered - kit);
            if (gap > tolerance)
                return $"{what}: {name} ₹{Inv.Inr(entered)} is ₹{Inv.Inr(gap)} away " +
                       $"from ₹{Inv.Inr(kit)}, which is what the rates and GST % " +
                       $"entered come to. Check the GST %, the rate and the " +
                       $"figure typed (a supplier's rounding is at most " +
                       $"₹{Inv.Inr(tolerance)} away).";
        }
        // Null means the typed figures are accepted.
        return null;
    }

    /// <summary>
    /// The supplier's per-item GST, put onto the worked lines: price-included
    /// items keep their pack-slot total and give up that much amount; figures
    /// given on the whole bill, and not per item, are spread over the items.
    /// </summary>
    public static BillResult Apply(
        BillResult bill, PriceMode mode, SupplyType supply,
        IReadOnlyList<string> names,
        IReadOnlyList<TaxFigures?> lineFigures, TaxFigures? billFigures,
        decimal roundOffStep)
    {
        // With nothing typed, the worked bill is returned unchanged, round-off included.
        if (billFigures == null && lineFigures.All(f => f == null))
            return bill;
        var lines = bill.Lines.ToList();
        for (var i = 0; i < lines.Count; i++)
        {
            // Lines with no typed figures keep their worked tax here; they can still take a share
            // of a bill-level figure below.
            if (lineFigures[i] is not { } f) continue;
            var check = Check(names[i], f, Of(lines[i]), supply, LineTolerance);
            if (check != null) throw new PrilarexException(check, "Tax");
            lines[i] = Put(lines[i], f, mode, names[i]);
        }
        if (billFigures is { } bf)
        {
            // The bill check runs against the lines after any per-item figures were put, so those
            // typed figures count toward the sum being compared.
            var sum = new TaxFigures(lines.Sum(l => l.Cgst), lines.Sum(l => l.Sgst),
                                     lines.Sum(l => l.Igst), lines.Sum(l => l.Cess));
            // The bill tolerance grows with the line count because each per-item figure may be
            // rounded on its own; 10 lines allow ₹1.20.
            var check = Check("The bill", bf, sum, supply, BillTolerance(lines.Count));
            if (check != null) throw new PrilarexException(check, "Tax");
            // Each tax head is spread on its own basis, so CGST differences follow CGST and never
            // move into IGST.
            var cgst = Spread(bf.Cgst - sum.Cgst, lines.Select(l => l.Cgst).ToList(), lines);
            var sgst = Spread(bf.Sgst - sum.Sgst, lines.Select(l => l.Sgst).ToList(), lines);
            var igst = Spread(bf.Igst - sum.Igst, lines.Select(l => l.Igst).ToList(), lines);
            var cess = Spread(bf.Cess - sum.Cess, lines.Select(l => l.Cess).ToList(), lines);
            for (var i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                var f = new TaxFigures(l.Cgst + cgst[i], l.Sgst + sgst[i], l.Igst + igst[i], l.Cess + cess[i]);
                // Spreading a negative difference can take a small line below zero even when the
                // bill as a whole passed the check, so each line is tested after its share is
                // added.
                if (f.Cgst < 0 || f.Sgst < 0 || f.Igst < 0 || f.Cess < 0)
                    throw new PrilarexException(
                        $"The bill's GST cannot be spread over its items as typed ({names[i]} would have less than zero). " +
                        "Type the GST on each item instead (Ctrl+G on the item).", "Tax");
                lines[i] = Put(l, f, mode, names[i]);
            }
        }
        // Totals are summed again from the changed lines, and the round-off is worked from the new
        // subtotal, because price-excluded lines now carry different tax on top.
        var subTotal = lines.Sum(x => x.LineTotal);
        var roundOff = Rounding.RoundOff(subTotal, roundOffStep);
        return bill with
        {
            Lines = lines,
            Taxable = lines.Sum(x => x.Taxable),
            Cgst = lines.Sum(x => x.Cgst),
            Sgst = lines.Sum(x => x.Sgst),
            Igst = lines.Sum(x => x.Igst),
            Cess = lines.Sum(x => x.Cess),
            SubTotal = subTotal,
            RoundOff = roundOff,
            Total = subTotal + roundOff,
        };
    }

    private static BillLineResult Put(
        BillLineResult b, TaxFigures t, PriceMode mode, string name)
    {
        // Price-included: the item is a pack slot, unchanged in total; the
        // tax given goes off the amount. Price-excluded: what you type is
        // the amount, and tax goes on top.
        var taxable = mode == PriceMode.TaxInclusive ? b.LineTotal - t.Total : b.Taxable;
        // Only price-included lines can go below zero here, when typed tax is more than the line
        // total.
        if (taxable < 0)
            throw new PrilarexException(name + ": the GST typed is more than the item's amount.", "Tax");
        return b with
        {
            Taxable = taxable,
            Cgst = t.Cgst,
            Sgst = t.Sgst,
            Igst = t.Igst,
            Cess = t.Cess,
            LineTotal = taxable + t.Total,
        };
    }

    /// <summary>
    /// The difference spread over the lines in proportion to their own tax
    /// (or their size when they have none).
    /// </summary>
    private static decimal[] Spread(
        decimal difference, IReadOnlyList<decimal> own,
        IReadOnlyList<BillLineResult> lines)
    {
        // A zero difference gives all-zero shares without asking Allocate to spread anything.
        if (difference == 0) return new decimal[own.Count];
        // When no line has this tax of its own, the difference is spread by taxable size instead,
        // so a bill-level figure can still land on lines that worked out to zero.
        var basis = own.Sum() != 0 ? own : lines.Select(l => Math.Abs(l.Taxable)).ToList();
        return Rounding.Allocate(difference, basis);
    }
}
